/*
 * Draw lays out the whole window in one pass: it paints, records each button's rectangle and key
 * in hits, and stores the full content height. OnMouseUp turns a left click into a key for Press,
 * which changes more, reward or note and invalidates, so Draw runs again with the new state. A
 * two-second timer re-reads setup, redraws only on change, and can keep the window on another
 * window's bounds. RenderTo draws twice, first only to learn the height, so the bottom view can be
 * scrolled. The test fields make OnShown write what it saw after one tick and close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// The Continue Setup window (or, with settings, the Settings window) over Claude's window: the
/// steps of steps.json with their name, why, note, how-to and done state, a GO! per step that opens
/// it, the More Setup steps behind their button, the Status panel read from Claude's (or Codex's)
/// own settings, and the tokens earned for finished steps. Drawn by hand in the suite's look, so
/// it renders the same on screen and into a preview picture.
/// </summary>
internal class SetupScreen : Form
{
    /// <summary>
    /// When the two paths are set, OnShown writes its findings to them and then closes; the two
    /// flags show the reward card or the earning title without a real reward.
    /// </summary>
    public string TestVideoTo, TestRewardsTo;
    public bool PreviewCard, PreviewEarned;

    static readonly Color Bg = Color.FromArgb(248, 248, 249), Card = Color.FromArgb(253, 253, 253), Ink = Color.FromArgb(28, 28, 30),
        Ink2 = Color.FromArgb(90, 90, 96), Line = Color.FromArgb(214, 214, 218), Green = Color.FromArgb(16, 124, 16),
        Yellow = Color.FromArgb(255, 214, 10), YellowEdge = Color.FromArgb(222, 176, 0), Orange = Color.FromArgb(196, 92, 0);

    readonly Setup setup;
    readonly bool settings;
    readonly float scale;
    /// <summary>
    /// Started in OnShown and stopped in OnFormClosed, so it ticks only while the window is open.
    /// </summary>
    readonly Timer refresh = new Timer { Interval = 2000 };
    readonly Font title, body, bold, small;
    /// <summary>
    /// Rebuilt on every Draw in drawing order, in the same scrolled client coordinates as the
    /// buttons, so a click matches what is on screen.
    /// </summary>
    readonly List<KeyValuePair<Rectangle, string>> hits = new List<KeyValuePair<Rectangle, string>>();
    bool more;
    /// <summary>
    /// scroll is how many pixels the content is shifted up; height is the content height from the
    /// last Draw, which bounds scroll.
    /// </summary>
    int scroll, height;
    /// <summary>
    /// The text Opener.Open returned for the last GO!, drawn in orange under the counts; null draws
    /// nothing.
    /// </summary>
    string note;
    IntPtr followed;
    /// <summary>
    /// The first earned reward as (step id, tokens), or null; it is read again only after OK is
    /// pressed.
    /// </summary>
    KeyValuePair<string, int>? reward;

    public SetupScreen(Setup setup, Rectangle claudeBounds, float scale, bool settings)
    {
        this.setup = setup;
        this.settings = settings;
        // A scale of zero or below falls back to Native.DpiOf(IntPtr.Zero) / 96, so 144 gives 1.5.
        this.scale = scale > 0 ? scale : Native.DpiOf(IntPtr.Zero) / 96f;
        Text = settings ? Program.SettingsTitle : Program.SetupTitle;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Bg;
        KeyPreview = true;
        DoubleBuffered = true;
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        // Without Claude's bounds the window is 1280 by 860 at most, centred in the work area: a
        // 1920 by 1040 area gives left 320 and top 90, and a 1024-wide area gives width 1024 and
        // left 0.
        Bounds = claudeBounds.IsEmpty
            ? new Rectangle(area.Left + (area.Width - Math.Min(1280, area.Width)) / 2, area.Top + (area.Height - Math.Min(860, area.Height)) / 2, Math.Min(1280, area.Width), Math.Min(860, area.Height))
            : claudeBounds;
        // Sizes are in pixels through Px, so text follows scale; AutoScaleMode.None keeps WinForms
        // from scaling it a second time.
        title = new Font("Segoe UI Semibold", Px(24), FontStyle.Regular, GraphicsUnit.Pixel);
        body = new Font("Segoe UI", Px(14), FontStyle.Regular, GraphicsUnit.Pixel);
        bold = new Font("Segoe UI Semibold", Px(15), FontStyle.Regular, GraphicsUnit.Pixel);
        small = new Font("Segoe UI", Px(13), FontStyle.Regular, GraphicsUnit.Pixel);
        reward = PeekReward();
        refresh.Tick += delegate
        {
            // Invalidate only when Refresh returns true, so an idle window does not repaint every
            // two seconds.
            if (setup.Refresh()) Invalidate();
            // IsWindow guards against a followed window that has gone away; while it exists,
            // Bounds is set on every tick.
            if (followed != IntPtr.Zero && Native.IsWindow(followed)) { Native.RECT r = Native.VisibleBounds(followed); Bounds = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom); }
        };
    }

    /// <summary>
    /// Math.Round rounds halves to even: at scale 1.25, Px(14) is 17.5, which gives 18.
    /// </summary>
    int Px(float v) { return (int)Math.Round(v * scale); }

    /// <summary>Follows the bounds of a window, as the window does Claude's.</summary>
    public void FollowForTest(IntPtr hwnd) { followed = hwnd; }

    static KeyValuePair<string, int>? PeekReward()
    {
        // Returns the first item Earned yields and stops enumerating there.
        foreach (var kv in Rewards.Earned()) return kv;
        return null;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        refresh.Start();
        // A normal run returns here, with no closing timer.
        if (TestVideoTo == null && TestRewardsTo == null && followed == IntPtr.Zero) return;
        // The test entries run the window for a moment (one refresh tick, when it follows a
        // window), write what they saw, and close.
        var done = new Timer { Interval = refresh.Interval + 500 };
        done.Tick += delegate
        {
            done.Stop();
            // The file says "none" when every main step is done or the step has no video.
            if (TestVideoTo != null) File.WriteAllText(TestVideoTo, "video: " + (VideoFor(FirstUndone()) ?? "none"));
            if (TestRewardsTo != null)
                File.WriteAllText(TestRewardsTo, "earned: " + (reward.HasValue ? reward.Value.Key + " " + reward.Value.Value : "none"));
            Close();
        };
        done.Start();
    }

    /// <summary>
    /// More Setup steps are skipped, so only main steps count.
    /// </summary>
    Step FirstUndone() { foreach (Step s in setup.Steps) if (!s.More && !s.Done) return s; return null; }

    /// <summary>The how-to video beside the steps for a step, named by its id, when there is one.</summary>
    static string VideoFor(Step s)
    {
        if (s == null) return null;
        // The environment variable, when set, replaces the videos folder beside Setup.Folder.
        string dir = Environment.GetEnvironmentVariable("ZALRIVIA_VIDEOS_DIR") ?? Path.Combine(Setup.Folder, "videos");
        string f = Path.Combine(dir, s.Id + ".mp4");
        return File.Exists(f) ? f : null;
    }

    /// <summary>Draws the window into a picture of the given size; more opens More Setup, bottom scrolls to the end.</summary>
    public void RenderTo(string path, int w, int h, bool more, bool bottom)
    {
        this.more = more;
        Size = new Size(w, h);
        // This first pass draws into a throwaway 1×1 bitmap only to set height, which the scroll
        // below needs.
        using (var measure = new Bitmap(1, 1)) using (Graphics g = Graphics.FromImage(measure)) Draw(g, w);
        // For bottom, scroll is the part that does not fit: a height of 1500 in a 900-pixel
        // picture gives 600.
        scroll = bottom ? Math.Max(0, height - h) : 0;
        using (var bmp = new Bitmap(w, h))
        {
            using (Graphics g = Graphics.FromImage(bmp)) Draw(g, w);
            bmp.Save(path, ImageFormat.Png);
        }
    }

    protected override void OnPaint(PaintEventArgs e) { Draw(e.Graphics, ClientSize.Width); }

    void Draw(Graphics g, int width)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Bg);
        // Cleared first so rectangles from an earlier scroll position cannot take clicks.
        hits.Clear();
        // At width 1280 and scale 1, x is 48 and w is min(1184, 860) = 860; y starts scroll pixels
        // higher.
        int x = Px(48), w = Math.Min(width - x * 2, Px(860)), y = Px(32) - scroll;
        // Close is placed by the window's width and is not shifted by scroll; it goes into hits
        // first, so it wins where it overlaps.
        Button(g, new Rectangle(width - Px(128), Px(20), Px(104), Px(38)), "Close", "close", false);
        // Settings uses SettingsTitle; otherwise TitleEarning is used when there is a reward or
        // PreviewEarned and it is not null, and Title is used in every other case.
        Words(g, settings ? setup.SettingsTitle : (reward.HasValue || PreviewEarned) && setup.TitleEarning != null ? setup.TitleEarning : setup.Title, title, Ink, x, ref y, w);
        Words(g, settings ? setup.SettingsSubtitle : setup.Subtitle, body, Ink2, x, ref y, w);
        if (!settings) Words(g, setup.DoneCount + " of " + setup.MainCount + " done", small, Ink2, x, ref y, w);
        if (note != null) Words(g, note, body, Orange, x, ref y, w);
        y += Px(8);

        if (reward.HasValue || PreviewCard)
        {
            // {0} is the token count and {1} the step's name, or its id when Find gives no step.
            string text = reward.HasValue ? string.Format(setup.RewardEarned ?? "You earned {0} tokens for {1}.", reward.Value.Value, StepName(reward.Value.Key)) : setup.RewardCard ?? "Finish a step to earn tokens.";
            int cardH = Px(64);
            Box(g, new Rectangle(x, y, w, cardH), Yellow, YellowEdge);
            TextRenderer.DrawText(g, text, bold, new Rectangle(x + Px(16), y, w - Px(140), cardH), Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            // OK appears only for a real reward, so the preview card has no button.
            if (reward.HasValue) Button(g, new Rectangle(x + w - Px(110), y + Px(14), Px(94), Px(36)), "OK", "reward", false);
            y += cardH + Px(16);
        }

        foreach (Step s in setup.Steps)
            if (!s.More) StepCard(g, s, x, ref y, w);
        if (setup.Count(true, false) > 0)
        {
            Button(g, new Rectangle(x, y, Px(200), Px(38)), (more ? "Hide " : "") + setup.MoreButton, "more", false);
            y += Px(52);
            // The heading and the More steps are drawn only while the button is toggled open.
            if (more)
            {
                if (!string.IsNullOrEmpty(setup.MoreHeading)) Words(g, setup.MoreHeading, bold, Ink, x, ref y, w);
                foreach (Step s in setup.Steps) if (s.More) StepCard(g, s, x, ref y, w);
            }
        }
        StatusPanel(g, x, ref y, w);
        // y has been shifted up by scroll, so adding scroll back gives the full height whatever
        // the scroll: a final y of 900 at scroll 200 gives 1132 at scale 1.
        height = y + scroll + Px(32);
    }

    string StepName(string id) { Step s = setup.Find(id); return s != null ? s.Name : id; }

    void StepCard(Graphics g, Step s, int x, ref int y, int w)
    {
        // The text is drawn first and the border after it, because the card's height is known only
        // once the text is laid out; inner leaves 160 pixels for the button.
        int top = y, inner = w - Px(160);
        y += Px(14);
        int tx = x + Px(18);
        Words(g, s.Name + (s.Done ? "  ✓ Done" : ""), bold, s.Done ? Green : Ink, tx, ref y, inner);
        Words(g, s.Why, body, Ink2, tx, ref y, inner);
        if (!string.IsNullOrEmpty(s.Note)) Words(g, s.Note, small, Orange, tx, ref y, inner);
        // The numbered how-to lines are hidden once the step is done.
        for (int i = 0; i < s.HowTo.Count && !s.Done; i++) Words(g, (i + 1) + ". " + s.HowTo[i], small, Ink2, tx, ref y, inner);
        y += Px(6);
        var card = new Rectangle(x, top, w, y - top);
        using (GraphicsPath p = Ui.Round(new RectangleF(card.X, card.Y, card.Width - 1, card.Height - 1), Px(10))) using (var pen = new Pen(Line)) g.DrawPath(pen, p);
        // The label is "Open" only for a done step with no ManageTarget, and "GO!" otherwise; only
        // undone steps get the green style; the key carries the step id for Press.
        Button(g, new Rectangle(x + w - Px(120), top + Px(14), Px(100), Px(38)), s.Done && string.IsNullOrEmpty(s.ManageTarget) ? "Open" : "GO!", "go:" + s.Id, !s.Done);
        y += Px(12);
    }

    void StatusPanel(Graphics g, int x, ref int y, int w)
    {
        Words(g, "Status", bold, Ink, x, ref y, w);
        int top = y;
        y += Px(10);
        Dictionary<string, object> state;
        // Any exception while reading leaves the panel with just its heading and an empty box.
        try { state = Host.Codex ? CodexState.Read() : ClaudeState.Read(); } catch { state = new Dictionary<string, object>(); }
        foreach (var kv in state)
            Words(g, kv.Key + ": " + Security.Say(kv.Value), small, Ink2, x + Px(18), ref y, w - Px(36));
        // top is taken after the heading, so the border frames only the rows.
        var card = new Rectangle(x, top, w, y - top + Px(6));
        using (GraphicsPath p = Ui.Round(new RectangleF(card.X, card.Y, card.Width - 1, card.Height - 1), Px(10))) using (var pen = new Pen(Line)) g.DrawPath(pen, p);
        y += Px(20);
    }

    void Words(Graphics g, string text, Font f, Color c, int x, ref int y, int w)
    {
        // Null or empty text draws nothing and leaves y where it was.
        if (string.IsNullOrEmpty(text)) return;
        var flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        // The text is measured at width w with no height limit, so wrapped lines set the height;
        // NoPrefix shows & literally.
        Size s = TextRenderer.MeasureText(g, text, f, new Size(w, int.MaxValue), flags);
        TextRenderer.DrawText(g, text, f, new Rectangle(x, y, w, s.Height), c, flags);
        // y moves past the text plus a 6-pixel gap, which is how every caller stacks its lines.
        y += s.Height + Px(6);
    }

    void Button(Graphics g, Rectangle r, string text, string key, bool go)
    {
        // A green GO! button gets Color.Empty as its edge, which Box leaves undrawn.
        Box(g, r, go ? Green : Card, go ? Color.Empty : Line);
        TextRenderer.DrawText(g, text, go ? bold : body, r, go ? Color.White : Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        hits.Add(new KeyValuePair<Rectangle, string>(r, key));
    }

    void Box(Graphics g, Rectangle r, Color fill, Color edge)
    {
        using (GraphicsPath p = Ui.Round(new RectangleF(r.X, r.Y, r.Width - 1, r.Height - 1), Px(6)))
        {
            using (var b = new SolidBrush(fill)) g.FillPath(b, p);
            if (edge != Color.Empty) using (var pen = new Pen(edge)) g.DrawPath(pen, p);
        }
    }

    /// <summary>What a click on a button of the window does: close, a step's GO!, More Setup, or the reward's OK.</summary>
    internal void Press(string key)
    {
        if (key == "close") { Close(); return; }
        // Every key except close ends in Invalidate, so the change shows at once.
        if (key == "more") more = !more;
        else if (key == "reward") { Rewards.TakeOne(); reward = PeekReward(); }
        else if (key.StartsWith("go:"))
        {
            Step s = setup.Find(key.Substring(3));
            // A step id that Find does not know clears the note.
            note = s == null ? null : Opener.Open(s);
        }
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        // The first rectangle containing the point wins, in drawing order.
        foreach (var h in hits) if (h.Key.Contains(e.Location)) { Press(h.Value); return; }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel up gives a positive Delta, so scroll falls by 120 for each notch; it is clamped to
        // 0 to height − ClientSize.Height, so a height of 1500 in a 900-pixel client allows at
        // most 600.
        scroll = Math.Max(0, Math.Min(Math.Max(0, height - ClientSize.Height), scroll - e.Delta));
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // KeyPreview, set in the constructor, lets the form see Escape first.
        if (e.KeyCode == Keys.Escape) { Close(); return; }
        base.OnKeyDown(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping the timer keeps Refresh and Invalidate from running after the window has
        // closed.
        refresh.Stop();
        base.OnFormClosed(e);
    }
}
