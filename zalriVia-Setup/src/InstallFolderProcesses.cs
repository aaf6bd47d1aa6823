using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

// Everything running out of the folder the installer removes, and what it is.
internal static class InstallFolderProcesses
{
    // The processes running from the install folder, and the Pythons running a script from it.
    public static List<Info> List()
    {
        var found = new List<Info>();
        // The trailing backslash keeps a sibling such as "C:\zalriVia2\" from matching a root of
        // "C:\zalriVia\".
        var root = Path.GetFullPath(Sys.InstallDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (var q = new ManagementObjectSearcher("SELECT ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process"))
            foreach (ManagementObject p in q.Get())
            {
                var path = Convert.ToString(p["ExecutablePath"]);
                var cmd = Convert.ToString(p["CommandLine"]);
                var name = Convert.ToString(p["Name"]);
                // ExecutablePath is null for processes this one can't query; Convert.ToString
                // turns that into an empty string, so the process only matches through its command
                // line.
                var inFolder = path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
                // The background search (or a warming work window) runs from a Python outside the
                // install folder, with the folder in its command line.
                var inPython = name.StartsWith("py", StringComparison.OrdinalIgnoreCase)
                    && cmd.IndexOf(root, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!inFolder && !inPython) continue;
                var i = new Info { Pid = Convert.ToInt32(p["ProcessId"]), Name = name, Exe = path, Cmd = cmd };
                // StartTime can also throw on access denied, which drops the process from the list
                // just as an exit does.
                try { using (var proc = Process.GetProcessById(i.Pid)) i.Started = proc.StartTime; }
                catch { continue; } // it closed between the two reads: there is nothing to shut down
                found.Add(i);
            }
        // Which of them show a window.
        var shown = PidsWithShownWindows();
        // Visible is filled in after the process scan, so a window opened between the two reads
        // can still count.
        foreach (var f in found) f.Visible = shown.Contains(f.Pid);
        return found;
    }

    private static HashSet<int> PidsWithShownWindows()
    {
        var pids = new HashSet<int>();
        // A window counts when it is visible and has a title.
        EnumWindows((h, l) => { if (IsWindowVisible(h) && GetWindowTextLength(h) > 0) { uint pid; GetWindowThreadProcessId(h, out pid); pids.Add((int)pid); } return true; }, IntPtr.Zero);
        return pids;
    }
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    public class Info
    {
        public int Pid;
        public string Name, Exe, Cmd;
        public bool Visible;
        public DateTime Started;
        // The toolbar, under its current name or an old one.
        public bool IsToolbar { get { return Is(Config.ToolbarExe) || Array.Exists(Config.OldToolbarExes, Is); } }
        /// <summary>
        /// The current process always counts as setup, whatever its name, so the installer never
        /// lists itself as something to stop.
        /// </summary>
        public bool IsSetup { get { return Is(Config.SetupExe) || Pid == Process.GetCurrentProcess().Id || (Name ?? "").StartsWith("zalriVia-Setup", StringComparison.OrdinalIgnoreCase); } }
        public bool IsAgents { get { return Is("zalrivia-agents.exe"); } }
        public bool IsWarm
        {
            get
            {
                // A process showing a window is in use, not warming, so it is never treated as
                // warm.
                if (Visible) return false;
                if (Is("CurrentWorkWindow.exe")) return true;
                // Forward slashes are turned into backslashes so either separator in the command
                // line matches \currentwork\.
                var c = (Cmd ?? "").Replace('/', '\\');
                return (Name ?? "").StartsWith("python", StringComparison.OrdinalIgnoreCase) && c.IndexOf("\\currentwork\\", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        private bool Is(string n) { return string.Equals(Name, n, StringComparison.OrdinalIgnoreCase); }
    }
}
