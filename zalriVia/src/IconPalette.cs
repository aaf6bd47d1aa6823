using System.Drawing;

/// <summary>The five colours an icon is drawn in; Dusty when tinted into a muted hue.</summary>
internal class IconPalette
{
    public readonly Color Ink, Mid, Light, Paper, Deep;
    public bool Dusty;

    public static readonly IconPalette Normal = new IconPalette(Color.FromArgb(0, 95, 184), Color.FromArgb(96, 150, 210), Color.FromArgb(205, 224, 246), Color.White, Color.FromArgb(0, 66, 130));

    public IconPalette(Color ink, Color mid, Color light, Color paper, Color deep)
    {
        Ink = ink; Mid = mid; Light = light; Paper = paper; Deep = deep;
    }

    /// <summary>The palette moved toward hue: fills by fill, lines by line (0 keeps, 1 takes the hue).</summary>
    public IconPalette Tinted(Color hue, float fill, float line)
    {
        return new IconPalette(Mix(Ink, hue, line), Mix(Mid, hue, fill), Mix(Light, hue, fill * 0.5f), Paper, Mix(Deep, hue, line)) { Dusty = true };
    }

    static Color Mix(Color a, Color b, float t)
    {
        return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }
}
