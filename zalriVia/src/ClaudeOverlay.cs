using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// A borderless window drawn over Claude's window, kept out of the taskbar and the Alt+Tab list.
// Anything that sits over Claude's window derives from this, so they all share the same
// antialiased look and behave the same.
class ClaudeOverlay : Form {
  protected readonly float scale;

  protected int Px(float v) { return (int)Math.Round(v * scale); }

  public ClaudeOverlay(float scale) {
    this.scale = scale;
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.Manual;
    AutoScaleMode = AutoScaleMode.None;
    BackColor = Bg;
    KeyPreview = true;
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
           | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    closeFont = new Font("Segoe UI Semibold", 14f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
  }

  protected override CreateParams CreateParams {
    // 0x80 is WS_EX_TOOLWINDOW, which keeps the window out of the taskbar and the Alt+Tab list.
    get { CreateParams c = base.CreateParams; c.ExStyle |= 0x80; return c; }
  }

  Rectangle claudeRect;
  bool wholeScreen;

  const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_NOOWNERZORDER = 0x0200;

  // Puts the overlay where Claude's window is, or over that monitor's working area when it covers
  // the whole screen. Called again whenever Claude's rectangle changes, so being dragged onto
  // another monitor just means putting it where Claude is now.
  public void Cover(Rectangle r) {
    claudeRect = r;
    // claudeRect keeps Claude's own rectangle, so turning WholeScreen off can put the overlay back
    // over Claude.
    if (wholeScreen) r = Screen.FromRectangle(r).WorkingArea;
    // Moves and sizes the window only; it does not activate it and leaves the z-order alone.
    Native.SetWindowPos(Handle, IntPtr.Zero, r.X, r.Y, r.Width, r.Height,
                        SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
    // Where SetWindowPos moved nothing (Mono's own windows), the form is placed as a form.
    if (Bounds != r) Bounds = r;
  }

  protected bool WholeScreen {
    get { return wholeScreen; }
    // Before the first Cover there is nothing to place, so it waits for that call.
    set { if (wholeScreen == value) return; wholeScreen = value; if (!claudeRect.IsEmpty) Cover(claudeRect); }
  }

  protected override void OnKeyDown(KeyEventArgs e) {
    base.OnKeyDown(e);
    if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); }
  }

  protected Rectangle closeRect;
  bool closeHover, closePressed;
  protected readonly Font closeFont;

  protected override void Dispose(bool disposing) {
    if (disposing) closeFont.Dispose();
    base.Dispose(disposing);
  }

  protected override void OnResize(EventArgs e) {
    base.OnResize(e);
    // The Close button sits 24 pixels from the right edge and 20 from the top, 104 by 38, all
    // scaled.
    closeRect = new Rectangle(ClientSize.Width - Px(24f) - Px(104f), Px(20f), Px(104f), Px(38f));
    LayoutContent();
    Invalidate();
  }

  // A subclass lays out its controls wherever this size needs them.
  protected virtual void LayoutContent() { }

  // A subclass draws its own content here, under the border and the Close button.
  protected virtual void PaintContent(Graphics g) { }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.Clear(Bg);
    // The content is drawn first, so the border and the Close button always end up on top of it.
    PaintContent(g);
    using (Pen p = new Pen(Line)) g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    // The little cross is Close's own mark; it does what the word does, exactly like every other
    // overlay. Its word is drawn next to it so the two never stand for different things.
    Color fill = closePressed ? Color.FromArgb(226, 226, 228) : closeHover ? Color.FromArgb(240, 240, 242) : Color.FromArgb(253, 253, 253);
    Ui.Button(g, closeRect, Px(6), fill, Color.FromArgb(205, 205, 210));
    float d = Px(5f);
    float cx = closeRect.X + Px(24f), cy = closeRect.Y + closeRect.Height / 2f;
    using (Pen p = new Pen(Ink, Math.Max(1.2f, 1.6f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
      g.DrawLine(p, cx - d, cy - d, cx + d, cy + d);
      g.DrawLine(p, cx - d, cy + d, cx + d, cy - d);
    }
    TextRenderer.DrawText(g, "Close", closeFont, new Rectangle(closeRect.X + Px(38f), closeRect.Y, closeRect.Width - Px(44f), closeRect.Height),
                          Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
  }

  protected static readonly Color Bg = Color.FromArgb(248, 248, 249);
  protected static readonly Color Ink = Color.FromArgb(28, 28, 30);
  protected static readonly Color Ink2 = Color.FromArgb(90, 90, 96);
  protected static readonly Color Line = Color.FromArgb(214, 214, 218);
  protected static readonly Color Accent = Color.FromArgb(0, 95, 184);

  // Close inside every overlay means the same thing as the word: close this.
  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    bool h = closeRect.Contains(e.Location);
    if (h != closeHover) { closeHover = h; Invalidate(closeRect); }
  }
  protected override void OnMouseDown(MouseEventArgs e) {
    base.OnMouseDown(e);
    if (e.Button == MouseButtons.Left && closeRect.Contains(e.Location)) { closePressed = true; Invalidate(closeRect); }
  }
  protected override void OnMouseUp(MouseEventArgs e) {
    base.OnMouseUp(e);
    // Closes only when the press started on the button and the release is also on it; letting go
    // elsewhere cancels.
    if (closePressed) {
      closePressed = false; Invalidate(closeRect);
      if (closeRect.Contains(e.Location)) Close();
    }
  }
  protected override void OnMouseLeave(EventArgs e) {
    base.OnMouseLeave(e);
    if (closeHover) { closeHover = false; Invalidate(closeRect); }
  }
}
