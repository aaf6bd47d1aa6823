/*
 * Runs the setup program in one of three ways: as a command-line tool for tests and maintenance,
 * as the uninstaller, or as the setup window. Main turns the arguments into a list, attaches to
 * the parent console when a command-line switch is present, and applies --sandbox before anything
 * else so that later branches see Sys.Sandbox. It then checks the switches in a fixed order, and
 * the first one that matches returns the exit code. Uninstall replays the install records newest
 * first and undoes each change only while it still matches what setup wrote. Tap wraps another
 * IProgress and keeps a copy of every row, state and offered fix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;

internal static class Program {
  public const string Version = "0.1.135";

  [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
  [DllImport("user32.dll")]   static extern bool SetProcessDPIAware();

  [STAThread]
  static int Main(string[] args) {
    // A list lets each switch be found by Contains and IndexOf at any position. A switch's value
    // is simply the token that follows it.
    var argv = new List<string>(args);
    bool cli = argv.Contains("--eula-status") || argv.Contains("--test-task") ||
               argv.Contains("--update") || argv.Contains("--quiet-update") ||
               argv.Contains("--download") || argv.Contains("--cli") || argv.Contains("--scan") || argv.Contains("--verify") || argv.Contains("--quiet") || argv.Contains("--send-reports") || argv.Contains("--make-report") ||
               argv.Contains("--first-start") || argv.Contains("--plan-check");
    // Passing -1 attaches to the console of the parent process, so Console.WriteLine output
    // appears in the shell that launched the program. The window modes skip this step.
    if (cli) AttachConsole(-1);
    if (argv.Contains("--scan") || argv.Contains("--verify")) Sys.NoLogFile = true;
    // This branch runs before --sandbox is read, so it always sees the non-sandbox settings.
    if (argv.Contains("--machine-mic")) return Installer.MachineMicElevated();

    string sandbox = Value(argv, "--sandbox");
    if (sandbox != null) {
      Sys.Sandbox = true;
      // The sandbox root is made absolute once, and every later branch that checks Sys.Sandbox
      // depends on this having happened first.
      Sys.SandboxRoot = Path.GetFullPath(sandbox);
      Sys.Fresh = argv.Contains("--fresh");
      Directory.CreateDirectory(Sys.SandboxRoot);
      if (argv.Contains("--seed")) Seed();
    }

    if (argv.Contains("--verify")) {
      string file = Value(argv, "--verify");
      // The publisher is the second token after --verify. For example, "--verify a.exe Acme"
      // checks a.exe against "Acme". If that token is missing the publisher is an empty string,
      // and the result becomes the exit code, 0 or 1.
      string publisher = argv.Count > argv.IndexOf("--verify") + 2 ? argv[argv.IndexOf("--verify") + 2] : "";
      bool ok = Trust.SignedBy(file, publisher);
      Console.WriteLine((ok ? "signed by " : "NOT signed by ") + publisher + ": " + file);
      return ok ? 0 : 1;
    }
    if (argv.Contains("--download") && Sys.Sandbox) {
      string which = Value(argv, "--download");
      // Any value other than the first three names falls through to the last download. A null path
      // means the download or its signature check failed.
      string path = which == "claude" ? Installer.Download(Config.ClaudeDownload, "Claude-Setup.exe", "Anthropic")
                 : which == "python" ? Installer.Download(Config.PythonDownload, "python-setup.exe", "Python Software Foundation")
                 : which == "webview2" ? Installer.Download(Config.WebView2Download, "MicrosoftEdgeWebview2Setup.exe", "Microsoft Corporation")
                 : Installer.Download(Config.ChromeDownload, "ChromeSetup.exe", "Google");
      Console.WriteLine(path != null ? "downloaded and signature checked: " + path : "download or signature check FAILED");
      return path != null ? 0 : 1;
    }

    if (argv.Contains("--scan")) {
      Installer i = new Installer(new ConsoleProgress(), new Answers());
      ApplyTestSwitches(i, argv);
      // Look is non-public, so it is reached by reflection. If it is renamed, GetMethod returns
      // null and Invoke throws. Running it fills i.S.Mics, which is printed next.
      var look = typeof(Installer).GetMethod("Look", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
      look.Invoke(i, null);
      foreach (Mic m in i.S.Mics) Console.WriteLine("  mic: " + m.Name + (m.IsDefault ? " (default)" : ""));
      return 0;
    }

    if (argv.Contains("--uninstall")) {
      return Uninstall.Run(argv.Contains("--quiet"));
    }

    if (argv.Contains("--plan-check")) {
      Sys.NoLogFile = true;
      Installer pi = new Installer(new ConsoleProgress(), new Answers());
      Console.WriteLine("plan check: " + (pi.PlanCheck() ?? "no answer"));
      return 0;
    }

    if (argv.Contains("--send-reports")) {
      Sys.Quiet = true;
      if (!Reports.On) { Console.WriteLine("reports are off in this build"); return 2; }
      int sent = Reports.Flush();
      Console.WriteLine("sent " + sent + ", waiting " + Reports.Waiting());
      return 0;
    }

    if (argv.Contains("--first-start")) {
      Sys.Quiet = true;
      return InstallCheck.FirstStart(argv);
    }

    if (argv.Contains("--make-report")) {
      Sys.Quiet = true;
      if (!Reports.On) { Console.WriteLine("reports are off in this build"); return 2; }
      string why = Value(argv, "--make-report");
      if (why != "crash" && why != "manual") { Console.WriteLine("--make-report takes crash or manual"); return 1; }
      List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
      // Collects each "--file key=value" and splits it at the first '='. For example, "--file
      // log=C:\a=b.txt" gives the key "log" and the value "C:\a=b.txt". Tokens without '=' are
      // ignored.
      for (int i = 0; i + 1 < argv.Count; i++)
        if (argv[i] == "--file" && argv[i + 1].Contains("="))
          pairs.Add(new KeyValuePair<string, string>(argv[i + 1].Substring(0, argv[i + 1].IndexOf('=')), argv[i + 1].Substring(argv[i + 1].IndexOf('=') + 1)));
      try {
        var report = Reports.Make(why, Value(argv, "--summary") ?? why, argv.Contains("--always"), pairs);
        if (argv.Contains("--preview")) { Console.WriteLine(Reports.WritePreview(report)); return 0; }
        Reports.Save(report);
        Reports.Flush();
        string id = (string)report["id"];
        // After Flush, the report is either in SentIds or still queued. If it is in neither, the
        // server turned it down, which gives exit code 1.
        bool sentNow = Reports.SentIds.Contains(id), queued = Reports.IsWaiting(id);
        if (!sentNow && !queued) { Console.WriteLine("couldn't send this report (the server refused it)"); return 1; }
        Console.WriteLine("sent " + (sentNow ? 1 : 0) + ", waiting " + Reports.Waiting());
        return 0;
      } catch (Exception e) { Console.WriteLine("couldn't make the report: " + e.Message); return 1; }
    }

    if (argv.Contains("--update")) {
      // Errors from this flush are swallowed so they can never block the update check.
      if (Reports.On) { try { Reports.Flush(); } catch { } }
      List<string> keep = new List<string>();
      // Forwards the sandbox root, --fresh and --pretend-bad-start to Updater.Check so the same
      // test conditions carry through the update.
      if (Sys.Sandbox) { keep.Add("--sandbox"); keep.Add(Sys.SandboxRoot); if (Sys.Fresh) keep.Add("--fresh"); }
      if (argv.Contains("--pretend-bad-start")) keep.Add("--pretend-bad-start");
      return Updater.Check(Value(argv, "--update-url"), keep);
    }
    if (argv.Contains("--eula-status")) {
      Console.WriteLine("{\"shipped\":\"" + Eula.Version + "\",\"agreed\":\"" + EulaAgreement.AgreedVersion() +
                        "\",\"needsAgreement\":" + (EulaAgreement.NeedsAgreement() ? "true" : "false") + "}");
      return 0;
    }
    if (argv.Contains("--eula-check")) {
      // The exit code is 0 when no agreement is needed or the user agrees, and 3 when they
      // decline.
      if (!EulaAgreement.NeedsAgreement()) return 0;
      try { SetProcessDPIAware(); } catch { }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // The scale is the screen DPI divided by 96. For example, 144 DPI gives 1.5. It is read
      // after SetProcessDPIAware so the real DPI is returned.
      using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Look.Scale = g.DpiX / 96f;
      var check = new SetupForm(true);
      Application.Run(check);
      return check.Agreed ? 0 : 3;
    }
    if (argv.Contains("--test-task")) {
      // The test task points at the system cmd.exe and uses its own task name.
      string v = Path.Combine(Environment.SystemDirectory, "cmd.exe");
      UpdateTask.Ensure(v, "hitGO Update TEST");   // never touches the toolbar's own task
      return 0;
    }
    if (argv.Contains("--quiet-update")) {
      // A missing or unparsable --after value leaves pid at 0.
      int pid; Int32.TryParse(Value(argv, "--after") ?? "0", out pid);
      return Updater.Apply(pid, argv.Contains("--pretend-bad-start"));
    }
    if (argv.Contains("--cli")) {
      if (!Sys.Sandbox) {
        Console.WriteLine("--cli is for sandbox tests (add --sandbox <folder>). Customers install through the window, which shows the license agreement.");
        return 2;
      }
      Answers a = new Answers { Mode = Value(argv, "--mode") ?? "auto", InstallChrome = !argv.Contains("--no-chrome") };
      FilesRule fr = FilesRule.Find(Installer.ClaudeMdText());
      // The files folder comes from --files first, then from a folder rule found in the
      // installer's markdown text, and otherwise from Documents joined with Config.FilesFolder.
      a.FilesDir = Value(argv, "--files") ?? (fr != null && fr.Folder != null ? fr.Folder : Path.Combine(Sys.Documents, Config.FilesFolder));
      Installer i = new Installer(new ConsoleProgress(), a);
      ApplyTestSwitches(i, argv);
      i.Run();
      return 0;
    }

    try { SetProcessDPIAware(); } catch { }
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Look.Scale = g.DpiX / 96f;
    SetupForm form = new SetupForm();
    string shots = Value(argv, "--shots");
    // Taking pictures returns before Application.Run, so the window is never shown interactively.
    if (shots != null) {
      // Pictures of the window. They never go in the log file.
      Sys.NoLogFile = true;
      Reports.ForPictures = Environment.GetEnvironmentVariable("HITGO_REPORTS") != null;
      form.Shots(shots);
      return 0;
    }
    // The same test switches reach whatever Installer the form hands to this callback.
    form.Configure = inst => ApplyTestSwitches(inst, argv);
    Application.Run(form);
    return 0;
  }

  static void ApplyTestSwitches(Installer inst, List<string> argv) {
    string missing = Value(argv, "--pretend-missing");
    // The list is split on commas and each name is trimmed, so "a, b" adds "a" and "b".
    if (missing != null) foreach (string t in missing.Split(',')) inst.PretendMissing.Add(t.Trim());
    inst.DeclineAdmin = argv.Contains("--decline-admin");
    // A pretended plan only takes effect inside a sandbox.
    if (Sys.Sandbox) inst.PretendPlan = Value(argv, "--pretend-plan");
  }

  static string Value(List<string> argv, string name) {
    int i = argv.IndexOf(name);
    // Only the first occurrence of a switch is used. A switch given as the last token yields null.
    return (i >= 0 && i + 1 < argv.Count) ? argv[i + 1] : null;
  }

  static void Seed() {
    // settings.json and CLAUDE.md only, and only where the sandbox has none yet.
    string real = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
    string home = Path.Combine(Sys.Home, ".claude");
    Directory.CreateDirectory(home);
    foreach (string f in new[] { "settings.json", "CLAUDE.md" })
      if (File.Exists(Path.Combine(real, f)) && !File.Exists(Path.Combine(home, f))) File.Copy(Path.Combine(real, f), Path.Combine(home, f));
  }
}

internal static class Uninstall {
  public static int Run(bool quiet) {
    string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
    // A running exe cannot delete its own file, so when it runs from the install folder it copies
    // itself, and its .config file, to the temp folder. It starts that copy with the same quiet
    // flag and returns 0 straight away.
    if (self.StartsWith(Sys.InstallDir, StringComparison.OrdinalIgnoreCase) && !Sys.Sandbox) {
      string copy = Path.Combine(Path.GetTempPath(), "hitGO-uninstall.exe");
      File.Copy(self, copy, true);
      if (File.Exists(self + ".config")) File.Copy(self + ".config", copy + ".config", true);
      Process.Start(new ProcessStartInfo(copy, "--uninstall" + (quiet ? " --quiet" : "")) { UseShellExecute = false });
      return 0;   // the copy takes over once this program has closed
    }
    string appName = Host.Codex ? "ChatGPT" : "Claude";
    // Answering No returns 1 before anything is touched.
    if (!quiet && MessageBox.Show("Remove hitGO from this computer? " + appName + " stays, and so do the files " + appName + " made.",
                                   "hitGO", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1;

    List<Dictionary<string, object>> records = Record.All();
    // Keeps the earliest markdown-block record for each path, compared without case. This happens
    // before the list is reversed, so it is the record that knows whether the file was created and
    // which separator went before the block. Later records for the same path are skipped because
    // one removal takes out the whole block.
    var firstClaudeMd = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
    foreach (Dictionary<string, object> r in records)
      if (S(r, "type") == "claude-md" && !firstClaudeMd.ContainsKey(S(r, "path"))) firstClaudeMd[S(r, "path")] = r;

    // Reversing keeps the same record objects, so the reference comparison against firstClaudeMd
    // still matches.
    records.Reverse();    // newest first, so nested things unwind in order
    // The toolbar is stopped before any record is undone, so its files are not held open while
    // they are deleted.
    StopToolbar();
    foreach (Dictionary<string, object> r in records) {
      // Each record gets its own try block. A failure is written to the log and the loop moves on
      // to the next record.
      try {
        string type = S(r, "type");
        if (type == "reg") UndoReg(r);
        else if (type == "file") { if (File.Exists(S(r, "path"))) File.Delete(S(r, "path")); }
        else if (type == "dir") { if (Directory.Exists(S(r, "path"))) Files.DeleteTree(S(r, "path")); }
        else if (type == "claude-settings") UndoSettings(r);
        else if (type == "claude-md") { if (firstClaudeMd[S(r, "path")] == r) UndoClaudeMd(r); }
        else if (type == "task") UpdateTask.Remove(S(r, "name"));
      } catch (Exception e) { Sys.Note("uninstall: couldn't undo " + Json.Write(r).Trim() + ": " + e.Message); }
    }

    // These clean-up steps run whatever the records contained.
    Reg.DeleteTree("HKCU", Config.UninstallKey);
    Reg.DeleteValue("HKCU", Config.StartupApprovedKey, "zalriVia");
    try { if (Directory.Exists(Reports.Dir)) Directory.Delete(Reports.Dir, true); } catch { }
    RemoveSearchIndex();
    Record.Clear();
    InstalledFiles.Clear();
    Sys.Note("uninstalled");
    if (!quiet) MessageBox.Show("hitGO has been removed.", "hitGO");
    return 0;
  }

  static void RemoveSearchIndex() {
    // The toolbar's search database. Not a tracked file, but never left behind: it belongs to
    // what was here, and a reinstall starts again. Retried for a moment.
    string dir = Path.Combine(Sys.LocalAppData, @"zalriVia\search");
    // Tries up to five times, one second apart. Only the last failure is logged, and it is never
    // thrown.
    for (int attempt = 0; attempt < 5 && Directory.Exists(dir); attempt++) {
      try { Files.DeleteTree(dir); }
      catch (Exception e) { if (attempt == 4) Sys.Note("uninstall: couldn't remove " + dir + ": " + e.Message); else Thread.Sleep(1000); }
    }
  }

  static string S(Dictionary<string, object> r, string key) {
    // Returns null for a key that is missing or holds null, and otherwise the value's string form.
    object v; return r.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
  }

  static void UndoReg(Dictionary<string, object> r) {
    string hive = S(r, "hive"), key = S(r, "key"), name = S(r, "name");
    // Only per-user (HKCU) registry records are undone. HKLM records are skipped.
    if (hive == "HKLM") return;
    if (Reg.GetString(hive, key, name) != S(r, "after")) return;   // changed since: leave it alone
    // If the value did not exist before, it is deleted. Otherwise the recorded value is written
    // back with its recorded kind.
    bool existed = r.ContainsKey("existed") && r["existed"] is bool && (bool)r["existed"];
    if (!existed) { Reg.DeleteValue(hive, key, name); return; }
    RegistryValueKind kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), S(r, "kind"));
    // A DWord is parsed back to an int, so kind "DWord" with before "1" writes the integer 1.
    // Every other kind is restored as a string.
    object before = kind == RegistryValueKind.DWord ? (object)Int32.Parse(S(r, "before")) : S(r, "before");
    Reg.Set(hive, key, name, before, kind);
  }

  static void UndoSettings(Dictionary<string, object> r) {
    string path = S(r, "path");
    if (!File.Exists(path)) return;
    Dictionary<string, object> doc = Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
    if (doc == null || !doc.ContainsKey("permissions")) return;
    Dictionary<string, object> p = doc["permissions"] as Dictionary<string, object>;
    if (p == null) return;

    object mode;
    // defaultMode goes back only while it still equals the mode setup wrote. A null modeBefore
    // removes the key instead.
    if (p.TryGetValue("defaultMode", out mode) && Convert.ToString(mode) == S(r, "modeAfter")) {
      if (S(r, "modeBefore") == null) p.Remove("defaultMode"); else p["defaultMode"] = S(r, "modeBefore");
    }
    string added = S(r, "addedDirectory");
    object dirs;
    // Removes the added folder without regard to case and keeps every non-string entry as it was.
    // This only runs when the parsed array is an object[].
    if (added != null && p.TryGetValue("additionalDirectories", out dirs) && dirs is object[]) {
      List<object> keep = new List<object>();
      foreach (object d in (object[])dirs)
        if (!(d is string) || !String.Equals((string)d, added, StringComparison.OrdinalIgnoreCase)) keep.Add(d);
      p["additionalDirectories"] = keep.ToArray();
    }
    // The file is rewritten whenever a permissions object exists, even when neither change
    // applied.
    Files.WriteAtomic(path, Json.Write(doc));
  }

  static void UndoClaudeMd(Dictionary<string, object> r) {
    string path = S(r, "path");
    if (!File.Exists(path)) return;
    string text = File.ReadAllText(path);
    const string start = Config.ClaudeMdStart;
    const string end = Config.ClaudeMdEnd;
    // Uses the first start marker and the first end marker. If the start is missing or the end
    // comes before it, the file is left as it is.
    int before = text.IndexOf(start, StringComparison.Ordinal);
    int after = text.IndexOf(end, StringComparison.Ordinal);
    if (before < 0 || after < before) return;
    string beforeText = text.Substring(0, before);
    string sep = S(r, "separator") ?? "";
    // Also removes the separator that setup placed before the block. For example, "notes\n\n"
    // followed by the block, with separator "\n\n", leaves "notes".
    if (sep.Length > 0 && beforeText.EndsWith(sep)) beforeText = beforeText.Substring(0, beforeText.Length - sep.Length);
    text = beforeText + text.Substring(Installer.BlockEnd(text, after));
    bool created = r.ContainsKey("created") && r["created"] is bool && (bool)r["created"];
    // A file that setup created and that is now empty is deleted rather than left behind.
    if (created && text.Length == 0) { File.Delete(path); return; }
    Files.WriteAtomic(path, text);
  }

  static void StopToolbar() {
    // Returns at once inside a sandbox, so the installed toolbar is never stopped by a test run.
    if (Sys.Sandbox) return;      // one test never stops what the customer installed
    string me = Path.Combine(Sys.InstallDir, Config.ToolbarExe);
    foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Config.ToolbarExe))) {
      string path = "";
      // Reading MainModule can throw, and then the path stays empty and the process is skipped.
      // Only processes whose path equals the install path are stopped.
      try { path = p.MainModule.FileName; } catch { }
      if (!String.Equals(path, me, StringComparison.OrdinalIgnoreCase)) continue;
      // Asks the toolbar to exit with /exit and waits up to 4 seconds. If the process is still
      // running after another 4 seconds, it is killed.
      try { Process.Start(me, "/exit").WaitForExit(4000); } catch { }
      if (!p.WaitForExit(4000)) { try { p.Kill(); } catch { } }
    }
    Runner.Stop(5000, true);
  }
}

/* Remembers what each row reached and what was offered, so a failure layout reuses them
   instead of asking again. */
internal class Tap : IProgress {
  readonly IProgress inner;
  public readonly List<string> Order = new List<string>();
  public readonly Dictionary<string, string> Titles = new Dictionary<string, string>();
  public readonly Dictionary<string, string> Details = new Dictionary<string, string>();
  public readonly Dictionary<string, RowState> States = new Dictionary<string, RowState>();
  public readonly List<string> Fixes = new List<string>();
  public Tap(IProgress inner) { this.inner = inner; }
  /// <summary>
  /// Every Row call appends to Order, so an id registered twice appears twice. Each call resets the
  /// row's state to Waiting.
  /// </summary>
  public void Row(string id, string title) { Order.Add(id); Titles[id] = title; States[id] = RowState.Waiting; inner.Row(id, title); }
  /// <summary>
  /// A Working update with no detail keeps the earlier detail. Any other update overwrites it, even
  /// with null.
  /// </summary>
  public void State(string id, RowState state, string detail) { States[id] = state; if (detail != null || state != RowState.Working) Details[id] = detail; inner.State(id, state, detail); }
  /// <summary>
  /// Stores the fix text together with the link it opens, if there is one.
  /// </summary>
  public void Fix(string id, string text, string uri) { Fixes.Add(text + (uri != null ? " (GO! opens " + uri + ")" : "")); inner.Fix(id, text, uri); }
  /// <summary>
  /// The interactive calls are passed straight to the wrapped progress, and nothing is recorded for
  /// them.
  /// </summary>
  public string PickMic(List<Mic> mics) { return inner.PickMic(mics); }
  public bool WaitForSignIn(Func<bool> signedIn) { return inner.WaitForSignIn(signedIn); }
  public bool WaitUntil(string title, string text, Func<bool> done) { return inner.WaitUntil(title, text, done); }
  public bool Ask(string title, string text) { return inner.Ask(title, text); }
}
