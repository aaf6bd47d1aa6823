using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

// zalriVia has one setup and two editions: the Claude one and the Codex one. The edition is read
// from a host.txt entry in the embedded payload.
internal static class Host
{
    /// <summary>
    /// Cached as -1 unread, 0 Claude, 1 Codex, so the payload is opened at most once per process.
    /// </summary>
    private static int known = -1;
    public static bool Codex
    {
        get
        {
            if (known < 0) known = Read() ? 1 : 0;
            return known == 1;
        }
    }
    private static bool Read()
    {
        return IsCodexPayload(Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"));
    }

    // Whether the embedded payload carries the background search.
    private static int search = -1;
    public static bool Search
    {
        get
        {
            // Any failure opening or reading the payload, including a missing resource, caches as
            // no search, so it is never retried.
            if (search < 0)
                try
                {
                    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                    using (var z = new ZipArchive(s, ZipArchiveMode.Read))
                        search = z.GetEntry("search/search.pyw") != null ? 1 : 0;
                }
                catch { search = 0; }
            return search == 1;
        }
    }

    /// <summary>
    /// Disposes the stream it is given, so callers must not use it afterwards. A payload without
    /// host.txt, or with any text other than codex, counts as Claude.
    /// </summary>
    private static bool IsCodexPayload(Stream s)
    {
        if (s == null) return false;
        using (s)
        using (var z = new ZipArchive(s, ZipArchiveMode.Read))
        {
            var e = z.GetEntry("host.txt");
            if (e == null) return false; // nothing says otherwise: the payload belongs to Claude
            using (var r = new StreamReader(e.Open()))
                return r.ReadToEnd().Trim().ToLowerInvariant() == "codex";
        }
    }

    public static string Edition(bool codex) { return codex ? "codex" : "claude"; }

    // True when the installed copy has a host.txt that says codex.
    public static bool InstalledCodex
    {
        get
        {
            try
            {
                var p = Path.Combine(Sys.InstallDir, "host.txt");
                // Case and surrounding whitespace are ignored, so " CODEX\n" counts; a missing or
                // unreadable file means Claude.
                return File.Exists(p) && File.ReadAllText(p).Trim().ToLowerInvariant() == "codex";
            }
            catch { return false; }
        }
    }

    // The edition of the setup at a path, by reading its payload's host.txt (without running it),
    // or null when it has no payload or can't be read.
    public static string EditionOf(string setupExe)
    {
        try
        {
            // Loaded reflection-only, so none of the other setup's code runs; an unreadable file
            // or a non-assembly falls to the catch and gives null.
            var probe = Assembly.ReflectionOnlyLoad(File.ReadAllBytes(setupExe));
            var entry = probe.GetManifestResourceStream("payload.zip");
            if (entry == null) return null;
            return Edition(IsCodexPayload(entry));
        }
        catch { return null; }
    }
}
