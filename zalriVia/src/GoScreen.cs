using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

/// First screen: just type what you want done. Go starts the assistant working right away; "More agents" switches to the agents screen.
class GoScreen : ClaudeOverlay
{
    const string AgentsHelp = "Agents are AI processes that run repeatedly, either on a scheduled basis or as needed.";

    public Func<string, string> Submit;                 // task text -> null when started, or an error message
    private List<Suggestion> ideas;
    private readonly Font headFont, subFont, subBoldFont, buttonFont, chipFont, statusFont, micFont;
    private readonly TextBox box = new TextBox();
    private string hot = "";
    private Rectangle panelRect, micRect, goRect, statusRect;
    private readonly List<string> files = new List<string>();   // files dropped or chosen: they get handed to the assistant
    private readonly List<Rectangle> fileRects = new List<Rectangle>();
    private Rectangle clipRect;
    private int moreFiles;                               // how many more files there were than fit in the bar
    private bool dragOver;
    private string status = "";
    private bool goPressed, working;
    private string error = "";

    public Action OpenAgents;

    /// How many ready-made agents to show below, from the file "go-ideas.txt" next to the program; if that's missing or wrong, 6.
    internal static int IdeaCount = ReadIdeaCount();
    private static int ReadIdeaCount()
    {
        try
        {
            string path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "go-ideas.txt");
            int n;
            if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out n) && n > 0) return Math.Min(MaxIdeaCount, n);
        }
        catch { }
        return 6;
    }
    private const int MaxIdeaCount = 12;

    public Action<Suggestion> OpenAgentSetup;            // opens the setup for the idea itself
    private Rectangle ideasHeadRect;                     // "Here are some ready-made agents for you."
    private Rectangle agentsWordRect, helpRect, moreRect;// the underlined word; its help; "More agents →"
    private bool linkInWords;                            // the "Connect" link didn't fit under its card: put it inside the card's sentence area
    private readonly Font ideaNameFont, ideaSayFont, ideaHeadFont, tipFont;
    private readonly List<Rectangle> ideaXRects = new List<Rectangle>();
    private readonly List<Rectangle> ideaRects = new List<Rectangle>();
    private readonly List<Rectangle> ideaLinkRects = new List<Rectangle>();  // the "Connect…" line an idea appears with, clickable on its own
    private int topY, panelH, ideasBottom;

    public GoScreen(float scale) : base(scale)
    {
        Text = "Go";
        headFont = new Font("Segoe UI Semibold", 30f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        subFont = new Font("Segoe UI", 16f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        subBoldFont = new Font("Segoe UI", 16f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        buttonFont = new Font("Segoe UI Semibold", 17f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        chipFont = new Font("Segoe UI", 14f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        statusFont = new Font("Segoe UI Semibold", 16f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        micFont = new Font("Segoe MDL2 Assets", 20f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        ideaNameFont = new Font("Segoe UI Semibold", 14.5f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        ideaSayFont = new Font("Segoe UI", 13f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        ideaHeadFont = new Font("Segoe UI Semibold", 15.5f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        tipFont = new Font("Segoe UI", 13f * scale, FontStyle.Regular, GraphicsUnit.Pixel);

        try { ideas = AgentsScreen.GoScreenIdeas(IdeaCount); } catch { ideas = new List<Suggestion>(); }  // the list the agents screen knows about, which fits here

        Connectors.Changed += OnConnectorsChanged;
        Connectors.CheckIfOld();

        box.Multiline = true;
        box.AcceptsReturn = true;
        box.WordWrap = true;
        box.BorderStyle = BorderStyle.None;
        box.ScrollBars = ScrollBars.None;
        box.Font = new Font("Segoe UI", 26f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        box.ForeColor = Ink;
        box.BackColor = Color.White;
        box.KeyDown += BoxKeyDown;
        box.TextChanged += (s, e) => { if (error.Length > 0) { error = ""; Invalidate(); } };
        box.GotFocus += (s, e) => Invalidate(panelRect);
        box.LostFocus += (s, e) => Invalidate(panelRect);
        Controls.Add(box);

        // Drop files anywhere on the window and they get attached to the task; hover shows the drop area, and while files are
        // in the air the text box steps aside so the whole window counts as the drop target.
        AllowDrop = true;
        box.AllowDrop = true;
        DragEventHandler onOver = (s, e) =>
        {
            bool has = e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effect = has ? DragDropEffects.Copy : DragDropEffects.None;
            if (has != dragOver) { dragOver = has; box.Visible = !has; Invalidate(); }
        };
        EventHandler onLeave = (s, e) => { if (dragOver && !ClientRectangle.Contains(PointToClient(Control.MousePosition))) { dragOver = false; box.Visible = true; Invalidate(); } };
        DragEventHandler onDrop = (s, e) =>
        {
            dragOver = false; box.Visible = true;
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null) AddFiles(paths);
            Invalidate();
        };
        DragEnter += onOver; box.DragEnter += onOver;
        DragOver += onOver; box.DragOver += onOver;
        DragLeave += onLeave; box.DragLeave += onLeave;
        DragDrop += onDrop; box.DragDrop += onDrop;
    }

    /// Attach files to this task: they're sent to the assistant along with it, so it can work on them.
    private void AddFiles(IEnumerable<string> paths)
    {
        foreach (string p in paths)
        {
            if (string.IsNullOrEmpty(p) || files.Contains(p)) continue;   // the same file twice adds nothing
            if (File.Exists(p) || Directory.Exists(p)) files.Add(p);
        }
        if (error.Length > 0) error = "";
        LayoutContent();
        Invalidate();
        box.Focus();
    }

    /// The paperclip: pick files from anywhere to attach to the task.
    private void PickFiles()
    {
        using (var dialog = new OpenFileDialog())
        {
            dialog.Multiselect = true;
            dialog.Title = "Choose files for your AI";
            dialog.CheckFileExists = true;
            dialog.InitialDirectory = ToolbarForm.FilesFolder();
            if (dialog.ShowDialog(this) == DialogResult.OK) AddFiles(dialog.FileNames);
        }
    }

    /// Ctrl+V with files or a picture on the clipboard attaches them instead of dumping text or pixels into the box (which is
    /// not what someone copying a file in Explorer expects).
    private bool PasteFiles()
    {
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                List<string> paths = new List<string>();
                foreach (string p in Clipboard.GetFileDropList()) paths.Add(p);
                AddFiles(paths);
                return true;
            }
            if (Clipboard.ContainsImage() && !Clipboard.ContainsText())
            {
                using (Image img = Clipboard.GetImage())
                {
                    // A picture has no file of its own; save a copy where drops go and attach that.
                    string folder = ToolbarForm.FilesFolder();
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, "Pasted picture " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".png");
                    img.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    AddFiles(new[] { path });
                }
                return true;
            }
        }
        catch { }
        return false;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        box.Focus();
    }

    private void BoxKeyDown(object sender, KeyEventArgs e)
    {
        // The text box is multi-line, but Enter starts the task instead. Shift+Enter still makes a new line.
        if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; Go(); }
        else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
        else if (e.KeyCode == Keys.A && e.Control) { e.SuppressKeyPress = true; box.SelectAll(); }
        else if (e.KeyCode == Keys.V && e.Control && PasteFiles()) e.SuppressKeyPress = true;
    }

    protected override void LayoutContent()
    {
        // The panel starts at 210 px scaled and only ever shrinks from there; linkInWords is reset
        // so each layout pass first tries the links under the cards.
        panelH = Px(210);
        linkInWords = false;
        LayOut();
        // If the cards run too far past the bottom edge, move the "Connect" links inside the cards and lay out again;
        // whatever still runs over comes off the panel's height.
        if (ideasBottom + Px(16) - ClientSize.Height > Px(60))
        {
            linkInWords = true;
            LayOut();
        }
        // The shrink is capped at 60 px: with 16 px of bottom margin, cards ending 100 px past the
        // bottom give overflow 60, so the panel goes from 210 to 150 and the remaining 40 px stay
        // off screen.
        int overflow = Math.Min(ideasBottom + Px(16) - ClientSize.Height, Px(60));
        if (overflow > 0) { panelH -= overflow; LayOut(); }
    }

    private void LayOut()
    {
        int width = ClientSize.Width;
        // The content is at most 900 px wide and keeps 40 px on each side; a window narrower than
        // 80 px gives a negative width.
        int contentWidth = Math.Min(width - Px(80), Px(900)), left = (width - contentWidth) / 2;
        topY = Px(40);
        // This must match the heading steps in PaintContent: 52 for the heading, 10 gap, 26 for
        // the first line, 4 gap, 26 for the second, then 20 before the panel. Changing one side
        // only makes the text overlap the panel.
        int top = topY + Px(52) + Px(10) + Px(26) + Px(4) + Px(26) + Px(20);

        panelRect = new Rectangle(left, top, contentWidth, panelH);
        int pad = Px(22), barH = Px(64);
        // The text box fills the panel above the 64 px bottom bar, so shrinking panelH in
        // LayoutContent takes height from the box, not from the bar.
        box.Bounds = new Rectangle(panelRect.X + pad, panelRect.Y + pad,
            panelRect.Width - pad * 2, panelRect.Height - pad - barH);
        micRect = new Rectangle(panelRect.X + Px(14), panelRect.Bottom - Px(56), Px(44), Px(44));
        goRect = new Rectangle(panelRect.Right - Px(14) - Px(66), panelRect.Bottom - Px(56), Px(66), Px(44));
        clipRect = new Rectangle(micRect.Right + Px(6), micRect.Y, Px(44), Px(44));

        statusRect = new Rectangle(left, panelRect.Bottom + Px(18), contentWidth, Px(28));

        // The files dropped or chosen live in the bar between attach and Go; as many as fit, and a "+n more" after the last of them.
        fileRects.Clear();
        moreFiles = 0;
        int fx = clipRect.Right + Px(10), fEdge = goRect.Left - Px(12), chipH = Px(32);
        int chipY = micRect.Y + (Px(44) - chipH) / 2;
        for (int i = 0; i < files.Count; i++)
        {
            // The width adds icon, padding and close-mark space to the name, capped at 240 px;
            // PaintContent ellipsizes longer names.
            int chipW = Math.Min(Px(240), Px(10) + Px(16) + Px(6) + TextRenderer.MeasureText(Path.GetFileName(files[i]), chipFont, Size.Empty, TextFormatFlags.NoPadding).Width + Px(8) + Px(18) + Px(8));
            // Every chip but the last leaves 80 px free so a "+n more" label still fits after it;
            // the last chip needs no room for that label.
            int reserve = i < files.Count - 1 ? Px(80) : 0;
            // Chips stop at the first one that doesn't fit, and every later file counts as more,
            // even a shorter one; fileRects therefore always matches the first entries of files by
            // index.
            if (fx + chipW > fEdge - reserve) { moreFiles = files.Count - i; break; }
            fileRects.Add(new Rectangle(fx, chipY, chipW, chipH));
            fx += chipW + Px(8);
        }

        int ty = statusRect.Bottom + Px(8);
        ideasHeadRect = new Rectangle(left, ty, contentWidth, Px(28));
        TextFormatFlags flags = TextFormatFlags.NoPadding;
        int bodyW = TextRenderer.MeasureText("Here are some ready-made ", ideaHeadFont, Size.Empty, flags).Width;
        int wordW = TextRenderer.MeasureText("agents", ideaHeadFont, Size.Empty, flags).Width;
        agentsWordRect = new Rectangle(left + bodyW, ty, wordW, Px(28));
        int endW = TextRenderer.MeasureText(" for you.", ideaHeadFont, Size.Empty, flags).Width;
        int hd = Px(18);
        // The width of " for you." here includes the leading space; PaintIdeas later moves
        // helpRect using its own gap measure, so the two positions can differ slightly until the
        // first paint.
        helpRect = new Rectangle(left + bodyW + wordW + endW + Px(8), ty + (Px(28) - hd) / 2, hd, hd);
        int moreW = TextRenderer.MeasureText("More agents  →", chipFont, Size.Empty, flags).Width + Px(8);
        moreRect = new Rectangle(left + contentWidth - moreW, ty, moreW, Px(28));

        // Three agents a row, each its own card with the ready button on its right. The "Connect" link sits under a card that
        // needs an account, or inside the card's sentence area when there's no room below.
        ideaRects.Clear();
        ideaXRects.Clear();
        ideaLinkRects.Clear();
        int columns = 3, colGap = Px(12);
        int cardW = (contentWidth - colGap * (columns - 1)) / columns;
        int ry = ty + Px(40);
        TextFormatFlags linkFlags = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        for (int i = 0; i < ideas.Count; i += columns)
        {
            int end = Math.Min(ideas.Count, i + columns);
            // Every card in a row grows by the tallest "Connect" line under any of them.
            int lineH = 0;
            Size[] sizes = new Size[end - i];
            // With the links inside the cards, nothing is measured, lineH stays 0, and every row
            // is IdeaH tall.
            for (int j = i; j < end && !linkInWords; j++)
            {
                if (ideas[j].NeedsSay != null)
                {
                    sizes[j - i] = TextRenderer.MeasureText(ideas[j].NeedsSay, ideaSayFont, new Size(cardW - Px(24), int.MaxValue), linkFlags);
                    lineH = Math.Max(lineH, sizes[j - i].Height);
                }
            }
            // A row only grows when at least one of its cards has a NeedsSay line, by that line's
            // height plus 8 px.
            int rowH = IdeaH + (lineH > 0 ? lineH + Px(8) : 0);
            for (int j = i; j < end; j++)
            {
                // This stays below columns because j runs from i to at most i + columns - 1.
                int col = (j - i) % columns;
                Rectangle card = new Rectangle(left + col * (cardW + colGap), ry, cardW, rowH);
                ideaRects.Add(card);
                // Reusable ideas get Rectangle.Empty, which HitTest never matches, so they can't
                // be dismissed.
                ideaXRects.Add(ideas[j].Reusable ? Rectangle.Empty : new Rectangle(card.Right - Px(26), card.Y + Px(4), Px(22), Px(22)));
                ideaLinkRects.Add(ideas[j].NeedsSay == null ? Rectangle.Empty
                    : linkInWords ? new Rectangle(card.X + Px(58), card.Y + Px(31), cardW - Px(124), IdeaH - Px(32))
                    : new Rectangle(card.X + Px(12), card.Y + IdeaH, sizes[j - i].Width + Px(4), sizes[j - i].Height));
            }
            ry += rowH + colGap;
        }
        // ideasBottom is the bottom of the last row; with no ideas it is ty + 40 - 12.
        ideasBottom = ry - colGap;
    }

    private int IdeaH { get { return Px(92); } }

    private void OnConnectorsChanged()
    {
        // Changed may be raised off the UI thread, so the new layout is posted to it. The catch
        // covers a form whose handle is gone or not yet made.
        try { BeginInvoke(new MethodInvoker(() => { if (!IsDisposed) { LayoutContent(); Invalidate(); } })); } catch { }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Connectors is static, so the handler is removed here; otherwise the closed form stays
        // referenced and keeps getting callbacks.
        Connectors.Changed -= OnConnectorsChanged;
        base.OnFormClosed(e);
    }

    protected override void PaintContent(Graphics g)
    {
        // The heading and the line under it sit above the panel, starting where it does.
        int left = panelRect.X, top = topY, wid = panelRect.Width;
        Ui.Text(g, "What do you want me to do?", headFont, new Rectangle(left, top, wid, Px(52)), Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
        top += Px(52) + Px(10);
        Ui.Text(g, "Type or dictate it in your own words.", subFont, new Rectangle(left, top, wid, Px(26)), Ink2, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
        top += Px(26) + Px(4);
        DrawCenteredLine(g, new[] { "Be sure to tell me ", "what", " to do, the goal, but not ", "how", " to do it... I will figure that all out." },
            new[] { false, true, false, true, false }, left, top, wid, Ink2);

        // The panel - white, with a soft shadow underneath so it stands out from the white page.
        bool focused = box.Focused;
        {
            using (GraphicsPath shadow = Ui.Round(new RectangleF(panelRect.X, panelRect.Y + Px(3), panelRect.Width, panelRect.Height), Px(14)))
            using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(18, 0, 0, 0)))
                g.FillPath(shadowBrush, shadow);
        }
        {
            using (GraphicsPath round = Ui.Round(new RectangleF(panelRect.X, panelRect.Y, panelRect.Width - 1, panelRect.Height - 1), Px(14)))
            {
                using (SolidBrush b = new SolidBrush(Color.White)) g.FillPath(b, round);
                using (Pen pen = new Pen(focused ? Accent : Color.FromArgb(200, 200, 205), focused ? Math.Max(2f, 2f * scale) : 1f)) g.DrawPath(pen, round);
            }
        }

        // Bottom bar inside: microphone on the left, Go on the right.
        if (hot == "mic")
        {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(238, 238, 241))) g.FillEllipse(b, micRect);
        }
        // The microphone is a glyph from the Segoe MDL2 Assets icon font, not a picture.
        Ui.Text(g, "\uE720", micFont, micRect, Ink2, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);  // Fluent: microphone

        // The paperclip beside the microphone, and the files that have been attached.
        if (hot == "clip") using (SolidBrush b = new SolidBrush(Color.FromArgb(238, 238, 241))) g.FillEllipse(b, clipRect);
        OutlineIcons.Draw(g, "clip", new RectangleF(clipRect.X + Px(11), clipRect.Y + Px(11), Px(22), Px(22)), Ink2, hot == "clip" ? Color.FromArgb(238, 238, 241) : Color.White, 1.8f);

        for (int i = 0; i < fileRects.Count; i++)
        {
            Rectangle r = fileRects[i];
            bool overX = hot == "file" + i;
            Ui.Button(g, r, r.Height / 2f, Color.FromArgb(243, 244, 247), Color.FromArgb(214, 216, 222));
            OutlineIcons.Draw(g, Directory.Exists(files[i]) ? "files" : "doc", new RectangleF(r.X + Px(10), r.Y + (r.Height - Px(16)) / 2f, Px(16), Px(16)), Ink2, Color.FromArgb(243, 244, 247), 1.9f);
            int textL = r.X + Px(32), xSize = Px(18);
            // TrimEnd('\\') lets a folder path ending in a backslash still show its folder name
            // instead of an empty one.
            Ui.Text(g, Path.GetFileName(files[i].TrimEnd('\\')), chipFont, new Rectangle(textL, r.Y, r.Right - Px(8) - xSize - Px(6) - textL, r.Height),
                Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            Rectangle x = new Rectangle(r.Right - Px(8) - xSize, r.Y + (r.Height - xSize) / 2, xSize, xSize);
            if (overX) Ui.Button(g, x, xSize / 2f, Color.FromArgb(253, 236, 234), Color.Empty);
            float cx = x.X + xSize / 2f, cy = x.Y + xSize / 2f, ex = Px(3.5f);
            using (Pen p = new Pen(overX ? Color.FromArgb(176, 30, 20) : Ink2, Math.Max(1.3f, 1.6f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(p, cx - ex, cy - ex, cx + ex, cy + ex);
                g.DrawLine(p, cx - ex, cy + ex, cx + ex, cy - ex);
            }
        }
        if (moreFiles > 0)
        {
            // If no chip fit, the "+n more" label starts right after the paperclip.
            int x = fileRects.Count > 0 ? fileRects[fileRects.Count - 1].Right + Px(8) : clipRect.Right + Px(10);
            Ui.Text(g, "+" + moreFiles + " more", chipFont, new Rectangle(x, micRect.Y, Px(80), micRect.Height), Ink2, TextFormatFlags.VerticalCenter);
        }

        // While a file is being dragged over the window the whole panel becomes the drop target, with a dashed outline saying so.
        if (dragOver)
        {
            using (GraphicsPath outline = Ui.Round(new RectangleF(panelRect.X + Px(3), panelRect.Y + Px(3), panelRect.Width - Px(7), panelRect.Height - Px(7)), Px(12)))
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(235, 241, 248, 255))) g.FillPath(b, outline);
                using (Pen pen = new Pen(Accent, Math.Max(2f, 2f * scale)) { DashStyle = DashStyle.Dash }) g.DrawPath(pen, outline);
            }
            Ui.Text(g, "Drop your files here.", statusFont, panelRect, Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // Go - a green button, with "Go" carved out of it in white.
        {
        Color goInk = working ? Color.FromArgb(178, 196, 178) : goPressed ? Color.FromArgb(12, 98, 12) : hot == "go" ? Color.FromArgb(22, 140, 22) : Color.FromArgb(16, 124, 16);
        Ui.Button(g, goRect, Px(7), goInk, working ? Color.FromArgb(160, 180, 160) : Color.FromArgb(10, 88, 10));
        // The label as one path, filled white, nudged down while pressed.
        {
            // The nudge is at least 1 px even at small scales, so the press always shows; while
            // working there is no nudge.
            int nudge = goPressed && !working ? Math.Max(1, Px(1)) : 0;
            PointF pos;
            using (GraphicsPath text = ToolbarForm.GoTextPath(new Rectangle(goRect.X, goRect.Y + nudge, goRect.Width, goRect.Height), 21f * scale, out pos))
            {
                SmoothingMode m = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillPath(Brushes.White, text);
                g.SmoothingMode = m;
            }
        }
        }

        // Status or error line below the panel.
        if (error.Length > 0) Ui.Text(g, error, statusFont, statusRect, Color.FromArgb(196, 43, 28), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
        else if (status.Length > 0) Ui.Text(g, status, statusFont, statusRect, Accent, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);

        PaintIdeas(g);
    }

    private void PaintIdeas(Graphics g)
    {
        if (ideas.Count == 0) return;
        // The heading is positioned again here by measuring with the paint Graphics, and
        // agentsWordRect and helpRect are overwritten, so hover targets follow the text as it was
        // actually drawn.
        int hx = ideasHeadRect.X, hTextY = ideasHeadRect.Y + (ideasHeadRect.Height - ideaHeadFont.Height) / 2;
        TextFormatFlags tf = TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
        bool wordHot = hot == "agentshelp";
        // "Here are some ready-made agents for you." with "agents" underlined and clickable - the underline is the word's hover target.
        int bodyW = TextRenderer.MeasureText(g, "Here are some ready-made", ideaHeadFont, new Size(int.MaxValue, int.MaxValue), tf).Width;
        int gapW = TextRenderer.MeasureText(g, "a b", ideaHeadFont, new Size(int.MaxValue, int.MaxValue), tf).Width
                 - TextRenderer.MeasureText(g, "ab", ideaHeadFont, new Size(int.MaxValue, int.MaxValue), tf).Width;   // the spaces' width, without trusting a trailing-space measure
        int wordW = TextRenderer.MeasureText(g, "agents", ideaHeadFont, new Size(int.MaxValue, int.MaxValue), tf).Width;
        int endW = TextRenderer.MeasureText(g, "for you.", ideaHeadFont, new Size(int.MaxValue, int.MaxValue), tf).Width;
        TextRenderer.DrawText(g, "Here are some ready-made", ideaHeadFont, new Point(hx, hTextY), Ink, tf);
        agentsWordRect = new Rectangle(hx + bodyW + gapW, ideasHeadRect.Y, wordW, ideasHeadRect.Height);
        TextRenderer.DrawText(g, "agents", ideaHeadFont, new Point(agentsWordRect.X, hTextY), wordHot ? Accent : Ink, tf);
        using (Pen dot = new Pen(wordHot ? Accent : Ink2, Math.Max(1f, 1.2f * scale)) { DashStyle = DashStyle.Dot })
            g.DrawLine(dot, agentsWordRect.X, hTextY + ideaHeadFont.Height + Px(1), agentsWordRect.Right, hTextY + ideaHeadFont.Height + Px(1));
        // "for you." followed by a small "?" circle - the mark that explains what the agents are. Both in plain ink, not the accent.
        TextRenderer.DrawText(g, "for you.", ideaHeadFont, new Point(agentsWordRect.Right + gapW, hTextY), Ink, tf);
        // Only X and Y change; the size stays the one LayOut gave helpRect.
        helpRect = new Rectangle(agentsWordRect.Right + gapW + endW + Px(8), ideasHeadRect.Y + (ideasHeadRect.Height - helpRect.Height) / 2, helpRect.Width, helpRect.Height);
        using (Pen ring = new Pen(wordHot ? Ink : Ink2, Math.Max(1f, 1.4f * scale)))
            g.DrawEllipse(ring, helpRect.X + .5f, helpRect.Y + .5f, helpRect.Width - 1.5f, helpRect.Height - 1.5f);
        Ui.Text(g, "?", ideaNameFont, helpRect, wordHot ? Ink : Ink2, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        Ui.Text(g, "More agents  →", chipFont, moreRect, hot == "more" ? Color.FromArgb(0, 70, 140) : Accent, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

        IconPalette warm = AgentsScreen.ToolbarAgentPalette;
        for (int i = 0; i < ideaRects.Count; i++)
        {
            Rectangle r = ideaRects[i];
            // ideaRects is built in the same order as ideas, so index i refers to the same idea in
            // both.
            Suggestion idea = ideas[i];
            bool overLink = hot == "link" + i;
            bool over = hot == "idea" + i || overLink;
            Ui.Button(g, r, Px(10), over ? Color.FromArgb(246, 250, 247) : Color.White, over ? Color.FromArgb(150, 200, 165) : Line);

            Rectangle link = ideaLinkRects[i];
            // With no link the content is centered in the card; with one it sits at the top,
            // leaving the link below.
            int yb = r.Y + (link.IsEmpty ? (r.Height - IdeaH) / 2 : 0);   // the link's own line hangs below, under the card's place when there is none
            Icons.DrawFit(g, "spy", new Rectangle(r.X + Px(10), yb + (IdeaH - Px(34)) / 2, Px(38), Px(34)), 1.9f * scale, warm);

            // The ready button hangs on the card's right edge, where it can't cover the sentence under it.
            int goW = Px(46), goH = Px(32);
            Rectangle smallGo = new Rectangle(r.Right - Px(10) - goW, yb + (IdeaH - goH) / 2, goW, goH);
            PaintSmallGo(g, smallGo, over);

            int textL = r.X + Px(58), textMaxW = smallGo.X - Px(10) - textL;
            Rectangle xr = ideaXRects[i];
            if (!xr.IsEmpty)
            {
                // The "x": two red strokes, with a pale red circle behind them on hover.
                bool overX = hot == "x" + i;
                if (overX) Ui.Button(g, xr, xr.Width / 2f, Color.FromArgb(253, 236, 234), Color.Empty);
                float cx = xr.X + xr.Width / 2f, cy = xr.Y + xr.Height / 2f, ex = Px(4.5f);
                using (Pen p = new Pen(overX ? Color.FromArgb(176, 30, 20) : Color.FromArgb(214, 64, 50), Math.Max(1.4f, 1.9f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(p, cx - ex, cy - ex, cx + ex, cy + ex);
                    g.DrawLine(p, cx - ex, cy + ex, cx + ex, cy - ex);
                }
            }
            Ui.Text(g, idea.Title, ideaNameFont, new Rectangle(textL, yb + Px(8), textMaxW, Px(22)), Ink, TextFormatFlags.EndEllipsis);
            if (idea.Reusable)
            {
                // Reusable ideas show their sentence in italics, centered.
                using (Font italic = new Font(ideaSayFont, FontStyle.Italic))
                    Ui.Text(g, idea.ShortSay ?? idea.Say, italic,
                        new Rectangle(textL, yb + Px(31), textMaxW, IdeaH - Px(32)), Ink2,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            }
            else if (link.IsEmpty || !linkInWords)
                // Capped at the card's own height so a long sentence never makes a card taller than its row.
                Ui.Text(g, idea.ShortSay ?? idea.Say, ideaSayFont,
                    new Rectangle(textL, yb + Px(31), textMaxW, IdeaH - Px(32)), Ink2,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            if (!link.IsEmpty && idea.NeedsSay != null)
            {
                using (Font under = new Font(ideaSayFont, FontStyle.Underline))
                    Ui.Text(g, idea.NeedsSay, under, link, overLink ? Color.FromArgb(0, 70, 140) : Accent,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }
        }

        if (wordHot)
        {
            TextFormatFlags wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            Size s = TextRenderer.MeasureText(AgentsHelp, tipFont, new Size(Px(320), int.MaxValue), wrap);
            int pad = Px(10);
            // The tip is at most 320 px wide plus 10 px padding each side, and hangs 6 px below
            // the heading, starting at the word "agents".
            Rectangle tip = new Rectangle(agentsWordRect.X, ideasHeadRect.Bottom + Px(6), s.Width + pad * 2, s.Height + pad * 2);
            Ui.Button(g, tip, Px(6), Color.FromArgb(44, 44, 48), Color.Empty);
            Ui.Text(g, AgentsHelp, tipFont, new Rectangle(tip.X + pad, tip.Y + pad, s.Width + Px(2), s.Height), Color.White, wrap);
        }
    }

    // A small green "Go" button, with "Go" carved out in white
    private void PaintSmallGo(Graphics g, Rectangle r, bool over)
    {
        Ui.Button(g, r, Px(6), over ? Color.FromArgb(22, 140, 22) : Color.FromArgb(16, 124, 16), Color.FromArgb(10, 88, 10));
        PointF pos;
        // The label size is capped at half the button height so it fits inside small buttons.
        using (GraphicsPath text = ToolbarForm.GoTextPath(r, Math.Min(15.5f * scale, r.Height * .5f), out pos))
        {
            SmoothingMode m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillPath(Brushes.White, text);
            g.SmoothingMode = m;
        }
    }

    /// Draws several text pieces end to end, centered as a group, each in its own style.
    private void DrawCenteredLine(Graphics g, string[] parts, bool[] bold, int x, int y, int width, Color ink)
    {
        TextFormatFlags flags = TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
        int[] w = new int[parts.Length];
        int total = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            w[i] = TextRenderer.MeasureText(g, parts[i], bold[i] ? subBoldFont : subFont, new Size(int.MaxValue, int.MaxValue), flags).Width;
            total += w[i];
        }
        // When the parts are wider than the area, the line starts at the left edge instead of
        // going left of it.
        int px = x + Math.Max(0, (width - total) / 2);
        for (int i = 0; i < parts.Length; i++)
        {
            // Bold parts are always drawn in Ink; only plain parts take the given colour.
            TextRenderer.DrawText(g, parts[i], bold[i] ? subBoldFont : subFont, new Point(px, y), bold[i] ? Ink : ink, flags);
            px += w[i];
        }
    }

    /// <summary>
    /// The order of checks sets priority where shapes overlap: the dismiss "x" and the link are
    /// checked before their card, so a click on them doesn't open the card's setup.
    /// </summary>
    private string HitTest(Point p)
    {
        if (micRect.Contains(p)) return "mic";
        if (clipRect.Contains(p)) return "clip";
        if (goRect.Contains(p)) return "go";
        for (int i = 0; i < fileRects.Count; i++) { Rectangle r = fileRects[i]; if (r.Contains(p)) return "file" + i; }
        for (int i = 0; i < ideaXRects.Count; i++) { Rectangle r = ideaXRects[i]; if (r.Contains(p)) return "x" + i; }
        for (int i = 0; i < ideaLinkRects.Count; i++) { Rectangle r = ideaLinkRects[i]; if (r.Contains(p)) return "link" + i; }
        for (int i = 0; i < ideaRects.Count; i++) { if (ideaRects[i].Contains(p)) return "idea" + i; }
        // With no ideas the heading isn't painted, so its leftover rectangles must not turn the
        // cursor into a hand.
        if (moreRect.Contains(p) && ideas.Count > 0) return "more";
        if ((agentsWordRect.Contains(p) || helpRect.Contains(p)) && ideas.Count > 0) return "agentshelp";
        return "";
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        string newHot = HitTest(e.Location);
        if (newHot != hot) { hot = newHot; Cursor = newHot.Length > 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hot.Length > 0) { hot = ""; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && goRect.Contains(e.Location))
        {
            goPressed = true;
            Invalidate(goRect);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        string hitUp = HitTest(e.Location);
        // Once Go has been pressed, the release only counts on Go itself; a release anywhere else
        // cancels and does nothing else.
        if (goPressed)
        {
            goPressed = false;
            Invalidate(goRect);
            if (hitUp == "go") Go();
            return;
        }
        if (hitUp == "mic") Dictate();
        else if (hitUp == "clip") PickFiles();
        else if (hitUp.StartsWith("file"))
        {
            // The key number is the chip index, and chips match files by index.
            files.RemoveAt(int.Parse(hitUp.Substring(4)));
            LayoutContent();
            // Layout has changed, so the hover key is found again at once; otherwise it could
            // point at a chip that no longer exists.
            hot = HitTest(e.Location);
            Invalidate();
            box.Focus();
        }
        else if (hitUp.StartsWith("idea"))
        {
            // The setup for this idea opens right away.
            Suggestion idea = ideas[int.Parse(hitUp.Substring(4))];
            if (OpenAgentSetup != null) OpenAgentSetup(idea);
        }
        else if (hitUp.StartsWith("link"))
            // "Connect": hook up the account the idea needs.
            { if (AgentsScreen.OpenConnect != null) AgentsScreen.OpenConnect(); }
        else if (hitUp.StartsWith("x"))
        {
            // Dismiss this idea and offer the next one in its place, or close the gap if there is none.
            int card = int.Parse(hitUp.Substring(1));
            AgentsScreen.Dismiss(ideas[card]);
            // NextIdea gets the current list, which still holds the dismissed idea, before it is
            // replaced here.
            Suggestion next = AgentsScreen.NextIdea(ideas);
            // With no replacement the later cards each move back one place, which is why the
            // layout and hover key are rebuilt.
            if (next != null) ideas[card] = next; else ideas.RemoveAt(card);
            LayoutContent();
            hot = HitTest(e.Location);
            Invalidate();
        }
        else if (hitUp == "more") { if (OpenAgents != null) OpenAgents(); }
    }

    // Turn on dictation for the box - Windows' own dictation does the speech-to-text.
    private void Dictate()
    {
        box.Focus();
        // Win+H, pressed and released
        Native.keybd_event(91, 0, 0u, UIntPtr.Zero);
        Native.keybd_event(72, 0, 0u, UIntPtr.Zero);
        Native.keybd_event(72, 0, 2u, UIntPtr.Zero);
        Native.keybd_event(91, 0, 2u, UIntPtr.Zero);
    }

    // Send the task off and get going on it; once it has started, the screen closes shortly after
    private void Go()
    {
        // A second Enter or click during the synchronous Submit call, or once the task has started,
        // is ignored.
        if (working) return;
        string task = box.Text.Trim();
        if (task.Length == 0)
        {
            error = files.Count > 0 ? "Tell me what to do with your files first." : "Type or dictate what you'd like done first.";
            Invalidate();
            box.Focus();
            return;
        }
        working = true;
        error = "";
        status = "Getting started on: " + SessionTitle.From(task);
        Invalidate();
        // Update paints now, so the status shows before Submit, which blocks the UI thread.
        Update();
        // Attached files travel with the task, as a list of where they are, so the agent can read and act on them.
        string full = task;
        if (files.Count > 0)
        {
            StringBuilder sb = new StringBuilder(task);
            // The file list always begins after a blank line, one full path per line.
            sb.Append("\n\n").Append(files.Count == 1 ? "Here is the file to use:" : "Here are the files to use:");
            foreach (string f in files) sb.Append("\n").Append(f);
            full = sb.ToString();
        }
        // Null means started; any other string is shown as the error and the text and files stay
        // as they are so the person can try again.
        string message = Submit != null ? Submit(full) : "Not connected to Claude yet.";
        // Started, it stays working until the screen closes.
        working = message == null;
        if (message == null)
        {
            // Started: stay open for a moment so they can see it kicked off, then close
            Timer t = new Timer { Interval = 900 };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); Close(); };
            t.Start();
        }
        else
        {
            status = "";
            error = message;
        }
        Invalidate();
    }
}
