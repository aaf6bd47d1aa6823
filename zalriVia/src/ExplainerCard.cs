/*
 * Shows a borderless topmost card with a title row, a close X and a poster overlaid with a round
 * play button, and it never takes focus, even when clicked. The constructor loads the poster,
 * computes every rectangle once from the scale factor and starts a 500 ms timer that closes the
 * card once the anchor window is gone or hidden. PlaceOn positions it, mouse moves track which
 * region is hot for repainting, and a left-button release on the X or the poster runs Dismiss or
 * Play and then closes the card.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

// A WS_EX_NOACTIVATE topmost card showing the explainer video's cover with its play capsule.
class ExplainerCard : Form {
  // Non-activatable tool window: never takes focus and stays off the taskbar.
  private const int WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x00000080;
  protected override bool ShowWithoutActivation { get { return true; } }
  protected override CreateParams CreateParams {
    get { var cp = base.CreateParams; cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW; return cp; }
  }
  protected override void WndProc(ref Message m) {
    // 0x21 is WM_MOUSEACTIVATE; answering with MA_NOACTIVATE lets clicks reach the card without
    // activating it.
    if (m.Msg == 0x21) { m.Result = (IntPtr)3; return; } // MA_NOACTIVATE
    base.WndProc(ref m);
  }
  private readonly float scale;
  private readonly Image poster;
  private readonly Font titleFont;
  private readonly Timer watch = new Timer { Interval = 500 };
  private readonly IntPtr anchor;
  private Rectangle picRect, playRect, closeRect;
  private string hot = "";

  public Action Play = delegate { };
  public Action Dismiss = delegate { };

  public ExplainerCard(string posterPath, IntPtr anchor, float scale) {
    this.scale = scale; this.anchor = anchor;
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.Manual;
    AutoScaleMode = AutoScaleMode.None;
    DoubleBuffered = true;
    BackColor = Color.White;
    Text = "hitGO Explainer Video";
    titleFont = new Font("Segoe UI Semibold", 14f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
    // The image is copied into a new Bitmap so the file stream can close after loading; any
    // failure leaves poster null, and OnPaint then fills a dark rectangle instead.
    try {
      using (var fs = new FileStream(posterPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      using (var img = Image.FromStream(fs)) poster = new Bitmap(img);
    } catch { poster = null; }

    // Content logical: 10 pad · 30 title row · 163 poster (16:9 at 290) · 10 pad = 213.
    int pad = Px(10), w = Px(300), innerW = w - pad * 2;
    // At scale 1.5: pad 15, w 450, innerW 420, posterH 3780/16 = 236 after integer truncation, so
    // the client height is 15+45+236+15 = 311.
    int posterH = innerW * 9 / 16;
    int titleH = Px(30);
    ClientSize = new Size(w, pad + titleH + posterH + pad);
    picRect = new Rectangle(pad, pad + titleH, innerW, posterH);
    int cap = Px(54);
    // The capsule is a Px(54) square centered on the poster.
    playRect = new Rectangle(picRect.X + (innerW - cap) / 2,
                             picRect.Y + (posterH - cap) / 2, cap, cap);
    // The close box is a Px(24) square right-aligned inside the padding, centered in the title row
    // and then raised by Px(2).
    closeRect = new Rectangle(w - pad - Px(24), pad + (titleH - Px(24)) / 2 - Px(2), Px(24), Px(24));

    watch.Tick += delegate {
      // Closing the card also stops its polling, because Dispose releases the timer.
      if (!Native.IsWindow(anchor) || !Native.IsWindowVisible(anchor)) Close();
    };
    watch.Start();
  }

  /// <summary>
  /// Math.Round uses banker's rounding: at scale 1.25, Px(10) gives 12.5, which rounds to 12.
  /// </summary>
  private int Px(float v) { return (int)Math.Round(v * scale); }

  public void PlaceOn(Rectangle bounds) {
    // Bottom-left corner of the given bounds.
    Location = new Point(bounds.Left + Px(20), bounds.Bottom - Height - Px(20));
  }

  private string HitAt(Point p) {
    if (closeRect.Contains(p)) return "close";
    // The whole poster counts as "play", not only the capsule.
    if (picRect.Contains(p)) return "play";
    return "";
  }
  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    string h = HitAt(e.Location);
    // Repaints only when the hot region changes, not on every mouse move.
    if (h != hot) { hot = h; Cursor = h.Length > 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
  }
  protected override void OnMouseLeave(EventArgs e) {
    base.OnMouseLeave(e);
    if (hot.Length > 0) { hot = ""; Invalidate(); }
  }
  protected override void OnMouseUp(MouseEventArgs e) {
    base.OnMouseUp(e);
    if (e.Button != MouseButtons.Left) return;
    string h = HitAt(e.Location);
    // Close runs after the callback, so each card fires at most one action.
    if (h == "close") { Dismiss(); Close(); }
    else if (h == "play") { Play(); Close(); } // one shot
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.Clear(BackColor);
    g.SmoothingMode = SmoothingMode.AntiAlias;

    // Window outline.
    using (var border = new Pen(Color.FromArgb(205, 205, 210)))
      g.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);

    // Title row: caption text + close X.
    TextRenderer.DrawText(g, "Explainer Video", titleFont,
      new Rectangle(Px(12), Px(10), ClientSize.Width - Px(50), Px(30)),
      Color.FromArgb(32, 32, 36), TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    if (hot == "close") using (var bg = new SolidBrush(Color.FromArgb(236, 236, 240))) g.FillEllipse(bg, closeRect);
    // The X arms reach Px(5) from the center of the close box in each direction.
    float cx = closeRect.X + closeRect.Width / 2f, cy = closeRect.Y + closeRect.Height / 2f, r = Px(5);
    using (var xp = new Pen(Color.FromArgb(80, 80, 86), Math.Max(1.5f, 1.8f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
      g.DrawLine(xp, cx - r, cy - r, cx + r, cy + r);
      g.DrawLine(xp, cx - r, cy + r, cx + r, cy - r);
    }

    // Poster.
    if (poster != null) g.DrawImage(poster, picRect);
    else using (var bg = new SolidBrush(Color.FromArgb(40, 44, 52))) g.FillRectangle(bg, picRect);

    // Play capsule.
    if (hot == "play") using (var dim = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) g.FillRectangle(dim, picRect);
    // Hovering swaps the slightly translucent green (alpha 230) for an opaque, brighter green.
    using (var cap = new SolidBrush(hot == "play" ? Color.FromArgb(22, 140, 22) : Color.FromArgb(230, 16, 124, 16)))
      g.FillEllipse(cap, playRect);
    using (var ring = new Pen(Color.White, Math.Max(2f, 2.5f * scale))) g.DrawEllipse(ring, playRect);
    float pw = playRect.Width * 0.22f;
    // pw is 22% of the capsule width (11.88 px at a width of 54), and the triangle is shifted
    // right by pw/4 so that it looks centered.
    float mx = playRect.X + playRect.Width / 2f + pw * 0.25f, my = playRect.Y + playRect.Height / 2f;
    g.FillPolygon(Brushes.White, new[] { new PointF(mx - pw, my - pw * 1.15f),
      new PointF(mx - pw, my + pw * 1.15f), new PointF(mx + pw * 1.1f, my) });
  }

  protected override void Dispose(bool disposing) {
    // The timer, the font and the poster copy belong to the card and are released here.
    if (disposing) { watch.Dispose(); titleFont.Dispose(); if (poster != null) poster.Dispose(); }
    base.Dispose(disposing);
  }
}
