using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

// The agents runner:
// zalrivia-agents.exe is a file zalriVia ships inside its own folder. Before the toolbar starts it, it
// has to be the program zalriVia shipped: its bytes are checked against a list of releases that did
// ship. Anything else holds agents back until a later check passes.
static class RunnerCheck {
  // The SHA-256 of every zalrivia-agents.exe a release contained.
  static readonly string[] Allowed = {
    "B00E1B68D8472FE6ED5AF16DC786A0231C16E9ECDC86F13CA77A08542ABF4849",  // 2.0.8
    "6C5FDE921E0314595B8117308455FA03328047596A0C6BDB4EFFFBED9270F777",  // 2.0.9
    "961715FC3FAB82BB13BBE7E05DB4FA0CD4BB7FF1C09BC807984BCB2E1DAC5DDF",  // 2.0.10
    "E2364B969ECF5F292E8A7271D9C61920B2C8BA7ED60CDF848494CE72084D117F",  // 2.0.11
    "096B6565973BB330B69DB618B15DC2D89854B6ADED64A6F3B0CA586DF01457AF",  // 2.0.12
    ShippedRunner.Hash,  // the runner this build ships
  };

  // Where the check writes what it found; the app sets it.
  public static Action<string> Log = delegate { };

  public static string Path {
    get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath),
                                        "zalrivia-agents.exe"); }
  }

  // False holds agents until the next check passes: the runner does not look zalriVia's to run.
  public static bool Ok() {
    // Any failure to open or hash the file counts as not passed.
    string hash;
    try {
      using (SHA256 sha = SHA256.Create())
      using (var stream = File.OpenRead(Path))
        hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    } catch (Exception ex) { Note("runner check: can't read zalrivia-agents.exe (" + ex.GetType().Name + ")"); return false; }
    foreach (string a in Allowed)
      if (string.Equals(a, hash, StringComparison.OrdinalIgnoreCase)) return true;
    // Only the first 8 hex digits go into the log.
    Note("runner check: zalrivia-agents.exe " + hash.Substring(0, 8) + " is not on the list; agents held");
    return false;
  }

  // A line repeated only says the check is still failing; only a new message is written down.
  static string lastLogged;
  static void Note(string msg) {
    // Only repeats of the last message are held back; a different message in between lets the old
    // one be written again.
    if (msg != lastLogged) { lastLogged = msg; Log(msg); }
  }

  public const string Updating = "My Agents is updating; try again shortly.";

  public static void EndUnpassed() {
    foreach (Process p in Process.GetProcessesByName("zalrivia-agents")) {
      using (p) {
        string img = ImagePath(p.Id);
        // One with the same name started from somewhere else must not be taken. Same folder as
        // this app is zalriVia's own runner.
        if (img == null) { Log("runner check: left zalrivia-agents.exe pid " + p.Id + " running (can't read its path)"); continue; }
        // Both paths are made full, so different spellings of the same folder still match.
        if (!string.Equals(System.IO.Path.GetFullPath(img), System.IO.Path.GetFullPath(Path),
                           StringComparison.OrdinalIgnoreCase)) continue;
        try { p.Kill(); Log("runner check: ended zalrivia-agents.exe pid " + p.Id); }
        catch (Exception ex) { Log("runner check: couldn't end zalrivia-agents.exe pid " + p.Id + " (" + ex.GetType().Name + ")"); }
      }
    }
  }

  /// <summary>
  /// The least access that allows asking for the image path, which works on more processes than
  /// full query rights.
  /// </summary>
  const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

  [DllImport("kernel32.dll", SetLastError = true)]
  static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  static extern bool QueryFullProcessImageName(IntPtr process, int flags,
                                               StringBuilder name, ref int size);

  [DllImport("kernel32.dll")]
  static extern bool CloseHandle(IntPtr h);

  static string ImagePath(int pid) {
    IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
    if (h == IntPtr.Zero) return null;
    try {
      var sb = new StringBuilder(1024);
      // n goes in as the buffer size and comes back as the length written.
      int n = sb.Capacity;
      return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString() : null;
    } finally { CloseHandle(h); }
  }
}
