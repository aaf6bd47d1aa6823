using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// An agent's last report, over Claude's window (centred when there is none): its name, result and
/// needs-you line, the report itself, the files it made, a button per guided tool its catalog entry
/// links, and a button to talk it over in Claude. Opened is true once the window has handed the
/// person on to a tool or the chat.
/// </summary>
internal class ReportWindow : Form
{
  public string SnapshotPath;
  public bool Opened;

  static readonly Color Bg = Color.FromArgb(248, 248, 249), Card = Color.FromArgb(253, 253, 253), Ink = Color.FromArgb(28, 28, 30),
    Ink2 = Color.FromArgb(90, 90, 96), Line = Color.FromArgb(214, 214, 218), Orange = Color.FromArgb(196, 92, 0);

  readonly Agent agent;
  readonly Rectangle claudeBounds;
  readonly float scale;
  readonly Label note = new Label();

  public ReportWindow(string id, Rectangle claudeBounds, float scale)
  {
    agent = Store.Find(Store.Read(), id) ?? new Agent { id = id, name = "Agent" };
    this.scale = scale > 0 ? scale : 1f;
    Rectangle area = Screen.PrimaryScreen.WorkingArea;
    this.claudeBounds = claudeBounds.IsEmpty
      ? new Rectangle(area.Left + (area.Width - Math.Min(1280, area.Width)) / 2, area.Top + (area.Height - Math.Min(860, area.Height)) / 2, Math.Min(1280, area.Width), Math.Min(860, area.Height))
      : claudeBounds;

    Text = agent.name + " - zalriVia";
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.Manual;
    AutoScaleMode = AutoScaleMode.None;
    BackColor = Bg;
    KeyPreview = true;
    Bounds = this.claudeBounds;

    var column = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Bg,
      Dock = DockStyle.Fill, Padding = new Padding(Px(48), Px(32), Px(48), Px(32)) };
    int width = Math.Min(Px(760), Width - Px(96));
    column.Controls.Add(Words(agent.name, Px(26), FontStyle.Bold, Ink, width));
    column.Controls.Add(Words(agent.result ?? "I haven't run yet.", Px(17), FontStyle.Bold, Ink, width));
    if (!string.IsNullOrEmpty(agent.needsYou)) column.Controls.Add(Words("Needs you: " + agent.needsYou, Px(15), FontStyle.Regular, Orange, width));

    var report = new TextBox { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Card, ForeColor = Ink,
      Font = new Font("Segoe UI", Px(14), GraphicsUnit.Pixel), ScrollBars = ScrollBars.Vertical, Width = width, Height = Px(320),
      Text = ReportBody(agent.lastRunFolder).Replace("\n", "\r\n"), Margin = new Padding(0, Px(12), 0, Px(12)), TabStop = false };
    column.Controls.Add(Framed(report));

    if (agent.lastFiles != null && agent.lastFiles.Count > 0)
    {
      column.Controls.Add(Words("What I made", Px(15), FontStyle.Bold, Ink, width));
      foreach (string file in agent.lastFiles)
      {
        string f = file;
        var link = new LinkLabel { Text = Path.GetFileName(f), AutoSize = true, Font = new Font("Segoe UI", Px(14), GraphicsUnit.Pixel), LinkColor = Color.FromArgb(0, 95, 184) };
        link.LinkClicked += delegate { Shell(f); };
        column.Controls.Add(link);
      }
    }

    var buttons = new FlowLayoutPanel { AutoSize = true, BackColor = Bg, Margin = new Padding(0, Px(16), 0, 0) };
    foreach (var tool in ToolLinks(agent.catalogId))
    {
      string toolId = tool.Key;
      buttons.Controls.Add(Action(tool.Value, delegate
      {
        string context = ContextFile(agent, agent.lastRunFolder, toolId);
        if (ToolsLauncher.Open(toolId, this.claudeBounds, this.scale, context)) { Opened = true; Close(); }
        else note.Text = "That tool couldn't open. Please try again.";
      }));
    }
    buttons.Controls.Add(Action("Talk it over in Claude", delegate { Talk(); }));
    buttons.Controls.Add(Action("Close", delegate { Close(); }));
    column.Controls.Add(buttons);
    note.AutoSize = true;
    note.ForeColor = Orange;
    note.Font = new Font("Segoe UI", Px(14), GraphicsUnit.Pixel);
    column.Controls.Add(note);
    Controls.Add(column);
  }

  int Px(float v) { return (int)Math.Round(v * scale); }

  static Label Words(string text, int px, FontStyle style, Color color, int width)
  {
    return new Label { Text = text, ForeColor = color, Font = new Font("Segoe UI", px, style, GraphicsUnit.Pixel),
      MaximumSize = new Size(width, 0), AutoSize = true, Margin = new Padding(0, 0, 0, px / 2) };
  }

  /// <summary>A rounded card around a control, in the suite's card look.</summary>
  Control Framed(Control inner)
  {
    int pad = Px(14);
    var card = new Panel { Size = new Size(inner.Width + pad * 2, inner.Height + pad * 2), BackColor = Bg, Margin = inner.Margin };
    inner.Location = new Point(pad, pad);
    inner.Margin = Padding.Empty;
    card.Controls.Add(inner);
    card.Paint += (o, e) =>
    {
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      using (GraphicsPath p = Ui.Round(new RectangleF(0, 0, card.Width - 1, card.Height - 1), Px(10)))
      using (var fill = new SolidBrush(Card))
      using (var pen = new Pen(Line))
      { e.Graphics.FillPath(fill, p); e.Graphics.DrawPath(pen, p); }
    };
    return card;
  }

  Button Action(string text, EventHandler click)
  {
    var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Ink,
      Font = new Font("Segoe UI", Px(14), FontStyle.Bold, GraphicsUnit.Pixel), Padding = new Padding(Px(10), Px(4), Px(10), Px(4)),
      Margin = new Padding(0, 0, Px(10), 0) };
    b.FlatAppearance.BorderColor = Line;
    b.Click += click;
    return b;
  }

  void Talk()
  {
    bool charged;
    string err = ClaudeApp.OpenConversation(agent.lastSessionId, Store.AgentDir(agent.id), out charged);
    if (err != null) { note.Text = err; return; }
    if (charged) Tokens.Charge("agents.discuss");
    Opened = true;
    Close();
  }

  /// <summary>Opens a file the agent made with the program the shell has for it.</summary>
  static void Shell(string target)
  {
    try
    {
      // Mono reaches the shell's handler only as xdg-open by name.
      Process.Start(Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("xdg-open", ClaudeApp.Join(new[] { target }))
                                                         : new ProcessStartInfo(target) { UseShellExecute = true });
    }
    catch { }
  }

  protected override void OnKeyDown(KeyEventArgs e)
  {
    if (e.KeyCode == Keys.Escape) { Close(); return; }
    base.OnKeyDown(e);
  }

  protected override void OnShown(EventArgs e)
  {
    base.OnShown(e);
    Activate();
    if (SnapshotPath == null) return;
    // A snapshot is taken of the screen once the window has painted, and then it closes.
    var later = new Timer { Interval = 400 };
    later.Tick += delegate
    {
      later.Stop();
      using (var bmp = new Bitmap(Width, Height))
      {
        using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, Size);
        bmp.Save(SnapshotPath, System.Drawing.Imaging.ImageFormat.Png);
      }
      Close();
    };
    later.Start();
  }

  /// <summary>The report of a run, without its RESULT and NEEDS YOU lines.</summary>
  static string ReportBody(string runFolder)
  {
    try
    {
      string file = runFolder == null ? null : Path.Combine(runFolder, "report.md");
      if (file == null || !File.Exists(file)) return "There is no report yet.";
      string result, needs, body;
      Worker.SplitReport(File.ReadAllText(file, Encoding.UTF8), out result, out needs, out body);
      return body;
    }
    catch { return "The report couldn't be read."; }
  }

  /// <summary>The tools the agent's catalog entry links, by tool id, with their button labels.</summary>
  static List<KeyValuePair<string, string>> ToolLinks(string catalogId)
  {
    var links = new List<KeyValuePair<string, string>>();
    var pack = Program.CatalogAgent(catalogId);
    object o;
    if (pack == null || !pack.TryGetValue("toolLinks", out o) || !(o is object[])) return links;
    foreach (object x in (object[])o)
    {
      var l = x as Dictionary<string, object>;
      if (l != null && l.ContainsKey("tool") && l["tool"] is string)
        links.Add(new KeyValuePair<string, string>((string)l["tool"], l.ContainsKey("label") && l["label"] is string ? (string)l["label"] : (string)l["tool"]));
    }
    return links;
  }

  /// <summary>
  /// Writes what a tool starts from: the agent, its result and report, and for a tool id, that
  /// tool's findings from the run's items.json. Returns the file's path, or null when there is no
  /// run to take it from.
  /// </summary>
  public static string ContextFile(Agent a, string runFolder, string toolId)
  {
    if (a == null || string.IsNullOrEmpty(runFolder) || !Directory.Exists(runFolder)) return null;
    try
    {
      var context = new Dictionary<string, object> {
        { "agent", a.name }, { "result", a.result }, { "needsYou", a.needsYou }, { "report", ReportBody(runFolder) }, { "files", a.lastFiles } };
      string items = Path.Combine(runFolder, "items.json");
      if (!string.IsNullOrEmpty(toolId))
      {
        context["tool"] = toolId;
        var all = File.Exists(items) ? Store.Json().DeserializeObject(File.ReadAllText(items, Encoding.UTF8)) as Dictionary<string, object> : null;
        context["items"] = all != null && all.ContainsKey(toolId) ? all[toolId] : new object[0];
      }
      string path = Path.Combine(runFolder, "context-" + (string.IsNullOrEmpty(toolId) ? "report" : Worker.Safe(toolId)) + ".json");
      File.WriteAllText(path, Store.Json().Serialize(context), new UTF8Encoding(false));
      return path;
    }
    catch { return null; }
  }
}
