using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;

/// <summary>
/// The SVG mirror of the icon drawing: while Recording holds a builder, every fill, stroke and
/// clip the icons draw is written to it as SVG; with none, nothing is recorded.
/// </summary>
internal static class Svg
{
    public static StringBuilder Recording;

    public static void Emit(Graphics g, GraphicsPath path, Color fill, Color stroke, float width)
    {
        if (Recording == null) return;
        Recording.Append("<path d=\"").Append(PathData(g, path)).Append("\" fill=\"").Append(Hex(fill)).Append('"');
        if (stroke != Color.Empty) Recording.Append(" stroke=\"").Append(Hex(stroke)).Append("\" stroke-width=\"").Append(N(width)).Append("\" stroke-linecap=\"round\" stroke-linejoin=\"round\"");
        Recording.Append("/>\n");
    }

    public static void BeginClip(Graphics g, GraphicsPath path)
    {
        if (Recording == null) return;
        Recording.Append("<g clip-path=\"path('").Append(PathData(g, path)).Append("')\">\n");
    }

    public static void EndClip()
    {
        if (Recording != null) Recording.Append("</g>\n");
    }

    static string Hex(Color c) { return c == Color.Empty ? "none" : "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2"); }
    static string N(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

    static string PathData(Graphics g, GraphicsPath path)
    {
        if (path.PointCount == 0) return "";
        PointF[] pts = path.PathPoints;
        byte[] types = path.PathTypes;
        g.Transform.TransformPoints(pts);
        var sb = new StringBuilder();
        for (int i = 0; i < pts.Length; i++)
        {
            int kind = types[i] & 0x07;
            if (kind == 0) sb.Append('M');
            else if (kind == 3) { sb.Append('C').Append(N(pts[i].X)).Append(' ').Append(N(pts[i].Y)).Append(' ').Append(N(pts[i + 1].X)).Append(' ').Append(N(pts[i + 1].Y)).Append(' '); i += 2; }
            else sb.Append('L');
            sb.Append(N(pts[i].X)).Append(' ').Append(N(pts[i].Y));
            if ((types[i] & 0x80) != 0) sb.Append('Z');
        }
        return sb.ToString();
    }
}
