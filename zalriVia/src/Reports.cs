using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

//   Sending a report. zalriVia-Setup.exe, which sits beside the toolbar, makes and sends it. The
// toolbar's side is small: it picks out its own part of its log, hands it over, and says what
// came back.
static class Reports {
  public const string HasSentence = "It has zalriVia's own logs and which Windows and Claude this is, never your files, chats or passwords.";
  public const string Sending = "Sending the report...";
  public const string Sent = "Sent. Thank you, it helps us fix it.";
  public const string Later = "zalriVia couldn't reach its server just now, so it will send the report the next time zalriVia starts.";
  public const string Failed = "zalriVia couldn't make the report this time.";

  static string ExeDir {
    get { return Path.GetDirectoryName(Application.ExecutablePath); }
  }
  static string Setup {
    get { return Path.Combine(ExeDir, "zalriVia-Setup.exe"); }
  }
  static string Folder {
    get {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                          "zalriVia", "reports");
    }
  }
  static string SettingsFile {
    get { return Path.Combine(Folder, "settings.json"); }
  }
  static string CrashFile {
    get { return Path.Combine(Folder, "toolbar-crash.txt"); }
  }
  static string LogFile {
    get { return Path.Combine(Path.GetTempPath(), "ClaudeToolbar.log"); }
  }

  // Whether this build can send reports, as zalriVia-Setup.exe answered at start.
  public static bool On { get; private set; }

  public static bool Always {
    get {
      try {
        // Any failure to read or match counts as off, so a damaged or missing settings file never
        // turns automatic sending on.
        return File.Exists(SettingsFile)
          && Regex.IsMatch(File.ReadAllText(SettingsFile), "\"always\"\\s*:\\s*true");
      } catch { return false; }
    }
    set {
      try {
        Directory.CreateDirectory(Folder);
        // Written to a side file first and then swapped in, so a failure partway leaves the old
        // setting whole; File.Replace needs the target to exist, which is why a first save moves
        // the file instead.
        File.WriteAllText(SettingsFile + ".tmp", "{\"always\": " + (value ? "true" : "false") + "}");
        if (File.Exists(SettingsFile)) File.Replace(SettingsFile + ".tmp", SettingsFile, null);
        else File.Move(SettingsFile + ".tmp", SettingsFile);
      } catch { }
    }
  }

  // So the next start knows the toolbar ended badly and can offer the report. Never throws.
  public static void RecordCrash(Exception ex) {
    try {
      Directory.CreateDirectory(Folder);
      // The first line is the local time and the rest is the exception chain; TakeCrash hands the
      // whole text on as it stands.
      File.WriteAllText(CrashFile,
        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + Describe(ex));
    } catch { }
  }

  // The exception's own type, part of the message, and where it happened. Without the message a
  // dialog says something unhelpful like "Object reference not set to an instance of an object",
  // which could be anything. Up to four exceptions down the chain of inner ones.
  static string Describe(Exception ex) {
    var sb = new StringBuilder();
    // Stops after four exceptions, so a long inner chain cannot grow the report without bound;
    // each level adds its header line and only the frame lines that start with "at ".
    for (int i = 0; ex != null && i < 4; ex = ex.InnerException, i++) {
      if (i > 0) sb.AppendLine("Caused by:");
      sb.AppendLine(ex.GetType().FullName + ": " + Cap(ex.Message));
      foreach (string raw in (ex.StackTrace ?? "").Split('\n')) {
        string line = raw.Trim();
        if (line.StartsWith("at ")) sb.AppendLine("   " + line);
      }
    }
    return sb.ToString();
  }
  static string Cap(string s) {
    // Newlines are flattened first so a multi-line message stays on one line and cannot pass for a
    // stack frame; a 250-character message becomes its first 200 characters plus "...".
    s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
    return s.Length > 200 ? s.Substring(0, 200) + "..." : s;
  }

  // Read once and then removed, so a crash is only asked about once.
  public static string TakeCrash() {
    try {
      if (!File.Exists(CrashFile)) return null;
      // Deleted right after reading: if the delete throws, null comes back even though the text
      // was read, and the file stays for the next start.
      string t = File.ReadAllText(CrashFile);
      File.Delete(CrashFile);
      return t;
    } catch { return null; }
  }

  // Lines that are about zalriVia itself. The toolbar writes straight into the user's TEMP folder
  // and that log has lived past more than one version, so it is never sent whole.
  static readonly string[] SafeLines = {
    "launched ", "couldn't launch ", "switch: ", "toolbar needs ", "locked: ", "unlocked: ",
    "connectors: ", "daily ideas: started", "my life sidebar: ", "reports: ", "tokens: check-in ",
    "first start: ", "host: "
  };
  static readonly Regex Stamp = new Regex(@"^(\d\d:\d\d:\d\d\.\d{3}) (.*)$");

  // Only the lines known to be safe are copied. The error a crash left in the log is kept, with
  // its message capped and the stack lines that follow it.
  static string SafeLogCopy() {
    var keep = new List<string>();
    try {
      if (File.Exists(LogFile)) {
        bool crash = false;
        foreach (string raw in File.ReadAllLines(LogFile)) {
          Match m = Stamp.Match(raw);
          // A line without a timestamp is kept only as a stack frame of an error just kept; any
          // other unstamped line is dropped, and the next stamped line ends the run.
          if (!m.Success) { if (crash && raw.Trim().StartsWith("at ")) keep.Add("   " + raw.Trim()); continue; }
          crash = false;
          string when = m.Groups[1].Value, msg = m.Groups[2].Value;
          // Only the part before the first ": " and the part before the second are kept whole;
          // what follows is capped, so "ShowCard failed: X: long text" keeps "ShowCard failed: X:
          // " plus at most 200 characters.
          if (msg.StartsWith("Unhandled error") || msg.StartsWith("ShowCard failed: ")) {
            int i = msg.IndexOf(": ");
            string rest = i < 0 ? "" : msg.Substring(i + 2);
            int j = rest.IndexOf(": ");
            keep.Add(when + " " + (i < 0 ? msg : msg.Substring(0, i)) + ": "
              + (j < 0 ? Cap(rest) : rest.Substring(0, j) + ": " + Cap(rest.Substring(j + 2))));
            crash = true;
            continue;
          }
          // Only the fixed prefix is kept; whatever the line said after "skipped" is never copied.
          if (msg.StartsWith("my life sidebar: skipped")) { keep.Add(when + " my life sidebar: skipped"); continue; }
          string shortForm = ShortForm(msg);
          // Short forms are checked before the plain prefix list, because "launched ", "switch: "
          // and "connectors: " are also on that list and would otherwise be copied whole.
          if (shortForm != null) { keep.Add(when + " " + shortForm); continue; }
          foreach (string safe in SafeLines) {
            // A kept line is cut at 400 characters after the timestamp.
            if (msg.StartsWith(safe)) { keep.Add(when + " " + (msg.Length > 400 ? msg.Substring(0, 400) : msg)); break; }
          }
        }
      }
    } catch { }
    // Keeps only the newest 3000 lines by dropping from the start.
    if (keep.Count > 3000) keep.RemoveRange(0, keep.Count - 3000);
    string path = Path.Combine(Path.GetTempPath(), "zalriVia-report-toolbar-log.txt");
    // Outside the try, so a failure to write the copy throws to the caller.
    File.WriteAllLines(path, keep);
    return path;
  }

  // A launch line is cut at its first ": " after the verb, so what follows never goes out.
  static string ShortForm(string msg) {
    foreach (string verb in new[] { "launched ", "couldn't launch " }) {
      if (msg.StartsWith(verb)) {
        // The search starts after the verb, so a ": " inside the verb itself cannot end the cut
        // early.
        int c = msg.IndexOf(": ", verb.Length);
        return c < 0 ? msg : msg.Substring(0, c);
      }
    }
    if (msg.StartsWith("switch: ") && !msg.StartsWith("switch: a feature closed")
        && msg.Contains(" took the focus"))
      return "switch: another app took the focus; giving it back to Claude";
    if (msg.StartsWith("connectors: check failed")) return "connectors: check failed";
    return null;
  }

  public enum Result { Sent, Later, Off, Failed }

  // Runs the zalriVia-Setup.exe beside this toolbar, without a console, and reads what it prints.
  static int Run(string args, out string output) {
    output = "";
    if (!File.Exists(Setup)) return -1;
    var info = new ProcessStartInfo(Setup, args) {
      UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
    };
    using (var p = Process.Start(info)) {
      // Output is read while waiting rather than after, so a child filling the pipe cannot stall
      // both sides until the timeout.
      Task<string> reading = p.StandardOutput.ReadToEndAsync();
      // After two minutes the helper is killed and treated the same as a missing one.
      if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } return -1; }
      output = reading.Result.Trim();
      return p.ExitCode;
    }
  }

  // Asks zalriVia-Setup.exe once, in the background, whether reports can be sent. ready(true) if
  // they will go; log says what it found.
  public static void Start(Action<bool> ready, Action<string> log) {
    ThreadPool.QueueUserWorkItem(delegate {
      string output;
      int code = -1;
      // Exit code 2 means reports are off in this build, and -1 means no helper or a timeout; any
      // other code counts as on.
      try { code = Run("--send-reports", out output); log("reports: " + (code == -1 ? "no zalriVia-Setup.exe" : code == 2 ? "off in this build" : "on, " + FirstLine(output))); }
      catch (Exception ex) { log("reports: couldn't check (" + ex.GetType().Name + ")"); }
      // Set even when the check threw, in which case code is still -1 and reports stay off.
      On = (code != -1 && code != 2);
      ready(On);
    });
  }

  static string FirstLine(string s) {
    int c = s.IndexOf('\n');
    return (c < 0 ? s : s.Substring(0, c)).Trim();
  }

  public static Result Make(string kind, string summary, string crash, bool always, bool preview,
                           out string previewPath) {
    previewPath = null;
    string log = SafeLogCopy();
    string crashCopy = null;
    // kind and the flags go in unquoted; only the summary and the file arguments pass through
    // Quote.
    string args = "--make-report " + kind + " --summary " + Quote(summary);
    args += " --file " + Quote("zalrivia-toolbar.log=" + log);
    if (crash != null) {
      crashCopy = Path.Combine(Path.GetTempPath(), "zalriVia-report-crash.txt");
      File.WriteAllText(crashCopy, crash);
      args += " --file " + Quote("crash.txt=" + crashCopy);
    }
    if (always) args += " --always";
    if (preview) args += " --preview";
    string output;
    int code;
    try { code = Run(args, out output); }
    finally {
      // The temporary copies are removed even when Run throws, and before any result is read, so a
      // copy never outlives the call.
      try { File.Delete(log); if (crashCopy != null) File.Delete(crashCopy); } catch { }
    }
    if (code == 2) return Result.Off;
    if (code != 0) return Result.Failed;
    if (preview) {
      // the last line of the helper's output that names a file which is really there is the
      // report to show.
      foreach (string line in output.Split('\n')) {
        if (File.Exists(line.Trim())) previewPath = line.Trim();
      }
      // With a preview, Sent only means a file to show was found; nothing was sent.
      return previewPath == null ? Result.Failed : Result.Sent;
    }
    // Needs a count of at least one after "sent" or "waiting"; "sent 0" falls through to Failed.
    if (Regex.IsMatch(output, @"\bsent [1-9]")) return Result.Sent;
    if (Regex.IsMatch(output, @"\bwaiting [1-9]")) return Result.Later;
    return Result.Failed;
  }

  /// <summary>
  /// Quoting for the Windows command line: backslashes are doubled only when a quote follows them
  /// or the string ends, so a\"b becomes "a\\\"b" and a trailing \ becomes \\ before the closing
  /// quote.
  /// </summary>
  static string Quote(string a) {
    var sb = new StringBuilder("\"");
    int slashes = 0;
    foreach (char ch in a ?? "") {
      if (ch == '\\') { slashes++; continue; }
      sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
      sb.Append(ch);
      slashes = 0;
    }
    sb.Append('\\', slashes * 2);
    return sb.Append('"').ToString();
  }
}

// The "send a report?" dialog. Styled like the rest of the toolbar (custom-drawn, antialiased),
// never the system message box: a grey Windows popup under a calm window reads as somebody
// else's problem. Send runs in the background so the pane never stops working while it waits.
class ReportBox : Form {
  readonly string crash;
  readonly TextBox what;
  readonly CheckBox always;
  readonly Label status;
  readonly Button send, cancel, peek;
  readonly float scale;

  int Px(float v) { return (int)Math.Round(v * scale); }

  public ReportBox(string crash, float scale, Rectangle over) {
    this.crash = crash;
    this.scale = scale;
    Text = "zalriVia";
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    StartPosition = FormStartPosition.Manual;
    AutoScaleMode = AutoScaleMode.None;
    BackColor = Color.White;
    TopMost = true;
    KeyPreview = true;
    // This is the app's own small window, not a Windows prompt, so it uses the app's font at
    // the same size the menu's rows have, instead of the system message font.
    Font = new Font("Segoe UI", 14f * scale, FontStyle.Regular, GraphicsUnit.Pixel);

    int pad = Px(26f), width = Px(520f), w = width - pad * 2, y = pad;
    var head = new Label {
      Text = crash != null ? "zalriVia quit unexpectedly last time." : "Send zalriVia a report?",
      Font = new Font("Segoe UI Semibold", 19f * scale, FontStyle.Regular, GraphicsUnit.Pixel),
      ForeColor = Color.FromArgb(28, 28, 30),
      AutoSize = false, Location = new Point(pad, y)
    };
    {
      Size sz = TextRenderer.MeasureText(head.Text, head.Font, new Size(w, 0), TextFormatFlags.WordBreak);
      head.Size = new Size(w, sz.Height);
    }
    Controls.Add(head);
    y = head.Bottom + Px(10f);
    // A crash says what already happened, so it asks rather than tells.
    var note = new Label {
      Text = crash != null
        ? "Send zalriVia a report so we can fix it? " + Reports.HasSentence
        : "It helps us fix what went wrong. " + Reports.HasSentence,
      ForeColor = Color.FromArgb(60, 60, 64), AutoSize = false,
      Location = new Point(pad, y)
    };
    {
      Size sz = TextRenderer.MeasureText(note.Text, Font, new Size(w, 0), TextFormatFlags.WordBreak);
      note.Size = new Size(w, sz.Height);
    }
    Controls.Add(note);
    y = note.Bottom + Px(16f);

    if (crash == null) {
      var whatLbl = new Label { Text = "What happened? (you can leave this empty)", AutoSize = true,
                                Location = new Point(pad, y), ForeColor = Color.FromArgb(60, 60, 64) };
      Controls.Add(whatLbl);
      y += Px(24f);
      // An example is worth more than rules: it shows what is meant by private. Smaller than
      // everything else, like the other notes.
      var warn = new Label {
        Text = "Please don't include health, money or other private details.",
        AutoSize = false, Location = new Point(pad, y),
        ForeColor = Color.FromArgb(120, 120, 126),
        Font = new Font("Segoe UI", 12.5f * scale, FontStyle.Regular, GraphicsUnit.Pixel)
      };
      {
        Size sz = TextRenderer.MeasureText(warn.Text, warn.Font, new Size(w, 0), TextFormatFlags.WordBreak);
        warn.Size = new Size(w, sz.Height);
      }
      Controls.Add(warn);
      y = warn.Bottom + Px(6f);
      what = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical,
                           Location = new Point(pad, y), Size = new Size(w, Px(96f)), MaxLength = 2000 };
      Controls.Add(what);
      y = what.Bottom + Px(14f);
    }

    always = new CheckBox { Text = "Always send reports without asking.", AutoSize = true,
                            Location = new Point(pad, y), Checked = crash == null && Reports.Always };
    Controls.Add(always);
    y = always.Bottom + Px(12f);

    status = new Label { Text = "", AutoSize = false, Location = new Point(pad, y),
                         Size = new Size(w, Px(44f)), ForeColor = Color.FromArgb(60, 60, 64) };
    Controls.Add(status);
    y = status.Bottom + Px(8f);

    int bh = Px(38f);
    send = MakeButton("Send Report", true);
    cancel = MakeButton(crash != null ? "Don't Send" : "Cancel", false);
    peek = MakeButton("What's in It", false);
    send.Location = new Point(width - pad - send.Width, y);
    cancel.Location = new Point(send.Left - Px(10f) - cancel.Width, y);
    peek.Location = new Point(pad, y);
    foreach (Button b in new[] { send, cancel, peek }) { b.Height = bh; Controls.Add(b); }
    AcceptButton = send;
    CancelButton = cancel;
    send.Click += delegate { Go(false); };
    peek.Click += delegate { Go(true); };
    cancel.Click += delegate { Close(); };
    ClientSize = new Size(width, y + bh + pad);

    // On the window that has the app, not at the edge of the screen. My Life and the sidebar are
    // left/right slices of a monitor; a dialog in the middle of that, off the window, read as lost.
    if (over.Width <= 0) over = Screen.PrimaryScreen.WorkingArea;
    Location = new Point(over.X + (over.Width - Width) / 2,
                         over.Y + Math.Max(0, (over.Height - Height) / 3));
  }

  Button MakeButton(string text, bool primary) {
    var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
                         Cursor = Cursors.Hand };
    // the app's buttons: the dialog's own size everywhere, and a width that follows the words
    // instead of the default 75px that a real button has (which left "What's in It" cut off)
    b.Font = new Font("Segoe UI Semibold", 14f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
    // 34 scaled pixels of room around the measured text.
    b.Width = TextRenderer.MeasureText(text, b.Font).Width + Px(34f);
    b.BackColor = primary ? Color.FromArgb(0, 95, 184) : Color.FromArgb(253, 253, 253);
    b.ForeColor = primary ? Color.White : Color.FromArgb(28, 28, 30);
    b.FlatAppearance.BorderColor = primary ? Color.FromArgb(0, 95, 184) : Color.FromArgb(205, 205, 210);
    return b;
  }

  void Go(bool preview) {
    string summary = crash != null ? "zalriVia quit unexpectedly"
      : (what.Text.Trim().Length > 0 ? what.Text.Trim() : "Sent from the menu");
    bool alwaysOn = always.Checked;
    if (!preview) {
      // Only turned on here, never off; a preview never changes the setting.
      if (alwaysOn) Reports.Always = true;
    }
    foreach (Button b in new[] { send, cancel, peek }) b.Enabled = false;
    if (!preview) status.Text = Reports.Sending;
    ThreadPool.QueueUserWorkItem(delegate {
      string path;
      Reports.Result r;
      try { r = Reports.Make(crash != null ? "crash" : "manual", summary, crash, alwaysOn, preview, out path); }
      catch { r = Reports.Result.Failed; path = null; }
      try {
        // BeginInvoke throws if the window is already closed, which the catch absorbs so the
        // worker thread ends quietly.
        BeginInvoke((MethodInvoker)delegate {
          foreach (Button b in new[] { send, cancel, peek }) b.Enabled = true;
          if (preview) {
            // A preview puts the buttons back and opens the file in its default program; nothing
            // is sent and the status line stays as it was.
            if (path != null) ClaudeLauncher.Open(path);
            return;
          }
          status.Text = r == Reports.Result.Sent ? Reports.Sent
            : r == Reports.Result.Later ? Reports.Later
            : Reports.Failed;
          // After a real attempt only Close is left, so the same report cannot go twice from one
          // dialog.
          send.Enabled = peek.Enabled = false;
          cancel.Text = "Close";
          if (r == Reports.Result.Sent) {
            var t = new System.Windows.Forms.Timer { Interval = 2500 };
            t.Tick += delegate { t.Stop(); Close(); };
            t.Start();
          }
        });
      } catch { }
    });
  }
}
