/*
 * Builds a Markdown install report from three sources: the Scan taken before the install (through
 * Installer.S), the Tap's step titles, states, details and customer fixes, and a fresh read-back
 * of files, processes, registry values and Claude's settings. Write assembles everything in one
 * StringBuilder and appends the shared log while holding a lock on Sys.Lines. It saves the text as
 * UTF-8 without a byte-order mark and returns the saved path. Sandbox runs save under
 * Sys.SandboxRoot instead of Sys.StateDir, and a Dropbox copy is only tried outside the sandbox
 * when the running assembly's file name contains "test".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;

// Writes the report — a file named by machine and date in the installer's state folder, and
// a copy in the Dropbox folder on a test run.
// It reads things back from the system rather than repeating what was done.
internal static class Report
{
    /// <summary>
    /// Outside the sandbox this call blocks for at least three seconds, because ReadBack waits
    /// before it checks anything.
    /// </summary>
    public static string Write(Installer inst, Answers a, Tap tap)
    {
        StringBuilder b = new StringBuilder();
        Scan s = inst.S;
        b.AppendLine("# zalriVia install report");
        b.AppendLine();
        b.AppendLine("- When: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        b.AppendLine("- Computer: " + Environment.MachineName + ", " + WindowsVersion());
        b.AppendLine("- Installer: " + Program.Version + (Sys.Sandbox ? " (sandbox, nothing real was changed)" : ""));
        b.AppendLine("- License agreement: " + (a.EulaVersion != null ? "version " + a.EulaVersion + ", agreed" : "not shown (test run)"));
        b.AppendLine("- Answers: Claude asks " + a.Mode + "; files go in " + a.FilesDir + "; install Chrome if missing: " + (a.InstallChrome ? "yes" : "no"));
        b.AppendLine();
        b.AppendLine("## Before");
        b.AppendLine();
        b.AppendLine("| Claude installed | signed in | Chrome | Python | microphones | main mic switch | managed computer | Do not disturb |");
        b.AppendLine("|---|---|---|---|---|---|---|---|");
        b.AppendLine("| " + YN(s.ClaudeInstalled) + " | " + YN(s.ClaudeSignedIn) + " | " + (s.ChromePath ?? "no") + " | " + YN(s.PythonOk) + " | " + s.Mics.Count + " | " + (s.MachineMic ?? "not set (on)") + (s.MicPolicyLocked ? ", locked by policy" : "") + " | " + YN(s.Managed) + " | " + Dnd(s.Dnd) + " |");
        b.AppendLine();
        b.AppendLine("## Steps");
        b.AppendLine();
        b.AppendLine("| Step | Result | Detail |");
        b.AppendLine("|---|---|---|");
        // Rows follow tap.Order. Titles and States are indexed directly, so every step in Order
        // needs an entry in both or the indexer throws. Details is optional, and a step without
        // one prints an empty cell.
        foreach (string t in tap.Order)
        {
            string detail;
            tap.Details.TryGetValue(t, out detail);
            // Pipes in a detail become slashes so they can't split the Markdown table cell, e.g.
            // "a|b" prints as "a/b".
            b.AppendLine("| " + tap.Titles[t] + " | " + tap.States[t] + " | " + (detail ?? "").Replace("|", "/") + " |");
        }
        b.AppendLine();
        b.AppendLine("## Needs the customer");
        b.AppendLine();
        // With no fixes the section reads "Nothing." and the loop below adds no lines.
        if (tap.Fixes.Count == 0) b.AppendLine("Nothing.");
        foreach (string f in tap.Fixes)
            b.AppendLine("- " + f);
        b.AppendLine();
        b.AppendLine("## Read back afterwards");
        b.AppendLine();
        foreach (string line in ReadBack(inst, a))
            b.AppendLine("- " + line);
        b.AppendLine();
        b.AppendLine("## Log");
        b.AppendLine();
        b.AppendLine("```");
        // The lock is held for the whole loop, so code that also locks Sys.Lines can't change the
        // log while it is being enumerated.
        lock (Sys.Lines)
            foreach (string line in Sys.Lines) b.AppendLine(line);
        b.AppendLine("```");
        // DateTime.Now is read again here, so the name can be a minute later than the "When" line.
        // The time is written as HHmm with no colon, so 14:05 gives "1405".
        string name = "zalriVia install report - " + Environment.MachineName + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".md";
        string folder = Sys.Sandbox ? Sys.SandboxRoot : Sys.StateDir;
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        // A report from the same machine in the same minute has the same name and is overwritten.
        File.WriteAllText(path, b.ToString(), new UTF8Encoding(false));
        // The test-run check looks only at the executing assembly's file name, matching "test" in
        // any case.
        bool testRun = Path.GetFileName(Assembly.GetExecutingAssembly().Location).IndexOf("test", StringComparison.OrdinalIgnoreCase) >= 0;
        string dropbox = testRun && !Sys.Sandbox ? DropboxFolder() : null;
        // Any copy failure is swallowed so it can't stop the report, and the note is only logged
        // after a successful copy.
        if (dropbox != null) try { File.Copy(path, Path.Combine(dropbox, name), true); Sys.Note("  a test copy is in Dropbox"); } catch { }
        return path;
    }

    /// <summary>
    /// Each check adds one line in a fixed order. A missing value reads "not set" or "no" instead
    /// of ending the list.
    /// </summary>
    private static IEnumerable<string> ReadBack(Installer inst, Answers a)
    {
        List<string> b = new List<string>();
        if (!Sys.Sandbox) Thread.Sleep(3000);
        string exePath = inst.ToolbarExePath;
        b.Add("Toolbar files: " + (File.Exists(exePath) ? "present at " + exePath : "MISSING"));
        bool running = false;
        // Only a process whose main module is this install's exe counts, so a zalriVia.exe running
        // from another folder doesn't show as running. MainModule can throw for processes this one
        // may not open, and those are skipped.
        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Config.ToolbarExe)))
            using (p) try { if (string.Equals(p.MainModule.FileName, exePath, StringComparison.OrdinalIgnoreCase)) running = true; } catch { }
        b.Add("Toolbar running: " + YN(running));
        // Any process named Claude counts here, whatever its path, unlike the toolbar check above.
        b.Add("Claude running: " + YN(Process.GetProcessesByName("Claude").Length > 0));
        b.Add("Start at login: " + (Reg.GetString(@"HKCU", Config.RunKey, "zalriVia") ?? "not set"));
        // Only a DisplayName equal to "zalriVia" with exact case counts as yes.
        b.Add("Settings > Apps entry: " + YN(Reg.GetString(@"HKCU", Config.UninstallKey, "DisplayName") == "zalriVia"));
        b.Add("Notifications main switch (ToastEnabled): " + (Reg.GetString(@"HKCU", Config.ToastKey, "ToastEnabled") ?? "not set (on)"));
        b.Add("Claude notifications (Enabled): " + (Reg.GetString(@"HKCU", Config.NotifySettingsKey + "\\" + Config.ClaudeAumid, "Enabled") ?? "not set (on)"));
        b.Add("Apps may use microphone: " + (Reg.GetString(@"HKCU", Config.MicKey, "Value") ?? "not set"));
        b.Add("Desktop apps may use microphone: " + (Reg.GetString(@"HKCU", Config.MicKey + @"\NonPackaged", "Value") ?? "not set"));
        b.Add("Claude may use microphone: " + (Reg.GetString(@"HKCU", Config.MicKey + "\\" + Config.ClaudePfn, "Value") ?? "not set"));
        b.Add("Main microphone switch: " + (Reg.GetString(@"HKLM", Config.MicKey, "Value") ?? "not set (on)"));
        b.Add("Chrome extension offered: " + (Reg.GetString(@"HKCU", @"Software\Google\Chrome\Extensions\" + Config.ChromeExtension, "update_url") ?? "no (or already installed)"));
        b.Add("Python launcher: " + (Installer.PythonLauncher() ?? "not found"));
        b.Add("Microsoft WebView2 (for zalriVia's screens): " + (Installer.WebView2Installed() ? "yes" : "NOT installed"));
        try
        {
            string settingsFile = Path.Combine(Sys.Home, ".claude", "settings.json");
            // A missing file, a parse failure, a non-object root or a missing key all throw into
            // the catch below, which records the exception message instead.
            Dictionary<string, object> cfg = Json.Parse(File.ReadAllText(settingsFile)) as Dictionary<string, object>;
            Dictionary<string, object> permissions = cfg["permissions"] as Dictionary<string, object>;
            // The folder is searched for in the JSON text of additionalDirectories, so its
            // backslashes are doubled as JSON escaping writes them; C:\Files is looked for as
            // C:\\Files. This is a substring match, so a longer entry containing it also counts.
            b.Add("Claude settings: defaultMode = " + permissions["defaultMode"] + "; files folder allowed = " + YN(Json.Write(permissions["additionalDirectories"]).IndexOf(a.FilesDir.Replace(@"\", @"\\"), StringComparison.OrdinalIgnoreCase) >= 0));
        }
        catch (Exception ex) { b.Add("Claude settings: couldn't read (" + ex.Message + ")"); }
        // Any read failure, not only a missing file, is reported as "no file".
        try { b.Add("CLAUDE.md files rule: " + YN(File.ReadAllText(Path.Combine(Sys.Home, ".claude", "CLAUDE.md")).Contains(Config.ClaudeMdStart))); }
        catch { b.Add("CLAUDE.md files rule: no file"); }
        b.Add("Files folder exists: " + YN(Directory.Exists(a.FilesDir)));
        b.Add("Do not disturb now: " + Dnd(Wnf.QuietHoursProfile()));
        return b;
    }

    // The Dropbox folder, looked up in Dropbox's own list of where it lives;
    // the personal account comes before the business one.
    private static string DropboxFolder()
    {
        try
        {
            string info = Path.Combine(Sys.RealLocalAppData, @"Dropbox\info.json");
            if (!File.Exists(info)) return null;
            Dictionary<string, object> all = Json.Parse(File.ReadAllText(info)) as Dictionary<string, object>;
            foreach (string account in new string[] { "personal", "business" })
            {
                object o;
                // An account is skipped when the file didn't parse to an object or the account
                // entry is absent or isn't an object.
                if (all == null || !all.TryGetValue(account, out o) || !(o is Dictionary<string, object>)) continue;
                string path = ((Dictionary<string, object>)o)["path"] as string;
                // A listed path counts only if the folder exists now. Otherwise the business
                // account is tried next, then null.
                if (path != null && Directory.Exists(path)) return path;
            }
        }
        catch { }
        return null;
    }

    // The registry's product name still says "Windows 10" on Windows 11, so the build number decides.
    internal static string WindowsVersion()
    {
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                string product = Convert.ToString(k.GetValue("ProductName"));
                string build = Convert.ToString(k.GetValue("CurrentBuild"));
                int n;
                // For example, build "22631" parses to 22631, which is at least 22000, so "Windows
                // 10 Pro" becomes "Windows 11 Pro", while build 19045 is left as is.
                if (int.TryParse(build, out n) && n >= 22000) product = product.Replace("Windows 10", "Windows 11");
                // A missing DisplayVersion prints as nothing between the product name and the
                // build.
                return product + " " + k.GetValue("DisplayVersion") + " (build " + build + ")";
            }
        }
        catch { return Environment.OSVersion.ToString(); }
    }

    private static string YN(bool b) { return b ? "yes" : "no"; }
    /// <summary>
    /// Negative means the value couldn't be read. 0 is off, and any positive value is on with the
    /// number shown, e.g. 2 gives "on (2)".
    /// </summary>
    private static string Dnd(int v) { return v < 0 ? "unknown" : (v == 0 ? "off" : "on (" + v + ")"); }
}
