using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Molds.Desktop.Controls;

/// <summary>The picker's glyph language: a product's own vector mark, either full-bleed or
/// centred in a quiet dark tile, optionally recoloured; unknown keys get the plain tile.
/// Drawing-based so it scales cleanly and themes never ship bitmaps.</summary>
public static class AppSuiteIcons
{
    public const double Size = 36;

    /// <summary>A product's mark, built once per key and cached as a frozen image.</summary>
    public static ImageSource Create(string key)
    {
        // Creation runs under the lock, so two threads asking for the same key build it once and
        // share one cached image.
        lock (Cache)
        {
            // Any string is cached, unknown ones included. Each distinct key adds an entry that
            // stays for the process lifetime.
            if (Cache.TryGetValue(key, out var cached)) return cached;
            var image = new DrawingImage(Build(key));
            // Freezing makes the cached image read-only and usable from any thread.
            image.Freeze();
            Cache[key] = image;
            return image;
        }
    }

    /// <summary>Every icon key, for previews.</summary>
    public static IReadOnlyList<string> Keys { get; } =
    [
        "adobe", "brave", "discord", "firefox", "chrome", "edge", "obs", "spotify", "steam", "streamlabs",
    ];

    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.Ordinal);
    private const double TileRadius = 9;
    public const double MarkSize = 24;

    private static DrawingGroup Build(string key)
    {
        var group = new DrawingGroup();
        // Hit-test backing: without it a drawing-based icon only reacts on its drawn pixels,
        // and the gaps inside the product marks register as misses — hover then flickers on
        // pixel geometry instead of the row.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, Size, Size))));

        switch (key)
        {
            // Full-bleed squircles: the artwork fills the tile edge to edge.
            case "adobe": group.Children.Add(Place(AppSuiteLogos.Adobe, Size)); break;
            // Square UI mark on the quiet dark tile.
            case "brave": Tile(group); group.Children.Add(Place(AppSuiteLogos.Brave, MarkSize)); break;
            // The mark is drawn white against the brand blurple.
            case "discord":
                Tile(group, Hex(0x5865F2));
                group.Children.Add(Place(AppSuiteLogos.Discord, MarkSize, Frozen(Colors.White)));
                break;
            // Marks sit centred in the quiet tile; their own colours stay.
            case "firefox": Tile(group); group.Children.Add(Place(AppSuiteLogos.Firefox, MarkSize)); break;
            case "chrome": Tile(group); group.Children.Add(Place(AppSuiteLogos.Chrome, MarkSize)); break;
            case "edge": Tile(group); group.Children.Add(Place(AppSuiteLogos.Edge, MarkSize)); break;
            // A dark disc with a faint ring keeps the white mark legible on light themes.
            case "obs":
                // The ring is white at alpha 56 of 255, roughly 22% opacity.
                Disc(group, Frozen(Hex(0x111827)), Frozen(Color.FromArgb(56, 255, 255, 255)));
                group.Children.Add(Place(AppSuiteLogos.Obs, 30, Frozen(Colors.White)));
                break;
            // A dark disc on the quiet tile, with the mark drawn in brand green.
            case "spotify":
                Tile(group);
                group.Children.Add(new GeometryDrawing(Frozen(Hex(0x191414)), null,
                    new EllipseGeometry(new Point(Size / 2, Size / 2), 11.6, 11.6)));
                group.Children.Add(Place(AppSuiteLogos.Spotify, MarkSize, Frozen(Hex(0x1DB954))));
                break;
            case "steam": group.Children.Add(Place(AppSuiteLogos.Steam, Size)); break;
            // Brand-coloured tile with the mark drawn dark on top.
            case "streamlabs": Tile(group, Hex(0x80F5D2)); group.Children.Add(Place(AppSuiteLogos.Streamlabs, MarkSize, Frozen(Hex(0x09161D)))); break;
            // "Other": just the quiet tile.
            default: Tile(group); break;
        }

        // Clips to the icon square so an oversized mark or stroke never paints outside Size.
        group.ClipGeometry = new RectangleGeometry(new Rect(0, 0, Size, Size));
        return group;
    }

    private static void Tile(DrawingGroup group, Color? fill = null)
    {
        // Inset by half a pixel so the 1-wide border pen sits fully inside the 36 square and isn't
        // cut by the clip.
        var rect = new RectangleGeometry(new Rect(0.5, 0.5, Size - 1, Size - 1), TileRadius, TileRadius);
        group.Children.Add(fill is { } solid
            ? new GeometryDrawing(Frozen(solid), null, rect)
            : new GeometryDrawing(Frozen(Hex(0x1D2630)), FrozenPen(Hex(0x33404D), 1), rect));
    }

    private static void Disc(DrawingGroup group, Brush fill, Brush ring)
    {
        // Frozen so the pen can be shared with the frozen image it ends up in.
        var pen = new Pen(ring, 1);
        pen.Freeze();
        group.Children.Add(new GeometryDrawing(fill, pen,
            new EllipseGeometry(new Point(Size / 2, Size / 2), Size / 2 - 0.5, Size / 2 - 0.5)));
    }

    /// <summary>Bakes an embedded vector logo into a box-sized scaled sub-drawing. Uniform scale +
    /// re-centring preserves the artwork's own aspect; a non-null mark brush recolours every
    /// geometry layer, while other layers are kept as they are.</summary>
    private static Drawing Place(AppSuiteLogos.Logo logo, double box, Brush markBrush = null)
    {
        // Fits the logo's viewbox inside box by its tighter side, so the mark keeps its aspect. A
        // 48×24 viewbox in a 24 box scales by 0.5 to 24×12.
        var scale = Math.Min(box / logo.ViewBox.Width, box / logo.ViewBox.Height);
        // Centres the scaled mark in the full icon, not in box, and cancels the viewbox origin so
        // artwork offset from 0,0 still lands centred. Example: box 24, width 24 scaled gives dx =
        // (36 − 24) / 2 = 6 before the origin shift.
        var dx = (Size - logo.ViewBox.Width * scale) / 2 - logo.ViewBox.X * scale;
        var dy = (Size - logo.ViewBox.Height * scale) / 2 - logo.ViewBox.Y * scale;
        var group = new DrawingGroup
        {
            Transform = new MatrixTransform(scale, 0, 0, scale, dx, dy),
        };
        // Recolouring swaps only the fill of GeometryDrawing layers and drops their pen. Any other
        // layer type is reused as it is, so it stays in its own colours.
        foreach (var layer in logo.Layers)
            group.Children.Add(markBrush is not null && layer is GeometryDrawing gd
                ? new GeometryDrawing(markBrush, null, gd.Geometry)
                : layer);
        return group;
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Pen FrozenPen(Color color, double thickness)
    {
        var pen = new Pen(Frozen(color), thickness);
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Takes the low 24 bits as 0xRRGGBB. The byte casts drop the higher bits, and alpha is always
    /// opaque.
    /// </summary>
    private static Color Hex(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
