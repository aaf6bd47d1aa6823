/*
 * Maps page and action names to glyph ids and draws each glyph as vector outlines with GDI+. For
 * turns a name into an id. Draw takes that id and a target box, fits a 24-unit grid to the box's
 * shorter side, and renders the matching shape with one round-capped ink pen and one face-colored
 * brush. Inside Draw, local helpers convert grid coordinates to device points, so each glyph is
 * written in grid units; the clip glyph instead builds its path in raw grid units and maps it with
 * a matrix. The caller's smoothing mode is replaced by antialiasing while drawing and set back at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

// GDI+ outline glyphs on a 24-unit grid, centred in the target box and stroked with
// round caps and round joins; stroke weight is strokeUnits grid units (at least 1px).
// Outlines use the ink color, filled parts use the face color.
// Grid recipe (floats, y-down): ellipse(cx,cy,r) == Ellipse(cx-r, cy-r, 2r, 2r) scaled by box/24.
internal static class OutlineIcons {
    // Glyph id for a page or action name; names without a glyph give null.
    public static string For(string name) {
        // The string switch compares exactly and is case-sensitive, so "my tasks" gives null.
        // Several names share one glyph: "Brainstorm" and "Duet" both give "bulb", and "Files" and
        // "My Files" both give "files". Every id returned here has a matching case in Draw.
        switch (name) {
            case "My Agents": case "Your Agents":                                     return "agentrobot";
            case "My Tasks": case "My Work": case "Current Work":                     return "mywork";
            case "My Life":                                                           return "sprout";
            case "My Files":                                                          return "files";
            case "Verify": case "DoubleCheck":                                        return "verify";
            case "Brainstorm": case "Duet":                                           return "bulb";
            case "Wordsmith":                                                         return "wordsmith";
            case "Images":                                                            return "images";
            case "Tools":                                                             return "tools";
            case "Catalog":                                                           return "catalog";
            case "Add Screenshot": case "Snapshot":                                   return "camera";
            case "Zoom":                                                              return "zoom";
            case "User's Guide": case "Learning": case "Learn":                       return "learning";
            case "Permissions": case "Continue Setup": case "More Setup":             return "setup";
            case "Files":                                                             return "files";
            case "Settings":                                                          return "settings";
            case "Balance":                                                           return "coin";
            case "Attach":                                                            return "clip";
            case "More":                                                              return "more";
            default:                                                                  return null;
        }
    }

    /// <summary>
    /// Draws the glyph named by id into box. An id with no case here, including null, draws
    /// nothing, but the smoothing mode is still restored. The ink color strokes the outlines, and
    /// face fills the parts that must cover strokes drawn before them.
    /// </summary>
    public static void Draw(Graphics g, string id, RectangleF box, Color ink, Color face, float strokeUnits) {
        // One grid unit in pixels, taken from the shorter side so the square glyph always fits.
        // For example, a 40x30 box gives u = 30/24 = 1.25.
        float u = Math.Min(box.Width, box.Height) / 24f;
        // The leftover space on the longer side is split evenly. In the 40x30 example the glyph is
        // 30x30, so ox = X + (40 - 30)/2 = X + 5 and oy = Y.
        float ox = box.X + (box.Width - 24f * u) / 2f, oy = box.Y + (box.Height - 24f * u) / 2f;
        // Maps a grid point to a device point. Every helper below goes through this mapping, or
        // repeats its arithmetic, so that all cases share one origin and scale.
        Func<float, float, PointF> P = (x, y) => new PointF(ox + x * u, oy + y * u);
        // The caller's mode is saved here and restored at the end, so drawing an icon does not
        // leave antialiasing switched on for the caller.
        SmoothingMode prev = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Stroke width scales with the grid but is clamped. For example, strokeUnits 1.5 in a 12px
        // box gives 1.5 * 0.5 = 0.75, which is raised to 1px so thin strokes still show.
        using (var pen = new Pen(ink, Math.Max(1f, strokeUnits * u)) {
            StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round
        }) using (var faceBrush = new SolidBrush(face)) {
            // Takes a flat array of x,y pairs in grid units and strokes an open polyline through
            // them. Because of the integer division, a stray odd last value is ignored.
            Action<float[]> L = (xy) => { var p = new PointF[xy.Length / 2]; for (int i = 0; i < p.Length; i++) p[i] = P(xy[2*i], xy[2*i+1]); g.DrawLines(pen, p); };
            // Same input as L, but the outline is closed back to the first point.
            Action<float[]> O = (xy) => { var p = new PointF[xy.Length / 2]; for (int i = 0; i < p.Length; i++) p[i] = P(xy[2*i], xy[2*i+1]); g.DrawPolygon(pen, p); };
            // Strokes a circle given by its centre and radius in grid units, converting it to the
            // bounding box that DrawEllipse expects.
            Action<float, float, float> E = (cx, cy, r) => g.DrawEllipse(pen, ox + (cx - r) * u, oy + (cy - r) * u, 2f * r * u, 2f * r * u);
            // Fills the same circle as E with the face brush and draws no outline; the coin glyph
            // pairs it with E to get a filled disc with a rim.
            Action<float, float, float> EF = (cx, cy, r) => g.FillEllipse(faceBrush, ox + (cx - r) * u, oy + (cy - r) * u, 2f * r * u, 2f * r * u);
            // Builds a rounded rectangle from the grid corners (x0,y0) and (x1,y1) with corner
            // radius r, in grid units. The caller owns the returned path, and every use below
            // disposes it with using.
            Func<float, float, float, float, float, GraphicsPath> RR = (x0, y0, x1, y1, r) => {
                var gp = new GraphicsPath(); float d = 2f * r * u; var A = P(x0, y0); var B = P(x1, y1);
                // The four quarter arcs run clockwise in y-down space: top-left from 180 to 270
                // degrees, then top-right, bottom-right and bottom-left. CloseFigure adds the
                // straight edges between them.
                gp.AddArc(A.X, A.Y, d, d, 180, 90); gp.AddArc(B.X - d, A.Y, d, d, 270, 90);
                gp.AddArc(B.X - d, B.Y - d, d, d, 0, 90); gp.AddArc(A.X, B.Y - d, d, d, 90, 90); gp.CloseFigure(); return gp;
            };
            switch (id) {
                case "agents": {        // Agent — hat with brim over round glasses.
                    using (var hat = new GraphicsPath()) {
                        // The hat is one open figure: two sloped sides joined by two Bezier curves
                        // that dip at x=12. It is left open so the brim line below closes it.
                        hat.AddLine(P(6.6f, 10f), P(7.8f, 4.6f));
                        hat.AddBezier(P(7.8f, 4.6f), P(9.4f, 3.6f), P(10.6f, 5.2f), P(12f, 4.8f));
                        hat.AddBezier(P(12f, 4.8f), P(13.4f, 5.2f), P(14.6f, 3.6f), P(16.2f, 4.6f));
                        hat.AddLine(P(16.2f, 4.6f), P(17.4f, 10f));
                        g.DrawPath(pen, hat);
                    }
                    L(new[] { 2.5f, 10f, 21.5f, 10f });      // brim
                    E(8.2f, 15.6f, 3.1f);                      // left lens
                    E(15.8f, 15.6f, 3.1f);                     // right lens
                    L(new[] { 11.3f, 15.2f, 12f, 14.6f, 12.7f, 15.2f }); // bridge
                    break;
                }
                case "info": {          // Info — circle with dot and "i" stem.
                    E(12f, 12f, 9.5f);
                    // The dot needs an ink-colored brush because faceBrush carries the face color.
                    // It is created and disposed just for this fill.
                    using (var dot = new SolidBrush(ink)) {
                        // The dot's box starts at (11.65, 6.15) and is 2.5 units wide, so it is
                        // centred at (12.9, 7.4) with radius 1.25.
                        g.FillEllipse(dot, ox + 11.65f * u, oy + 6.15f * u, 2.5f * u, 2.5f * u);
                    }
                    L(new[] { 10.2f, 10.8f, 12.2f, 10.8f, 11.1f, 16.2f });
                    L(new[] { 11.1f, 16.2f, 11f, 16.9f, 11.6f, 17.2f, 13.2f, 16.4f });
                    break;
                }
                case "mywork": {        // Clipboard (rounded rect body + clip nub outline) with checked list rows.
                    using (var body = RR(4.5f, 4f, 19.5f, 21.5f, 2f)) {
                        g.DrawPath(pen, body);
                        // The nub is filled before it is stroked. The fill hides the part of the
                        // body's top edge at y=4 that runs through the nub (y 2.2 to 5.8), and the
                        // outline then goes on top.
                        using (var nub = RR(8.5f, 2.2f, 15.5f, 5.8f, 1f)) { g.FillPath(faceBrush, nub); g.DrawPath(pen, nub); }
                        L(new[] { 7.8f, 10.6f, 9.2f, 12f, 11.4f, 9.6f });
                        L(new[] { 13.4f, 10.8f, 16.4f, 10.8f });
                        L(new[] { 7.8f, 15.8f, 9.2f, 17.2f, 11.4f, 14.8f });
                        L(new[] { 13.4f, 16f, 16.4f, 16f });
                    }
                    break;
                }
                case "verify": {        // Checkmark on a front page, with the corner of a back page behind it.
                    using (var back = new GraphicsPath()) {
                        // The back page is an open polyline with three corners. It starts at (4.5,
                        // 15.5) and ends at (14.5, 6.5), short of the front page at x=8 and y=8.5,
                        // so it reads as a page behind.
                        back.AddLine(P(4.5f, 15.5f), P(3.5f, 15.5f));
                        back.AddLine(P(3.5f, 15.5f), P(3.5f, 4.5f));
                        back.AddLine(P(3.5f, 4.5f), P(14.5f, 4.5f));
                        back.AddLine(P(14.5f, 4.5f), P(14.5f, 6.5f));
                        g.DrawPath(pen, back);
                    }
                    using (var notch = RR(8f, 8.5f, 20.5f, 21f, 2f)) g.DrawPath(pen, notch);
                    L(new[] { 11f, 14.8f, 13.4f, 17.2f, 17.6f, 12.6f });
                    break;
                }
                case "duet": {          // Two overlapping speech bubbles with tails.
                    using (var behind = new GraphicsPath()) {
                        // The back bubble's rounded rectangle is added into the behind path and
                        // stroked; it is drawn first so the front bubble can cover it.
                        using (var back = RR(9.5f, 9f, 21.5f, 17.5f, 2f)) behind.AddPath(back, false);
                        g.DrawPath(pen, behind);
                    }
                    // The back bubble's tail hangs from its bottom edge at y=17.5 on the right
                    // side.
                    L(new[] { 18.5f, 17.5f, 20f, 21f, 15f, 17.5f });
                    // The front bubble is filled with the face color before it is stroked, which
                    // hides the back bubble's outline where the two overlap. Drawing the back
                    // bubble after this would let it show through.
                    using (var bracket = RR(2.5f, 3f, 14.5f, 11.5f, 2f)) { g.FillPath(faceBrush, bracket); g.DrawPath(pen, bracket); }
                    L(new[] { 5.5f, 11.5f, 4f, 15f, 9f, 11.5f });
                    break;
                }
                case "life": {          // Heart.
                    using (var heart = new GraphicsPath()) {
                        // Six Beziers that mirror each other about x=12 form the heart. They run
                        // from the bottom point (12, 20.5) up the left lobe to the top dip at (12,
                        // 6.4), then down the right lobe back to the start.
                        heart.AddBezier(P(12f, 20.5f), P(7.5f, 17f), P(2.5f, 13.2f), P(2.5f, 8.8f));
                        heart.AddBezier(P(2.5f, 8.8f), P(2.5f, 5.6f), P(4.9f, 3.5f), P(7.5f, 3.5f));
                        heart.AddBezier(P(7.5f, 3.5f), P(9.5f, 3.5f), P(11.1f, 4.6f), P(12f, 6.4f));
                        heart.AddBezier(P(12f, 6.4f), P(12.9f, 4.6f), P(14.5f, 3.5f), P(16.5f, 3.5f));
                        heart.AddBezier(P(16.5f, 3.5f), P(19.1f, 3.5f), P(21.5f, 5.6f), P(21.5f, 8.8f));
                        heart.AddBezier(P(21.5f, 8.8f), P(21.5f, 13.2f), P(16.5f, 17f), P(12f, 20.5f));
                        heart.CloseFigure(); g.DrawPath(pen, heart);
                    }
                    break;
                }
                case "tv": {            // TV (rounded screen + play triangle + stand).
                    using (var screen = RR(2.5f, 4f, 21.5f, 17f, 2.2f)) g.DrawPath(pen, screen);
                    // The play triangle is a closed polygon with its left edge at x=10.3 and its
                    // tip at (15.3, 10.5).
                    O(new[] { 10.3f, 7.8f, 15.3f, 10.5f, 10.3f, 13.2f });
                    L(new[] { 12f, 17f, 12f, 20.5f });
                    L(new[] { 8.5f, 20.5f, 15.5f, 20.5f });
                    break;
                }
                case "agenthelper": {   // Helper (person wearing a headset with microphone).
                    E(12f, 8.6f, 3.6f);       // head
                    using (var hood = new GraphicsPath()) {
                        hood.AddBezier(P(4.8f, 21f), P(4.8f, 16.2f), P(8f, 14.2f), P(12f, 14.2f));
                        hood.AddBezier(P(12f, 14.2f), P(16f, 14.2f), P(19.2f, 16.2f), P(19.2f, 21f));
                        g.DrawPath(pen, hood);
                    }
                    using (var band = new GraphicsPath()) {
                        var corner = P(5.6f, 2.4f);
                        // The arc's box has corner (5.6, 2.4) and is 12.8 units wide, so it is a
                        // circle centred at (12, 8.8) with radius 6.4. It starts at 195 degrees
                        // and sweeps 150 to 345 degrees, arching over the head from about (5.8,
                        // 7.1) to about (18.2, 7.1), near the tops of the ear pieces.
                        band.AddArc(corner.X, corner.Y, 12.8f * u, 12.8f * u, 195, 150);
                        g.DrawPath(pen, band);
                    }
                    L(new[] { 5.9f, 7.6f, 5.9f, 10.4f });       // left ear piece
                    L(new[] { 18.1f, 7.6f, 18.1f, 10.4f });     // right ear piece
                    // The microphone boom leaves the bottom of the right ear piece at (18.1, 10.4)
                    // and curls in to (15, 13).
                    L(new[] { 18.1f, 10.4f, 17.4f, 12.6f, 15f, 13f }); // microphone
                    break;
                }
                case "agentbadge": {    // Badge: card with clip and a person on it.
                    using (var chip = RR(4.5f, 5f, 19.5f, 21.5f, 2f)) g.DrawPath(pen, chip);
                    // The clip tab overlaps the card's top edge at y=5. It is filled first so that
                    // edge is hidden inside the tab, then stroked.
                    using (var tab = RR(9.5f, 2.5f, 14.5f, 6.5f, 1f)) { g.FillPath(faceBrush, tab); g.DrawPath(pen, tab); }
                    E(12f, 11.2f, 2.4f);
                    using (var shoulders = new GraphicsPath()) {
                        shoulders.AddBezier(P(8f, 18f), P(8.4f, 15.4f), P(10f, 14.6f), P(12f, 14.6f));
                        shoulders.AddBezier(P(12f, 14.6f), P(14f, 14.6f), P(15.6f, 15.4f), P(16f, 18f));
                        g.DrawPath(pen, shoulders);
                    }
                    break;
                }
                case "agentrobot": {    // Robot head: rounded head, antenna, eyes, smile, side plates.
                    using (var head = RR(5f, 7f, 19f, 18.5f, 3f)) g.DrawPath(pen, head);
                    // The antenna runs from the top of the head at y=7 to y=4.2, which is exactly
                    // the bottom of the node circle centred at 3.2 with radius 1.
                    L(new[] { 12f, 7f, 12f, 4.2f });
                    E(12f, 3.2f, 1f);                        // antenna node
                    E(9.3f, 12f, 1.3f); E(14.7f, 12f, 1.3f); // eyes
                    L(new[] { 9.6f, 15.3f, 14.4f, 15.3f });    // smile
                    L(new[] { 2.8f, 11f, 2.8f, 14.5f });       // temple plates
                    L(new[] { 21.2f, 11f, 21.2f, 14.5f });
                    break;
                }
                case "tree": {          // Tree — crown, trunk with branches, ground line.
                    using (var crown = new GraphicsPath()) {
                        // Four Beziers make a lumpy crown that is symmetric about x=12.
                        // CloseFigure adds the flat base from (15.8, 16) back to (8.2, 16).
                        crown.AddBezier(P(8.2f, 16f), P(4.4f, 16f), P(3.2f, 11.6f), P(5.9f, 9.6f));
                        crown.AddBezier(P(5.9f, 9.6f), P(5.6f, 5.6f), P(9.2f, 3f), P(12f, 4.2f));
                        crown.AddBezier(P(12f, 4.2f), P(14.8f, 3f), P(18.4f, 5.6f), P(18.1f, 9.6f));
                        crown.AddBezier(P(18.1f, 9.6f), P(20.8f, 11.6f), P(19.6f, 16f), P(15.8f, 16f));
                        crown.CloseFigure(); g.DrawPath(pen, crown);
                    }
                    L(new[] { 12f, 21.5f, 12f, 11f });
                    L(new[] { 12f, 13.6f, 9.6f, 11.4f });
                    L(new[] { 12f, 12.4f, 14.2f, 10.4f });
                    L(new[] { 8f, 21.5f, 16f, 21.5f });
                    break;
                }
                case "sprout": {        // Sprout — stem with two leaves and a ground line.
                    L(new[] { 12f, 21.5f, 12f, 10.5f });
                    using (var leaf = new GraphicsPath()) {
                        // Each leaf is two Beziers between the same two end points, one curving
                        // out and one back, closed into a lens shape. This leaf hangs left from
                        // the stem at (12, 15).
                        leaf.AddBezier(P(12f, 15f), P(8.5f, 15.6f), P(4.6f, 13.6f), P(4f, 9f));
                        leaf.AddBezier(P(4f, 9f), P(8f, 8.6f), P(11.4f, 11f), P(12f, 15f));
                        leaf.CloseFigure(); g.DrawPath(pen, leaf);
                    }
                    using (var upperLeaf = new GraphicsPath()) {
                        upperLeaf.AddBezier(P(12f, 11.5f), P(12.2f, 6.5f), P(15.6f, 3f), P(20.5f, 3f));
                        upperLeaf.AddBezier(P(20.5f, 3f), P(20.6f, 8.2f), P(17f, 11.4f), P(12f, 11.5f));
                        upperLeaf.CloseFigure(); g.DrawPath(pen, upperLeaf);
                    }
                    L(new[] { 7.5f, 21.5f, 16.5f, 21.5f });
                    break;
                }
                case "bulb": {          // Brainstorm bulb.
                    using (var hood = new GraphicsPath()) {
                        hood.AddLine(P(9.6f, 16.4f), P(7.3338f, 14.2662f));
                        var arcCorner = P(5.4f, 3f);
                        // The arc's box has corner (5.4, 3) and is 13.2 units wide, giving a
                        // circle centred at (12, 9.6) with radius 6.6. The sweep of 270 degrees
                        // from 135 goes over the top to 45 degrees. The end points given in the
                        // two lines beside it are about where the circle meets 135 and 45 degrees,
                        // so the straight neck sides join the arc's ends.
                        hood.AddArc(arcCorner.X, arcCorner.Y, 13.2f * u, 13.2f * u, 135, 270);
                        hood.AddLine(P(16.6662f, 14.2662f), P(14.4f, 16.4f));
                        hood.CloseFigure(); g.DrawPath(pen, hood);
                    }
                    L(new[] { 9.6f, 19f, 14.4f, 19f });
                    L(new[] { 10.6f, 21.6f, 13.4f, 21.6f });
                    break;
                }
                case "wordsmith": {     // Pen.
                    using (var nib = new GraphicsPath()) {
                        // The pen body is one closed figure: straight sides from the lower-left, a
                        // rounded cap at the upper-right made of two Beziers, and a return edge.
                        nib.AddLine(P(6.5f, 17.5f), P(6.5f, 11.3f));
                        nib.AddLine(P(6.5f, 11.3f), P(12f, 5.8f));
                        nib.AddBezier(P(12f, 5.8f), P(15f, 2.8f), P(19.6f, 3.6f), P(20.2f, 5.4f));
                        nib.AddBezier(P(20.2f, 5.4f), P(21f, 7.6f), P(20.4f, 10.4f), P(18.4f, 12.4f));
                        nib.AddLine(P(18.4f, 12.4f), P(13.3f, 17.5f));
                        nib.CloseFigure(); g.DrawPath(pen, nib);
                    }
                    // A long diagonal from (16, 8) to (2.5, 21.5) crosses the body and runs past
                    // it to the lower-left.
                    L(new[] { 16f, 8f, 2.5f, 21.5f });
                    L(new[] { 17f, 13.8f, 10f, 13.8f });
                    break;
                }
                case "images": {        // Images.
                    using (var frame = RR(3f, 3f, 21f, 21f, 2.2f)) g.DrawPath(pen, frame);
                    E(9f, 9f, 2f);
                    // The mountain polyline starts on the right edge at (21, 15.5), rises to its
                    // peak at (16, 10.5) and runs down to the bottom-left at (5, 21).
                    L(new[] { 21f, 15.5f, 16f, 10.5f, 5f, 21f });
                    break;
                }
                case "tools": {         // Tools (wrench).
                    L(new[] { 5.4f, 20.4f, 15.2f, 10.6f });
                    L(new[] { 18.6f, 20.4f, 6.4f, 8.2f });
                    using (var head = new GraphicsPath()) {
                        head.AddBezier(P(2.6f, 12.4f), P(3.4f, 6.4f), P(6.4f, 3.4f), P(12.4f, 2.6f));
                        g.DrawPath(pen, head);
                    }
                    // A closed four-point polygon at the upper-right, tilted 45 degrees to match
                    // the diagonal lines.
                    O(new[] { 14.6f, 4.4f, 19.6f, 9.4f, 17.4f, 11.6f, 12.4f, 6.6f });
                    break;
                }
                case "catalog": {       // Catalog.
                    L(new[] { 4.5f, 3.5f, 4.5f, 20.5f });
                    L(new[] { 8.5f, 6f, 8.5f, 20.5f });
                    L(new[] { 12.5f, 6f, 12.5f, 20.5f });
                    // Three upright bars and a fourth that leans right, from (16, 6.5) to (20.5,
                    // 20).
                    L(new[] { 16f, 6.5f, 20.5f, 20f });
                    break;
                }
                case "camera": {        // Camera.
                    L(new[] { 8f, 7f, 9.6f, 4.5f, 14.4f, 4.5f, 16f, 7f });
                    using (var body = RR(2.5f, 7f, 21.5f, 19.5f, 2.2f)) g.DrawPath(pen, body);
                    E(12f, 13.2f, 3.4f);
                    break;
                }
                case "zoom": {          // Zoom.
                    E(10.5f, 10.5f, 6.5f);
                    L(new[] { 15.4f, 15.4f, 21f, 21f });
                    break;
                }
                case "learning": {      // Learning.
                    // The diamond has points at x=2, 12 and 22 and is the flat top. The next line
                    // drops from its right point at (22, 9.5) to (22, 15).
                    O(new[] { 2f, 9.5f, 12f, 4.5f, 22f, 9.5f, 12f, 14.5f });
                    L(new[] { 22f, 9.5f, 22f, 15f });
                    using (var cap = new GraphicsPath()) {
                        cap.AddLine(P(6f, 11.6f), P(6f, 16f));
                        cap.AddBezier(P(6f, 16f), P(8f, 19f), P(16f, 19f), P(18f, 16f));
                        cap.AddLine(P(18f, 16f), P(18f, 11.6f));
                        g.DrawPath(pen, cap);
                    }
                    break;
                }
                case "setup": {         // Gear.
                    var wand = new List<PointF>();
                    // Eight teeth, and each tooth adds four vertices to the list: root at radius
                    // 7.2, two tip points at radius 9.6, root again.
                    int n = 8;
                    for (int k = 0; k < n; k++) {
                        double th = k * 2 * Math.PI / n, half = Math.PI / n;
                        double[][] v = new[] { new[] { -0.55, 7.2 }, new[] { -0.32, 9.6 }, new[] { 0.32, 9.6 }, new[] { 0.55, 7.2 } };
                        foreach (var q in v) {
                            // With half = pi/8, an offset q[0] turns into q[0]*2/1.1 * 22.5
                            // degrees. So -0.55 gives -22.5 degrees and 0.32 gives about +13.1
                            // degrees. Roots therefore sit at +/-22.5 degrees around each tooth's
                            // centre angle th, and the tips at about +/-13.1 degrees.
                            double a = th + q[0] * half * 2 / 1.1;
                            wand.Add(P(12f + (float)(q[1] * Math.Cos(a)), 12f + (float)(q[1] * Math.Sin(a))));
                        }
                    }
                    // The polygon has 32 points. Each tooth's last root falls on the same angle
                    // and radius as the next tooth's first root, 45 degrees further on, so
                    // consecutive teeth join without a gap and the outline closes into one gear.
                    g.DrawPolygon(pen, wand.ToArray());
                    E(12f, 12f, 3.2f);
                    break;
                }
                case "files": {         // Folder.
                    // Six points: the tab rises from (2.5, 5) to (9.5, 5), slopes down to the
                    // body's top at y=7.5, and the rectangle closes at the bottom-left.
                    O(new[] { 2.5f, 5f, 9.5f, 5f, 11.5f, 7.5f, 21.5f, 7.5f, 21.5f, 19.5f, 2.5f, 19.5f });
                    break;
                }
                case "settings": {      // Settings.
                    // Three slider rows at y=5, 12 and 19. On each row the track line stops 2
                    // units short of a vertical knob 4 units tall; for example, on row y=5 the
                    // track has a gap from x=13 to 17 around the knob at x=15.
                    L(new[] { 3f, 5f, 13f, 5f });
                    L(new[] { 17f, 5f, 21f, 5f });
                    L(new[] { 15f, 3f, 15f, 7f });
                    L(new[] { 3f, 12f, 7f, 12f });
                    L(new[] { 11f, 12f, 21f, 12f });
                    L(new[] { 9f, 10f, 9f, 14f });
                    L(new[] { 3f, 19f, 14f, 19f });
                    L(new[] { 18f, 19f, 21f, 19f });
                    L(new[] { 16f, 17f, 16f, 21f });
                    break;
                }
                case "account": {       // Account.
                    E(12f, 8f, 4.2f);
                    using (var silhouette = new GraphicsPath()) {
                        // Two mirrored Beziers form the shoulders, running from (4, 21) up to (12,
                        // 14) and back down to (20, 21).
                        silhouette.AddBezier(P(4f, 21f), P(4f, 15f), P(8f, 14f), P(12f, 14f));
                        silhouette.AddBezier(P(12f, 14f), P(16f, 14f), P(20f, 15f), P(20f, 21f));
                        g.DrawPath(pen, silhouette);
                    }
                    break;
                }
                case "coin": {           // Balance: two overlapping coins, the front one filled with a rim.
                    // The order matters. The back coin is stroked first, then the front coin's
                    // disc is filled with the face color to hide the back coin's outline where
                    // they overlap, and only then are the front rim and its inner ring at radius
                    // 3.3 stroked on top.
                    E(9.5f, 9.5f, 6.3f); EF(14.5f, 14.5f, 6.3f);
                    E(14.5f, 14.5f, 6.3f);
                    E(14.5f, 14.5f, 3.3f);
                    break;
                }
                case "clip": {          // Paperclip drawn upright on the 24-unit grid, then rotated 40° about the centre.
                    using (var clip = new GraphicsPath()) {
                        // These coordinates go straight into the path in grid units, not through
                        // P, because the matrix below applies scale and offset after the rotation.
                        clip.AddLine(14.6f, 3.5f, 14.6f, 16.5f);
                        clip.AddArc(6.6f, 12.5f, 8f, 8f, 0, 180);
                        clip.AddLine(6.6f, 16.5f, 6.6f, 6.6f);
                        clip.AddArc(6.6f, 4.1f, 5f, 5f, 180, 180);
                        clip.AddLine(11.6f, 6.6f, 11.6f, 15.2f);
                        using (var m = new Matrix()) {
                            // The matrix operations are applied in order: rotate about the grid
                            // centre (12, 12) while still in grid units, then scale by u, then
                            // shift to the glyph origin. If the order were reversed, the pivot
                            // would have to be given in device pixels.
                            m.RotateAt(40f, new PointF(12f, 12f));
                            m.Scale(u, u, MatrixOrder.Append);
                            m.Translate(ox, oy, MatrixOrder.Append);
                            clip.Transform(m);
                        }
                        g.DrawPath(pen, clip);
                    }
                    break;
                }
                case "doc": {           // Document page with folded corner.
                    // A five-point page whose top-right corner is cut from (14, 2.5) to (19, 7.5).
                    // The polyline after it draws the fold as two sides of the cut-off triangle.
                    O(new[] { 5f, 2.5f, 14f, 2.5f, 19f, 7.5f, 19f, 21.5f, 5f, 21.5f });
                    L(new[] { 14f, 2.5f, 14f, 7.5f, 19f, 7.5f });
                    break;
                }
                case "more": {          // Three equal solid dots.
                    using (var dots = new SolidBrush(ink)) {
                        // Each dot has radius 1.8 and its box starts at y=10.2, so every dot is
                        // centred on y=12. The centres sit at x=5, 12 and 19, 7 units apart.
                        foreach (float cx in new[] { 5f, 12f, 19f })
                            g.FillEllipse(dots, ox + (cx - 1.8f) * u, oy + 10.2f * u, 3.6f * u, 3.6f * u);
                    }
                    break;
                }
            }
        }
        // Restored after the using block has disposed the pen and brush, giving the caller back
        // the mode saved before drawing.
        g.SmoothingMode = prev;
    }
}
