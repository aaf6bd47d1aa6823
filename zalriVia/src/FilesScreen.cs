/*
 * Shows a folder's contents in an embedded WebBrowser control pointed at the folder path, under a
 * title and subtitle, with a hand-drawn button that opens the same folder in File Explorer.
 * LayoutContent works out viewRect and openRect, and PaintContent and the mouse handlers read
 * them. The mouse handlers track hover and press state and repaint only the button's rectangle.
 * Explorer starts only when a left press that began on the button is also released on it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Where everything the AI makes lands. Shows the folder itself in an embedded
/// browser, with a button that opens it in File Explorer.
/// </summary>
class FilesScreen : ClaudeOverlay
{
    private readonly Font titleFont, subFont, buttonFont;
    private readonly string folder;
    private readonly WebBrowser view = new WebBrowser();
    private Rectangle viewRect, openRect;
    /// <summary>
    /// Hover and press state for the Open button, which PaintContent turns into its fill colour.
    /// </summary>
    private bool openHover, openPressed;

    public FilesScreen(float scale, string folder) : base(scale)
    {
        this.folder = folder;
        Text = "My Files";
        titleFont = new Font("Segoe UI Semibold", 22 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        subFont = new Font("Segoe UI", 15 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        buttonFont = new Font("Segoe UI Semibold", 14 * scale, FontStyle.Regular, GraphicsUnit.Pixel);

        // The browser shows the folder itself, so script error dialogs are suppressed and dropping
        // items onto it cannot navigate it elsewhere.
        view.ScriptErrorsSuppressed = true;
        view.AllowWebBrowserDrop = false;
        Controls.Add(view);
        view.Navigate(folder);
    }

    protected override void LayoutContent()
    {
        Size sz = ClientSize;
        // The view keeps Px(40) margins at the sides, starts below the subtitle, and leaves Px(28)
        // at the bottom; Math.Max keeps each side at least Px(100) when the window is small.
        viewRect = new Rectangle(Px(40), Px(106), Math.Max(Px(100), sz.Width - Px(80)),
                                 Math.Max(Px(100), sz.Height - Px(106) - Px(28)));
        // The control is inset by one pixel on every side so the frame drawn around viewRect in
        // PaintContent stays visible.
        view.Bounds = new Rectangle(viewRect.X + 1, viewRect.Y + 1, viewRect.Width - 2, viewRect.Height - 2);

        // Uses the same label and font as PaintContent, plus Px(32) of side padding, so the text
        // fits the button.
        int w = TextRenderer.MeasureText("Open in File Explorer", buttonFont,
                                         Size.Empty, TextFormatFlags.NoPadding).Width + Px(32);
        // Places the button just left of closeRect with a Px(12) gap, matching its Y and height,
        // so closeRect must already be laid out when this runs.
        openRect = new Rectangle(closeRect.X - Px(12) - w, closeRect.Y, w, closeRect.Height);
    }

    protected override void PaintContent(Graphics g)
    {
        int cw = ClientSize.Width;
        Ui.Text(g, "My Files", titleFont, new Rectangle(Px(40), Px(26), cw - Px(420), Px(44)),
                Ink, TextFormatFlags.Default);
        Ui.Text(g, "This is where your AI will put the files it creates.", subFont,
                new Rectangle(Px(40), Px(62), cw - Px(80), Px(24)), Ink2, TextFormatFlags.EndEllipsis);

        using (Pen ring = new Pen(Line))
        {
            // DrawRectangle covers width+1 by height+1 pixels, so subtracting one keeps the frame
            // inside viewRect.
            g.DrawRectangle(ring, viewRect.X, viewRect.Y, viewRect.Width - 1, viewRect.Height - 1);
        }

        // Pressed takes priority over hover.
        Color f = openPressed ? Color.FromArgb(226, 226, 228) :
                  openHover ? Color.FromArgb(240, 240, 242) : Color.FromArgb(253, 253, 253);
        Ui.Button(g, openRect, Px(6), f, Color.FromArgb(205, 205, 210));
        Ui.Text(g, "Open in File Explorer", buttonFont, openRect, Ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        bool h = openRect.Contains(e.Location);
        // Repaints and changes the cursor only when hover actually changes, not on every move.
        if (h != openHover)
        {
            openHover = h;
            Cursor = h ? Cursors.Hand : Cursors.Default;
            Invalidate(openRect);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && openRect.Contains(e.Location))
        {
            openPressed = true;
            Invalidate(openRect);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A release counts only if the press began on the button, and a release outside the button
        // cancels it.
        if (!openPressed) return;
        openPressed = false;
        Invalidate(openRect);
        if (openRect.Contains(e.Location))
        {
            try
            {
                // The folder is quoted so a path with spaces reaches Explorer as one argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\"");
            }
            catch
            {
                // If Explorer can't be run, leave this as it is.
            }
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        view.Dispose();
        base.OnFormClosed(e);
    }
}
