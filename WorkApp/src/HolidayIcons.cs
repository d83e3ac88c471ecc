/*
 * Maps a holiday name to one of fifteen glyph kinds by keyword matching, then paints that glyph
 * with GDI+ solid fills and strokes. Draw saves the caller's graphics state, sets antialiasing and
 * a transform so each private routine can work in fixed 24-unit coordinates, dispatches on the
 * kind string, and restores the state even if drawing throws. The strings returned by KindOf must
 * match the case labels in Draw; any kind without a case gets the default star. Each routine
 * creates and disposes its own brushes and pens, so nothing is shared between calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Work.App;

/// <summary>
/// Vector glyphs for holiday banner tiles, drawn on a 24x24 design canvas and
/// scaled into the requested rect. Solid fills only (no gradients).
/// </summary>
internal static class HolidayIcons
{
    /// <summary>
    /// Checks run top to bottom and the first matching substring wins, so order decides overlaps.
    /// "Father's Day" returns "heart", and because matching is by substring, any name containing
    /// "king" returns "crown". A null name throws at ToLowerInvariant.
    /// </summary>
    public static string KindOf(string name)
    {
        // The keywords are all lowercase, so lowercasing the input makes matching ignore the
        // caller's casing.
        var n = name.ToLowerInvariant();
        if (n.Contains("christmas") || n.Contains("noël") || n.Contains("noel")) return "tree";
        if (n.Contains("boxing")) return "gift";
        if (n.Contains("halloween")) return "pumpkin";
        if (n.Contains("thanksgiving") || n.Contains("action de grâce")) return "cornucopia";
        if (n.Contains("new year") || n.Contains("jour de l'an")) return "fireworks";
        if (n.Contains("canada")) return "maple";
        // This check must stay above the next one, because "National Day for Truth and
        // Reconciliation" also contains "national" and would otherwise get fireworks.
        if (n.Contains("truth and reconciliation") || n.Contains("orange shirt")) return "shirt";
        if (n.Contains("independence") || n.Contains("national") || n.Contains("fête nationale") || n.Contains("saint-jean")) return "fireworks";
        if (n.Contains("valentine") || n.Contains("mother") || n.Contains("father") || n.Contains("family")) return "heart";
        if (n.Contains("easter") || n.Contains("good friday") || n.Contains("pâques")) return "egg";
        if (n.Contains("remembrance") || n.Contains("memorial") || n.Contains("veteran")) return "poppy";
        if (n.Contains("victoria") || n.Contains("king") || n.Contains("queen") || n.Contains("monarch") || n.Contains("patriot")) return "crown";
        if (n.Contains("patrick")) return "shamrock";
        if (n.Contains("labour") || n.Contains("labor")) return "hammer";
        if (n.Contains("civic") || n.Contains("heritage") || n.Contains("natal") || n.Contains("simcoe") || n.Contains("summer")) return "sun";
        return "star";
    }

    public static void Draw(Graphics g, string holiday, Rectangle box)
    {
        // Saving first means the caller's transform and smoothing mode come back unchanged after
        // the finally block.
        var state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // GDI+ prepends by default, so points are scaled first and then translated. For a box
            // at (100,50) sized 48x48, design point (12,12) becomes (24,24) and then (124,74).
            // Width and height scale separately, so a non-square box stretches the glyph.
            g.TranslateTransform(box.X, box.Y);
            g.ScaleTransform(box.Width / 24f, box.Height / 24f);
            switch (KindOf(holiday))
            {
                case "tree": Tree(g); break;
                case "gift": Gift(g); break;
                case "pumpkin": Pumpkin(g); break;
                case "cornucopia": Cornucopia(g); break;
                case "fireworks": Fireworks(g); break;
                case "maple": Maple(g); break;
                case "heart": Heart(g, 12, 13, 1f); break;
                case "egg": Egg(g); break;
                case "poppy": Poppy(g); break;
                case "shirt": Shirt(g); break;
                case "crown": Crown(g); break;
                case "shamrock": Shamrock(g); break;
                case "hammer": Hammer(g); break;
                case "sun": Sun(g); break;
                // A gold star with outer radius 10 and inner radius 4.2, centred on the canvas, so
                // its top tip is at (12,2).
                default: Star(g, 12, 12, 10f, 4.2f, Color.FromArgb(245, 183, 30)); break;
            }
        }
        finally { g.Restore(state); }
    }

    /// <summary>
    /// Returns a new brush that the caller owns and must dispose, which every caller does with
    /// using.
    /// </summary>
    private static SolidBrush Brush(int r, int gr, int b) => new(Color.FromArgb(r, gr, b));

    /// <summary>
    /// Fills paint over earlier ones: the trunk first, then the dark lower tier, then two green
    /// tiers moving upward, then the ornaments and the star.
    /// </summary>
    private static void Tree(Graphics g)
    {
        using var green = Brush(46, 139, 62);
        using var dark = Brush(31, 107, 44);
        using var trunk = Brush(122, 74, 34);
        g.FillRectangle(trunk, 10.5f, 19, 3f, 4f);
        g.FillPolygon(dark, new PointF[] { new(12, 7), new(21, 20), new(3, 20) });
        g.FillPolygon(green, new PointF[] { new(12, 4.5f), new(19, 15), new(5, 15) });
        g.FillPolygon(green, new PointF[] { new(12, 3), new(16.5f, 10), new(7.5f, 10) });
        // Each tuple holds an ornament centre and colour; subtracting 1.1 turns the centre into
        // the top-left corner of a 2.2-unit circle.
        foreach (var (x, y, c) in new[] { (9f, 13f, Color.FromArgb(229, 57, 53)), (14.5f, 11.5f, Color.FromArgb(251, 192, 45)), (12f, 16.5f, Color.FromArgb(66, 139, 245)), (16f, 17.5f, Color.FromArgb(229, 57, 53)), (7.5f, 18f, Color.FromArgb(251, 192, 45)) })
        {
            using var b = new SolidBrush(c);
            g.FillEllipse(b, x - 1.1f, y - 1.1f, 2.2f, 2.2f);
        }
        // With centre y 2.6 and outer radius 2.8, the star's top tip sits at y = -0.2, just above
        // the 24-unit canvas.
        Star(g, 12, 2.6f, 2.8f, 1.2f, Color.FromArgb(253, 216, 53));
    }

    /// <summary>
    /// The gold ribbon strips are filled after the red box and lid so they lie on top; the two
    /// outlined ellipses above the lid form the bow loops.
    /// </summary>
    private static void Gift(Graphics g)
    {
        using var red = Brush(217, 59, 59);
        using var gold = Brush(253, 216, 53);
        g.FillRectangle(red, 4, 10, 16, 11);
        g.FillRectangle(red, 3, 7, 18, 4);
        g.FillRectangle(gold, 10.5f, 7, 3, 14);
        g.FillRectangle(gold, 3, 8.2f, 18, 1.8f);
        using var pen = new Pen(Color.FromArgb(253, 216, 53), 1.6f);
        g.DrawEllipse(pen, 7, 3.5f, 5, 3.5f);
        g.DrawEllipse(pen, 12, 3.5f, 5, 3.5f);
    }

    /// <summary>
    /// Two orange side lobes are covered in the middle by a lighter centre lobe. The dark eyes and
    /// zigzag mouth come last so they sit on top of all three.
    /// </summary>
    private static void Pumpkin(Graphics g)
    {
        using var orange = Brush(245, 124, 0);
        using var light = Brush(251, 140, 0);
        using var stem = Brush(85, 139, 47);
        using var dark = Brush(62, 39, 16);
        g.FillRectangle(stem, 11, 3, 2.4f, 4);
        g.FillEllipse(orange, 2.5f, 6.5f, 11, 15);
        g.FillEllipse(orange, 10.5f, 6.5f, 11, 15);
        g.FillEllipse(light, 7, 6, 10, 16);
        g.FillPolygon(dark, new PointF[] { new(7.5f, 12.5f), new(10, 12.5f), new(8.75f, 10.5f) });
        g.FillPolygon(dark, new PointF[] { new(14, 12.5f), new(16.5f, 12.5f), new(15.25f, 10.5f) });
        g.FillPolygon(dark, new PointF[] { new(6.5f, 15.5f), new(17.5f, 15.5f), new(16, 18.5f), new(14, 17.3f), new(12, 18.8f), new(10, 17.3f), new(8, 18.5f) });
    }

    private static void Cornucopia(Graphics g)
    {
        using var basket = Brush(183, 123, 58);
        using var pen = new Pen(Color.FromArgb(141, 90, 36), 0.9f);
        using var path = new GraphicsPath();
        // The two Beziers and the line join end to end and return to (2,6), giving a closed horn
        // outline for FillPath.
        path.AddBezier(2, 6, 6, 18, 12, 21, 17, 19);
        path.AddLine(17, 19, 16, 9);
        path.AddBezier(16, 9, 11, 12, 6, 11, 2, 6);
        g.FillPath(basket, path);
        g.DrawLine(pen, 8, 12, 9.5f, 17.5f);
        g.DrawLine(pen, 12, 12.2f, 13, 19.2f);
        // Each tuple is a fruit's centre, radius and colour. They are drawn after the horn so they
        // overlap its open end on the right.
        foreach (var (x, y, r, c) in new[] { (17.5f, 10f, 3f, Color.FromArgb(229, 57, 53)), (20f, 14.5f, 2.6f, Color.FromArgb(251, 192, 45)), (18.5f, 18f, 2.4f, Color.FromArgb(124, 179, 66)), (21f, 9.5f, 2f, Color.FromArgb(142, 36, 170)) })
        {
            using var b = new SolidBrush(c);
            g.FillEllipse(b, x - r, y - r, 2 * r, 2 * r);
        }
    }

    private static void Fireworks(Graphics g)
    {
        Burst(g, 9, 9, 7f, Color.FromArgb(229, 57, 53), 10);
        Burst(g, 17, 14, 5.5f, Color.FromArgb(30, 136, 229), 8);
        Burst(g, 8, 18, 3.5f, Color.FromArgb(251, 192, 45), 8);
    }

    /// <summary>
    /// Rays are spaced evenly at 2π/rays. Each ray runs from 35% of r out to r, which leaves a gap
    /// around the 2-unit centre dot. For r = 7 with 10 rays, the rays are 36° apart and span 2.45
    /// to 7 units from the centre.
    /// </summary>
    private static void Burst(Graphics g, float cx, float cy, float r, Color color, int rays)
    {
        using var pen = new Pen(color, 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        for (int i = 0; i < rays; i++)
        {
            double a = i * Math.PI * 2 / rays;
            float dx = (float)Math.Cos(a), dy = (float)Math.Sin(a);
            g.DrawLine(pen, cx + dx * r * 0.35f, cy + dy * r * 0.35f, cx + dx * r, cy + dy * r);
        }
        using var c = new SolidBrush(color);
        g.FillEllipse(c, cx - 1, cy - 1, 2, 2);
    }

    private static void Maple(Graphics g)
    {
        using var red = Brush(216, 30, 30);
        // The 25 vertices are mirror images about x = 12, for example (13.6,5) and (10.4,5). The
        // stem is 1.2 units wide and reaches y = 22.5.
        var pts = new PointF[]
        {
            new(12, 1.5f), new(13.6f, 5.0f), new(15.4f, 4.2f), new(14.8f, 9.4f), new(18.0f, 6.4f),
            new(18.6f, 8.2f), new(22.0f, 7.4f), new(20.8f, 11.2f), new(22.4f, 12.2f), new(17.0f, 16.6f),
            new(17.6f, 18.4f), new(12.6f, 17.6f), new(12.6f, 22.5f), new(11.4f, 22.5f), new(11.4f, 17.6f),
            new(6.4f, 18.4f), new(7.0f, 16.6f), new(1.6f, 12.2f), new(3.2f, 11.2f), new(2.0f, 7.4f),
            new(5.4f, 8.2f), new(6.0f, 6.4f), new(9.2f, 9.4f), new(8.6f, 4.2f), new(10.4f, 5.0f),
        };
        g.FillPolygon(red, pts);
    }

    /// <summary>
    /// The two cubic curves meet at the notch (cx, cy-4·scale) and at the tip (cx, cy+8·scale).
    /// Scale multiplies every offset, so at (12,13) with scale 1 the tip is at y 21 and the notch
    /// at y 9.
    /// </summary>
    private static void Heart(Graphics g, float cx, float cy, float scale)
    {
        using var red = Brush(229, 57, 91);
        using var path = new GraphicsPath();
        path.AddBezier(cx, cy + 8 * scale, cx - 12 * scale, cy - 1 * scale, cx - 5 * scale, cy - 11 * scale, cx, cy - 4 * scale);
        path.AddBezier(cx, cy - 4 * scale, cx + 5 * scale, cy - 11 * scale, cx + 12 * scale, cy - 1 * scale, cx, cy + 8 * scale);
        g.FillPath(red, path);
    }

    private static void Egg(Graphics g)
    {
        using var green = Brush(156, 204, 101);
        g.FillEllipse(green, 5, 2, 14, 20);
        using var pen = new Pen(Color.FromArgb(255, 255, 255), 1.4f);
        // The zigzag alternates between y 11 and y 9 across the egg's width, making a white band
        // above the row of pink dots.
        g.DrawLines(pen, new[] { new PointF(5.6f, 11), new PointF(8f, 9), new PointF(10.5f, 11), new PointF(13f, 9), new PointF(15.5f, 11), new PointF(18.4f, 9) });
        using var pink = Brush(236, 64, 122);
        foreach (var x in new[] { 8.5f, 12f, 15.5f })
            g.FillEllipse(pink, x - 1.1f, 15, 2.2f, 2.2f);
    }

    private static void Poppy(Graphics g)
    {
        using var red = Brush(211, 47, 47);
        // Four petals of radius 5.5 sit 5.5 units above, right, below and left of (12,12), so they
        // overlap at the centre, where the dark disc covers them.
        foreach (var (x, y) in new[] { (12f, 6.5f), (17.5f, 12f), (12f, 17.5f), (6.5f, 12f) })
            g.FillEllipse(red, x - 5.5f, y - 5.5f, 11, 11);
        using var center = Brush(33, 33, 33);
        g.FillEllipse(center, 9, 9, 6, 6);
        using var stem = new Pen(Color.FromArgb(56, 142, 60), 1.5f);
        // The stem is drawn after the lower petal, which reaches y 23, so it shows on top of that
        // petal.
        g.DrawLine(stem, 12, 22.5f, 13, 18);
    }

    private static void Shirt(Graphics g)
    {
        using var orange = Brush(245, 124, 0);
        // A single outline: the collar dips between (8,3) and (16,3), and the sleeves reach x 2
        // and x 22.
        g.FillPolygon(orange, new PointF[]
        {
            new(8, 3), new(10, 5), new(14, 5), new(16, 3), new(22, 7), new(19.5f, 11),
            new(17.5f, 9.8f), new(17.5f, 21), new(6.5f, 21), new(6.5f, 9.8f), new(4.5f, 11), new(2, 7),
        });
    }

    private static void Crown(Graphics g)
    {
        using var gold = Brush(249, 168, 37);
        // Three peaks at y 8, 5 and 8 above a flat base at y 18. The band below starts 0.6 units
        // lower, leaving a thin gap.
        g.FillPolygon(gold, new PointF[]
        {
            new(3, 8), new(8, 13), new(12, 5), new(16, 13), new(21, 8), new(19.5f, 18), new(4.5f, 18),
        });
        g.FillRectangle(gold, 4.5f, 18.6f, 15, 2.6f);
        using var red = Brush(211, 47, 47);
        g.FillEllipse(red, 10.8f, 13.5f, 2.4f, 2.4f);
    }

    private static void Shamrock(Graphics g)
    {
        using var green = Brush(46, 157, 75);
        foreach (var (x, y) in new[] { (12f, 6.5f), (7.2f, 11.5f), (16.8f, 11.5f) })
            g.FillEllipse(green, x - 3.6f, y - 3.6f, 7.2f, 7.2f);
        using var stem = new Pen(Color.FromArgb(46, 157, 75), 1.6f);
        g.DrawBezier(stem, 12, 12, 12.5f, 16, 13.5f, 19, 16, 22);
    }

    private static void Hammer(Graphics g)
    {
        using var wood = Brush(161, 107, 58);
        using var steel = Brush(120, 134, 147);
        // A nested save keeps the rotation local to this glyph while Draw's 24-unit transform
        // stays in place underneath.
        var state = g.Save();
        g.TranslateTransform(12, 12);
        // Both transforms are prepended, so the rectangles below are in a frame centred on (12,12)
        // and turned 40° counter-clockwise. The handle spans y -4 to 11, and the head ends at -4
        // where the handle begins.
        g.RotateTransform(-40);
        g.FillRectangle(wood, -1.3f, -4, 2.6f, 15);
        g.FillRectangle(steel, -7, -9, 14, 5);
        g.Restore(state);
    }

    private static void Sun(Graphics g)
    {
        using var gold = Brush(251, 192, 45);
        using var pen = new Pen(Color.FromArgb(251, 192, 45), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Eight rays 45° apart run from radius 7.5 to 10.5, so they stay clear of the disc, whose
        // radius is 5.5.
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI / 4;
            g.DrawLine(pen, 12 + (float)Math.Cos(a) * 7.5f, 12 + (float)Math.Sin(a) * 7.5f,
                12 + (float)Math.Cos(a) * 10.5f, 12 + (float)Math.Sin(a) * 10.5f);
        }
        g.FillEllipse(gold, 6.5f, 6.5f, 11, 11);
    }

    private static void Star(Graphics g, float cx, float cy, float outer, float inner, Color color)
    {
        var pts = new PointF[10];
        for (int i = 0; i < 10; i++)
        {
            // Starting at -π/2 puts the first vertex straight up, since y grows downward. Each
            // step adds 36°, and even indices use the outer radius, so ten vertices make five
            // points.
            double a = -Math.PI / 2 + i * Math.PI / 5;
            float rr = i % 2 == 0 ? outer : inner;
            pts[i] = new PointF(cx + (float)Math.Cos(a) * rr, cy + (float)Math.Sin(a) * rr);
        }
        using var b = new SolidBrush(color);
        g.FillPolygon(b, pts);
    }
}
