/*
 * Stores the outlines of the two-band mark, its four facets and the wordmark glyphs, along with
 * the palette, and turns them into frozen WPF geometries and brushes. Parse backs the band and
 * facet builders. CreateWordmark and CreateGlyph place glyphs left to right using the same advance
 * plus LetterSpacing step, so a glyph from CreateGlyph lines up with its place in the full
 * wordmark. Every call parses new objects rather than reusing earlier ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Molds.Desktop.Controls;

/// <summary>
/// Source geometry (viewBox 48) for the two-band mark, its four facets and the
/// wordmark, plus the brand palette.
/// </summary>
public static class BrandGeometry
{
    public const double SymbolExtent = 48;
    public const double CapHeight = 16;
    public const double LetterSpacing = 3.6;
    public const double LockupGap = 10;

    /// <summary>
    /// Each band is split at x = 24 into a left and a right facet below, so the two facet paths of
    /// a band together cover that band's outline.
    /// </summary>
    public const string TopBandPath =
        "M5,7 L24,16.5 L43,7 L43,15 L24,24.5 L5,15 Z";
    public const string LowerBandPath =
        "M5,19 L24,28.5 L43,19 L43,30 L35,41 L37,28 L24,36.5 L11,28 L13,41 L5,30 Z";

    public const string TopLeftFacetPath = "M5,7 L24,16.5 L24,24.5 L5,15 Z";
    public const string TopRightFacetPath = "M24,16.5 L43,7 L43,15 L24,24.5 Z";
    public const string LowerLeftFacetPath = "M5,19 L24,28.5 L24,36.5 L11,28 L13,41 L5,30 Z";
    public const string LowerRightFacetPath = "M24,28.5 L43,19 L43,30 L35,41 L37,28 L24,36.5 Z";

    /// <summary>Seam anchors: midpoints of the gap between the two bands at the
    /// left edge, the centre and the right edge.</summary>
    public static readonly Point[] SeamPoints =
    [
        new(5, 17),
        new(24, 26.5),
        new(43, 17),
    ];

    /// <summary>
    /// Each path spans y 0 to CapHeight, and its widest x equals its Advance, so glyphs placed at
    /// their advances plus spacing do not overlap.
    /// </summary>
    public static readonly (char Char, double Advance, string Path)[] WordmarkGlyphs =
    [
        ('M', 20, "M0,16 V0 H4.4 L10,7.2 L15.6,0 H20 V16 H16.8 V3.18 L10,11.92 L3.2,3.18 V16 Z"),
        ('O', 19, "M4.8,0 H14.2 A4.8,4.8 0 0 1 19,4.8 V11.2 A4.8,4.8 0 0 1 14.2,16 H4.8 A4.8,4.8 0 0 1 0,11.2 V4.8 A4.8,4.8 0 0 1 4.8,0 Z M4.8,3.2 H14.2 A1.6,1.6 0 0 1 15.8,4.8 V11.2 A1.6,1.6 0 0 1 14.2,12.8 H4.8 A1.6,1.6 0 0 1 3.2,11.2 V4.8 A1.6,1.6 0 0 1 4.8,3.2 Z"),
        ('L', 14, "M0,0 H3.2 V12.8 H14 V16 H0 Z"),
        ('D', 18.5, "M0,0 H13.7 A4.8,4.8 0 0 1 18.5,4.8 V11.2 A4.8,4.8 0 0 1 13.7,16 H0 Z M3.2,3.2 H13.7 A1.6,1.6 0 0 1 15.3,4.8 V11.2 A1.6,1.6 0 0 1 13.7,12.8 H3.2 Z"),
        ('S', 17.5, "M17.5,0 V3.2 H4.8 A1.6,1.6 0 0 0 3.2,4.8 A1.6,1.6 0 0 0 4.8,6.4 H12.7 A4.8,4.8 0 0 1 17.5,11.2 A4.8,4.8 0 0 1 12.7,16 H0 V12.8 H12.7 A1.6,1.6 0 0 0 14.3,11.2 A1.6,1.6 0 0 0 12.7,9.6 H4.8 A4.8,4.8 0 0 1 0,4.8 A4.8,4.8 0 0 1 4.8,0 Z")
    ];

    public static readonly Color IceTopLeft = Color.FromRgb(0xee, 0xf8, 0xfc);
    public static readonly Color IceTopRight = Color.FromRgb(0xbf, 0xe5, 0xf5);
    public static readonly Color IceLowerLeft = Color.FromRgb(0x6f, 0xd0, 0xf6);
    public static readonly Color IceLowerRight = Color.FromRgb(0x3a, 0xa2, 0xd2);

    public static readonly Color DeepTopLeft = Color.FromRgb(0x17, 0x3a, 0x50);
    public static readonly Color DeepTopRight = Color.FromRgb(0x0f, 0x2a, 0x3b);
    public static readonly Color DeepLowerLeft = Color.FromRgb(0x2c, 0x8d, 0xc0);
    public static readonly Color DeepLowerRight = Color.FromRgb(0x1d, 0x6e, 0x99);

    public static readonly Color MonoOnDark = Color.FromRgb(0xe9, 0xf1, 0xf6);
    public static readonly Color MonoOnLight = Color.FromRgb(0x0d, 0x1b, 0x26);
    public static readonly Color PlateTop = Color.FromRgb(0x16, 0x20, 0x2a);
    public static readonly Color PlateBottom = Color.FromRgb(0x0c, 0x11, 0x17);
    public static readonly Color PlateEdge = Color.FromRgb(0x2a, 0x39, 0x47);

    /// <summary>
    /// Spacing is added only between glyphs, not after the last one: 20 + 19 + 14 + 18.5 + 17.5 =
    /// 89, plus 3.6 × 4 = 14.4, gives 103.4.
    /// </summary>
    public static double WordmarkWidth
        => WordmarkGlyphs.Sum(glyph => glyph.Advance) + LetterSpacing * (WordmarkGlyphs.Length - 1);

    /// <summary>
    /// Freezing makes the parsed geometry unmodifiable and usable from other threads, so callers
    /// cannot attach a transform to it afterwards.
    /// </summary>
    public static Geometry Parse(string path)
    {
        var geometry = Geometry.Parse(path);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>The two bands together, without the internal facet edges.</summary>
    public static Geometry CreateSilhouette()
    {
        // Nonzero fills any area covered by either band, while EvenOdd would cut out any place
        // where the two overlap.
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        group.Children.Add(Parse(TopBandPath));
        group.Children.Add(Parse(LowerBandPath));
        group.Freeze();
        return group;
    }

    /// <summary>
    /// Entries come in a fixed order: top-left, top-right, lower-left, lower-right. The Deep
    /// colours are chosen for light backgrounds and the Ice colours otherwise.
    /// </summary>
    public static IReadOnlyList<(Geometry Geometry, Color Color)> CreateFacets(bool forLightBackground = false)
    {
        return
        [
            (Parse(TopLeftFacetPath), forLightBackground ? DeepTopLeft : IceTopLeft),
            (Parse(TopRightFacetPath), forLightBackground ? DeepTopRight : IceTopRight),
            (Parse(LowerLeftFacetPath), forLightBackground ? DeepLowerLeft : IceLowerLeft),
            (Parse(LowerRightFacetPath), forLightBackground ? DeepLowerRight : IceLowerRight)
        ];
    }

    public static Geometry CreateWordmark()
    {
        var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
        double x = 0;

        foreach (var glyph in WordmarkGlyphs)
        {
            // Cloning gives each glyph a geometry of its own that can take its translation.
            var geometry = Geometry.Parse(glyph.Path).Clone();
            geometry.Transform = new TranslateTransform(x, 0);
            group.Children.Add(geometry);
            // The offsets work out to M at 0, O at 23.6, L at 46.2, D at 63.8 and S at 85.9.
            x += glyph.Advance + LetterSpacing;
        }

        // Freezing the group also freezes the glyph children, which were added unfrozen.
        group.Freeze();
        return group;
    }

    /// <summary>
    /// The offset is recomputed from all earlier glyphs. For example, index 2 gives x = 46.2 and an
    /// advance of 14. An index outside 0 to 4 throws from the array access.
    /// </summary>
    public static (Geometry Geometry, double X, double Advance) CreateGlyph(int index)
    {
        double x = 0;
        for (int i = 0; i < index; i++)
            x += WordmarkGlyphs[i].Advance + LetterSpacing;

        var glyph = WordmarkGlyphs[index];
        var geometry = Geometry.Parse(glyph.Path).Clone();
        geometry.Transform = new TranslateTransform(x, 0);
        geometry.Freeze();
        return (geometry, x, glyph.Advance);
    }

    /// <summary>
    /// The brush is frozen so it can be shared and cannot be changed later.
    /// </summary>
    public static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
