using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

/// <summary>
/// Crash and manual reports for the whole suite. A report is made from the files it is given,
/// queued in %APPDATA%\zalriVia\reports, and sent as JSON to the reports server; one the server
/// can't be reached for stays queued for the next flush, one it refuses is dropped. The server is
/// Config.ReportsUrl, or ZALRIVIA_REPORTS_URL where a test or try points it at this machine.
/// </summary>
internal static class Reports
{
    public static string Url { get { return Environment.GetEnvironmentVariable("ZALRIVIA_REPORTS_URL") ?? Config.ReportsUrl; } }
    /// <summary>Whether this build sends reports at all.</summary>
    public static bool On { get { return !string.IsNullOrEmpty(Url); } }
    /// <summary>Set while taking pictures of the window, so the report card shows without a real report.</summary>
    public static bool ForPictures;
    public static string Dir { get { return Path.Combine(Sys.StateDir, "reports"); } }
    static string Queue { get { return Path.Combine(Dir, "queue"); } }
    /// <summary>The ids this run has sent.</summary>
    public static readonly List<string> SentIds = new List<string>();
    const int MaxFileChars = 512 * 1024;

    /// <summary>"Always send" - the same setting the toolbar keeps.</summary>
    public static bool Always
    {
        get { try { return File.ReadAllText(Path.Combine(Dir, "settings.json")).Replace(" ", "").Contains("\"always\":true"); } catch { return false; } }
        set { Files.WriteAtomic(Path.Combine(Dir, "settings.json"), "{\"always\": " + (value ? "true" : "false") + "}"); }
    }

    /// <summary>A report: what happened, this computer in brief, and the text of each file given (name=path).</summary>
    public static Dictionary<string, object> Make(string kind, string summary, bool always, List<KeyValuePair<string, string>> files)
    {
        var attached = new Dictionary<string, object>();
        foreach (var f in files)
        {
            string text = File.ReadAllText(f.Value);
            attached[f.Key] = text.Length > MaxFileChars ? text.Substring(text.Length - MaxFileChars) : text;
        }
        return new Dictionary<string, object> {
            { "id", Guid.NewGuid().ToString("N") }, { "kind", kind }, { "summary", summary },
            { "consent", always ? "always" : "asked" }, { "installer", Program.Version },
            { "edition", Host.Codex ? "codex" : "claude" }, { "windows", Environment.OSVersion.VersionString },
            { "made", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") }, { "files", attached } };
    }

    /// <summary>The setup's own log, and its report when there is one.</summary>
    public static List<KeyValuePair<string, string>> SetupFiles(string reportPath)
    {
        var files = new List<KeyValuePair<string, string>>();
        string log = Path.Combine(Sys.StateDir, "setup-log.txt");
        if (File.Exists(log)) files.Add(new KeyValuePair<string, string>("setup-log.txt", log));
        if (reportPath != null && File.Exists(reportPath)) files.Add(new KeyValuePair<string, string>("setup-report.md", reportPath));
        return files;
    }

    public static void Save(Dictionary<string, object> report)
    {
        Files.WriteAtomic(Path.Combine(Queue, (string)report["id"] + ".json"), Json.Write(report));
    }

    /// <summary>Sends what is queued, oldest first; returns how many went.</summary>
    public static int Flush()
    {
        if (!On || !Directory.Exists(Queue)) return 0;
        var queued = new List<string>(Directory.GetFiles(Queue, "*.json"));
        queued.Sort((a, b) => File.GetLastWriteTimeUtc(a).CompareTo(File.GetLastWriteTimeUtc(b)));
        int sent = 0;
        foreach (string file in queued)
        {
            int status = Post(Url, File.ReadAllText(file));
            string id = Path.GetFileNameWithoutExtension(file);
            if (status >= 200 && status < 300) { File.Delete(file); SentIds.Add(id); sent++; Sys.Note("report " + id + " sent"); }
            else if (status >= 400 && status < 500) { File.Delete(file); Sys.Note("report " + id + " refused by the server (" + status + ")"); }
            else Sys.Note("report " + id + " waits: the server couldn't be reached");
        }
        return sent;
    }

    public static int Waiting() { return Directory.Exists(Queue) ? Directory.GetFiles(Queue, "*.json").Length : 0; }
    public static bool IsWaiting(string id) { return File.Exists(Path.Combine(Queue, id + ".json")); }

    /// <summary>Exactly what would be sent, in a file beside the queue; returns its path.</summary>
    public static string WritePreview(Dictionary<string, object> report)
    {
        string path = Path.Combine(Dir, "preview-" + report["id"] + ".json");
        Files.WriteAtomic(path, Json.Write(report));
        return path;
    }

    /// <summary>Opens the preview for the person to read.</summary>
    public static void ShowPreview(Dictionary<string, object> report)
    {
        string path = WritePreview(report);
        // In the default program for its kind, as the toolbar's report box opens it; Mono reaches
        // the shell's handler only as xdg-open by name.
        try
        {
            using (Process.Start(Type.GetType("Mono.Runtime") != null
                ? new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false }
                : new ProcessStartInfo(path) { UseShellExecute = true })) { }
        }
        catch (Exception e) { Sys.Note("report preview didn't open: " + e.Message); }
    }

    /// <summary>POSTs JSON; returns the HTTP status, or 0 when the server couldn't be reached.</summary>
    internal static int Post(string url, string json)
    {
        try
        {
            var q = (HttpWebRequest)WebRequest.Create(url);
            q.Method = "POST";
            q.ContentType = "application/json";
            q.Timeout = 15000;
            if (new Uri(url).IsLoopback) q.Proxy = null;
            byte[] body = Encoding.UTF8.GetBytes(json);
            using (Stream s = q.GetRequestStream()) s.Write(body, 0, body.Length);
            using (var r = (HttpWebResponse)q.GetResponse()) return (int)r.StatusCode;
        }
        catch (WebException e)
        {
            var r = e.Response as HttpWebResponse;
            return r != null ? (int)r.StatusCode : 0;
        }
        catch (Exception) { return 0; }
    }
}

/// <summary>
/// The install check: a short note to zalriVia after setup and each update, and when zalriVia
/// first starts after them. The server is Config.InstallCheckUrl, or ZALRIVIA_INSTALL_CHECK_URL.
/// </summary>
internal static class InstallCheck
{
    public static string Url { get { return Environment.GetEnvironmentVariable("ZALRIVIA_INSTALL_CHECK_URL") ?? Config.InstallCheckUrl; } }
    public static bool Enabled { get { return !string.IsNullOrEmpty(Url); } }

    static Dictionary<string, object> Basics(string eventName)
    {
        return new Dictionary<string, object> {
            { "event", eventName }, { "installer", Program.Version }, { "edition", Host.Codex ? "codex" : "claude" },
            { "windows", Environment.OSVersion.VersionString }, { "machine", Environment.MachineName },
            { "signedIn", File.Exists(Path.Combine(Sys.StateDir, "account.json")) }, { "at", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") } };
    }

    /// <summary>After a setup run: how it ended and which steps worked.</summary>
    public static void SendSetup(string outcome, object rows, string codexVersion, int waitSeconds)
    {
        if (!Enabled) return;
        var check = Basics("setup");
        check["outcome"] = outcome;
        check["rows"] = rows;
        check["codexVersion"] = codexVersion;
        check["waitSeconds"] = waitSeconds;
        int status = Reports.Post(Url, Json.Write(check));
        Sys.Note("install check: " + (status == 0 ? "couldn't reach the server" : "answered " + status));
    }

    /// <summary>--first-start [--after update|install]: the check when zalriVia first starts after an install or update.</summary>
    public static int FirstStart(List<string> argv)
    {
        if (!Enabled) { Console.WriteLine("install checks are off in this build"); return 2; }
        var check = Basics("first-start");
        int i = argv.IndexOf("--after");
        check["after"] = i >= 0 && i + 1 < argv.Count ? argv[i + 1] : "install";
        check["toolbarFound"] = File.Exists(Path.Combine(Sys.InstallDir, Config.ToolbarExe));
        int status = Reports.Post(Url, Json.Write(check));
        Console.WriteLine(status >= 200 && status < 300 ? "install check sent" : "install check not sent");
        return status >= 200 && status < 300 ? 0 : 1;
    }
}

/// <summary>
/// Updates: --update reads the manifest for this edition and, when it offers a newer version
/// downloaded from where updates come from (Config.UpdateDownloadPrefix, or beside the manifest
/// that --update-url names), fetches it and starts it with --quiet-update --after PID. That one
/// waits for this process, installs its payload over the install, and starts the toolbar again,
/// putting the old files back if the toolbar doesn't start.
/// </summary>
internal static class Updater
{
    public static int Check(string url, List<string> keep)
    {
        string manifestUrl = url ?? (Host.Codex ? Config.UpdateManifestCodexUrl : Config.UpdateManifestUrl);
        string prefix = url != null ? url.Substring(0, url.LastIndexOf('/') + 1) : Config.UpdateDownloadPrefix;
        Dictionary<string, object> manifest;
        try { manifest = Json.Parse(Get(manifestUrl)) as Dictionary<string, object>; }
        catch (Exception e) { Console.WriteLine("couldn't read the update manifest: " + e.Message); return 1; }
        object v, u;
        if (manifest == null || !manifest.TryGetValue("version", out v) || !manifest.TryGetValue("url", out u)) { Console.WriteLine("the update manifest is damaged"); return 1; }
        string version = Convert.ToString(v), download = Convert.ToString(u);
        if (!Newer(version, Program.Version)) { Console.WriteLine("up to date: " + Program.Version); return 0; }
        if (!download.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { Console.WriteLine("update refused: its download is outside " + prefix); return 1; }
        string folder = Path.Combine(Path.GetTempPath(), "zalriVia-update-" + version), file = Path.Combine(folder, Config.SetupExe);
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(file, GetBytes(download));
            // The files the running installer has beside it (its .config, and under Mono the
            // Windows stand-in) go beside the update too, so it starts the same way.
            string here = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            foreach (string side in new[] { Config.SetupExe + ".config", "libwin32.so" })
                if (File.Exists(Path.Combine(here, side))) File.Copy(Path.Combine(here, side), Path.Combine(folder, side), true);
        }
        catch (Exception e) { Console.WriteLine("couldn't download the update: " + e.Message); return 1; }
        if (Config.RequireSignedUpdates && !Trust.SignedBy(file, Config.UpdateSigner)) { Console.WriteLine("update refused: it isn't signed by " + Config.UpdateSigner); return 1; }
        var args = new List<string> { "--quiet-update", "--after", Process.GetCurrentProcess().Id.ToString() };
        args.AddRange(keep);
        Sys.Note("update: starting " + version);
        using (Process.Start(new ProcessStartInfo(file, Quote(args)) { UseShellExecute = false, CreateNoWindow = true })) { }
        Console.WriteLine("updating to " + version);
        return 0;
    }

    public static int Apply(int afterPid, bool pretendBadStart)
    {
        try { using (Process p = Process.GetProcessById(afterPid)) p.WaitForExit(60000); } catch (ArgumentException) { }
        string dir = Sys.InstallDir, old = dir + ".before-update";
        Sys.Note("update: installing " + Program.Version + " over " + dir);
        if (Directory.Exists(old)) Files.DeleteTree(old);
        if (Directory.Exists(dir)) CopyTree(dir, old);
        Installer.ExtractPayload(dir);
        if (Started(dir, pretendBadStart)) { Files.DeleteTree(old); Sys.Note("update: done"); return 0; }
        // The bad-start path: the new files go, the old ones come back, and the old toolbar starts.
        Sys.Note("update: the toolbar didn't start, so the old version is put back");
        if (Directory.Exists(old)) { Files.DeleteTree(dir); CopyTree(old, dir); Files.DeleteTree(old); Started(dir, false); }
        return 3;
    }

    /// <summary>Starts the toolbar from the install folder; true when it is running a moment later.</summary>
    static bool Started(string dir, bool pretendBad)
    {
        if (pretendBad) return false;
        string toolbar = Path.Combine(dir, Config.ToolbarExe);
        if (!File.Exists(toolbar)) return false;
        if (Sys.Sandbox) { Sys.Note("  sandbox: would start " + toolbar); return true; }
        try
        {
            Process p = Process.Start(new ProcessStartInfo(toolbar) { UseShellExecute = false, WorkingDirectory = dir });
            return p != null && !p.WaitForExit(5000);
        }
        catch { return false; }
    }

    static void CopyTree(string from, string to)
    {
        foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(d.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(f, f.Replace(from, to), true);
    }

    /// <summary>True when a is a later dotted version than b.</summary>
    internal static bool Newer(string a, string b)
    {
        Version va, vb;
        return Version.TryParse(a, out va) && Version.TryParse(b, out vb) && va > vb;
    }

    static string Get(string url) { return Encoding.UTF8.GetString(GetBytes(url)); }

    static byte[] GetBytes(string url)
    {
        using (var w = new WebClient())
        {
            if (new Uri(url).IsLoopback) w.Proxy = null;
            return w.DownloadData(url);
        }
    }

    /// <summary>Each argument in quotes, by the Windows rules: backslashes before a quote, or before the closing one, are doubled.</summary>
    static string Quote(List<string> args)
    {
        var sb = new StringBuilder();
        foreach (string a in args)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append('"');
            int slashes = 0;
            foreach (char c in a)
            {
                if (c == '\\') { slashes++; continue; }
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            sb.Append('\\', slashes * 2).Append('"');
        }
        return sb.ToString();
    }
}
