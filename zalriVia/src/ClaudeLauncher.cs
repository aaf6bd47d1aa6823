using System;
using System.Diagnostics;

/// <summary>
/// Starts a new chat in Claude with a prompt, through the claude:// link the Claude app answers,
/// opened with the shell the way the installer opens Claude.
/// </summary>
internal static class ClaudeLauncher
{
    /// <summary>The new chat's title when the link was handed on, or null when it couldn't be.</summary>
    public static string Start(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return null;
        string link = "claude://claude.ai/new?q=" + Uri.EscapeDataString(prompt.Trim());
        return Open(link) ? SessionTitle.From(prompt) : null;
    }

    /// <summary>Opens a link, file or folder with the program the shell has for it.</summary>
    public static bool Open(string target)
    {
        try
        {
            // Mono reaches the shell's handler only as xdg-open by name.
            using (Process p = Process.Start(Type.GetType("Mono.Runtime") != null
                ? new ProcessStartInfo("xdg-open", "\"" + target.Replace("\"", "\\\"") + "\"") { UseShellExecute = false }
                : new ProcessStartInfo(target) { UseShellExecute = true })) { }
            return true;
        }
        catch { return false; }
    }
}
