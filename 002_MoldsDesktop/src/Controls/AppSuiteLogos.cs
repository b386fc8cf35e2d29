using System.Windows;
using System.Windows.Media;

namespace Molds.Desktop.Controls;

/// <summary>
/// The app-suite marks that <see cref="AppSuiteIcons"/> places, composed here from primitive
/// shapes on a 24 by 24 viewbox. Every layer is a frozen <see cref="GeometryDrawing"/>, so a mark
/// can be recoloured by swapping its fill.
/// </summary>
public static class AppSuiteLogos
{
    /// <summary>A mark: the box its artwork is drawn in and its layers, back to front.</summary>
    public sealed record Logo(Rect ViewBox, IReadOnlyList<Drawing> Layers);

    private static readonly Rect Box = new(0, 0, 24, 24);

    /// <summary>Full-bleed: a red rounded square with a white A.</summary>
    public static Logo Adobe { get; } = Create(
        Fill(new RectangleGeometry(Box, 5, 5), 0xFA0F00),
        Fill("F0 M9.6,5 H14.4 L19.5,19 H15.9 L14.7,15.6 H9.3 L8.1,19 H4.5 Z M10.3,12.8 H13.7 L12,7.9 Z", 0xFFFFFF));

    /// <summary>An orange shield with a lighter crest.</summary>
    public static Logo Brave { get; } = Create(
        Fill("M12,2 L18.5,3.6 L21,8 L19.4,15.4 L12,22 L4.6,15.4 L3,8 L5.5,3.6 Z", 0xFB542B),
        Fill("M12,6.2 L15.6,8.4 L14.6,12.6 L12,14.6 L9.4,12.6 L8.4,8.4 Z", 0xFFFFFF));

    /// <summary>A controller-shaped face with two eyes cut out; drawn white on the brand blurple.</summary>
    public static Logo Discord { get; } = Create(
        Fill("F0 M6.2,5.6 C8,4.8 9.6,4.4 10.4,4.4 L10.9,5.5 C11.6,5.4 12.4,5.4 13.1,5.5 L13.6,4.4 C14.4,4.4 16,4.8 17.8,5.6 "
            + "C20.2,9.2 21.2,12.8 20.9,16.6 C19.4,17.8 17.8,18.6 16.2,19 L15.2,17.4 C15.9,17.1 16.5,16.8 17.1,16.4 "
            + "C13.8,18 10.2,18 6.9,16.4 C7.5,16.8 8.1,17.1 8.8,17.4 L7.8,19 C6.2,18.6 4.6,17.8 3.1,16.6 C2.8,12.8 3.8,9.2 6.2,5.6 Z "
            + "M9.2,11.2 A1.6,1.8 0 1 0 9.2,14.8 A1.6,1.8 0 1 0 9.2,11.2 Z M14.8,11.2 A1.6,1.8 0 1 0 14.8,14.8 A1.6,1.8 0 1 0 14.8,11.2 Z",
            0x5865F2));

    /// <summary>An orange globe around a purple core.</summary>
    public static Logo Firefox { get; } = Create(
        Fill(new EllipseGeometry(new Point(12, 12), 10, 10), 0xFF7139),
        Fill(new EllipseGeometry(new Point(12.6, 12.6), 6.2, 6.2), 0x7542E5),
        Fill("M5.2,6.4 C7,3.4 11.2,2.2 14.2,3.4 C11.4,3.6 9.2,5.2 8.6,7.6 Z", 0xFFBD4F));

    /// <summary>Three coloured thirds around a blue centre in a white ring.</summary>
    public static Logo Chrome { get; } = Create(
        Fill("M12,12 L12,2 A10,10 0 0 1 20.66,17 Z", 0xDB4437),
        Fill("M12,12 L20.66,17 A10,10 0 0 1 3.34,17 Z", 0x0F9D58),
        Fill("M12,12 L3.34,17 A10,10 0 0 1 12,2 Z", 0xF4B400),
        Fill(new EllipseGeometry(new Point(12, 12), 4.6, 4.6), 0xFFFFFF),
        Fill(new EllipseGeometry(new Point(12, 12), 3.6, 3.6), 0x4285F4));

    /// <summary>A blue-to-green wave in a circle.</summary>
    public static Logo Edge { get; } = Create(
        Fill(new EllipseGeometry(new Point(12, 12), 10, 10), 0x0C59A4),
        Fill("M2.4,13.6 C3.4,8 8.4,4.6 13.4,5.4 C18,6.2 20.6,9.6 20.2,12.8 C19.8,15 17.6,16 15.4,15.6 C17,14.4 16.8,11.2 14,10.2 "
            + "C10.4,8.8 6.4,11.2 6.4,15.2 C6.4,18.2 8.8,20.8 12,21.6 C6.8,21.4 2.8,18.2 2.4,13.6 Z", 0x3CCBF4),
        Fill("M12,21.6 C9.6,20.6 8.2,18.4 8.6,16 C9.2,13.2 12.4,12.2 14.6,13.6 C13.2,15 13.8,17.6 16.4,18.2 "
            + "C18.4,18.6 20,17.8 21.2,16.6 C19.8,19.6 16.2,21.8 12,21.6 Z", 0x50E6A0));

    /// <summary>A ring with three discs cut out of it; drawn white on a dark disc.</summary>
    public static Logo Obs { get; } = Create(
        Fill(Combined(
            new EllipseGeometry(new Point(12, 12), 10, 10),
            new EllipseGeometry(new Point(12, 6.6), 3.2, 3.2),
            new EllipseGeometry(new Point(7.3, 14.7), 3.2, 3.2),
            new EllipseGeometry(new Point(16.7, 14.7), 3.2, 3.2)), 0x302E31));

    /// <summary>Three sound waves; drawn in brand green on a dark disc.</summary>
    public static Logo Spotify { get; } = Create(
        Fill(Widened("M6,9.2 C9.6,8 14.4,8.2 18,10.2", 2.2), 0x1DB954),
        Fill(Widened("M6.8,12.6 C9.8,11.7 13.6,11.9 16.6,13.5", 1.8), 0x1DB954),
        Fill(Widened("M7.6,15.8 C10,15.2 12.8,15.3 15.2,16.5", 1.5), 0x1DB954));

    /// <summary>Full-bleed: a dark blue square with the valve of two joined wheels.</summary>
    public static Logo Steam { get; } = Create(
        Fill(new RectangleGeometry(Box, 5, 5), 0x1B2838),
        Fill(Widened("M8.2,15.4 L14.6,10.4", 2), 0xFFFFFF),
        Fill(new EllipseGeometry(new Point(15.4, 9.6), 4, 4), 0xFFFFFF),
        Fill(new EllipseGeometry(new Point(15.4, 9.6), 2.2, 2.2), 0x1B2838),
        Fill(new EllipseGeometry(new Point(8, 15.6), 2.8, 2.8), 0xFFFFFF));

    /// <summary>A rounded screen with a play notch; drawn dark on the brand mint tile.</summary>
    public static Logo Streamlabs { get; } = Create(
        Fill("F0 M4,6 C4,4.9 4.9,4 6,4 H18 C19.1,4 20,4.9 20,6 V16 C20,17.1 19.1,18 18,18 H9 L5.6,20.6 C5,21 4,20.6 4,19.8 Z "
            + "M10,8.2 V13.8 L15,11 Z", 0x09161D));

    private static Logo Create(params Drawing[] layers) => new(Box, layers);

    private static GeometryDrawing Fill(string path, int rgb) => Fill(Geometry.Parse(path), rgb);

    private static GeometryDrawing Fill(Geometry geometry, int rgb)
    {
        var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        brush.Freeze();
        if (geometry.CanFreeze)
        {
            geometry.Freeze();
        }

        var drawing = new GeometryDrawing(brush, null, geometry);
        drawing.Freeze();
        return drawing;
    }

    /// <summary>A stroke turned into a filled shape, so recolouring by fill keeps it.</summary>
    private static Geometry Widened(string path, double thickness) =>
        Geometry.Parse(path).GetWidenedPathGeometry(new Pen(Brushes.Black, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        });

    /// <summary>The first shape with the others cut out of it.</summary>
    private static Geometry Combined(Geometry outer, params Geometry[] holes)
    {
        var result = outer;
        foreach (var hole in holes)
        {
            result = Geometry.Combine(result, hole, GeometryCombineMode.Exclude, null);
        }

        return result;
    }
}
