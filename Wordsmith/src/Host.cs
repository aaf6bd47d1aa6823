using System;
using System.Collections.Generic;
using System.Diagnostics;

// The host is the OpenAI Codex app on Windows, otherwise Claude. Main sets
// this first.
internal static class Host
{
  public static bool Codex = false;

  /// <summary>True when host.txt in the folder says "codex", the Codex edition.</summary>
  public static bool FileSaysCodex(string folder)
  {
    try
    {
      string f = System.IO.Path.Combine(folder, "host.txt");
      return System.IO.File.Exists(f) && System.IO.File.ReadAllText(f).Trim().Equals("codex", StringComparison.OrdinalIgnoreCase);
    }
    catch (Exception) { return false; }
  }

  // PIDs of the running host app.
  public static List<uint> Pids()
  {
    List<uint> pids = new List<uint>();
    foreach (Process p in Process.GetProcessesByName(Codex ? "ChatGPT" : "claude"))
    {
      // Other "ChatGPT" processes are ignored in Codex mode.
      if (!Codex || InCodexPackage(p)) pids.Add((uint)p.Id);
      p.Dispose();
    }
    return pids;
  }

  // Only Codex's own process runs from its package folder.
  private static bool InCodexPackage(Process p)
  {
    // If MainModule throws, for example on access denied, the process is excluded.
    try { return p.MainModule.FileName.IndexOf("OpenAI.Codex_", StringComparison.OrdinalIgnoreCase) >= 0; }
    catch { return false; }
  }
}
