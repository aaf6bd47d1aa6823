/*
 * Starts a separate Python tool window beside Claude's. Script looks for tools/tools.py next to
 * the program, then one folder up. Pyw looks for pyw.exe in the Windows folder, then on PATH. Open
 * passes both, with the tool id, Claude's bounds, the scale and the files folder. Open returns
 * false when either is missing, the id is empty or the start fails.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Diagnostics;

/// <summary>Opens a web tool window next to Claude. All of the drawing lives in the script it launches.</summary>
internal static class ToolsLauncher
{
    private static string Script()
    {
        foreach (string c in new[] { Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "tools", "tools.py"), Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", "tools", "tools.py") })
            if (File.Exists(c)) return c;
        return null;
    }

    private static string Pyw()
    {
        string p = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "pyw.exe");
        if (File.Exists(p)) return p;
        // PATH entries that Path.Combine rejects are skipped.
        foreach (string dir in (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            try { string c = Path.Combine(dir.Trim(), "pyw.exe"); if (File.Exists(c)) return c; } catch { }
        return null;
    }

    public static bool Available { get { return Script() != null && Pyw() != null; } }

    public static bool Open(string toolId, Rectangle claudeBounds, float scale, string contextFile)
    {
        string s = Script(), pyw = Pyw();
        if (s == null || pyw == null || string.IsNullOrEmpty(toolId)) return false;
        try
        {
            // -3 asks the launcher for Python 3. Bounds go as left,top,right,bottom, and the scale
            // has at most two decimals, such as 1.25 or 1.5.
            var args = new System.Collections.Generic.List<string> {
                "-3", s, "--tool", toolId,
                "--claude-bounds", claudeBounds.Left + "," + claudeBounds.Top + "," + claudeBounds.Right + "," + claudeBounds.Bottom,
                "--scale", scale.ToString("0.##", CultureInfo.InvariantCulture),
                "--files-dir", Program.FilesDir()
            };
            if (contextFile != null) { args.Add("--context-file"); args.Add(contextFile); }
            var psi = new ProcessStartInfo(pyw, ClaudeApp.Join(args)) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(s) };
            var p = Process.Start(psi);
            // Only the process handle is released, and nothing waits for the window.
            if (p != null) p.Dispose();
            return true;
        }
        catch { return false; }
    }
}
