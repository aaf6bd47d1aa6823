using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

internal static class Opener
{
    // Returns null when the step finished cleanly; otherwise a short note to show
    // the child (eg. telling them an install page was opened instead).
    public static string Open(Step st)
    {
        // A finished step with a manage target opens that target instead of its normal one; a
        // blank manage target falls back to the open target.
        bool managed = st.Done && !String.IsNullOrEmpty(st.ManageTarget);
        string type   = managed ? st.ManageType   : st.OpenType;
        string target = Environment.ExpandEnvironmentVariables((managed ? st.ManageTarget : st.OpenTarget) ?? "");
        // Empty targets and "claude" steps launch nothing and count as success.
        if (String.IsNullOrEmpty(target) || type == "claude") return null;

        try {
            if (type == "chrome") {
                string exe = ChromePath();
                if (exe == null) {
                    // No browser found: open its download page instead.
                    Shell("https://www.google.com/chrome/");
                    return "This step needs Google Chrome. Its download page is open. Install it, then press GO! again.";
                }
                Process.Start(exe, "\"" + target + "\"");
            } else if (type == "folder") {
                // Creates the folder first so Explorer opens it even on first run; an existing
                // folder is left as is.
                Directory.CreateDirectory(target);
                Process.Start("explorer.exe", "\"" + target + "\"");
            } else {
                Shell(target);
            }
            return null;
        } catch (Exception) {
            return "That page didn't open. Please try GO! again.";
        }
    }

    static void Shell(string target) {
        // Mono reaches the shell's handler only as xdg-open by name.
        Process.Start(Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("xdg-open", "\"" + target + "\"")
                                                           : new ProcessStartInfo(target) { UseShellExecute = true });
    }

    static string ChromePath() {
        // The per-user install is checked before the machine-wide one; a registry path whose file
        // no longer exists is skipped.
        foreach (string root in new string[] { "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" }) {
            object v = Registry.GetValue(root + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", "", null);
            string p = v as string;
            if (!String.IsNullOrEmpty(p) && File.Exists(p)) return p;
        }
        return null;
    }
}
