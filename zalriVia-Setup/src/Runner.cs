using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

// The agents helper in the install folder. A copy whose hash Security has passed is asked to
// stop its scheduler; a copy that isn't passed is never run, and its processes are ended.
internal static class Runner
{
    public static string Path { get { return System.IO.Path.Combine(Sys.InstallDir, "zalrivia-agents.exe"); } }

    /// Whether the file at a path is one Security has passed.
    public static bool IsPassed(string file)
    {
        // The handle stays open with FileShare.Read until the decision is used, so the file can't
        // be rewritten between hashing and running.
        var f = Hold(file);
        if (f == null) return false;
        using (f) return IsPassed(f);
    }

    /// Asks a passed copy to stop its scheduler and returns what it printed, or null. With run
    /// false it only notes what it would do. When the copy isn't passed, the processes running
    /// it are ended instead.
    public static string Stop(int waitMs, bool run = true)
    {
        var file = Path;
        if (!File.Exists(file)) return null;
        // Stop disposes the handle only after Process.Start returns; this keeps the hashed bytes
        // locked until the process has its own image open.
        using (var f = Hold(file))
            if (f != null && IsPassed(f))
            {
                // With run false a passed copy is only noted; a copy that isn't passed still goes
                // on to EndProcesses.
                if (!run)
                {
                    Sys.Note("  runner: passed, would ask it to stop its scheduler");
                    return null;
                }
                Process p;
                try { p = Process.Start(new ProcessStartInfo(file, "scheduler --stop") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }); }
                catch (Exception e) { Sys.Note("  runner: scheduler --stop didn't run: " + e.Message); return null; }
                f.Dispose();
                // Output is read to the end before waiting, so a full pipe can't block the helper;
                // ReadToEnd already waits for the helper to close its output, so waitMs bounds
                // little beyond that.
                try { using (p) { var o = p.StandardOutput.ReadToEnd(); p.WaitForExit(waitMs); return o; } }
                catch (Exception e) { Sys.Note("  runner: scheduler --stop didn't answer: " + e.Message); return null; }
            }
        EndProcesses(file, waitMs);
        return null;
    }

    /// Open read-only, and keep the handle: what is decided from must be the bytes that are run.
    private static FileStream Hold(string file)
    {
        try { return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (Exception e) { Sys.Note("  runner: can't read " + file + " (" + e.GetType().Name + ")"); return null; }
    }

    /// Whether the open file is one Security has passed. The copies are pinned by hash.
    private static bool IsPassed(FileStream f)
    {
        string hash;
        // Hashing reads from the current stream position, which is the start for a freshly opened
        // stream.
        try { using (var h = SHA256.Create()) hash = BitConverter.ToString(h.ComputeHash(f)).Replace("-", ""); }
        catch (Exception e) { Sys.Note("  runner: can't read " + f.Name + " (" + e.GetType().Name + ")"); return false; }
        foreach (var p in Passed) if (string.Equals(p, hash, StringComparison.OrdinalIgnoreCase)) return true;
        // Only the first 8 hex digits are logged, for example "5817C094" for the first passed
        // build.
        Sys.Note("  runner: zalrivia-agents.exe " + hash.Substring(0, 8) + " isn't one Security passed, so it isn't run");
        return false;
    }

    /// Ends every running process whose program is the file. A process running a program of the
    /// same name from elsewhere, or whose path can't be read, is left alone.
    private static void EndProcesses(string file, int waitMs)
    {
        // GetProcessesByName takes the name without ".exe", so zalrivia-agents.exe is looked up as
        // zalrivia-agents.
        foreach (var p in Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(file)))
        {
            var image = ImagePath(p.Id);
            if (image == null)
            {
                Sys.Note("  runner: left process " + p.Id + " alone (its program path can't be read)");
                continue;
            }
            // Compares full image paths ignoring case, so a helper of the same name from another
            // folder is never ended.
            if (!string.Equals(image, file, StringComparison.OrdinalIgnoreCase))
            {
                Sys.Note("  runner: left process " + p.Id + " alone: its program is " + image + ", not " + file);
                continue;
            }
            try
            {
                p.Kill();
                p.WaitForExit(waitMs);
                Sys.Note("  runner: ended process " + p.Id + " (" + image + ")");
            }
            catch (Exception e) { Sys.Note("  runner: couldn't end process " + p.Id + ": " + e.Message); }
        }
    }

    /// The full path of the program a running process is running, or null when its path can't
    /// be read.
    private static string ImagePath(int pid)
    {
        // Limited query access is enough for QueryFullProcessImageName and is often granted where
        // fuller access is refused.
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var name = new StringBuilder(1024);
            // On input size is the buffer capacity in characters; on success it holds the path
            // length.
            var size = name.Capacity;
            return QueryFullProcessImageName(h, 0, name, ref size) ? name.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    // The SHA-256 hashes of the helper builds Security has passed.
    private static readonly string[] Passed = { "5817C094E1A4530E92C7D78A4D4E62A0ADF994EF9D6B5E27F1DFEE5415A452F5", "B00E1B68D8472FE6ED5AF16DC786A0231C16E9ECDC86F13CA77A08542ABF4849", "6C5FDE921E0314595B8117308455FA03328047596A0C6BDB4EFFFBED9270F777", "961715FC3FAB82BB13BBE7E05DB4FA0CD4BB7FF1C09BC807984BCB2E1DAC5DDF", "E2364B969ECF5F292E8A7271D9C61920B2C8BA7ED60CDF848494CE72084D117F", "096B6565973BB330B69DB618B15DC2D89854B6ADED64A6F3B0CA586DF01457AF",
        ShippedRunner.Hash };   // the runner this build ships

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
}
