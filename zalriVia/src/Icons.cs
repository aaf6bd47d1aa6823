// Hand-drawn icons for the settings screen, drawn with GDI+ on a 24x24 design grid.
// Hit areas, tooltips and click behaviour stay in SettingsForm; an unknown id simply
// draws nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

static class Icons
{
    // A muted tint per icon id; ids without one keep the base palette.
    public static IconPalette Dusty(string id, IconPalette basePalette)
    {
        Color hue;
        float fill = 0.75f, line = 0.38f;
        // Every id that gets a tint starts from a fill of 0.75 and a line of 0.38; a case
        // overrides only the factors it sets.
        switch (id)
        {
            case "spy": case "robot":
                hue = Color.FromArgb(104, 124, 150); fill = 0.8f; line = 0.4f; break;
            case "dc_badges": case "doublecheck":  hue = Color.FromArgb(112, 146, 118); break;
            case "duet_talk": case "duet":         hue = Color.FromArgb(108, 128, 162); break;
            case "pencil": case "wordsmith":       hue = Color.FromArgb(196, 168, 96); fill = 0.85f; break;
            case "books":                          hue = Color.FromArgb(150, 98, 98); break;
            case "camera":
                hue = Color.FromArgb(104, 132, 156); fill = 0.9f; line = 0.6f; break;
            case "gear":                           hue = Color.FromArgb(150, 132, 108); fill = 0.85f; break;
            case "cap":                            hue = Color.FromArgb(98, 108, 142); line = 0.5f; break;
            case "folder":                         hue = Color.FromArgb(196, 160, 92); fill = 0.85f; line = 0.45f; break;
            case "hardhat": case "hardhat_side":   hue = Color.FromArgb(214, 172, 56); fill = 0.9f; line = 0.45f; break;
            case "cone":                           hue = Color.FromArgb(222, 120, 60); fill = 0.9f; line = 0.45f; break;
            case "clipboard":                      hue = Color.FromArgb(150, 120, 90); fill = 0.8f; line = 0.45f; break;
            case "tools":                          hue = Color.FromArgb(146, 120, 96); fill = 0.8f; line = 0.45f; break;
            case "magnifier":                      hue = Color.FromArgb(118, 140, 158); break;
            case "eye":                            hue = Color.FromArgb(112, 146, 128); break;
            case "monalisa": case "images": case "starry":
                hue = Color.FromArgb(150, 140, 110); break;
            default: return basePalette;
        }
        return basePalette.Tinted(hue, fill, line);
    }

    public static void Draw(Graphics g, string id, RectangleF area, float u, IconPalette p)
    {
        // The icon is centred on the middle of the area. The size comes only from u, not from the
        // area's size.
        var d = new D(g, area.X + area.Width / 2f, area.Y + area.Height / 2f, u);
        // The caller's smoothing mode is saved and put back at the end, so antialiasing does not
        // stay on after the icon is drawn.
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // An id with no case draws nothing and leaves the Graphics as it was.
        switch (id)
        {
            // The robot is the agents' mark; "spy_old" keeps the previous spy glyph.
            case "spy": case "robot": Robot(d, p); break;
            case "spy_old": Spy(d, p); break;
            case "doublecheck": DoubleCheck(d, p); break;
            case "duet": Duet(d, p); break;
            case "pencil": Pencil(d, p); break;
            case "images": Images(d, p); break;
            case "books": Books(d, p); break;
            case "camera": Camera(d, p); break;
            case "gear": Gears(d, p); break;
            case "cap": Cap(d, p); break;
            case "folder": Folder(d, p); break;
            case "hardhat": HardHat(d, p); break;
            case "cone": Cone(d, p); break;
            case "clipboard": Clipboard(d, p); break;
            case "tools": Tools(d, p); break;
            case "more": More(d, p); break;
            case "magnifier": Magnifier(d, p); break;
            case "eye": Eye(d, p); break;
            case "wordsmith": Wordsmith(d, p); break;
            case "monalisa": MonaLisa(d, p); break;
            case "starry": StarryNight(d, p); break;
            case "hardhat_side": HardHatSide(d, p); break;
            case "dc_separate": DcSeparate(d, p); break;
            case "dc_circles": DcCircles(d, p); break;
            case "dc_badges": DcBadges(d, p); break;
            case "dc_doc": DcDocument(d, p); break;
            case "dc_bubbles": DcBubbles(d, p); break;
            case "dc_stetho": DcStethoscope(d, p); break;
            case "duet_talk": DuetTalking(d, p); break;
            case "duet_work": DuetWorking(d, p); break;
        }
        g.SmoothingMode = sm;
    }

    // The icon id for a named settings section; null for any other label.
    public static string For(string label)
    {
        switch (label)
        {
            case "Your Agents": return "spy";
            case "DoubleCheck": return "dc_badges";
            case "Duet": return "duet_talk";
            case "Wordsmith": return "wordsmith";
            case "Images": return "starry";
            case "Catalog": return "books";
            case "Snapshot": return "camera";
            case "More Setup": return "gear";
            case "Learn": return "cap";
            case "Files": return "folder";
            case "Current Work": return "clipboard";
            case "Tools": return "tools";
            case "More": return "more";
            case "Magnifier": return "magnifier";
            case "Sneak Peek": return "eye";
            default: return null;
        }
    }

    // Stroke in ink, fill in tone. Everything below is in 24x24 design units.
    static Color Dull(Color c)
    {
        // These are the usual luma weights (0.30, 0.59, 0.11), so the grey keeps the colour's
        // perceived brightness. The colour is then moved only 10% toward that grey, and its alpha
        // is kept.
        int grey = (int)(c.R * 0.30 + c.G * 0.59 + c.B * 0.11);
        return Blend(c, Color.FromArgb(c.A, grey, grey, grey), 0.10f);
    }
    static Color Blend(Color a, Color b, float t)
    {
        // Linear interpolation per channel including alpha: t=0 gives a and t=1 gives b. Values
        // are cut toward zero, not rounded.
        return Color.FromArgb((int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t),
            (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }

    // The robot mark — a rounded boxy head with a small round antenna ball on top,
    // round eyes, and a rounded panel for the mouth.
    static void Robot(D d, IconPalette p)
    {
        // antenna: the stem, then the ball on its tip
        d.Line(p.Ink, 1.3f, 12f, 5.4f, 12f, 2.9f);
        // The ball is drawn after the stem, so it covers the stem's rounded end.
        d.Circle(p.Mid, 12f, 2.3f, 1.35f);
        // ears
        d.Box(p.Mid, 2.3f, 10.2f, 4.5f, 15.6f, 0.9f);
        d.Box(p.Mid, 19.5f, 10.2f, 21.7f, 15.6f, 0.9f);
        // head: dark outline around a light face
        d.Box(p.Ink, 4f, 5f, 20f, 20.4f, 3.6f);
        // The light face is inset about two units, so the ink box shows as the head's outline.
        d.Box(p.Light, 6.2f, 7.4f, 17.8f, 17.9f, 2.5f);
        // eyes
        d.Circle(p.Deep, 9.4f, 11.6f, 1.75f);
        d.Circle(p.Deep, 14.6f, 11.6f, 1.75f);
        d.Circle(p.Paper, 8.85f, 11.05f, 0.55f);
        d.Circle(p.Paper, 14.05f, 11.05f, 0.55f);
        // mouth panel
        d.Box(p.Deep, 9.2f, 14.7f, 14.8f, 15.9f, 0.6f);
    }

    // The Spy mark — hat with a band, round dark glasses with small highlight dots.
    static void Spy(D d, IconPalette p)
    {
        // the hat: crown + brim in one shape
        using (GraphicsPath crown = new GraphicsPath())
        {
            crown.AddLine(d.P(6.4f, 10f), d.P(7.8f, 4.2f));
            crown.AddBezier(d.P(7.8f, 4.2f), d.P(9.5f, 3f), d.P(10.8f, 4.6f), d.P(12f, 4.2f));
            crown.AddBezier(d.P(12f, 4.2f), d.P(13.2f, 4.6f), d.P(14.5f, 3f), d.P(16.2f, 4.2f));
            crown.AddLine(d.P(16.2f, 4.2f), d.P(17.6f, 10f));
            crown.CloseFigure();
            d.Fill(crown, p.Ink);
        }
        // the band across the hat
        d.Poly(p.Mid, 6.95f, 7.8f, 17.05f, 7.8f, 17.4f, 9.3f, 6.6f, 9.3f);
        // the brim, then the two round lenses
        d.Box(p.Deep, 1.8f, 9.4f, 22.2f, 11.2f, 0.9f);
        d.Circle(p.Deep, 7.9f, 15.8f, 3.4f);
        d.Circle(p.Deep, 16.1f, 15.8f, 3.4f);
        d.Line(p.Deep, 1.3f, 10.9f, 15.2f, 12f, 14.5f, 13.1f, 15.2f); // bridge
        // highlights on the glass
        d.Circle(p.Light, 6.8f, 14.6f, 0.95f);
        d.Circle(p.Light, 15f, 14.6f, 0.95f);
    }

    // Two checkmarks, the front one in ink.
    static void DoubleCheck(D d, IconPalette p)
    {
        d.Line(p.Mid, 2.5f, 2.6f, 12.6f, 6.6f, 16.6f, 15.2f, 7f);
        d.Line(p.Ink, 2.5f, 9.4f, 14.8f, 11.2f, 16.6f, 21.4f, 6.2f);
    }

    // Two separate checkmarks side by side.
    static void DcSeparate(D d, IconPalette p)
    {
        d.Line(p.Mid, 2.7f, 1.8f, 12.6f, 4.9f, 15.7f, 10.6f, 8.2f);
        d.Line(p.Ink, 2.7f, 13.2f, 12.6f, 16.3f, 15.7f, 22.2f, 8.2f);
    }
    static void DcCircles(D d, IconPalette p)
    {
        // two discs side by side, a check cut out of each
        d.Circle(p.Mid, 6.3f, 12f, 5.4f);
        // The check is drawn in paper over the disc, so it reads as cut out of it.
        d.Line(p.Paper, 1.6f, 3.9f, 12.1f, 5.6f, 13.8f, 8.8f, 10.2f);
        d.Circle(p.Ink, 17.7f, 12f, 5.4f);
        d.Line(p.Paper, 1.6f, 15.3f, 12.1f, 17f, 13.8f, 20.2f, 10.2f);
    }
    static void DcBadges(D d, IconPalette p)
    {
        // lighter circle with a check · the same ringed darker with a check cut out
        d.Circle(p.Light, 8.6f, 9.4f, 6.6f);
        d.Line(p.Mid, 1.7f, 5.6f, 9.6f, 7.7f, 11.7f, 11.6f, 7.3f);
        d.Circle(p.Paper, 15.2f, 14.4f, 7.6f);
        d.Circle(p.Ink, 15.2f, 14.4f, 6.6f);
        d.Line(p.Paper, 1.8f, 12.1f, 14.6f, 14.3f, 16.8f, 18.4f, 12.2f);
    }
    static void DcDocument(D d, IconPalette p)
    {
        // A page with a folded corner and lines of text, under a magnifier with a check.
        d.Poly(p.Ink, 2.4f, 1.8f, 12.4f, 1.8f, 16.6f, 6f, 16.6f, 20.6f, 2.4f, 20.6f);
        d.Poly(p.Paper, 3.6f, 3f, 11.8f, 3f, 15.4f, 6.6f, 15.4f, 19.4f, 3.6f, 19.4f);
        d.Poly(p.Light, 11.8f, 3f, 11.8f, 6.6f, 15.4f, 6.6f); // the folded corner
        // Even lines run longer than odd ones, so the text looks ragged.
        for (int i = 0; i < 5; i++) d.Line(p.Light, 1f, 5.4f, 8f + i * 2.2f, i % 2 == 0 ? 12.6f : 10.6f, 8f + i * 2.2f);
        // the handle
        d.Line(p.Mid, 3.4f, 18.6f, 18.6f, 22.4f, 22.4f);
        // the lens with its check
        d.Circle(p.Paper, 15.4f, 15.4f, 5.2f);
        d.Ring(p.Ink, 15.4f, 15.4f, 4.6f, 1.9f);
        d.Line(p.Ink, 1.7f, 13.2f, 15.4f, 14.8f, 17f, 17.8f, 13.8f);
    }
    static void DcBubbles(D d, IconPalette p)
    {
        // a small thinking bubble behind a larger answer bubble with a check.
        using (GraphicsPath tiny = d.RoundRect(1.4f, 2.6f, 14.6f, 11.8f, 2.4f))
            d.Fill(tiny, p.Light);
        d.Poly(p.Light, 3.6f, 11f, 6.8f, 11f, 3f, 14.6f);
        for (int i = 0; i < 3; i++) d.Circle(p.Mid, 5f + i * 3f, 7.2f, 1.1f);
        using (GraphicsPath big = d.RoundRect(7.6f, 7.6f, 23.4f, 19.4f, 3.2f))
        { d.Fill(big, p.Paper); }
        using (GraphicsPath inner = d.RoundRect(8.6f, 8.6f, 22.4f, 18.4f, 2.6f))
        {
            d.Fill(inner, p.Ink);
            d.Poly(p.Ink, 17.8f, 17.6f, 21.2f, 17.6f, 21.4f, 21.6f);
            // The check is drawn after the fill, so it shows as paper on the ink bubble.
            d.Line(p.Paper, 1.8f, 12.2f, 13.5f, 14.6f, 15.9f, 19f, 11.4f);
        }
    }
    static void DcStethoscope(D d, IconPalette p)
    {
        // "Doctor" — a stethoscope: the U of tubing, the two earpiece heads, the
        // diaphragm, the chestpiece.
        using (GraphicsPath tube = new GraphicsPath())
        {
            tube.AddLine(d.P(5.6f, 3.4f), d.P(5.6f, 8.6f));
            tube.AddBezier(d.P(5.6f, 8.6f), d.P(5.6f, 13.4f), d.P(14.4f, 13.4f), d.P(14.4f, 8.6f));
            tube.AddLine(d.P(14.4f, 8.6f), d.P(14.4f, 3.4f));
            d.Stroke(tube, p.Ink, 1.9f);
        }
        d.Circle(p.Mid, 5.6f, 3f, 1.4f);
        d.Circle(p.Mid, 14.4f, 3f, 1.4f);
        using (GraphicsPath stem = new GraphicsPath())
        {
            stem.AddLine(d.P(10f, 12.2f), d.P(10f, 15.6f));
            stem.AddBezier(d.P(10f, 15.6f), d.P(10f, 21.2f), d.P(18.4f, 21.6f), d.P(18.4f, 17.6f));
            d.Stroke(stem, p.Mid, 1.9f);
        }
        d.Circle(p.Ink, 18.4f, 14.4f, 3.9f);
        d.Circle(p.Light, 18.4f, 14.4f, 2.4f);
        d.Circle(p.Paper, 17.6f, 13.6f, 0.8f);
    }

    // One of Duet's two people — a filled head over a filled shoulders arc (a pie
    // slice bulged to a circle segment).
    static void Person(D d, Color c, float x, float headY, float headR, float shoulderW, float bottom)
    {
        d.Circle(c, x, headY, headR);
        using (GraphicsPath seg = new GraphicsPath())
        {
            // The 0.9 gap keeps the shoulders clear of the head.
            float top = headY + headR + 0.9f;
            // The ellipse is twice as tall as the shoulders, and only its top half (from 180° to
            // 360°) is drawn. CloseFigure joins the two ends with a straight line, so the flat
            // edge lands exactly at `bottom`.
            seg.AddArc(d.R(x - shoulderW / 2f, top, x + shoulderW / 2f, top + (bottom - top) * 2f), 180f, 180f);
            seg.CloseFigure();
            d.Fill(seg, c);
        }
    }

    // Duet — two people side by side with a speech bubble between them.
    static void DuetTalking(D d, IconPalette p)
    {
        Person(d, p.Mid, 5.8f, 11.4f, 2.8f, 9f, 21f);
        Person(d, p.Ink, 18.2f, 11.4f, 2.8f, 9f, 21f);
        using (GraphicsPath bubble = d.RoundRect(7.6f, 1.6f, 16.4f, 7.4f, 2.2f))
            d.Fill(bubble, p.Light);
        d.Poly(p.Light, 10.2f, 7f, 13f, 7f, 9.4f, 9.4f);
        for (int i = 0; i < 3; i++) d.Circle(p.Mid, 9.8f + i * 2.2f, 4.5f, 0.8f);
    }

    // Duet — while working: two people at a laptop sharing one screen.
    static void DuetWorking(D d, IconPalette p)
    {
        Person(d, p.Mid, 5.2f, 7.4f, 2.7f, 8.4f, 17.2f);
        Person(d, p.Ink, 18.8f, 7.4f, 2.7f, 8.4f, 17.2f);
        d.Box(p.Ink, 7.4f, 9.2f, 16.6f, 15.4f, 0.8f);
        d.Box(p.Light, 8.4f, 10.2f, 15.6f, 14.4f, 0.4f);
        d.Poly(p.Mid, 6.2f, 15.4f, 17.8f, 15.4f, 18.8f, 16.6f, 5.2f, 16.6f);
        d.Box(p.Deep, 1f, 16.8f, 23f, 18.6f, 0.6f);
    }

    // The previous Duet — two offset people, one in front of the other.
    static void Duet(D d, IconPalette p)
    {
        // back person: head + a tall arc of shoulder bulging out to the right
        d.Circle(p.Light, 16.3f, 7.4f, 3.1f);
        using (GraphicsPath back = new GraphicsPath())
        {
            // The same top-half arc as in Person: the rectangle is 13 units tall, so the flat base
            // is at 12.2 + 6.5 = 18.7.
            back.AddArc(d.R(10.8f, 12.2f, 21.8f, 25.2f), 180f, 180f);
            back.CloseFigure();
            d.Fill(back, p.Light);
        }
        // front person: a narrower outlined shoulder arc bulging out to the left
        using (GraphicsPath front = new GraphicsPath())
        {
            front.AddArc(d.R(2.2f, 14.2f, 15.6f, 28.2f), 180f, 180f);
            front.CloseFigure();
            // The stroke comes before the fill, so only the outer half of the paper stroke shows.
            // That leaves a light gap between the front figure and the back one.
            d.Stroke(front, p.Paper, 2.2f);
            d.Fill(front, p.Ink);
        }
        // front head sits on top
        d.Ring(p.Paper, 8.9f, 8.8f, 3.6f, 2.2f);
        d.Circle(p.Ink, 8.9f, 8.8f, 3.6f);
    }

    // Wordsmith — a paper page (ruled lines) with a pencil laid over it.
    static void Wordsmith(D d, IconPalette p)
    {
        d.Box(p.Mid, 1.6f, 2.2f, 15.4f, 21.6f, 0.9f);
        // The paper is inset one unit inside the mid box, so the box shows as a one-unit border.
        d.Box(p.Paper, 2.6f, 3.2f, 14.4f, 20.6f, 0.5f);
        for (int i = 0; i < 6; i++)
        {
            float y = 6f + i * 2.4f;
            // The last line is shorter, like the end of a paragraph.
            d.Line(p.Light, 1.1f, 4.6f, y, i == 5 ? 9f : 12.4f, y);
        }
        // Placed right of the page's centre at 1.12 scale, so the pencil lies across the page's
        // edge.
        PencilAt(d, p, 15.2f, 9.6f, 1.12f);
    }

    static void Pencil(D d, IconPalette p) { PencilAt(d, p, 12f, 12f, 1f); }

    // All authored lying flat around the design centre; caller gives position and scale.
    static void PencilAt(D d, IconPalette p, float x, float y, float s)
    {
        Graphics g = d.G;
        Matrix saved = g.Transform;
        // pivot is the device point for the design centre (cx, cy). Every d.P below still adds
        // that centre, so the last translate has to take it off again.
        PointF at = d.P(x, y), pivot = d.P(12f, 12f);
        // Transforms are prepended, so a point goes through them in reverse order: it is moved so
        // the design centre is at the origin, then scaled, then tilted, then placed at the target
        // point.
        g.TranslateTransform(at.X, at.Y);
        g.RotateTransform(-45f);                   // the tilt
        g.ScaleTransform(s, s);                    // uniform, so the tilt is exact
        g.TranslateTransform(-pivot.X, -pivot.Y);  // scale/tilt about the design centre

        d.Poly(p.Light, 1.4f, 12f, 5.6f, 9.1f, 5.6f, 14.9f);       // tip
        d.Poly(p.Deep, 1.4f, 12f, 3f, 10.9f, 3f, 13.1f);           // lead
        d.Box(p.Mid, 5.6f, 9.1f, 17f, 14.9f, 0.3f);                // barrel
        d.Box(p.Light, 5.6f, 9.1f, 17f, 10.9f, 0.3f);              // barrel glint
        d.Box(p.Ink, 5.6f, 13.1f, 17f, 14.9f, 0.3f);               // barrel shadow
        d.Box(p.Ink, 17f, 8.9f, 19f, 15.1f, 0.3f);                 // ferrule
        d.Line(p.Light, 0.6f, 18f, 9.3f, 18f, 14.7f);
        d.Box(p.Light, 19f, 9.1f, 22.4f, 14.9f, 1.2f);             // eraser

        // Restoring the saved matrix keeps the tilt and scale from leaking into the strokes drawn
        // after the pencil.
        g.Transform = saved;
        saved.Dispose();
    }

    // Mona Lisa — a framed portrait: a dark figure with a lit face, clipped to the
    // canvas. The dusty palette uses fixed muted colours instead of the page's.
    static void MonaLisa(D d, IconPalette p)
    {
        // With a dusty palette, fixed painting colours are used and each is dulled toward grey;
        // otherwise the colours come from the palette.
        Color haze = p.Dusty ? Dull(Color.FromArgb(0xAC, 0x9A, 0x70)) : p.Mid;   // surround + mist
        Color skin = p.Dusty ? Dull(Color.FromArgb(0xCE, 0xC2, 0xA2)) : p.Light; // warm fringe
        Color field = p.Dusty ? Dull(Color.FromArgb(0xD6, 0xD8, 0xC6)) : Blend(p.Paper, p.Light, 0.25f);
        Color mist = p.Dusty ? Dull(Color.FromArgb(0x96, 0x9C, 0x7E)) : p.Mid;
        Color dark = p.Dusty ? Dull(Color.FromArgb(0x54, 0x42, 0x34)) : p.Ink;   // her silhouette
        Color deep = p.Dusty ? Dull(Color.FromArgb(0x42, 0x3E, 0x36)) : p.Deep;  // her hair

        d.Box(haze, 3.8f, 0.6f, 20.2f, 23.4f, 0.8f);     // the dark surround
        d.Box(skin, 4.8f, 1.6f, 19.2f, 22.4f, 0.4f);     // warm light round the edge

        using (GraphicsPath block = d.RoundRect(5.6f, 2.4f, 18.4f, 21.6f, 0.2f))
        {
            // Everything up to EndClip is cut to the canvas, so the shapes may run past its edges.
            d.BeginClip(block);
            Color fringe = p.Dusty ? Dull(Color.FromArgb(0xE2, 0xCA, 0xAC)) : Blend(p.Paper, p.Light, 0.45f);
            d.Box(field, 5.6f, 2.4f, 18.4f, 21.6f, 0f);   // the background field, behind her

            // mist either side of the figure
            d.Poly(mist, 5.6f, 16f, 5.6f, 9.4f, 7.4f, 8.4f, 8.8f, 11.4f, 9.8f, 15f);
            d.Poly(mist, 18.4f, 15f, 18.4f, 8.2f, 16.6f, 9.2f, 15.2f, 11.6f, 14.4f, 15f);

            // the figure — head and shoulders
            using (GraphicsPath head = new GraphicsPath()) { head.AddEllipse(d.R(8.4f, 4.4f, 15.6f, 16.6f)); d.Fill(head, dark); }
            d.Poly(deep, 5.8f, 21.6f, 6.8f, 16.4f, 9.8f, 14.6f, 14.2f, 14.6f, 17.2f, 16.4f, 18.2f, 21.6f);

            // the neck, the face, the small smile, the folded hands
            d.Poly(fringe, 9.9f, 14.6f, 14.1f, 14.6f, 13.2f, 16.6f, 10.8f, 16.6f);
            using (GraphicsPath face = new GraphicsPath()) { face.AddEllipse(d.R(10.2f, 6.4f, 13.8f, 12.6f)); d.Fill(face, fringe); }
            d.Line(Blend(fringe, p.Mid, 0.6f), 0.4f, 11.4f, 10.8f, 12f, 11.05f, 12.6f, 10.8f);
            using (GraphicsPath mouth = new GraphicsPath()) { mouth.AddEllipse(d.R(9f, 18.6f, 15.2f, 20.8f)); d.Fill(mouth, fringe); }
            d.EndClip();
        }
    }

    // Starry Night — a dark block, a spiral studded with stars, the old dark cypress,
    // and a small pale village under the hill.
    static void StarryNight(D d, IconPalette p)
    {
        Color haze = p.Dusty ? Dull(Color.FromArgb(0xAC, 0x9A, 0x70)) : p.Mid;
        Color skin = p.Dusty ? Dull(Color.FromArgb(0xCE, 0xC2, 0xA2)) : p.Light;
        Color night = p.Dusty ? Dull(Color.FromArgb(0x54, 0x6A, 0x96)) : p.Mid;
        Color star = p.Dusty ? Dull(Color.FromArgb(0xB0, 0xC2, 0xDC)) : p.Light;
        Color bright = p.Dusty ? Dull(Color.FromArgb(0xEA, 0xD0, 0x78)) : p.Paper;
        Color cypress = p.Dusty ? Dull(Color.FromArgb(0x3A, 0x4A, 0x64)) : p.Ink;
        Color hill = p.Dusty ? Dull(Color.FromArgb(0x60, 0x74, 0x88)) : Blend(p.Mid, p.Ink, 0.5f);
        Color ground = p.Dusty ? Dull(Color.FromArgb(0x2E, 0x38, 0x2C)) : p.Deep;

        d.Box(haze, 0.8f, 3.4f, 23.2f, 20.6f, 0.8f);
        d.Box(skin, 1.8f, 4.4f, 22.2f, 19.6f, 0.4f);

        using (GraphicsPath block = d.RoundRect(2.6f, 5.2f, 21.4f, 18.8f, 0.2f))
        {
            d.BeginClip(block);
            d.Box(night, 2.6f, 5.2f, 21.4f, 18.8f, 0f);

            // the spiral — three turns down into the centre
            using (GraphicsPath sw = new GraphicsPath())
            { sw.AddBezier(d.P(3.2f, 11.6f), d.P(6.4f, 8.2f), d.P(9.6f, 13.4f), d.P(12.6f, 10.2f));
              sw.AddBezier(d.P(12.6f, 10.2f), d.P(14.4f, 8.2f), d.P(12.2f, 6.6f), d.P(10.8f, 8.4f));
              d.Stroke(sw, star, 1.1f); }
            using (GraphicsPath se = new GraphicsPath())
            { se.AddBezier(d.P(3.4f, 7.6f), d.P(5.6f, 6f), d.P(7.6f, 8.4f), d.P(9.8f, 6.6f));
              d.Stroke(se, star, 0.7f); }

            // the stars: a bright one up top, smaller ones round the spiral
            d.Circle(star, 17.6f, 8.2f, 2.6f); d.Circle(bright, 17.6f, 8.2f, 1.9f);
            d.Circle(star, 18.5f, 7.6f, 1.5f);
            d.Circle(star, 7.4f, 9.6f, 1.15f); d.Circle(bright, 7.4f, 9.6f, 0.7f);
            d.Circle(star, 14.2f, 12.6f, 1f); d.Circle(bright, 14.2f, 12.6f, 0.6f);
            d.Circle(bright, 20f, 12.4f, 0.55f);

            // the hill the village sits under, and the cypress
            d.Poly(hill, 2.6f, 18.8f, 2.6f, 15.2f, 7.4f, 14f, 12.6f, 15.2f, 17f, 13.8f, 21.4f, 14.8f, 21.4f, 18.8f);
            // The dark band is drawn after the hill and sits lower, so only the top of the hill
            // shows above it.
            d.Poly(cypress, 2.6f, 18.8f, 2.6f, 16.8f, 8.6f, 15.6f, 14.4f, 16.8f, 21.4f, 15.8f, 21.4f, 18.8f);
            d.Circle(bright, 12.2f, 17.4f, 0.35f); d.Circle(bright, 14.4f, 17.6f, 0.35f); d.Circle(bright, 16.6f, 17.2f, 0.35f);
            using (GraphicsPath tree = new GraphicsPath())
            { tree.AddBezier(d.P(3.8f, 18.8f), d.P(3.6f, 13.6f), d.P(5f, 9.4f), d.P(6f, 6f));
              tree.AddBezier(d.P(6f, 6f), d.P(7f, 9.6f), d.P(8.6f, 13.8f), d.P(8f, 18.8f));
              tree.CloseFigure(); d.Fill(tree, ground); }
            d.EndClip();
        }
    }

    // Images — a framed landscape: a light sky, a sun, two ranges of hills with
    // small white peaks.
    static void Images(D d, IconPalette p)
    {
        using (GraphicsPath art = d.RoundRect(0.8f, 3.2f, 23.2f, 20.8f, 1.8f))
        {
            d.Fill(art, p.Mid); // the frame
            using (GraphicsPath block = d.RoundRect(2.1f, 4.5f, 21.9f, 19.5f, 0.8f))
            {
                d.BeginClip(block);
                d.Box(p.Light, 2.1f, 4.5f, 21.9f, 19.5f, 0f); // the sky
                d.Circle(p.Paper, 16.9f, 8.6f, 1.7f);         // the sun
                d.Poly(p.Mid, 2.1f, 19.5f, 2.1f, 13.6f, 6.2f, 10.6f, 8.6f, 12.6f, 11.4f, 9.4f, 14.6f, 12.4f, 17.2f, 10.4f, 21.9f, 13.4f, 21.9f, 19.5f); // hills, farther
                d.Poly(p.Ink, 2.1f, 19.5f, 2.1f, 16.6f, 7.6f, 11.8f, 10.6f, 14.8f, 13.4f, 12.2f, 17.4f, 16.2f, 19.2f, 14.8f, 21.9f, 16.8f, 21.9f, 19.5f);  // hills, nearer
                d.Poly(p.Paper, 7.6f, 11.8f, 8.9f, 13.2f, 8.1f, 13f, 7.5f, 13.6f, 6.6f, 12.9f); // a white peak
                d.Poly(p.Paper, 13.4f, 12.2f, 14.6f, 13.4f, 13.9f, 13.3f, 13.3f, 13.8f, 12.5f, 13.1f); // the next peak along
                d.EndClip();
            }
        }
    }

    // Catalog — an open book: two pages with a gutter between them and a few lines
    // of writing on each.
    static void Books(D d, IconPalette p)
    {
        d.Poly(p.Ink, 1f, 7.6f, 1f, 19.4f, 12f, 20.9f, 23f, 19.4f, 23f, 7.6f, 12f, 9.2f);
        using (GraphicsPath left = new GraphicsPath())
        {
            left.AddBezier(d.P(12f, 7.2f), d.P(9.2f, 5.2f), d.P(5.6f, 4.6f), d.P(2.2f, 5.4f));
            left.AddLine(d.P(2.2f, 5.4f), d.P(2.2f, 18.2f));
            left.AddBezier(d.P(2.2f, 18.2f), d.P(5.6f, 17.4f), d.P(9.2f, 17.8f), d.P(12f, 19.6f));
            left.CloseFigure();
            d.Fill(left, p.Paper);
            d.Stroke(left, p.Mid, 0.7f);
        }
        using (GraphicsPath right = new GraphicsPath())
        {
            right.AddBezier(d.P(12f, 7.2f), d.P(14.8f, 5.2f), d.P(18.4f, 4.6f), d.P(21.8f, 5.4f));
            right.AddLine(d.P(21.8f, 5.4f), d.P(21.8f, 18.2f));
            right.AddBezier(d.P(21.8f, 18.2f), d.P(18.4f, 17.4f), d.P(14.8f, 17.8f), d.P(12f, 19.6f));
            right.CloseFigure();
            d.Fill(right, p.Paper);
            d.Stroke(right, p.Mid, 0.7f);
        }
        d.Line(p.Light, 1.2f, 12f, 7.6f, 12f, 19.2f); // the gutter
        for (int i = 0; i < 4; i++)
        {
            float y = 8.6f + i * 2.3f; // the writing on each page
            d.Line(p.Mid, 0.8f, 4.2f, y, 10.2f, y + 0.5f);
            d.Line(p.Mid, 0.8f, 13.8f, y + 0.5f, 19.8f, y);
        }
    }

    // Learn — a mortarboard: the crown under the board, a button in the middle, and
    // the cord down to the tassel.
    static void Cap(D d, IconPalette p)
    {
        using (GraphicsPath tube = new GraphicsPath())
        {
            tube.AddLine(d.P(6.6f, 11f), d.P(6.6f, 15.6f));
            tube.AddBezier(d.P(6.6f, 15.6f), d.P(8.4f, 18.4f), d.P(15.6f, 18.4f), d.P(17.4f, 15.6f));
            tube.AddLine(d.P(17.4f, 15.6f), d.P(17.4f, 11f));
            tube.CloseFigure();
            d.Fill(tube, p.Mid);
        }
        // the board, with its darker underside
        d.Poly(p.Ink, 1.4f, 9.2f, 12f, 4.4f, 22.6f, 9.2f, 12f, 14f);
        // The lower half of the board is covered by the darker underside, which rises to 12.2 at
        // the centre.
        d.Poly(p.Deep, 1.4f, 9.2f, 12f, 14f, 22.6f, 9.2f, 12f, 12.2f);
        // the button
        d.Circle(p.Mid, 12f, 9.1f, 0.9f);
        // the cord, then the tassel
        d.Line(p.Light, 1.1f, 12f, 9.1f, 19.6f, 10.6f, 19.6f, 15.8f);
        d.Box(p.Light, 18.8f, 15.6f, 20.4f, 19.4f, 0.4f);
    }

    // Gear outline: teeth evenly round a centre, the whole set turned by `rot`.
    static GraphicsPath Gear(D d, float cx, float cy, float ro, float ri, int teeth)
    {
        return Gear(d, cx, cy, ro, ri, teeth, 0);
    }

    static GraphicsPath Gear(D d, float cx, float cy, float ro, float ri, int teeth, double rot)
    {
        const double pi = Math.PI;
        List<PointF> poly = new List<PointF>();
        for (int i = 0; i < teeth; i++)
        {
            // Each tooth is four points: two on the root radius at ±0.62 of a half pitch and two
            // on the tip radius at ±0.36, which gives tapered teeth. With 10 teeth a half pitch is
            // 18°, so the root points sit at ±11.2° and the tip points at ±6.5°.
            double a = rot + i * 2 * pi / teeth, half = pi / teeth;
            double[][] pts =
            {
                new[] { ri, a - half * 0.62 }, new[] { ro, a - half * 0.36 },
                new[] { ro, a + half * 0.36 }, new[] { ri, a + half * 0.62 },
            };
            foreach (double[] p in pts)
                poly.Add(d.P(cx + (float)(p[0] * Math.Cos(p[1])), cy + (float)(p[0] * Math.Sin(p[1]))));
        }
        GraphicsPath path = new GraphicsPath();
        // The points of all teeth are joined as one closed polygon, so the flank from one tooth's
        // last root point to the next tooth's first root point forms the gap between teeth.
        path.AddPolygon(poly.ToArray());
        return path;
    }

    // "More Setup" — a big gear with a smaller one meshed against it, up to the right.
    static void Gears(D d, IconPalette p)
    {
        float bigX = 9, bigY = 13.8f, bigOuter = 7.6f, bigInner = 5.7f; int bigTeeth = 10;
        float smallOuter = 4.7f, smallInner = 3.4f; int smallTeeth = 7;
        // This is -20°. Screen y grows downward, so a negative angle puts the small gear up and to
        // the right.
        double a = -20 * Math.PI / 180;
        // The centre distance is the mean radius of each gear plus a 0.35 gap: (7.6+5.7)/2 +
        // (4.7+3.4)/2 + 0.35 = 11.05 units.
        float dist = (bigOuter + bigInner) / 2f + (smallOuter + smallInner) / 2f + 0.35f;
        float smallX = bigX + dist * (float)Math.Cos(a);
        float smallY = bigY + dist * (float)Math.Sin(a);

        // The big gear is turned by the same angle, so one of its teeth points straight at the
        // small gear.
        using (GraphicsPath big = Gear(d, bigX, bigY, bigOuter, bigInner, bigTeeth, a))
        {
            // The paper stroke goes down before the fill, so only the half outside the outline
            // stays visible. That leaves a light halo that separates the two meshing gears.
            d.Stroke(big, p.Paper, 1.2f);
            d.Fill(big, p.Mid);
        }
        d.Circle(p.Ink, bigX, bigY, 3f);
        d.Circle(p.Paper, bigX, bigY, 1.6f);

        // The small gear, turned so its teeth sit between the big gear's.
        using (GraphicsPath small = Gear(d, smallX, smallY, smallOuter, smallInner, smallTeeth, a + Math.PI - Math.PI / smallTeeth))
        {
            d.Stroke(small, p.Paper, 1.2f);
            d.Fill(small, p.Ink);
        }
        d.Circle(p.Paper, smallX, smallY, 1.3f);
    }

    // Ink bounds per icon id, in design units: each icon is drawn once on a 288px
    // bitmap at u=8 and the painted pixels are measured; later draws reuse the result.
    static readonly Dictionary<string, RectangleF> inkCache = new Dictionary<string, RectangleF>();

    public static RectangleF InkBounds(string id)
    {
        RectangleF r;
        if (inkCache.TryGetValue(id, out r)) return r;
        // Each icon is drawn once at u=8 with its 24-unit grid centred on a 288px bitmap, so the
        // grid spans pixels 48..240 with a 48px margin each side for ink that reaches past the
        // grid. Pixel x maps back to design (x - 48) / 8, e.g. pixel 48 is 0 and pixel 240 is 24.
        using (Bitmap bmp = new Bitmap(288, 288, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        {
            using (Graphics meas = Graphics.FromImage(bmp))
            {
                meas.Clear(Color.Transparent);
                // The measurement always uses the normal palette, so a tinted palette shares the
                // same cached bounds.
                Draw(meas, id, new RectangleF(48f, 48f, 192f, 192f), 8f, IconPalette.Normal);
            }
            // These start out of range so the first painted pixel sets all four; maxX stays -1
            // when nothing is painted.
            int minX = 288, minY = 288, maxX = -1, maxY = -1;
            for (int y = 0; y < 288; y++)
                for (int x = 0; x < 288; x++)
                    if (bmp.GetPixel(x, y).A > 24) // past the antialiasing fringe
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
            // An icon that paints nothing, including an unknown id, measures as the whole 24x24
            // grid, so DrawFit still has a non-zero size to divide by.
            r = maxX < 0 ? new RectangleF(0f, 0f, 24f, 24f)
                : new RectangleF((minX - 48) / 8f, (minY - 48) / 8f,
                    (maxX - minX + 1) / 8f, (maxY - minY + 1) / 8f);
        }
        // Results are kept for the life of the process and never invalidated; an icon whose
        // drawing changes at runtime keeps its first bounds.
        inkCache[id] = r;
        return r;
    }

    // The ink scales to fit the box (never past maxU), then its centre lands on the
    // box's centre, whatever shape the icon is.
    public static void DrawFit(Graphics g, string id, RectangleF box, float maxU, IconPalette p)
    {
        RectangleF ink = InkBounds(id);
        // Worked example: ink bounds 20 wide and 14 high in a 48x48 box with maxU 3 give u =
        // min(3, 2.4, 3.43) = 2.4, so the width is what limits the scale.
        float u = Math.Min(maxU, Math.Min(box.Width / ink.Width, box.Height / ink.Height));
        // The shift moves the ink centre, not the grid centre, onto the box centre. With ink Y=4
        // and H=14 the ink centre is at 11, one unit above 12, so at u=2.4 the grid is pushed
        // 2.4px down.
        float tx = box.X + box.Width / 2f - (ink.X + ink.Width / 2f - 12f) * u;
        float ty = box.Y + box.Height / 2f - (ink.Y + ink.Height / 2f - 12f) * u;
        // Draw centres on the middle of this area, so only (tx, ty) and u matter; the 24u square
        // just puts that centre at (tx, ty).
        Draw(g, id, new RectangleF(tx - 12f * u, ty - 12f * u, 24f * u, 24f * u), u, p);
    }

    // "More" — three ink dots, nothing else.
    static void More(D d, IconPalette p)
    {
        d.Circle(p.Ink, 5f, 12f, 1.9f);
        d.Circle(p.Ink, 12f, 12f, 1.9f);
        d.Circle(p.Ink, 19f, 12f, 1.9f);
    }

    // "Magnifier" — a handle crossing behind a lens ring with a glint high-left.
    static void Magnifier(D d, IconPalette p)
    {
        // the handle first, so the ring paints over where they cross
        d.Line(p.Mid, 3.4f, 15f, 15f, 20.8f, 20.8f);
        d.Circle(p.Light, 10f, 10f, 6.4f);
        using (GraphicsPath glint = new GraphicsPath())
        {
            glint.AddArc(d.R(5.8f, 5.8f, 14.2f, 14.2f), 200f, 70f);
            d.Stroke(glint, p.Paper, 1.3f);
        }
        d.Ring(p.Ink, 10f, 10f, 6.4f, 2f);
    }

    // "Sneak Peek" — an eye.
    static void Eye(D d, IconPalette p)
    {
        using (GraphicsPath lid = new GraphicsPath())
        {
            lid.AddBezier(d.P(1.6f, 12f), d.P(6.4f, 4.2f), d.P(17.6f, 4.2f), d.P(22.4f, 12f));
            lid.AddBezier(d.P(22.4f, 12f), d.P(17.6f, 19.8f), d.P(6.4f, 19.8f), d.P(1.6f, 12f));
            lid.CloseFigure();
            d.Fill(lid, p.Paper);
            d.Stroke(lid, p.Ink, 1.6f);
        }
        d.Circle(p.Mid, 12f, 12f, 4.4f);
        d.Circle(p.Deep, 12f, 12f, 2.1f);
        // The glint is solid white only when the paper colour is exactly white; otherwise it is
        // white at alpha 235.
        d.Circle(p.Paper == Color.White ? Color.White : Color.FromArgb(235, 255, 255, 255), 10.5f, 10.5f, 1.1f);
    }

    // "Files" — a folder: back tab, body, a page tucked in behind.
    static void Folder(D d, IconPalette p)
    {
        d.Poly(p.Mid, 2.4f, 6.8f, 2.9f, 5.2f, 9.2f, 5.2f, 11.2f, 7.4f, 21f, 7.4f, 21.6f, 8.2f, 21.6f, 18.6f, 2.4f, 18.6f);
        d.Box(p.Paper, 4.4f, 8.6f, 19.6f, 15.4f, 0.6f);
        d.Line(p.Light, 0.9f, 6.4f, 10.6f, 15.2f, 10.6f);
        d.Line(p.Light, 0.9f, 6.4f, 12.6f, 13.4f, 12.6f);
        d.Poly(p.Ink, 2f, 11f, 22f, 11f, 21.4f, 19f, 2.6f, 19f);
        d.Line(p.Deep, 0.7f, 2.4f, 11.2f, 21.6f, 11.2f); // where the page tucks in
    }

    // HardHat — a round hard hat from the front: a dark brim under a dome, a light
    // ridge down the middle and a soft shadow on the right.
    static void HardHat(D d, IconPalette p)
    {
        // the brim, then the dome down to where it sits on it
        using (GraphicsPath brim = new GraphicsPath()) { brim.AddEllipse(d.R(0.8f, 14.6f, 23.2f, 19.4f)); d.Fill(brim, p.Ink); }
        using (GraphicsPath shell = new GraphicsPath())
        {
            shell.AddBezier(d.P(3.4f, 16.8f), d.P(3.2f, 9.6f), d.P(7f, 5.4f), d.P(12f, 5.4f));
            shell.AddBezier(d.P(12f, 5.4f), d.P(17f, 5.4f), d.P(20.8f, 9.6f), d.P(20.6f, 16.8f));
            shell.AddBezier(d.P(20.6f, 16.8f), d.P(16f, 18.2f), d.P(8f, 18.2f), d.P(3.4f, 16.8f));
            shell.CloseFigure();
            d.Fill(shell, p.Mid);
            // The ridge and the shadow are clipped to the shell, so the shadow ellipse, which
            // reaches past x=24, only darkens the shell.
            d.BeginClip(shell);
            d.Box(p.Light, 10.3f, 3f, 13.7f, 19f, 1.4f);
            using (GraphicsPath dome = new GraphicsPath())
            { dome.AddEllipse(d.R(14f, 9f, 26f, 24f));
              // Alpha 40 out of 255 makes this a light wash of the deep colour over the shell
              // rather than a solid patch.
              d.Fill(dome, Color.FromArgb(40, p.Deep)); }
            d.EndClip();
        }
        using (GraphicsPath band = new GraphicsPath())
        { band.AddBezier(d.P(1f, 17.4f), d.P(6f, 19.8f), d.P(18f, 19.8f), d.P(23f, 17.4f));
          d.Stroke(band, p.Deep, 0.8f); }
    }

    // The hard hat in profile: a shell with a light inner curve, over a dark brim
    // that reaches out to the right.
    static void HardHatSide(D d, IconPalette p)
    {
        using (GraphicsPath shell = new GraphicsPath())
        {
            shell.AddBezier(d.P(5f, 16.2f), d.P(4.8f, 8.8f), d.P(8.8f, 4.8f), d.P(13.4f, 4.8f));
            shell.AddBezier(d.P(13.4f, 4.8f), d.P(18.2f, 4.8f), d.P(21.4f, 8.8f), d.P(21.2f, 16.2f));
            shell.CloseFigure();
            d.Fill(shell, p.Mid);
            d.BeginClip(shell);
            using (GraphicsPath face = new GraphicsPath())
            { face.AddBezier(d.P(6.8f, 16.4f), d.P(6.8f, 10f), d.P(9.8f, 6.6f), d.P(13.4f, 6.6f));
              face.AddBezier(d.P(13.4f, 6.6f), d.P(17f, 6.6f), d.P(19.6f, 10f), d.P(19.4f, 16.4f));
              d.Stroke(face, p.Light, 1.6f); }
            d.EndClip();
        }
        d.Poly(p.Ink, 0.8f, 16f, 22.6f, 15.4f, 22.8f, 17.4f, 2.2f, 18.8f);
        d.Line(p.Deep, 0.7f, 2.2f, 18.8f, 22.8f, 17.4f); // the brim's own front edge
    }

    // Cone — a traffic cone with two pale stripes, on a dark base.
    static void Cone(D d, IconPalette p)
    {
        d.Box(p.Ink, 3f, 18.4f, 21f, 21.2f, 0.8f);
        d.Poly(p.Mid, 10.4f, 2.8f, 13.6f, 2.8f, 18.4f, 18.6f, 5.6f, 18.6f);
        d.Poly(p.Paper, 9.2f, 7f, 14.8f, 7f, 15.8f, 10.2f, 8.2f, 10.2f);
        d.Poly(p.Paper, 7.6f, 12.4f, 16.4f, 12.4f, 17.3f, 15.4f, 6.7f, 15.4f);
    }

    // "Current Work" — a clipboard: two ticked items and an open box, each with a
    // line of writing.
    static void Clipboard(D d, IconPalette p)
    {
        d.Box(p.Mid, 4.4f, 3.6f, 19.6f, 22f, 1.4f);      // the board
        d.Box(p.Paper, 6.2f, 6f, 17.8f, 20.4f, 0.4f);    // the page
        d.Box(p.Ink, 8.6f, 2f, 15.4f, 6.4f, 1f);         // its clip
        d.Line(p.Ink, 1.2f, 7.6f, 9.6f, 8.6f, 10.6f, 10.4f, 8.4f);
        d.Line(p.Ink, 1.2f, 7.6f, 13.6f, 8.6f, 14.6f, 10.4f, 12.4f);
        d.Box(p.Light, 7.6f, 16.6f, 10f, 19f, 0.3f);
        d.Line(p.Light, 1f, 11.8f, 9.6f, 16.2f, 9.6f);
        d.Line(p.Light, 1f, 11.8f, 13.6f, 16.2f, 13.6f);
        d.Line(p.Light, 1f, 11.8f, 17.8f, 16.2f, 17.8f);
    }

    // "Tools" — a hammer and a wrench, crossed.
    static void Tools(D d, IconPalette p)
    {
        d.Line(p.Mid, 2.2f, 19.2f, 20f, 5.8f, 5.8f);     // the handles, crossing
        d.Line(p.Mid, 2.2f, 4.8f, 20f, 16f, 8.8f);
        using (GraphicsPath jaw = new GraphicsPath())
        {
            jaw.AddBezier(d.P(2.2f, 12.6f), d.P(3.2f, 6.4f), d.P(6.4f, 3.2f), d.P(12.6f, 2.2f));
            d.Stroke(jaw, p.Ink, 2.6f);
        }
        d.Poly(p.Ink, 15.5f, 2.6f, 21.8f, 8.9f, 19.3f, 11.4f, 13f, 5.1f);
        d.Line(p.Deep, 0.8f, 19.8f, 8.4f, 18f, 10.2f);   // the head's back edge
    }

    // "Snapshot" — a camera: a viewfinder hump on top, a lens on the body, with a
    // small bright reflection in its glass.
    static void Camera(D d, IconPalette p)
    {
        d.Poly(p.Mid, 7.8f, 7f, 9.4f, 4.6f, 14.6f, 4.6f, 16.2f, 7f);   // the viewfinder hump
        d.Box(p.Ink, 2.2f, 6.6f, 21.8f, 19.6f, 2.2f);                   // the body's own frame
        d.Box(p.Mid, 2.2f, 9.4f, 21.8f, 16.6f, 0f);                    // the band across the body
        d.Box(p.Light, 17.4f, 7.8f, 19.8f, 8.9f, 0.4f);                // the button bump on top
        d.Circle(p.Paper, 12f, 13f, 4.9f);                             // lens: a pale rim,
        d.Circle(p.Deep, 12f, 13f, 3.9f);                              //   dark glass, mid centre
        d.Circle(p.Mid, 12f, 13f, 2.2f);
        d.Circle(p.Light, 10.7f, 11.7f, 0.9f);                         // the glint
    }

    // Drawing helper: maps the 24x24 design grid (centred on cx, cy, scaled by U)
    // onto the Graphics, and mirrors every fill and stroke to Svg.
    class D
    {
        public readonly Graphics G;
        readonly float cx, cy;
        public readonly float U;
        /// <summary>
        /// Only one saved clip is kept, so a BeginClip must be closed by EndClip before another
        /// clip starts; a second BeginClip would overwrite the first saved region.
        /// </summary>
        Region savedClip;

        public D(Graphics g, float cx, float cy, float u)
        {
            G = g;
            this.cx = cx;
            this.cy = cy;
            U = u;
        }

        public PointF P(float x, float y)
        {
            // The design point (12, 12) lands on (cx, cy), and each design unit is U pixels. With
            // U=2, the point (0, 0) lands 24px up and left of the centre.
            return new PointF(cx + (x - 12f) * U, cy + (y - 12f) * U);
        }

        public RectangleF R(float x0, float y0, float x1, float y1)
        {
            PointF topLeft = P(x0, y0);
            // Width and height come from the corner difference, so x1 < x0 gives a negative size.
            return new RectangleF(topLeft.X, topLeft.Y, (x1 - x0) * U, (y1 - y0) * U);
        }

        public void Fill(GraphicsPath path, Color c)
        {
            using (SolidBrush brush = new SolidBrush(c))
                G.FillPath(brush, path);
            Svg.Emit(G, path, c, Color.Empty, 0f);
        }

        public void Stroke(GraphicsPath path, Color c, float w)
        {
            using (var pen = Pen(c, w))
                G.DrawPath(pen, path);
            // The same clamped pixel width as Pen is passed on, so the mirrored stroke matches the
            // one on screen.
            Svg.Emit(G, path, Color.Empty, c, Math.Max(0.8f, w * U));
        }

        // Round-capped pen, never thinner than 0.8px.
        public Pen Pen(Color c, float w)
        {
            // Widths are in design units and scale with U; below 0.8px they are held at 0.8, so
            // thin lines stay visible when the icon is small.
            return new Pen(c, Math.Max(0.8f, w * U))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
        }

        public void Poly(Color c, params float[] xy)
        {
            using (GraphicsPath path = PolyPath(xy))
                Fill(path, c);
        }

        public void BeginClip(GraphicsPath path)
        {
            savedClip = G.Clip;
            // The path is intersected with whatever clip is already set, so a clip made by the
            // caller still holds inside.
            G.SetClip(path, CombineMode.Intersect);
            Svg.BeginClip(G, path);
        }

        public void EndClip()
        {
            G.Clip = savedClip;
            savedClip.Dispose();
            Svg.EndClip();
        }

        public GraphicsPath PolyPath(params float[] xy)
        {
            // Coordinates come as x,y pairs; an odd trailing value is ignored.
            PointF[] pts = new PointF[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++)
                pts[i] = P(xy[i * 2], xy[i * 2 + 1]);
            GraphicsPath path = new GraphicsPath();
            path.AddPolygon(pts);
            return path;
        }

        public void Circle(Color c, float x, float y, float r)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(R(x - r, y - r, x + r, y + r));
                Fill(path, c);
            }
        }

        public void Ring(Color c, float x, float y, float r, float w)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(R(x - r, y - r, x + r, y + r));
                Stroke(path, c, w);
            }
        }

        public void Line(Color c, float w, params float[] xy)
        {
            PointF[] pts = new PointF[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++)
                pts[i] = P(xy[i * 2], xy[i * 2 + 1]);
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddLines(pts);
                Stroke(path, c, w);
            }
        }

        public GraphicsPath RoundRect(float x0, float y0, float x1, float y1, float r)
        {
            RectangleF rect = R(x0, y0, x1, y1);
            // The corner diameter is never less than 0.5px, so r = 0 still gives tiny rounded
            // corners rather than a degenerate arc.
            float dia = Math.Max(0.5f, r * 2f * U);
            GraphicsPath path = new GraphicsPath();
            path.AddArc(rect.X, rect.Y, dia, dia, 180f, 90f);
            path.AddArc(rect.Right - dia, rect.Y, dia, dia, 270f, 90f);
            path.AddArc(rect.Right - dia, rect.Bottom - dia, dia, dia, 0f, 90f);
            path.AddArc(rect.X, rect.Bottom - dia, dia, dia, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        public void Box(Color c, float x0, float y0, float x1, float y1, float r)
        {
            using (GraphicsPath path = RoundRect(x0, y0, x1, y1, r))
                Fill(path, c);
        }
    }
}
