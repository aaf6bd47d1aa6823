using System.Drawing;
using System.Drawing.Drawing2D;

/// <summary>
/// The hooks the icon drawing calls for each fill, stroke and clip. Nothing in this build records
/// them, so they do nothing.
/// </summary>
internal static class Svg
{
    public static void Emit(Graphics g, GraphicsPath path, Color fill, Color stroke, float width) { }

    public static void BeginClip(Graphics g, GraphicsPath path) { }

    public static void EndClip() { }
}
