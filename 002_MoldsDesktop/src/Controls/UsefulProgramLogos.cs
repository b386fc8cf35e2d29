/*
 * Builds 24-by-24 vector icons for known tool ids from paths, rectangles, ellipses and a generated
 * gear, and supplies a matching accent colour. For builds each image once under a lock, freezes it
 * and caches it by id; Build chooses the drawing by a switch on the id and falls back to a plain
 * accent circle. Plate and edge brushes reuse the accent at low alpha and are created fresh on
 * every call.
 */
using System.Windows;
using System.Windows.Media;

namespace Molds.Desktop.Controls;

/// <summary>Tool-specific vector artwork, composed here from primitive shapes.</summary>
public static class UsefulProgramLogos
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, DrawingImage> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Known ids map to fixed accent colours; unknown ids get the same sky blue that Build uses as
    /// its secondary colour.
    /// </summary>
    public static Color AccentFor(string id) => id switch
    {
        "nvidia-profile-inspector" => Rgb(118, 185, 0),
        "ddu" => Rgb(59, 130, 246),
        "msi-afterburner" => Rgb(239, 68, 68),
        "msi-mode-utility" => Rgb(245, 181, 68),
        "autoruns" => Rgb(59, 130, 246),
        "capframex" => Rgb(249, 115, 22),
        "hwinfo64" => Rgb(34, 197, 94),
        "cru" => Rgb(168, 85, 247),
        "adwcleaner" => Rgb(14, 165, 233),
        "radeon-slimmer" => Rgb(239, 68, 68),
        "device-cleanup" => Rgb(45, 212, 191),
        _ => Rgb(56, 189, 248)
    };
    /// <summary>
    /// Same RGB as the accent with alpha 28 for the plate and 72 for the edge; the default accent
    /// gives ARGB (28, 56, 189, 248).
    /// </summary>
    public static Brush PlateFor(string id) => Frozen(Color.FromArgb(28, AccentFor(id).R, AccentFor(id).G, AccentFor(id).B));
    public static Brush EdgeFor(string id) => Frozen(Color.FromArgb(72, AccentFor(id).R, AccentFor(id).G, AccentFor(id).B));

    public static DrawingImage For(string id)
    {
        // The lock covers both the lookup and the build, so concurrent first calls for one id
        // still yield a single cached image.
        lock (Gate)
        {
            if (Cache.TryGetValue(id, out DrawingImage? cached)) return cached;
            DrawingImage image = new(Build(id));
            image.Freeze();
            Cache[id] = image;
            return image;
        }
    }

    private static DrawingGroup Build(string id)
    {
        DrawingGroup group = new();
        // A transparent full-size rectangle goes first so every image keeps the 0 to 24 bounds
        // even when its shapes stop short of the edges.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
        // Secondary colour shared by several cases, separate from the per-id accent from
        // AccentFor.
        Color accent = Rgb(56, 189, 248);
        Color white = Rgb(224, 242, 254);
        switch (id)
        {
            case "nvidia-profile-inspector":
                Color a = AccentFor(id);
                // Twelve short pin strokes, three on each side of the chip body drawn next.
                Stroke(group, "M8,1.6 V4 M12,1.6 V4 M16,1.6 V4 M8,20 V22.4 M12,20 V22.4 M16,20 V22.4 M1.6,8 H4 M1.6,12 H4 M1.6,16 H4 M20,8 H22.4 M20,12 H22.4 M20,16 H22.4", a, 1.3);
                Shape(group, new RectangleGeometry(new Rect(4, 4, 16, 16), 3, 3), Color.FromArgb(48, a.R, a.G, a.B), a, 1.5);
                Stroke(group, "M6.6,12 Q12,6.6 17.4,12 Q12,17.4 6.6,12 Z", accent, 1.4);
                Shape(group, new EllipseGeometry(new Point(12, 12), 2.2, 2.2), accent, null, 0);
                break;
            case "ddu":
                Color c = AccentFor(id);
                Shape(group, Geometry.Parse("M12,2 L20,5 V11 C20,16.4 16.6,20.4 12,22 C7.4,20.4 4,16.4 4,11 V5 Z"), Color.FromArgb(54, c.R, c.G, c.B), Rgb(96,165,250), 1.5);
                // A fully transparent fill leaves only the white outline visible.
                Shape(group, new RectangleGeometry(new Rect(7.2, 9.6, 9.6, 5.8), 1.2, 1.2), Color.FromArgb(0,0,0,0), white, 1.3);
                Shape(group, new EllipseGeometry(new Point(10.4, 12.5), 1.5, 1.5), white, null, 0);
                Stroke(group, "M13.2,11.6 H15.4 M13.2,13.4 H15.4", white, 1.1); Stroke(group, "M17.6,4.6 V7.4 M16.2,6 H19", accent, 1.1);
                break;
            case "msi-afterburner":
                // The end point sits 0.01 away from the start because an arc whose end equals its
                // start draws nothing; the large-arc and sweep flags make it an almost full
                // circle.
                Stroke(group, "M12,2.5 A9.5,9.5 0 1 1 11.99,2.5", Rgb(34,211,238), 1.6);
                // An angle of 90 degrees runs the gradient top to bottom, orange to red; it is
                // frozen like the helper-made brushes.
                LinearGradientBrush flame = new(Rgb(249,115,22), Rgb(239,68,68), 90); flame.Freeze();
                group.Children.Add(new GeometryDrawing(flame, null, Geometry.Parse("M12,5.2 C14.8,8.2 16.6,10.4 16.6,13.4 A4.6,4.6 0 0 1 7.4,13.4 C7.4,11.4 8.5,9.9 9.8,8.8 C9.9,10.4 10.6,11.4 11.6,11.9 C11.2,9.6 11.3,7.4 12,5.2 Z")));
                Shape(group, Geometry.Parse("M12,11.2 C13.3,12.6 13.9,13.5 13.9,14.6 A1.9,1.9 0 0 1 10.1,14.6 C10.1,13.6 10.8,12.6 12,11.2 Z"), Rgb(254,243,199), null, 0);
                break;
            case "msi-mode-utility":
                Color d = AccentFor(id);
                Shape(group, new RectangleGeometry(new Rect(3, 16, 18, 5), 1.2, 1.2), Color.FromArgb(48, d.R, d.G, d.B), d, 1.3);
                Stroke(group, "M6,18 V19.4 M8.5,18 V19.4 M11,18 V19.4 M13.5,18 V19.4 M16,18 V19.4 M18.5,18 V19.4", d, 1);
                Stroke(group, "M2.5,10.5 H6.5 L8.5,5 L11.5,14 L13.5,7.5 L15.3,10.5 H21.5", accent, 1.6);
                break;
            case "autoruns":
                System.Windows.Media.Color b = AccentFor(id);
                Shape(group, new RectangleGeometry(new Rect(2.5, 3.5, 15.5, 12.5), 2, 2), Color.FromArgb(48, b.R, b.G, b.B), Rgb(96,165,250), 1.4);
                Stroke(group, "M2.5,7 H18", Rgb(96,165,250), 1.2);
                // Eight-tooth gear, outer radius 5.4 and inner 3.9, overlapping the window's lower
                // right corner, with a dark hub added next.
                Shape(group, Gear(new Point(16.8, 16.6), 5.4, 3.9, 8), Rgb(147,197,253), Rgb(30,58,138), .8);
                Shape(group, new EllipseGeometry(new Point(16.8, 16.6), 1.6, 1.6), Rgb(30,58,138), null, 0);
                break;
            case "capframex":
                Stroke(group, "M3,3 V21 H21", Rgb(100,116,139), 1.3);
                // The dash pattern is 2 on and 1.6 off, in units of pen thickness; the pen is
                // frozen by hand because it is not built by Stroke.
                Pen dashed = new(Frozen(accent), 1) { DashStyle = new DashStyle([2,1.6], 0) }; dashed.Freeze();
                group.Children.Add(new GeometryDrawing(null, dashed, Geometry.Parse("M3,10.5 H21")));
                Stroke(group, "M4.2,15 L6.4,13.2 L7.9,16.4 L9.8,9.4 L11.4,14.4 L12.9,12.2 L14.4,17.2 L16,6 L17.6,13.4 L19.1,11.4 L20.8,12.6", AccentFor(id), 1.6);
                break;
            case "hwinfo64":
                Color f = AccentFor(id);
                // The thermometer outline uses the sky-blue secondary colour at alpha 38, with the
                // green stem and bulb drawn over it.
                Shape(group, Geometry.Parse("M8,4.4 A2.6,2.6 0 0 1 13.2,4.4 V12.9 A4.6,4.6 0 1 1 8,12.9 Z"), Color.FromArgb(38,56,189,248), Rgb(56,189,248), 1.4);
                Stroke(group, "M10.6,7.6 V16", f, 2); Shape(group, new EllipseGeometry(new Point(10.6,16.6), 2.4, 2.4), f, null, 0);
                Stroke(group, "M15.2,9 H16.6 L17.8,6.4 L19.4,11.6 L20.4,9 H22", f, 1.3);
                break;
            case "cru":
                Color cru = AccentFor(id);
                Shape(group, new RectangleGeometry(new Rect(2.5,3.5,19,12.8),2,2),Color.FromArgb(44,cru.R,cru.G,cru.B),cru,1.4);
                Stroke(group,"M9,20.6 H15 M12,16.3 V20.6",cru,1.4); Stroke(group,"M5.4,11.8 L7.4,7.8 L9.4,11.8 L11.4,7.8 L13.4,11.8 L15.4,7.8 L17.4,11.8 L18.6,9.6",Rgb(34,211,238),1.3);
                break;
            case "adwcleaner":
                Color g = AccentFor(id);
                Shape(group, Geometry.Parse("M12,2 L20,5 V11 C20,16.4 16.6,20.4 12,22 C7.4,20.4 4,16.4 4,11 V5 Z"), Color.FromArgb(54,g.R,g.G,g.B), g, 1.5);
                Stroke(group, "M8,12.2 L11,15.2 L16.4,9.2", white, 1.8);
                break;
            case "radeon-slimmer":
                Color red = AccentFor(id);
                Shape(group, new RectangleGeometry(new Rect(3.5,3.5,17,17),4,4),Color.FromArgb(44,red.R,red.G,red.B),red,1.5);
                Stroke(group, "M8,9 H16 M8,12 H14 M8,15 H10.6", Rgb(252,165,165), 1.7);
                break;
            case "device-cleanup":
                Color teal = AccentFor(id);
                Shape(group, Geometry.Parse("M8.5,2.8 H14.5 V7.4 H16.4 V12.2 A4.9,4.9 0 0 1 6.6,12.2 V7.4 H8.5 Z"), Color.FromArgb(44,teal.R,teal.G,teal.B),teal,1.4);
                Stroke(group,"M10.4,4.6 V5.8 M12.6,4.6 V5.8 M11.5,17.1 V21.2",teal,1.3); Stroke(group,"M16.6,16.4 L21,20.8 M21,16.4 L16.6,20.8",Rgb(248,113,113),1.6);
                break;
            default:
                Shape(group, new EllipseGeometry(new Point(12, 12), 8, 8), Color.FromArgb(48, accent.R, accent.G, accent.B), accent, 1.5);
                break;
        }
        // Freezing makes the cached drawing read-only and usable from any thread.
        group.Freeze();
        return group;
    }

    /// <summary>
    /// Walks teeth*4 points evenly round the centre, two at the outer radius then two at the inner
    /// one, so each tooth has a flat top; eight teeth give 32 points 11.25 degrees apart, and
    /// IsClosed joins the last point back to the first.
    /// </summary>
    private static Geometry Gear(Point centre, double outer, double inner, int teeth)
    {
        PathFigure figure = new() { IsClosed = true, IsFilled = true };
        for (int index = 0; index < teeth * 4; index++)
        {
            double angle = 2 * Math.PI * index / (teeth * 4);
            // Index mod 4 of 0 or 1 is a tooth top, 2 or 3 the gap between teeth.
            double radius = index % 4 is 0 or 1 ? outer : inner;
            Point point = new(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle));
            if (index == 0) figure.StartPoint = point; else figure.Segments.Add(new LineSegment(point, true));
        }
        PathGeometry geometry = new(new[] { figure }); geometry.Freeze(); return geometry;
    }

    /// <summary>
    /// Draws an unfilled path from path-markup text with round caps and joins, using a frozen pen
    /// and brush.
    /// </summary>
    private static void Stroke(DrawingGroup group, string path, Color color, double thickness)
    {
        Pen pen = new(Frozen(color), thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }; pen.Freeze();
        group.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse(path)));
    }
    /// <summary>
    /// Fills a geometry; an outline is added only when a stroke colour is given and the thickness
    /// is positive, so null or 0 gives a fill-only shape.
    /// </summary>
    private static void Shape(DrawingGroup group, Geometry geometry, Color fill, Color? stroke, double thickness)
    {
        Pen? pen = null;
        if (stroke is { } color && thickness > 0) { pen = new Pen(Frozen(color), thickness) { LineJoin = PenLineJoin.Round }; pen.Freeze(); }
        group.Children.Add(new GeometryDrawing(Frozen(fill), pen, geometry));
    }
    private static SolidColorBrush Frozen(Color color) { SolidColorBrush brush = new(color); brush.Freeze(); return brush; }
    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
}
