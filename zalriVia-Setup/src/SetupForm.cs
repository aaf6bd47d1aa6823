/*
 * Runs a setup window through three pages in order: a license page, a permission page that gathers
 * answers, and a progress page shown while an Installer runs on a background thread. After that it
 * shows a last page, or hands straight over to sign-in and More Setup. The installer reports back
 * through the public methods Row, State, Fix, WaitUntil, PickMic, Ask and BringBack, which all
 * marshal onto the UI thread through OnUi; the asking ones block the worker on a ManualResetEvent
 * until the person answers. The shared goAction delegate decides what GO! does on each page, and
 * is replaced as each page is built. Closing while the install runs asks first and then ends the
 * process, while Shots draws every page with made-up steps and saves PNG files without installing
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

// The whole setup screen, plus the routines that fill it in while it installs.
internal class SetupForm : Form, IProgress
{
    // ----- what the page shows -----------------------------------------------------
    private class RowItem { public string Id, Title, Detail; public RowState State; }

    /// <summary>
    /// Field order must stay left, top, right, bottom, because GetWindowRect fills these four ints
    /// by position.
    /// </summary>
    private struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// These user32 calls let Place centre over the Claude window, and let ClaudeInFront and
    /// HandFocusToClaude find or change the foreground window.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);

    /// <summary>
    /// Filled in across the pages: EulaVersion when GO! is pressed on the license page, FilesDir on
    /// the permission page, and Mode and InstallChrome in StartInstall, just before the Installer
    /// is given it.
    /// </summary>
    private readonly Answers answers = new Answers();
    private readonly Panel body = new Panel();
    private readonly Panel foot = new Panel();
    private readonly LinkButton cancel;
    private readonly GoButton go = new GoButton();
    private readonly List<RowItem> rows = new List<RowItem>();
    /// <summary>
    /// Pairs of a message and an optional URI, in the order Fix was called; any entry here forces
    /// the full last page, and an entry with a URI gets its own GO! button.
    /// </summary>
    private readonly List<KeyValuePair<string, string>> fixes = new List<KeyValuePair<string, string>>();
    public Installer Worker;
    /// <summary>
    /// Runs in StartInstall after the Installer is built and before its thread starts, so anything
    /// it swaps in is used for the whole run.
    /// </summary>
    public Action<Installer> Configure;     // lets the tests fake the tools Install uses
    private Thread thread;
    /// <summary>
    /// StartInstall sets working and ShowFinished clears it, setting finished at the same moment;
    /// OnFormClosing asks about stopping only while working is set and finished is not.
    /// </summary>
    private bool finished;
    private bool working;
    private readonly bool eulaOnly;
    public bool Agreed;
    /// <summary>
    /// Replaced by each page, so one GO! button means agree, start, sign in or open More Setup
    /// depending on where the person is.
    /// </summary>
    private Action goAction;
    /// <summary>
    /// Left as an empty array on Codex, so the loop in StartInstall finds nothing checked and
    /// answers.Mode keeps whatever default Answers gives it.
    /// </summary>
    private RadioButton[] modes;
    private Label filesLabel;
    private CheckBox chromeBox;
    private Panel rowsPanel;
    private Card actionCard;
    private Label progressHeading;
    /// <summary>
    /// When set, BringBack does nothing, PickMic and Ask return at once, ShowFinished always builds
    /// the last page, and closing does not move focus.
    /// </summary>
    public bool ShotMode;                   // the tests drive this screen, and never install

    /// <summary>
    /// With no argument the full setup runs; passing true shows only the license page and closes
    /// once it has been agreed to.
    /// </summary>
    public SetupForm() : this(false) { }

    /// <summary>
    /// Builds the fixed frame of footer and scrolling body, then shows the license page; the later
    /// pages only clear and refill body.
    /// </summary>
    public SetupForm(bool eulaOnly)
    {
        this.eulaOnly = eulaOnly;
        Text = eulaOnly ? "zalriVia" : "zalriVia Setup";
        Font = Look.Font(14);
        BackColor = Look.Bg;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.Manual;
        // If the icon can't be taken from the running file, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location); }
        catch { }

        Rectangle screen = Screen.PrimaryScreen.WorkingArea;
        // Width is fixed; height is the smaller of Look.Px(900) and 92% of the working area. For
        // example, a 1000-pixel-high working area allows at most 920 pixels.
        ClientSize = new Size(Look.Px(720), Math.Min(Look.Px(900), (int)(screen.Height * 0.92)));
        // Runs after ClientSize is set, because Place centres using the window's current Bounds.
        Place();

        foot.Dock = DockStyle.Bottom;
        foot.Width = ClientSize.Width;
        foot.Height = Look.Px(76);
        foot.BackColor = Look.Bg;
        // Draws a one-pixel rule along the footer's top edge to separate it from the page.
        foot.Paint += delegate(object s, PaintEventArgs e)
        {
            using (var p = new Pen(Look.Line)) e.Graphics.DrawLine(p, 0, 0, foot.Width, 0);
        };
        go.Size = new Size(Look.Px(120), Look.Px(46));
        // GO! sits 28 scaled pixels in from the right and stays there when the width changes,
        // because of the right anchor.
        go.Location = new Point(ClientSize.Width - go.Width - Look.Px(28), Look.Px(15));
        go.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        foot.Controls.Add(go);
        cancel = new LinkButton("Cancel", 14);
        cancel.Location = new Point(Look.Px(28), Look.Px(28));
        // Cancel goes through Close, so OnFormClosing still decides whether an install in progress
        // may stop.
        cancel.Click += delegate { Close(); };
        foot.Controls.Add(cancel);

        body.Dock = DockStyle.Fill;
        body.AutoScroll = true;
        body.BackColor = Look.Bg;
        Controls.Add(body);
        // The footer is added after the body, which puts it further back in the z-order, so it is
        // docked first and the filling body takes what is left above it.
        Controls.Add(foot);
        // Clicks go through OnGo, which does nothing until a page has set goAction and while GO!
        // is disabled.
        go.Click += delegate { OnGo(); };

        ShowEula();
    }

    /// <summary>
    /// Starts from the primary screen's working area. If any process named Claude has a main window
    /// wider than 400 pixels, the first such window's rectangle is used instead; a process that
    /// fails while being checked is skipped.
    /// </summary>
    private void Place()
    {
        Rectangle screen = Screen.PrimaryScreen.WorkingArea;
        // Open centred over Claude's window if it's up.
        foreach (Process p in Process.GetProcessesByName("Claude"))
        {
            try
            {
                RECT r;
                if (p.MainWindowHandle != IntPtr.Zero && GetWindowRect(p.MainWindowHandle, out r)
                    && r.Right - r.Left > 400)
                { screen = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom); break; }
            }
            catch { }
        }
        Rectangle b = Bounds;
        // Centres horizontally in the chosen area; vertically the window is centred too, but its
        // top is never placed above the area's top. Example: area X 0, width 1920, form width 740
        // gives X 590.
        Location = new Point(screen.X + (screen.Width - b.Width) / 2, Math.Max(screen.Y, screen.Y + (screen.Height - b.Height) / 2));
    }

    /// <summary>
    /// Guarded so that keyboard or programmatic clicks can't run an action while GO! is disabled,
    /// for example before the license box is ticked.
    /// </summary>
    private void OnGo() { if (goAction != null && go.Enabled) goAction(); }

    /// <summary>
    /// Client width minus 28 scaled pixels of margin on each side and a scrollbar's width, so cards
    /// still fit when the body shows its vertical scrollbar.
    /// </summary>
    private int ContentWidth { get { return ClientSize.Width - Look.Px(56) - SystemInformation.VerticalScrollBarWidth; } }

    /// <summary>
    /// Adds a wrapping label at (x, y) no wider than width and moves y down by its height, so
    /// repeated calls stack text. Mnemonics are off, so any ampersand in the text shows as it is.
    /// </summary>
    private Label AddLabel(Control parent, string text, Font f, Color c, int x, ref int y, int width)
    {
        Label l = new Label();
        l.Text = text;
        l.Font = f;
        l.ForeColor = c;
        l.BackColor = Color.Transparent;
        l.Location = new Point(x, y);
        l.UseMnemonic = false;
        l.MaximumSize = new Size(width, 0);
        l.AutoSize = true;
        parent.Controls.Add(l);
        y += l.PreferredHeight;
        return l;
    }

    // ----- welcome and EULA ----------------------------------------------------------

    private void ShowEula()
    {
        // Each page starts from an empty body and places its controls by hand, moving a running y
        // down the page.
        body.Controls.Clear();
        int x = Look.Px(28), y = Look.Px(18), w = ContentWidth;

        Panel mark = new Panel();
        mark.Location = new Point(x, y);
        mark.Size = new Size(w, Look.Px(44));
        mark.BackColor = Color.Transparent;
        mark.Paint += delegate(object s, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Look.Wordmark(e.Graphics, new Point(0, Look.Px(4)), Look.Px(30));
        };
        body.Controls.Add(mark);
        y += Look.Px(52);

        AddLabel(body, eulaOnly ? "Our license agreement has changed." : "Before we start.",
                 Look.Semibold(24), Look.Ink, x, ref y, w);
        y += Look.Px(4);
        AddLabel(body, "Please read zalriVia's license agreement. Tick the box to agree, then press GO!.",
                 Look.Font(14), Look.Ink2, x, ref y, w);
        y += Look.Px(14);

        // The license box takes the height left between the text above and the footer, less 70
        // scaled pixels for the tick box, but is never shorter than Look.Px(260).
        int boxH = Math.Max(Look.Px(260), ClientSize.Height - foot.Height - y - Look.Px(70));
        Card box = new Card();
        box.Location = new Point(x, y);
        box.Width = w;
        box.Height = boxH;
        TextBox text = new TextBox();
        text.Multiline = true;
        text.ReadOnly = true;
        text.ScrollBars = ScrollBars.Vertical;
        text.BorderStyle = BorderStyle.None;
        text.BackColor = Color.White;
        text.ForeColor = Look.Ink;
        text.Font = Look.Font(13);
        // Turns every CRLF into LF and then every LF into CRLF, so the multiline TextBox breaks
        // lines however the text was stored, without doubling the CR on lines that already had
        // one.
        text.Text = Eula.Text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        text.Location = new Point(Look.Px(16), Look.Px(12));
        text.Size = new Size(w - Look.Px(32), boxH - Look.Px(24));
        text.TabStop = true;
        box.Controls.Add(text);
        body.Controls.Add(box);
        y += boxH + Look.Px(14);

        CheckBox agree = new CheckBox();
        agree.Text = "I agree to the zalriVia license agreement.";
        agree.Font = Look.Semibold(14);
        agree.ForeColor = Look.Ink;
        agree.BackColor = Look.Bg;
        agree.Location = new Point(x, y);
        agree.AutoSize = true;
        agree.UseMnemonic = false;
        body.Controls.Add(agree);

        go.Visible = true;
        cancel.Visible = true;
        // GO! starts disabled and follows the tick box, so the page can't be passed without
        // agreeing.
        go.Enabled = false;
        agree.CheckedChanged += delegate { go.Enabled = agree.Checked; };
        // Agreeing records the version in answers and the log; in license-only mode it also saves
        // the agreement, sets Agreed and closes, and otherwise it moves on to the permission page.
        goAction = delegate
        {
            answers.EulaVersion = Eula.Version;
            Sys.Note("They agreed to the zalriVia license agreement, version " + Eula.Version + ".");
            if (eulaOnly) { EulaAgreement.Save(Eula.Version); Agreed = true; Close(); return; }
            ShowPermission();
        };
        ActiveControl = agree;
    }

    // ----- the permission page -------------------------------------------------------

    private void ShowPermission()
    {
        body.Controls.Clear();
        // The files folder defaults to Config.FilesFolder under Documents. Unless Host.Codex is
        // set, existing instructions are searched for a files rule, and a rule that names a folder
        // replaces the default.
        answers.FilesDir = Path.Combine(Sys.Documents, Config.FilesFolder);
        FilesRule rule = Host.Codex ? null : FilesRule.Find(Installer.ClaudeMdText());
        if (rule != null && rule.Folder != null) answers.FilesDir = rule.Folder;

        int x = Look.Px(28), y = Look.Px(18), w = ContentWidth;

        Panel mark = new Panel();
        mark.Location = new Point(x, y);
        mark.Size = new Size(w, Look.Px(44));
        mark.BackColor = Color.Transparent;
        mark.Paint += delegate(object s, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Look.Wordmark(e.Graphics, new Point(0, Look.Px(4)), Look.Px(30));
        };
        body.Controls.Add(mark);
        y += Look.Px(52);

        AddLabel(body, "Let's set up zalriVia.", Look.Semibold(24), Look.Ink, x, ref y, w);
        y += Look.Px(4);
        AddLabel(body, "Here's everything zalriVia does on this computer. Nothing else changes.",
                 Look.Font(14), Look.Ink2, x, ref y, w);
        y += Look.Px(14);

        Card list = new Card();
        list.Location = new Point(x, y);
        list.Width = w;
        int cy = Look.Px(16);
        int tx = Look.Px(46);
        int tw = w - tx - Look.Px(18);

        string[] lines;
        // A null entry marks where the Chrome tick box goes; the Codex list has none, so chromeBox
        // is not created there and InstallChrome ends up false.
        if (!Host.Codex)
            lines = new string[] {
                "Put zalriVia in your own account on this computer, and start it each time you sign in to Windows.",
                "Keep zalriVia up to date. It updates itself automatically, usually in the background.",
                "Install Claude if it isn't here yet, and Python, a free helper some zalriVia tools use.",
                null,
                "Turn on notices from zalriVia and Claude.",
                "Let programs use your microphone, so you can talk instead of type. If the main microphone switch is off, Windows asks you to say Yes once.",
                "Save your two answers below in Claude's settings, then restart Claude once so they take effect.",
            };
        else
            lines = new string[] {
                "Put zalriVia in your own account on this computer, and start it each time you sign in to Windows.",
                "Keep zalriVia up to date. It updates itself automatically, usually in the background.",
                "Install Python, a free helper some zalriVia tools use, if it isn't here yet.",
                "Make the folder below for the files zalriVia makes.",
            };
        // The search line goes in at index 2, right after the first two lines.
        if (Host.Search)
        {
            List<string> l = new List<string>(lines);
            l.Insert(2, "Search all your chats is on. It keeps a search index of your chats on this computer, and zalriVia doesn't send it anywhere. You can turn it off at the bottom of the Search all your chats window.");
            lines = l.ToArray();
        }
        // The install-check line is added at the end, after any search line.
        if (InstallCheck.Enabled) {
            lines = new List<string>(lines) { "Send zalriVia a short check after setup and each update, and when zalriVia starts after them: which steps worked, this computer's maker, model and processor, your Windows and app versions, the antivirus programs Windows lists, whether zalriVia can reach its servers and find your AI app, and your zalriVia account if you're signed in. It doesn't include your files or chats." }.ToArray(); }

        foreach (string line in lines)
        {
            // The Chrome row is ticked by default; clicking its text toggles the box too, and
            // AccessibleName gives the box a name of its own, since its label is a separate
            // control.
            if (line == null)
            {
                // The Chrome line (null above) is a tick box they can untick.
                chromeBox = new CheckBox();
                chromeBox.Checked = true;
                chromeBox.BackColor = Color.White;
                chromeBox.Location = new Point(Look.Px(19), cy + Look.Px(2));
                chromeBox.AutoSize = true;
                chromeBox.AccessibleName = "Install Google Chrome.";
                list.Controls.Add(chromeBox);
                Label t = new Label();
                t.Text = "Install Google Chrome if it isn't here yet, and add Claude's extension to it, so Claude can use a web browser for you.";
                t.Font = Look.Font(14);
                t.ForeColor = Look.Ink;
                t.BackColor = Color.White;
                t.Location = new Point(tx, cy);
                t.UseMnemonic = false;
                t.MaximumSize = new Size(tw, 0);
                t.AutoSize = true;
                t.Cursor = Cursors.Hand;
                t.Click += delegate { chromeBox.Checked = !chromeBox.Checked; };
                list.Controls.Add(t);
                cy += t.PreferredHeight + Look.Px(10);
                continue;
            }
            // Every other row gets the same fixed icon glyph, drawn in the green tint.
            Label tick = new Label();
            tick.Text = "\uE73E";
            tick.Font = Look.Icons(14);
            tick.ForeColor = Look.Green;
            tick.BackColor = Color.White;
            tick.Location = new Point(Look.Px(20), cy + Look.Px(3));
            tick.AutoSize = true;
            list.Controls.Add(tick);
            Label text = new Label();
            text.Text = line;
            text.Font = Look.Font(14);
            text.ForeColor = Look.Ink;
            text.BackColor = Color.White;
            text.Location = new Point(tx, cy);
            text.UseMnemonic = false;
            text.MaximumSize = new Size(tw, 0);
            text.AutoSize = true;
            list.Controls.Add(text);
            // Each row moves down by its wrapped text height plus a 10-pixel gap, and the card's
            // height comes from the final cy.
            cy += text.PreferredHeight + Look.Px(10);
        }
        list.Height = cy + Look.Px(6);
        body.Controls.Add(list);
        y += list.Height + Look.Px(16);

        // How cautious Claude is. Codex gets no such card.
        int ry = Look.Px(16);
        // Reset to an empty array before the Codex check, so StartInstall never reads stale
        // buttons.
        modes = new RadioButton[0];
        if (!Host.Codex)
        {
            Card how = new Card();
            how.Location = new Point(x, y);
            how.Width = w;
            AddLabel(how, "How often should Claude check with you before it acts?", Look.Semibold(16), Look.Ink,
                     Look.Px(18), ref ry, w - Look.Px(36));
            ry += Look.Px(8);
            // Each option holds the value stored in answers.Mode (through Tag), the button text
            // and a description; the first option is checked to start with.
            string[][] opts = {
                new[] { "auto", "Only for risky things. (Recommended.)",
                        "Claude gets on with ordinary work, and stops to ask before anything that could do harm." },
                new[] { "default", "Before every change.", "Claude asks before it changes a file or runs anything. Safe, but it asks a lot." },
                new[] { "bypassPermissions", "Never.", "Claude does everything without asking, and you check its work afterwards." }
            };
            // All three buttons share the "how" card as their parent, so Windows Forms treats them
            // as one group and only one can stay checked.
            modes = new RadioButton[opts.Length];
            for (int i = 0; i < opts.Length; i++)
            {
                RadioButton r = new RadioButton();
                r.Text = opts[i][1];
                r.Tag = opts[i][0];
                r.Checked = i == 0;
                r.Font = Look.Semibold(14);
                r.ForeColor = Look.Ink;
                r.BackColor = Color.White;
                r.Location = new Point(Look.Px(18), ry);
                r.AutoSize = true;
                how.Controls.Add(r);
                modes[i] = r;
                ry += r.PreferredSize.Height;
                AddLabel(how, opts[i][2], Look.Font(13), Look.Ink2, Look.Px(36), ref ry, w - Look.Px(54));
                ry += Look.Px(8);
            }
            how.Height = ry + Look.Px(8);
            body.Controls.Add(how);
            y += how.Height + Look.Px(16);
        }

        // Where the files it makes go.
        Card there = new Card();
        there.Location = new Point(x, y);
        there.Width = w;
        int fy = Look.Px(16);
        AddLabel(there, Host.Codex ? "Where should zalriVia put the files it makes?" : "Where should Claude put the files it makes?", Look.Semibold(16), Look.Ink,
                 Look.Px(18), ref fy, w - Look.Px(36));
        fy += Look.Px(8);
        LinkButton choose = new LinkButton("Change", 14);
        filesLabel = new Label();
        filesLabel.Text = answers.FilesDir;
        filesLabel.Font = Look.Font(14);
        filesLabel.ForeColor = Look.Ink;
        filesLabel.BackColor = Color.White;
        filesLabel.Location = new Point(Look.Px(18), fy);
        filesLabel.AutoSize = false;
        // Fixed size with an ellipsis, so a long path is cut short instead of running under the
        // Change link, which gets the last 80 scaled pixels.
        filesLabel.Size = new Size(w - Look.Px(36) - Look.Px(80), Look.Px(22));
        filesLabel.AutoEllipsis = true;
        filesLabel.UseMnemonic = false;
        there.Controls.Add(filesLabel);
        choose.Location = new Point(w - Look.Px(18) - Look.Px(60), fy);
        choose.BackColor = Color.White;
        choose.Click += delegate { PickFolder(); };
        there.Controls.Add(choose);
        fy += Look.Px(26);
        // Three notes: no rule found; a rule naming a folder, which is already used above; or a
        // rule without a readable folder, which asks them to choose it here.
        string note = rule == null
            ? "The My Files button on the toolbar opens this folder."
            : (rule.Folder != null
                ? "Your Claude instructions already say to keep files in " + rule.Name + ", so zalriVia uses that folder and doesn't add a rule of its own. The My Files button on the toolbar opens it."
                : "Your Claude instructions already say where to keep files, so zalriVia doesn't add a rule of its own. Choose that same folder here, so the My Files button on the toolbar opens it.");
        AddLabel(there, note, Look.Font(13), Look.Ink2, Look.Px(18), ref fy, w - Look.Px(36));
        there.Height = fy + Look.Px(14);
        body.Controls.Add(there);
        y += there.Height + Look.Px(16);

        // A one-pixel panel after the last card's gap makes the scrollable area include that
        // bottom margin.
        Panel tail = new Panel();
        tail.Location = new Point(x, y);
        tail.Size = new Size(1, 1);
        body.Controls.Add(tail);

        go.Enabled = true;
        go.Visible = true;
        cancel.Visible = true;
        // From here GO! starts the install.
        goAction = delegate { StartInstall(); };
        ActiveControl = go;
    }

    /// <summary>
    /// Opens at the current folder; only OK changes both the stored answer and the shown path, so
    /// Cancel leaves both as they were.
    /// </summary>
    private void PickFolder()
    {
        using (FolderBrowserDialog d = new FolderBrowserDialog())
        {
            d.Description = "Choose where " + (Host.Codex ? "zalriVia" : "Claude") + " puts the files it makes.";
            d.SelectedPath = answers.FilesDir;
            d.ShowNewFolderButton = true;
            if (d.ShowDialog(this) == DialogResult.OK)
            {
                answers.FilesDir = d.SelectedPath;
                filesLabel.Text = d.SelectedPath;
            }
        }
    }

    private void StartInstall()
    {
        // Takes the Tag of the checked mode button; with no buttons, as on Codex, answers.Mode is
        // left unchanged.
        if (modes != null) foreach (RadioButton r in modes) if (r.Checked) answers.Mode = (string)r.Tag;
        answers.InstallChrome = chromeBox != null && chromeBox.Checked;
        Sys.Note("They pressed GO! on the permission screen.");
        // The progress page is built before the thread starts, so rowsPanel and actionCard exist
        // before the Installer's first Row or State call reaches them.
        BuildProgressPage();
        working = true;
        Worker = new Installer(this, answers);
        // Configure runs before Run, so the worker uses whatever it set up.
        if (Configure != null) Configure(Worker);
        thread = new Thread(new ThreadStart(delegate
        {
            try { Worker.Run(); }
            // A run that throws counts as stopped, so the last screen doesn't call it ready.
            catch (Exception e) { Sys.Note("installer failed: " + e); Worker.Stopped = true; }
            // Posted with BeginInvoke whether Run returned or threw, so the last page always
            // appears, on the UI thread.
            BeginInvoke(new Action(ShowFinished));
        }));
        // A background thread can't keep the process alive after the form closes. The apartment is
        // set to STA before Start, the only point at which it can be set.
        thread.IsBackground = true;
        thread.Name = "install";
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    // ----- the progress page ---------------------------------------------------------

    private void BuildProgressPage()
    {
        // The rows are painted by PaintRows from the rows list rather than built as controls.
        // actionCard starts hidden and LayoutRows moves it below the rows.
        body.Controls.Clear();
        int x = Look.Px(28), y = Look.Px(24), w = ContentWidth;
        progressHeading = AddLabel(body, "Setting up zalriVia.", Look.Semibold(24), Look.Ink, x, ref y, w);
        y += Look.Px(4);
        AddLabel(body, "This takes a few minutes. zalriVia tells you if it needs you.", Look.Font(14), Look.Ink2, x, ref y, w);
        y += Look.Px(14);

        rowsPanel = new Card();
        rowsPanel.Location = new Point(x, y);
        rowsPanel.Width = w;
        rowsPanel.Height = Look.Px(40);
        rowsPanel.Paint += PaintRows;
        body.Controls.Add(rowsPanel);

        actionCard = new Card();
        actionCard.Location = new Point(x, y);
        actionCard.Width = w;
        actionCard.Visible = false;
        body.Controls.Add(actionCard);

        // With GO! and Cancel hidden, only the window's own close button is left, and it goes
        // through OnFormClosing.
        go.Visible = false;
        cancel.Visible = false;
    }

    // Draws each page with made-up steps and saves screenshots of them, without installing anything.
    public void Shots(string dir)
    {
        ShotMode = true;
        Directory.CreateDirectory(dir);
        ShowInTaskbar = false;
        Location = new Point(-20000, -20000);
        Show();
        Shot(dir, "0-license");
        ShowPermission();
        Shot(dir, "1-permission");
        answers.Mode = "auto";
        answers.InstallChrome = true;
        BuildProgressPage();
        string[][] all = {
            new[] { "look", "Looking over this computer.", "Done" },
            new[] { "claude", "Claude.", "Done", "Claude is here and you're signed in." },
            new[] { "tools", "zalriVia and its tools.", "Done" },
            new[] { "settings", "Claude's settings and your files folder.", "Done", "Claude asks only before risky things." },
            new[] { "notices", "Notices from zalriVia and Claude.", "Done" },
            new[] { "mic", "Microphone switches.", "NeedsYou" },
            new[] { "pickmic", "Your microphone.", "Working" },
            new[] { "chrome", "Chrome and Claude's extension.", "Waiting" },
            new[] { "start", "Restarting Claude and starting zalriVia.", "Waiting" },
            new[] { "plan", "Your Claude plan.", "Waiting" },
            new[] { "dnd", "Do not disturb.", "Waiting" }
        };
        // Every row is added before any state is set, so each State call finds its row.
        foreach (string[] r in all) Row(r[0], r[1]);
        foreach (string[] r in all)
        {
            // Fix runs before State here, so Fix's detail is already set when State gets NeedsYou
            // with a null detail, and State keeps it.
            if (r[2] == "NeedsYou")
                Fix(r[0], "The main microphone switch is still off. GO! opens the page: turn on \"Microphone access\".", "ms-settings:privacy-microphone");
            State(r[0], (RowState)Enum.Parse(typeof(RowState), r[2]), r.Length > 3 ? r[3] : null);
        }
        // In ShotMode PickMic only draws its card and returns at once.
        List<Mic> mics = Audio.List();
        // Uses the real microphones if any exist; otherwise a single made-up default one, so the
        // card has something to show.
        if (mics.Count == 0) mics.Add(new Mic { Id = "x", Name = "Microphone (USB)", IsDefault = true });
        PickMic(mics);
        Shot(dir, "2-progress-microphone");
        // In ShotMode PickMic never runs its finish step, so its card is hidden here by hand
        // before the later pictures.
        actionCard.Visible = false;
        State("pickmic", RowState.Done, mics[0].Name + ".");
        State("chrome", RowState.Done, "Next time Chrome opens, it asks to turn on Claude. Click \"Enable extension\".");
        State("start", RowState.Done, null);
        State("plan", RowState.Done, "Your plan includes Claude Code, which zalriVia uses.");
        // As above, Fix sets the row's detail and State then keeps it while marking the row
        // NeedsYou.
        Fix("dnd", "Do not disturb is on, so notices from zalriVia and Claude stay hidden. GO! opens the page if you'd like to turn it off.", "ms-settings:notifications");
        State("dnd", RowState.NeedsYou, null);
        // ShotMode skips the early return in ShowFinished, so the last page is built even with
        // nothing to fix.
        ShowFinished();
        Shot(dir, "3-finished");
        Close();
    }

    // Lets pending redraws land first, then saves the window, and then the whole page.
    private void Shot(string dir, string name)
    {
        System.Windows.Forms.Application.DoEvents();
        Save(Path.Combine(dir, name + ".png"));
        int bottom = 0;
        // Bottom is measured from the scrolled view, so adding the scroll offset gives the
        // position in the content. Example: scrolled down 100 with a card bottom at 800 gives 900.
        foreach (Control c in body.Controls) if (c.Visible) bottom = Math.Max(bottom, c.Bottom + body.VerticalScroll.Value);
        Size client = ClientSize;
        // Client height becomes content bottom plus a 24-pixel margin plus the footer, so the
        // "-full" picture shows the whole page without scrolling.
        ClientSize = new Size(client.Width, bottom + Look.Px(24) + foot.Height);
        System.Windows.Forms.Application.DoEvents();
        Save(Path.Combine(dir, name + "-full.png"));
        ClientSize = client;
    }

    private void Save(string path)
    {
        // The bitmap is the full window size, including the border and title bar, as DrawToBitmap
        // draws them.
        using (Bitmap b = new Bitmap(Width, Height))
        {
            DrawToBitmap(b, new Rectangle(0, 0, Width, Height));
            // Mono's DrawToBitmap draws the form alone; its controls are drawn in on top here.
            if (Type.GetType("Mono.Runtime") != null) DrawChildren(this, b, Point.Empty);
            b.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    /// <summary>
    /// Walks children from the last index to the first, which is back to front in the z-order, so
    /// controls in front are drawn last. Each child's offset adds up through the recursion, and its
    /// own children are drawn over it.
    /// </summary>
    private static void DrawChildren(Control parent, Bitmap b, Point at)
    {
        for (int i = parent.Controls.Count - 1; i >= 0; i--)
        {
            Control c = parent.Controls[i];
            if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
            Point p = new Point(at.X + c.Left, at.Y + c.Top);
            using (Bitmap one = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(one, new Rectangle(0, 0, c.Width, c.Height));
                using (Graphics g = Graphics.FromImage(b)) g.DrawImage(one, p);
            }
            DrawChildren(c, b, p);
        }
    }

    /// <summary>
    /// Sets rowsPanel's height to the sum of all row heights plus 12 pixels on top and 8 below,
    /// moves actionCard 16 pixels under it, and asks for a repaint.
    /// </summary>
    private void LayoutRows()
    {
        int cy = Look.Px(12);
        // Measures with a Graphics from rowsPanel itself, so the heights agree with what PaintRows
        // draws there; the fonts are disposed afterwards.
        using (Graphics g = rowsPanel.CreateGraphics())
        using (Font tf = Look.Semibold(14))
        using (Font df = Look.Font(13))
        {
            foreach (RowItem r in rows) cy += RowHeight(g, r, tf, df);
        }
        rowsPanel.Height = cy + Look.Px(8);
        actionCard.Top = rowsPanel.Bottom + Look.Px(16);
        rowsPanel.Invalidate();
    }

    /// <summary>
    /// Text width is the panel width less 64 scaled pixels: 48 for the icon column and 16 on the
    /// right. A row's height is the title's wrapped height, plus the detail's if there is one, plus
    /// 12.
    /// </summary>
    private int RowHeight(Graphics g, RowItem r, Font tf, Font df)
    {
        int tw = rowsPanel.Width - Look.Px(64);
        int h = TextRenderer.MeasureText(g, r.Title, tf, new Size(tw, 0), TextFormatFlags.WordBreak).Height;
        if (!string.IsNullOrEmpty(r.Detail))
            h += TextRenderer.MeasureText(g, r.Detail, df, new Size(tw, 0), TextFormatFlags.WordBreak).Height;
        return h + Look.Px(12);
    }

    /// <summary>
    /// Uses the same RowHeight as LayoutRows, so each row lands exactly in the space that layout
    /// gave it.
    /// </summary>
    private void PaintRows(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int cy = Look.Px(12);
        int tw = rowsPanel.Width - Look.Px(64);
        using (Font tf = Look.Semibold(14))
        using (Font df = Look.Font(13))
        using (Font icons = Look.Icons(16))
        {
            foreach (RowItem r in rows)
            {
                int h = RowHeight(g, r, tf, df);
                string icon; Color tint;
                // Each state gets its own glyph and tint; Waiting, and any other value, falls to
                // the default grey.
                switch (r.State)
                {
                    case RowState.Done: icon = "\uE73E"; tint = Look.Green; break;
                    case RowState.Working: icon = "\uE895"; tint = Color.FromArgb(0, 95, 184); break;
                    case RowState.NeedsYou: icon = "\uE7BA"; tint = Look.Orange; break;
                    case RowState.Skipped: icon = "\uE738"; tint = Color.FromArgb(150, 150, 156); break;
                    default: icon = "\uEA3A"; tint = Color.FromArgb(200, 200, 205); break;
                }
                TextRenderer.DrawText(g, icon, icons, new Point(Look.Px(20), cy + Look.Px(1)), tint);
                // Waiting rows are drawn in the lighter ink, so steps that haven't started look
                // muted.
                Color ink = r.State == RowState.Waiting ? Look.Ink2 : Look.Ink;
                Rectangle tb = new Rectangle(Look.Px(48), cy, tw, h);
                int th = TextRenderer.MeasureText(g, r.Title, tf, new Size(tw, 0), TextFormatFlags.WordBreak).Height;
                TextRenderer.DrawText(g, r.Title, tf, tb, ink, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                // The detail starts right under the title's measured height and is orange for
                // NeedsYou. NoPrefix keeps ampersands literal.
                if (!string.IsNullOrEmpty(r.Detail))
                    TextRenderer.DrawText(g, r.Detail, df,
                        new Rectangle(tb.X, cy + th, tw, h - th),
                        r.State == RowState.NeedsYou ? Look.Orange : Look.Ink2,
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                cy += h;
            }
        }
    }

    // ----- thread-safe updates, called from Installer, which runs off this one --------

    private void OnUi(Action a)
    {
        // After the form is disposed, updates are dropped. Invoke blocks the worker until the
        // action has run, so the installer's calls take effect in order; on the UI thread the
        // action runs directly.
        if (IsDisposed) return;
        if (InvokeRequired) Invoke(a); else a();
    }

    public void Row(string id, string title)
    {
        // Ids are not checked for duplicates; State and Fix act on the first row with a matching
        // id.
        OnUi(delegate { rows.Add(new RowItem { Id = id, Title = title }); LayoutRows(); });
    }

    public void State(string id, RowState state, string detail)
    {
        OnUi(delegate
        {
            RowItem r = rows.Find(delegate(RowItem x) { return x.Id == id; });
            if (r == null) return;
            r.State = state;
            // A non-null detail always replaces the old one. With a null detail, Working keeps the
            // old one, NeedsYou keeps it too (such as a message from Fix), and any other state
            // clears it.
            if (detail != null || state != RowState.Working) r.Detail = detail ?? (state == RowState.NeedsYou ? r.Detail : null);
            LayoutRows();
            // A step that starts working scrolls the rows into view, so progress stays visible
            // after a card lower down.
            if (state == RowState.Working) body.ScrollControlIntoView(rowsPanel);
        });
    }

    public void Fix(string id, string text, string uri)
    {
        OnUi(delegate
        {
            // The message is recorded even if no row has this id; the row's own detail then points
            // to the list on the last page.
            fixes.Add(new KeyValuePair<string, string>(text, uri));
            RowItem r = rows.Find(delegate(RowItem x) { return x.Id == id; });
            if (r != null) r.Detail = "This one needs you. It's listed at the end.";
            LayoutRows();
        });
    }

    // Brings this window back to the front when a step needs someone at the keyboard.
    public void BringBack()
    {
        // ShotMode returns before touching the window, so off-screen screenshots aren't pulled
        // forward.
        if (ShotMode) return;
        OnUi(delegate
        {
            // A hidden window (during zalriVia sign-in) is left hidden.
            if (!Visible) return;
            // A minimized window is restored first, or Activate would leave it out of sight.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            TopMost = true;     // a moment on top lifts it over the other windows
            TopMost = false;
            Activate();
        });
    }

    // Waits until Claude's window has been up for a second and a half, or ten seconds at most,
    // then runs the action.
    private void AfterClaudeSettles(System.Action then)
    {
        // In a sandbox or on Codex the action runs at once and synchronously.
        if (Sys.Sandbox || Host.Codex) { then(); return; }
        DateTime stopAt = DateTime.Now.AddSeconds(10);
        // While calm is MaxValue, Now minus calm is negative, so only the ten-second limit can
        // fire. Example: the window is first seen at the 2-second tick, so the action runs at the
        // 4-second tick, the first more than 1.5 seconds later.
        DateTime calm = DateTime.MaxValue;
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
        t.Interval = 500;
        t.Tick += delegate
        {
            // Once calm is set it is kept, even if the window goes away again.
            if (calm == DateTime.MaxValue && ClaudeWindowUp()) calm = DateTime.Now;
            if (DateTime.Now - calm > TimeSpan.FromSeconds(1.5) || DateTime.Now > stopAt)
            { t.Stop(); t.Dispose(); then(); }
        };
        t.Start();
    }

    private static bool ClaudeWindowUp()
    {
        // Any process named Claude with a main window counts; processes that fail to answer, for
        // example because they have exited, are skipped.
        foreach (Process p in Process.GetProcessesByName("Claude"))
            try { if (p.MainWindowHandle != IntPtr.Zero) return true; } catch { }
        return false;
    }

    // Whether the window in front belongs to Claude.
    private static bool ClaudeInFront()
    {
        // Looks up the process that owns the foreground window by its id; any failure, such as no
        // window or a process that has gone, counts as not in front.
        try
        {
            uint pid;
            GetWindowThreadProcessId(GetForegroundWindow(), out pid);
            return Process.GetProcessById((int)pid).ProcessName == "Claude";
        }
        catch { return false; }
    }

    // Shows a card with a skip link, and waits until the condition is true or they skip.
    public bool WaitUntil(string title, string text, Func<bool> condition)
    {
        ManualResetEvent done = new ManualResetEvent(false);
        bool skipped = false;
        // The card is built on the UI thread through OnUi; skipping sets skipped and wakes the
        // waiting loop.
        OnUi(delegate
        {
            actionCard.Controls.Clear();
            int x = Look.Px(18), w = actionCard.Width, y = Look.Px(16);
            AddLabel(actionCard, title, Look.Semibold(16), Look.Ink, x, ref y, w - Look.Px(36));
            y += Look.Px(2);
            AddLabel(actionCard, text, Look.Font(13), Look.Ink2, x, ref y, w - Look.Px(36));
            y += Look.Px(12);
            LinkButton skip = new LinkButton("Skip for now", 14);
            skip.BackColor = Color.White;
            skip.Location = new Point(x, y);
            skip.Click += delegate { skipped = true; done.Set(); };
            actionCard.Controls.Add(skip);
            actionCard.Height = y + Look.Px(40);
            actionCard.Visible = true;
        });
        while (!done.WaitOne(1000)) if (condition()) break;
        // The card is cleared and the window brought forward whether the wait ended by the
        // condition or by a skip.
        OnUi(delegate { actionCard.Visible = false; actionCard.Controls.Clear(); });
        BringBack();
        return !skipped;
    }

    // ----- the questions that come back asynchronously -------------------------------

    // Asks which microphone to use, with a level bar for the one ticked. Returns its id, or null if skipped.
    public string PickMic(List<Mic> mics)
    {
        string chosen = null;
        ManualResetEvent done = new ManualResetEvent(false);
        Audio.Listener listener = null;
        System.Windows.Forms.Timer timer = null;
        float level = 0;
        BringBack();
        OnUi(delegate
        {
            actionCard.Controls.Clear();
            int x = Look.Px(18), w = actionCard.Width, y = Look.Px(16);
            AddLabel(actionCard, "Which microphone should zalriVia listen to?", Look.Semibold(16), Look.Ink, x, ref y, w - Look.Px(36));
            y += Look.Px(2);
            AddLabel(actionCard, "Pick one and say a sentence. The bar moves when zalriVia hears you. zalriVia keeps this microphone, so a headset can't quietly take over.",
                     Look.Font(13), Look.Ink2, x, ref y, w - Look.Px(36));
            y += Look.Px(10);

            List<RadioButton> radios = new List<RadioButton>();
            foreach (Mic m in mics)
            {
                RadioButton r = new RadioButton();
                r.Text = m.Name + (m.IsDefault ? "   (Windows' choice)" : "");
                r.Tag = m.Id;
                r.Checked = m.IsDefault;
                r.Font = Look.Font(14);
                r.ForeColor = Look.Ink;
                r.BackColor = Color.White;
                r.Location = new Point(x, y);
                r.AutoSize = true;
                r.UseMnemonic = false;
                actionCard.Controls.Add(r);
                radios.Add(r);
                y += r.PreferredSize.Height + Look.Px(2);
            }
            // If no microphone is the default, the first one is checked, so a listener always has
            // a choice to open.
            if (radios.Find(delegate(RadioButton r) { return r.Checked; }) == null) radios[0].Checked = true;
            y += Look.Px(10);

            Panel bar = new Panel();
            bar.Location = new Point(x, y);
            bar.Size = new Size(w - Look.Px(36), Look.Px(14));
            bar.BackColor = Color.White;
            bar.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath track = Look.Round(new RectangleF(0, 0, bar.Width - 1, bar.Height - 1), bar.Height / 2f))
                using (SolidBrush tb = new SolidBrush(Color.FromArgb(236, 236, 239)))
                    e.Graphics.FillPath(tb, track);
                // The square root lifts quiet sounds and 1.2 scales the result up, capped at full.
                // Example: level 0.25 gives a root of 0.5, so the bar is 60% full.
                float fill = Math.Min(1f, (float)Math.Sqrt(level) * 1.2f);
                // Fills under 2% are not drawn, and the fill is never narrower than the bar's
                // height, so its rounded ends keep their shape.
                if (fill > 0.02f)
                    using (GraphicsPath p = Look.Round(new RectangleF(0, 0, Math.Max(bar.Height, (bar.Width - 1) * fill), bar.Height - 1), bar.Height / 2f))
                    using (SolidBrush b = new SolidBrush(Look.Green))
                        e.Graphics.FillPath(b, p);
            };
            actionCard.Controls.Add(bar);
            y += bar.Height + Look.Px(8);

            Label status = new Label();
            status.Text = "";
            status.Font = Look.Font(13);
            status.ForeColor = Look.Ink2;
            status.BackColor = Color.White;
            status.Location = new Point(x, y);
            status.AutoSize = true;
            actionCard.Controls.Add(status);
            y += Look.Px(26);

            LinkButton skip = new LinkButton("Skip for now", 14);
            skip.BackColor = Color.White;
            skip.Location = new Point(x, y + Look.Px(12));
            actionCard.Controls.Add(skip);
            GoButton pick = new GoButton();
            pick.Em = 18;
            pick.Size = new Size(Look.Px(96), Look.Px(40));
            pick.Location = new Point(w - Look.Px(18) - Look.Px(96), y);
            actionCard.Controls.Add(pick);
            actionCard.Height = y + Look.Px(56);
            actionCard.Visible = true;
            body.ScrollControlIntoView(actionCard);

            // Disposes any earlier listener before opening one on the checked microphone. If
            // opening fails, a note is shown but that microphone can still be chosen.
            Action listen = delegate
            {
                if (listener != null) { listener.Dispose(); listener = null; }
                RadioButton chosenHere = radios.Find(delegate(RadioButton r) { return r.Checked; });
                try { listener = new Audio.Listener((string)chosenHere.Tag); status.Text = ""; }
                catch (Exception e)
                {
                    status.Text = "zalriVia can't hear this microphone yet. You can still choose it.";
                    Sys.Note("  listen failed: " + e.Message);
                }
            };
            // In ShotMode the delegate returns before any listener, timer or click handler is set
            // up, so nothing is heard and the card stays until hidden by hand.
            if (ShotMode) { level = 0.3f; return; }     // no microphone is being read here; just draw the bar
            // CheckedChanged fires for the button being unchecked as well; the Checked test opens
            // a listener only for the newly chosen one.
            foreach (RadioButton r in radios) { RadioButton cb = r; cb.CheckedChanged += delegate { if (cb.Checked) listen(); }; }
            listen();
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                float p = listener == null ? 0 : listener.Peak();
                // Every 50 ms the bar jumps up to a new peak or falls back to 80% of its last
                // value, so it rises fast and fades over a few ticks.
                level = Math.Max(p, level * 0.8f);
                bar.Invalidate();
            };
            timer.Start();

            // Stops the timer and releases the microphone before hiding the card, then wakes the
            // waiting worker.
            Action finish = delegate
            {
                timer.Stop(); timer.Dispose();
                if (listener != null) { listener.Dispose(); listener = null; }
                actionCard.Visible = false;
                actionCard.Controls.Clear();
                done.Set();
            };
            pick.Click += delegate
            {
                RadioButton r = radios.Find(delegate(RadioButton x2) { return x2.Checked; });
                chosen = (string)r.Tag;
                finish();
            };
            skip.Click += delegate { chosen = null; finish(); };
            ActiveControl = pick;
        });
        if (ShotMode) return null;
        done.WaitOne();
        return chosen;
    }

    /// <summary>
    /// Blocks the worker until a button is clicked; it returns true only for the GO! button, false
    /// for Skip, and false at once in ShotMode.
    /// </summary>
    public bool Ask(string title, string text)
    {
        bool yes = false;
        ManualResetEvent done = new ManualResetEvent(false);
        BringBack();
        OnUi(delegate
        {
            actionCard.Controls.Clear();
            int x = Look.Px(18), w = actionCard.Width, y = Look.Px(16);
            AddLabel(actionCard, title, Look.Semibold(16), Look.Ink, x, ref y, w - Look.Px(36));
            y += Look.Px(2);
            AddLabel(actionCard, text, Look.Font(13), Look.Ink2, x, ref y, w - Look.Px(36));
            y += Look.Px(12);
            LinkButton skip = new LinkButton("Skip for now", 14);
            skip.BackColor = Color.White;
            skip.Location = new Point(x, y + Look.Px(12));
            GoButton ok = new GoButton();
            ok.Em = 18;
            ok.Size = new Size(Look.Px(96), Look.Px(40));
            ok.Location = new Point(w - Look.Px(18) - Look.Px(96), y);
            actionCard.Controls.Add(skip);
            actionCard.Controls.Add(ok);
            actionCard.Height = y + Look.Px(56);
            actionCard.Visible = true;
            body.ScrollControlIntoView(actionCard);
            Action finish = delegate { actionCard.Visible = false; actionCard.Controls.Clear(); done.Set(); };
            ok.Click += delegate { yes = true; finish(); };
            skip.Click += delegate { finish(); };
            ActiveControl = ok;
        });
        if (ShotMode) return false;
        done.WaitOne();
        return yes;
    }

    // Waits for sign-in, with a skip link, and lets go the moment the question is true.
    public bool WaitForSignIn(Func<bool> signedIn)
    {
        // Passes the check straight to WaitUntil, so it returns true once signed in and false if
        // they skip.
        return WaitUntil("Sign in to Claude.",
            "Claude's window is open. Sign in there, and choose a plan if you don't have one yet. zalriVia carries on by itself once you're in.",
            signedIn);
    }

    // ----- the end --------------------------------------------------------------------

    private void ShowFinished()
    {
        // Runs on the UI thread after the worker ends. The person can report only when reports are
        // on and the run logged problems, and a run that threw counts as stopped.
        working = false;
        finished = true;
        bool canReport = Reports.On && Worker != null && Worker.Problems.Count > 0;
        bool stopped = Worker != null && Worker.Stopped;
        // With nothing to fix, nothing to report and no stop, there is no last page. The heading
        // changes, and once Claude has settled, sign-in or More Setup takes over.
        if (!ShotMode && fixes.Count == 0 && !canReport && !stopped)
        {
            Sys.Note("nothing needs them, so no last screen");
            if (progressHeading != null) progressHeading.Text = "zalriVia is ready.";
            AfterClaudeSettles(delegate
            {
                // If already signed in, More Setup opens and the window closes; otherwise the
                // sign-in flow hides this window and waits.
                if (SignedInToZalrivia()) { OpenMoreSetup(); Close(); return; }
                SignInThenMoreSetup();
            });
            return;
        }
        BringBack();
        AfterClaudeSettles(delegate
        {
            // If the Claude window has come up in front while the last page was built, this window
            // is brought forward again.
            if (ClaudeInFront()) BringBack();       // Claude came back up over this window
        });
        body.Controls.Clear();
        int x = Look.Px(28), y = Look.Px(24), w = ContentWidth;
        AddLabel(body, stopped ? "zalriVia isn't set up yet." : "zalriVia is ready.", Look.Semibold(24), Look.Ink, x, ref y, w);
        y += Look.Px(4);
        AddLabel(body, stopped ? "Setup stopped here and installed nothing." : SetupDoneLine(),
                 Look.Font(14), Look.Ink2, x, ref y, w);
        y += Look.Px(16);

        // Lists every message from Fix in order; a row's height is at least the button's 32
        // pixels, so buttons on stacked rows don't overlap.
        if (fixes.Count > 0)
        {
            Card fix = new Card();
            fix.Location = new Point(x, y);
            fix.Width = w;
            int fy = Look.Px(16);
            AddLabel(fix, fixes.Count == 1 ? "One thing needs you." : "A few things need you.",
                     Look.Semibold(16), Look.Ink, Look.Px(18), ref fy, w - Look.Px(36));
            fy += Look.Px(10);
            foreach (KeyValuePair<string, string> f in fixes)
            {
                int rowY = fy;
                Label l = new Label();
                l.Text = f.Key;
                l.Font = Look.Font(14);
                l.ForeColor = Look.Ink;
                l.BackColor = Color.White;
                l.Location = new Point(Look.Px(18), fy);
                l.MaximumSize = new Size(w - Look.Px(36) - Look.Px(90), 0);
                l.AutoSize = true;
                l.UseMnemonic = false;
                fix.Controls.Add(l);
                if (f.Value != null)
                {
                    string uri = f.Value;
                    GoButton open = new GoButton();
                    open.Em = 15;
                    open.Size = new Size(Look.Px(64), Look.Px(32));
                    // The button lines up with its row's top, 4 pixels higher so it sits centred
                    // on the first line of text.
                    open.Location = new Point(w - Look.Px(18) - Look.Px(64), rowY - Look.Px(4));
                    open.Click += delegate { Open(uri); };
                    fix.Controls.Add(open);
                }
                fy += Math.Max(l.PreferredHeight, Look.Px(32)) + Look.Px(12);
            }
            fix.Height = fy + Look.Px(6);
            body.Controls.Add(fix);
            y += fix.Height + Look.Px(16);
        }

        // A stopped run offers only Close; GO! stays hidden.
        if (stopped)
        {
            go.Visible = false;
            cancel.Text = "Close";
            cancel.Visible = true;
            ActiveControl = cancel;
        }
        else
        {
            bool broke = Worker != null && Worker.Problems.Count > 0;
            // ShotMode shows the report card with one sample failed step, so the card appears in
            // screenshots.
            if (Reports.On && (broke || ShotMode))
                AddReportCard(x, ref y, w, broke ? Worker.Problems : new List<string>(new[] { "Claude's settings and your files folder." }));
            // The toolbar's buttons and Continue Setup wait for a zalriVia sign-in.
            bool needsSignIn = ShotMode || !SignedInToZalrivia();
            if (needsSignIn)
            {
                Card acct = new Card();
                acct.Location = new Point(x, y);
                acct.Width = w;
                int ay = Look.Px(16);
                AddLabel(acct, "Sign in to zalriVia.", Look.Semibold(16), Look.Ink, Look.Px(18), ref ay, w - Look.Px(36));
                ay += Look.Px(2);
                AddLabel(acct, "The toolbar's buttons switch on once you sign in to your zalriVia account, or make one. GO! opens the sign-in page.",
                         Look.Font(14), Look.Ink2, Look.Px(18), ref ay, w - Look.Px(36));
                acct.Height = ay + Look.Px(16);
                body.Controls.Add(acct);
                y += acct.Height + Look.Px(16);
            }
            Card continueCard = new Card();
            continueCard.Location = new Point(x, y);
            continueCard.Width = w;
            // Continue Setup is only for Claude.
            continueCard.Visible = !Host.Codex;
            int py = Look.Px(16);
            AddLabel(continueCard, "Continue Setup", Look.Semibold(16), Look.Ink, Look.Px(18), ref py, w - Look.Px(36));
            py += Look.Px(2);
            AddLabel(continueCard, (needsSignIn
                        ? "When you've signed in, Continue Setup opens by itself. It has a few switches only you can turn on, like connecting your email and calendar. Do them whenever you have a minute."
                        : "A few switches only you can turn on, like connecting your email and calendar. Do them whenever you have a minute. GO! opens Continue Setup.")
                    + " If you don't have time to do them now, you can come back to them with the Continue Setup "
                    + "button in the bar along the bottom of Claude's window.",
                     Look.Font(14), Look.Ink2, Look.Px(18), ref py, w - Look.Px(36));
            continueCard.Height = py + Look.Px(16);
            body.Controls.Add(continueCard);
            go.Visible = true;
            go.Enabled = true;
            cancel.Text = "Close";
            cancel.Visible = true;
            // Without a sign-in, GO! starts the sign-in flow, which opens More Setup afterwards;
            // with one, GO! opens More Setup and closes.
            if (needsSignIn)
                goAction = delegate { SignInThenMoreSetup(); };
            else
                goAction = delegate { OpenMoreSetup(); Close(); };
            ActiveControl = go;
        }
    }

    // ----- the report card ------------------------------------------------------------

    private void AddReportCard(int x, ref int y, int w, List<string> problems)
    {
        string what = Host.Codex
            ? "It has zalriVia's own logs and which Windows this is, never your files, chats or passwords."
            : "It has zalriVia's own logs and which Windows and Claude this is, never your files, chats or passwords.";
        bool always = Reports.Always;
        // The title names the failed steps through Quoted, for example Setup: "A" and "B" failed.
        Dictionary<string, object> report = Reports.Make("install", "Setup: " + Quoted(problems) + " failed",
                                                         always, Reports.SetupFiles(Worker != null ? Worker.ReportPath : null));
        Card card = new Card();
        card.Location = new Point(x, y);
        card.Width = w;
        int cy = Look.Px(16);
        int tw = w - Look.Px(36);

        if (always && !ShotMode)
        {
            AddLabel(card, "Part of setup didn't work, so zalriVia is sending us a report about it, as you chose to always send them. " + what,
                     Look.Font(14), Look.Ink2, Look.Px(18), ref cy, tw);
            cy += Look.Px(6);
            Label status = AddStatus(card, ref cy, tw);
            status.Text = "Sending the report...";
            Send(report, status);
        }
        else
        {
            AddLabel(card, "Send zalriVia a report?", Look.Semibold(16), Look.Ink, Look.Px(18), ref cy, tw - Look.Px(90));
            cy += Look.Px(2);
            Label note = AddLabel(card, "Part of setup didn't work. A report helps us fix it. " + what + " GO! sends it.",
                     Look.Font(14), Look.Ink2, Look.Px(18), ref cy, tw - Look.Px(90));
            GoButton send = new GoButton();
            send.Em = 15;
            send.Size = new Size(Look.Px(64), Look.Px(32));
            send.Location = new Point(w - Look.Px(18) - Look.Px(64), Look.Px(12));
            card.Controls.Add(send);
            cy += Look.Px(10);
            CheckBox box = new CheckBox();
            box.Checked = false;        // never stand ticked at someone
            box.BackColor = Color.White;
            box.Location = new Point(Look.Px(19), cy + Look.Px(2));
            box.AutoSize = true;
            box.AccessibleName = "Always send reports without asking.";
            card.Controls.Add(box);
            Label line = new Label();
            line.Text = "Always send reports without asking.";
            line.Font = Look.Font(14);
            line.ForeColor = Look.Ink;
            line.BackColor = Color.White;
            line.Location = new Point(Look.Px(42), cy);
            line.AutoSize = true;
            line.UseMnemonic = false;
            line.Cursor = Cursors.Hand;
            line.Click += delegate { box.Checked = !box.Checked; };
            card.Controls.Add(line);
            cy += Math.Max(line.PreferredHeight, Look.Px(22)) + Look.Px(10);
            Label status = note;                // the question's text is replaced by how sending went
            // Sending saves the always choice, records how consent was given, and locks the
            // controls so a second send can't start; the question text then shows how sending
            // went.
            send.Click += delegate
            {
                Reports.Always = box.Checked;
                report["consent"] = box.Checked ? "always" : "asked";
                send.Visible = false;
                box.Enabled = false;
                line.Enabled = false;
                status.Text = "Sending the report...";
                Send(report, status);
            };
        }
        // The preview link shows the same report that is or will be sent.
        LinkButton show = new LinkButton("What's in it", 14);
        show.BackColor = Color.White;
        show.Location = new Point(Look.Px(18), cy);
        show.Click += delegate { Reports.ShowPreview(report); };
        card.Controls.Add(show);
        cy += Look.Px(28);
        card.Height = cy + Look.Px(10);
        body.Controls.Add(card);
        y += card.Height + Look.Px(16);
    }

    /// <summary>
    /// Reserves a fixed 44 scaled pixels, because the status text is set later and its final height
    /// isn't known yet.
    /// </summary>
    private Label AddStatus(Control card, ref int cy, int tw)
    {
        Label l = new Label();
        l.Text = "";
        l.Font = Look.Font(14);
        l.ForeColor = Look.Ink;
        l.BackColor = Color.White;
        l.Location = new Point(Look.Px(18), cy);
        l.MaximumSize = new Size(tw, 0);
        l.AutoSize = true;
        l.UseMnemonic = false;
        card.Controls.Add(l);
        cy += Look.Px(44);
        return l;
    }

    /// <summary>
    /// Quotes each title without its trailing periods and joins them in plain English. Example:
    /// "A.", "B.", "C." gives "A", "B" and "C", each in quotes; a single title comes back alone.
    /// </summary>
    private static string Quoted(List<string> titles)
    {
        List<string> bits = titles.ConvertAll(delegate(string t) { return "\"" + t.TrimEnd('.') + "\""; });
        if (bits.Count == 1) return bits[0];
        return string.Join(", ", bits.GetRange(0, bits.Count - 1).ToArray()) + " and " + bits[bits.Count - 1];
    }

    private void Send(Dictionary<string, object> report, Label status)
    {
        // The report is saved on disk first; if that fails, nothing is sent and the status says
        // so.
        try { Reports.Save(report); }
        catch (Exception e) { Sys.Note("reports: couldn't keep the report: " + e.Message); status.Text = "zalriVia couldn't make the report this time."; return; }
        string id = (string)report["id"];
        // Flushing runs on a background thread so the page stays responsive; the status then says
        // sent, waiting for the next start, or failed.
        new Thread(new ThreadStart(delegate
        {
            try { Reports.Flush(); } catch { }
            bool sent = Reports.SentIds.Contains(id);
            bool waits = Reports.IsWaiting(id);
            try
            {
                // The form may have closed while flushing, so the update is skipped when disposed,
                // and an error from BeginInvoke is ignored.
                if (!IsDisposed) BeginInvoke(new Action(delegate
                {
                    status.Text = sent ? "Sent. Thank you, it helps us fix it."
                        : waits ? "zalriVia couldn't reach its server just now, so it will send the report the next time zalriVia starts."
                        : "zalriVia couldn't make the report this time.";
                }));
            }
            catch { }
        })) { IsBackground = true, Name = "report" }.Start();
    }

    // ----- the zalriVia sign-in step --------------------------------------------------------

    private static string AccountFile { get { return Path.Combine(Sys.StateDir, "account.json"); } }
    /// <summary>
    /// Signed in means only that the account file exists in the state folder.
    /// </summary>
    private static bool SignedInToZalrivia() { return File.Exists(AccountFile); }

    // Opens the account window, then opens More Setup once the account file appears,
    // watching for it for up to 30 minutes.
    private void SignInThenMoreSetup()
    {
        string account = Path.Combine(Sys.InstallDir, "account\\zalrivia_account.py");
        string launcher = Installer.PythonLauncher() ?? "pyw";
        Sys.Note("sign-in: " + launcher + " -3 \"" + account + "\" open");
        // A sandbox only logs what would happen, then closes.
        if (Sys.Sandbox) { Sys.Note("sandbox: would open Account, then More Setup once " + AccountFile + " appears"); Close(); return; }
        try
        {
            Process.Start(new ProcessStartInfo(launcher, "-3 \"" + account + "\" open")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(account) });
        }
        catch (Exception e) { Sys.Note("Account didn't open: " + e.Message); OpenMoreSetup(); Close(); return; }
        // Hidden, not closed: its timer watches for the account file to appear.
        Hide();
        DateTime stopAt = DateTime.Now.AddMinutes(30);
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
        t.Interval = 2000;
        // Checks every two seconds; the file appearing opens More Setup and closes, and after 30
        // minutes the form closes without opening it. By now working is false, so closing doesn't
        // ask to stop.
        t.Tick += delegate
        {
            if (SignedInToZalrivia()) { t.Stop(); Sys.Note("signed in to zalriVia; opening More Setup"); OpenMoreSetup(); Close(); return; }
            if (DateTime.Now > stopAt)
            {
                t.Stop();
                Sys.Note("no zalriVia sign-in after 30 minutes; More Setup is on the toolbar");
                Close();
            }
        };
        t.Start();
    }

    // ----- what is said on the last screen --------------------------------------------

    // The line under the heading on the last screen.
    private string SetupDoneLine()
    {
        // Codex names ChatGPT's window and the folder; otherwise the line also describes the
        // chosen mode through Installer.ModeWords.
        Answers a = answers;
        if (Host.Codex) return "The zalriVia toolbar is now on ChatGPT's window. Files go in " + a.FilesDir + ".";
        return "The zalriVia toolbar is now on Claude's window. " + Installer.ModeWords(a.Mode) + " Files Claude makes go in " + a.FilesDir + ".";
    }

    /// <summary>
    /// Opens a URI through the shell, such as an ms-settings: page from Fix; failures are only
    /// logged.
    /// </summary>
    private static void Open(string uri)
    {
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception e) { Sys.Note("couldn't open " + uri + ": " + e.Message); }
    }

    // ----- the next page ---------------------------------------------------------------

    private void OpenMoreSetup()
    {
        // Nothing opens on Codex, and in a sandbox it is only logged; a missing exe is skipped
        // without a note.
        if (Host.Codex) return;
        string exe = Path.Combine(Sys.InstallDir, "setup\\ZalriviaSetup.exe");
        if (Sys.Sandbox) { Sys.Note("sandbox: would open " + exe); return; }
        if (File.Exists(exe))
        {
            try
            {
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                // Set only after a successful start, so HandFocusToClaude leaves the front to More
                // Setup.
                openedNext = true;
            }
            catch (Exception e) { Sys.Note("More Setup didn't open: " + e.Message); }
        }
    }

    private bool openedNext;       // More Setup has opened, so the front is left to it

    // If this window is in front as it closes, hands the front to Claude's window.
    private void HandFocusToClaude()
    {
        // Does nothing if More Setup opened, in ShotMode, in a sandbox or on Codex, or when this
        // window isn't in front.
        if (openedNext || ShotMode || Sys.Sandbox || Host.Codex) return;
        try
        {
            if (GetForegroundWindow() != Handle) return;
            // The first Claude process with a main window gets the foreground; Windows may refuse,
            // and the result is logged either way.
            foreach (Process p in Process.GetProcessesByName("Claude"))
            {
                try
                {
                    if (p.MainWindowHandle != IntPtr.Zero)
                    {
                        bool honored = SetForegroundWindow(p.MainWindowHandle);
                        Sys.Note(honored ? "focus handed back to Claude" : "focus: Windows refused to hand it to Claude");
                        return;
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns whether to stop, and through report whether to send a report. With reports off it is
    /// a plain Yes/No box and report stays false.
    /// </summary>
    private bool AskStop(out bool report)
    {
        report = false;
        if (!Reports.On) return MessageBox.Show(this, "zalriVia is in the middle of setting up. Stop now? You can run setup again any time.",
                               "zalriVia Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        using (Form d = new Form())
        {
            d.Text = "zalriVia Setup";
            d.FormBorderStyle = FormBorderStyle.FixedDialog;
            d.MaximizeBox = false;
            d.MinimizeBox = false;
            d.ShowInTaskbar = false;
            d.StartPosition = FormStartPosition.CenterParent;
            d.BackColor = Color.White;
            d.AutoScaleMode = AutoScaleMode.None;
            int pad = Look.Px(18), tw = Look.Px(400);
            Label q = new Label();
            q.Text = "zalriVia is in the middle of setting up. Stop now? You can run setup again any time.";
            q.Font = Look.Font(14);
            q.ForeColor = Look.Ink;
            q.Location = new Point(pad, pad);
            q.MaximumSize = new Size(tw, 0);
            q.AutoSize = true;
            q.UseMnemonic = false;
            d.Controls.Add(q);
            int cy = pad + q.PreferredHeight + Look.Px(14);
            CheckBox box = new CheckBox();
            box.Text = "Send zalriVia a report about where setup stopped.";
            // The report box starts ticked only if they chose to always send reports.
            box.Checked = Reports.Always;
            box.Font = Look.Font(13);
            box.ForeColor = Look.Ink;
            box.Location = new Point(pad, cy);
            box.AutoSize = true;
            box.UseMnemonic = false;
            d.Controls.Add(box);
            cy += box.PreferredSize.Height + Look.Px(16);
            Button yes = new Button();
            yes.Text = "Stop now";
            yes.DialogResult = DialogResult.Yes;
            yes.Font = Look.Font(13);
            yes.Size = new Size(Look.Px(110), Look.Px(32));
            Button no = new Button();
            no.Text = "Keep going";
            no.DialogResult = DialogResult.No;
            no.Font = Look.Font(13);
            no.Size = new Size(Look.Px(110), Look.Px(32));
            no.Location = new Point(pad + tw - no.Width, cy);
            yes.Location = new Point(no.Left - Look.Px(10) - yes.Width, cy);
            d.Controls.Add(yes);
            d.Controls.Add(no);
            // Enter and Esc both mean Keep going, so stopping takes a deliberate click.
            d.AcceptButton = no;
            d.CancelButton = no;
            d.ClientSize = new Size(pad * 2 + tw, cy + yes.Height + pad);
            bool stop = d.ShowDialog(this) == DialogResult.Yes;
            // A report is asked for only when they stop and leave the box ticked.
            report = stop && box.Checked;
            return stop;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close during a running install asks; after ShowFinished, closes go straight
        // through.
        if (working && !finished)
        {
            bool report;
            if (!AskStop(out report)) { e.Cancel = true; return; }
            Sys.Note("They stopped setup part way.");
            // The process exits just below, so the check about the stopped setup is sent from here.
            if (InstallCheck.Enabled && Worker != null)
            {
                try
                {
                    // The check runs on its own thread and gets at most 12 seconds before the
                    // process exits.
                    Thread checkThread = new Thread(new ThreadStart(delegate { Worker.SendCheck("closed part way"); }));
                    checkThread.IsBackground = true;
                    checkThread.Start();
                    checkThread.Join(12000);
                }
                catch { }
            }
            if (report)
            {
                // The report names the step that was running, if the worker knows one, without its
                // trailing periods.
                string step = Worker != null ? Worker.CurrentStep() : null;
                Dictionary<string, object> r = Reports.Make("install-stopped",
                    "Setup stopped" + (step != null ? " during \"" + step.TrimEnd('.') + "\"" : ""),
                    Reports.Always, Reports.SetupFiles(null));
                try
                {
                    // It is saved before the flush, which gets at most 6 seconds, so an unsent
                    // report stays on disk for the next start.
                    Reports.Save(r);                // kept on disk either way, so it can go next time
                    Thread t = new Thread(new ThreadStart(delegate { try { Reports.Flush(); } catch { } }));
                    t.IsBackground = true;
                    t.Start();
                    t.Join(6000);
                }
                catch { }
            }
            HandFocusToClaude();
            // Exits with code 1 instead of returning, so base.OnFormClosing is not reached on this
            // path.
            Environment.Exit(1);
        }
        // Focus moves only when nothing has already cancelled the close.
        if (!e.Cancel) HandFocusToClaude();
        base.OnFormClosing(e);
    }
}
