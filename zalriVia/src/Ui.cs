/*
 * Builds rounded-rectangle paths and uses them to paint buttons, and draws text with a fixed set
 * of TextRenderer flags plus any the caller adds.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Rounded-rectangle and text drawing helpers.
/// </summary>
static class Ui
{
    public static GraphicsPath Round(RectangleF r, float rad)
    {
        // The corner diameter is twice the radius and never less than 1, so rad 6 gives 12-unit
        // arcs and rad 0 gives 1. The arcs run clockwise from top-left, and the path joins them
        // with straight edges.
        float d = Math.Max(1.0f, rad * 2.0f);
        GraphicsPath p = new GraphicsPath();
        p.AddArc(r.X, r.Y, d, d, 180.0f, 90.0f);
        p.AddArc(r.Right - d, r.Y, d, d, 270.0f, 90.0f);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0.0f, 90.0f);
        p.AddArc(r.X, r.Bottom - d, d, d, 90.0f, 90.0f);
        p.CloseFigure();
        return p;
    }

    public static void Button(Graphics g, Rectangle r, float rad, Color fill, Color border)
    {
        // The path shrinks by one pixel so the drawn border stays inside r.
        using (GraphicsPath p = Round(new RectangleF(r.X, r.Y, r.Width - 1, r.Height - 1), rad))
        {
            using (SolidBrush b = new SolidBrush(fill))
            {
                g.FillPath(b, p);
            }
            // Passing Color.Empty as the border skips the outline.
            if (border != Color.Empty)
            {
                using (Pen pen = new Pen(border))
                {
                    g.DrawPath(pen, p);
                }
            }
        }
    }

    /// No prefix, no padding, and the caller's clipping is kept.
    public static void Text(Graphics g, string s, Font f, Rectangle r, Color c, TextFormatFlags extra)
    {
        TextRenderer.DrawText(g, s, f, r, c,
            TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping |
            TextFormatFlags.NoPadding | extra);
    }
}
