using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>Claude Code's claude.exe, the arguments it is started with, and the Claude app's chats.</summary>
internal static class ClaudeApp
{
  /// <summary>
  /// Where claude.exe is: on PATH, in Claude Code's own install folder, or the newest copy the
  /// Claude app keeps for itself. Null when there is none.
  /// </summary>
  public static string FindExe()
  {
    string onPath = OnPath("claude.exe", "claude");
    if (onPath != null) return onPath;
    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    string local = Path.Combine(home, ".local", "bin", "claude.exe");
    if (File.Exists(local)) return local;
    string bundled = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude-code");
    try
    {
      var found = new List<string>();
      if (Directory.Exists(bundled))
        foreach (string v in Directory.GetDirectories(bundled))
          if (File.Exists(Path.Combine(v, "claude.exe"))) found.Add(Path.Combine(v, "claude.exe"));
      found.Sort(StringComparer.OrdinalIgnoreCase);
      if (found.Count > 0) return found[found.Count - 1];
    }
    catch { }
    return null;
  }

  /// <summary>The first of the names found in a PATH folder, in PATH's order; null when none is.</summary>
  public static string OnPath(params string[] names)
  {
    foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
      foreach (string name in names)
        try { string c = Path.Combine(dir.Trim(), name); if (dir.Trim().Length > 0 && File.Exists(c)) return c; } catch { }
    return null;
  }

  /// <summary>
  /// One argument string. Every argument is put in double quotes, with quotes and the backslashes
  /// before them escaped, which Windows and Mono both split back into the same arguments,
  /// apostrophes and spaces included.
  /// </summary>
  public static string Join(IEnumerable<string> args)
  {
    var sb = new StringBuilder();
    foreach (string a in args)
    {
      if (sb.Length > 0) sb.Append(' ');
      sb.Append('"');
      int slashes = 0;
      foreach (char c in a ?? "")
      {
        if (c == '\\') { slashes++; continue; }
        // Backslashes before a quote are doubled, and the quote itself is escaped.
        if (c == '"') { sb.Append('\\', slashes * 2 + 1); sb.Append('"'); }
        else { sb.Append('\\', slashes); sb.Append(c); }
        slashes = 0;
      }
      // Backslashes before the closing quote are doubled so they don't escape it.
      sb.Append('\\', slashes * 2).Append('"');
    }
    return sb.ToString();
  }

  /// <summary>
  /// Opens the chat of a run in the Claude app's Code tab, by its session id, through the
  /// claude:// link the app answers. charged is true only when the link was handed on. Returns
  /// null, or the error text to show.
  /// </summary>
  public static string OpenConversation(string sessionId, string workDir, out bool charged)
  {
    charged = false;
    if (string.IsNullOrEmpty(sessionId)) return "This agent hasn't run yet.";
    if (!Directory.Exists(workDir)) return "I couldn't find this agent's folder.";
    string link = "claude://code/resume/" + Uri.EscapeDataString(sessionId) + "?cwd=" + Uri.EscapeDataString(workDir);
    try
    {
      // explorer.exe hands a link to the app registered for its scheme.
      using (var p = Process.Start(new ProcessStartInfo("explorer.exe", Join(new[] { link })) { UseShellExecute = false, CreateNoWindow = true }))
        if (p == null) return "I couldn't open Claude.";
    }
    catch (Exception) { return "I couldn't open Claude. Is it installed?"; }
    charged = true;
    return null;
  }
}
