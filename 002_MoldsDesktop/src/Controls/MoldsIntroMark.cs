/*
 * Draws an animated brand mark and wordmark as a WPF element, with every frame computed from a
 * timeline position and an idle clock. OnRender fits the fixed-unit design into the element with
 * one uniform, centred scale and calls the static Draw. At progress 1, Draw paints the rest state
 * plus an idle seam pulse. Below 1 it layers, bottom to top, the blueprint grid, brackets and
 * outline, the two band pours with their heat, the strike, the specular sweep and the
 * laser-engraved wordmark. DrawEmission reads the same timeline and produces a separate glow layer
 * by calling DrawHeat, DrawStrike and DrawSpecular with their emission flag set. Geometry, pens
 * and brushes are either static frozen objects or are created and frozen during the frame, so the
 * drawing methods share only read-only state; the nested Outline type draws part of a polygon's
 * stroke and reports where the stroke currently ends.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Media;

namespace Molds.Desktop.Controls;

/// <summary>
/// The <b>Pour &amp; Engrave</b> boot reveal, drawn frame by frame from <see cref="Progress"/> (see
/// <see cref="BrandIntroTimeline"/>). The stages are the blueprint plate, the pour with its lit fronts, the
/// strike, the specular skim, and the wordmark engrave with its laser head. The same timeline also draws an
/// emission pass (<see cref="DrawEmission"/>). Progress 1 is the fully lit rest state.
/// </summary>
public sealed class MoldsIntroMark : FrameworkElement
{
    /// <summary>Scale of the wordmark glyphs against the 48-unit mark.</summary>
    internal const double WordmarkScale = 1.15;
    /// <summary>
    /// Design width in mark units. It equals WordmarkLeft plus WordmarkWidthUnits, so the scaled
    /// wordmark ends exactly at the right edge; MeasureOverride, OnRender and AspectRatio all
    /// divide by it.
    /// </summary>
    internal static readonly double NaturalWidth = 58 + BrandGeometry.WordmarkWidth * WordmarkScale;
    internal static readonly double WordmarkLeft = 58;
    /// <summary>
    /// WordmarkTop and WordmarkHeightUnits define the vertical box that the engrave clips, the
    /// laser line and the heat strip are all sized from.
    /// </summary>
    internal static readonly double WordmarkTop = 14.8;
    internal static readonly double WordmarkWidthUnits = BrandGeometry.WordmarkWidth * WordmarkScale;
    internal static readonly double WordmarkHeightUnits = 18.4;

    /// <summary>Centre of the band through which the blueprint grid scans open.</summary>
    public static readonly Point SeamCentre = new(24, 26.5);
    /// <summary>
    /// Colour ramp used by every glow, from coldest (IceDeep) to hottest (HotWhite); the alpha is
    /// applied per use through WithAlpha.
    /// </summary>
    internal static readonly Color HotWhite = Color.FromRgb(255, 255, 255);
    internal static readonly Color HotIce = Color.FromRgb(223, 246, 255);
    internal static readonly Color Ice = Color.FromRgb(143, 219, 250);
    internal static readonly Color IceDeep = Color.FromRgb(102, 204, 245);

    // The two pour bands of the mark; each clips its own heat.
    private static readonly Geometry TopBand = BrandGeometry.Parse("M5,7 L24,16.5 L43,7 L43,15 L24,24.5 L5,15 Z");
    private static readonly Geometry LowerBand = BrandGeometry.Parse("M5,19 L24,28.5 L43,19 L43,30 L35,41 L37,28 L24,36.5 L11,28 L13,41 L5,30 Z");
    private static readonly Geometry Silhouette = BrandGeometry.CreateSilhouette();
    /// <summary>
    /// DrawPour reads facets 0 and 1 for the top band and 2 and 3 for the lower band, so the facet
    /// order is part of the contract; FacetBrushes is built index-for-index from this list.
    /// </summary>
    private static readonly IReadOnlyList<(Geometry Geometry, Color Color)> Facets = BrandGeometry.CreateFacets(forLightBackground: false);
    private static readonly Brush[] FacetBrushes = [.. Facets.Select(facet => (Brush)BrandGeometry.Frozen(facet.Color))];
    private static readonly Brush MonoBrush = BrandGeometry.Frozen(BrandGeometry.MonoOnDark);
    /// <summary>
    /// One entry per wordmark glyph index; only the Geometry part is drawn here.
    /// </summary>
    private static readonly (Geometry Geometry, double Left, double Right)[] Glyphs =
        [.. Enumerable.Range(0, BrandGeometry.WordmarkGlyphs.Length).Select(BrandGeometry.CreateGlyph)];
    /// <summary>
    /// The whole wordmark with the glyph scale and offset baked in, so it can be stroked as a ghost
    /// and used as a clip in mark coordinates.
    /// </summary>
    private static readonly Geometry StageWordmark = CreateStageWordmark();
    private static readonly Outline TopOutline = new(ParsePolygon("M5,7 L24,16.5 L43,7 L43,15 L24,24.5 L5,15 Z"));
    private static readonly Outline LowerOutline = new(ParsePolygon("M5,19 L24,28.5 L43,19 L43,30 L35,41 L37,28 L24,36.5 L11,28 L13,41 L5,30 Z"));
    /// <summary>
    /// PointOnSeam and CreateSeamGeometry read Seam[0] through Seam[2], so this list needs at least
    /// three points.
    /// </summary>
    private static readonly Point[] Seam = BrandGeometry.SeamPoints;
    private static readonly Brush SparkHeadBrush = CreateRadial(HotWhite, 1, Ice, 0);
    /// <summary>
    /// Lines fall every 4 units; a line is major when its rounded coordinate is a multiple of 16,
    /// and each pair of calls produces two disjoint sets.
    /// </summary>
    private static readonly Geometry MinorVerticals = CreateGridLines(vertical: true, major: false);
    private static readonly Geometry MajorVerticals = CreateGridLines(vertical: true, major: true);
    private static readonly Geometry MinorHorizontals = CreateGridLines(vertical: false, major: false);
    private static readonly Geometry MajorHorizontals = CreateGridLines(vertical: false, major: true);

    /// <summary>
    /// Each baseline gives two dashed diagonals that extend one band's chevron edges across the
    /// grid.
    /// </summary>
    private static readonly double[] GuideBaselines = [7, 19];

    private static readonly DashStyle GuideDash = CreateGuideDash();
    private static readonly Transform GlyphTransform = CreateGlyphTransform();

    /// <summary>Timeline position in <c>[0, 1]</c>; 1 is the fully lit rest state.</summary>
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(MoldsIntroMark), new FrameworkPropertyMetadata(
            1.0, FrameworkPropertyMetadataOptions.AffectsRender, propertyChangedCallback: null,
            coerceValueCallback: (_, value) => BrandIntroTimeline.Clamp01((double)value)));

    /// <summary>Seconds on the idle clock that drives the rest shine (<see cref="BrandIntroTimeline.Breath"/>) and the seam pulse.</summary>
    public static readonly DependencyProperty IdleTimeProperty = DependencyProperty.Register(
        nameof(IdleTime), typeof(double), typeof(MoldsIntroMark), new FrameworkPropertyMetadata(
            0.0, FrameworkPropertyMetadataOptions.AffectsRender, propertyChangedCallback: null, coerceValueCallback: CoerceNonNegative));

    /// <summary>Strength of the idle seam pulse and rest shine, in <c>[0, 1]</c>.</summary>
    public static readonly DependencyProperty AmbientProperty = DependencyProperty.Register(
        nameof(Ambient), typeof(double), typeof(MoldsIntroMark), new FrameworkPropertyMetadata(
            0.0, FrameworkPropertyMetadataOptions.AffectsRender, propertyChangedCallback: null,
            coerceValueCallback: (_, value) => BrandIntroTimeline.Clamp01((double)value)));

    /// <summary>
    /// Brush for the wordmark glyphs in both the rest state and the engrave; the mark itself uses
    /// the facet or mono brushes.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(MoldsIntroMark),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// When true, the pours and the rest state fill each facet with its own brush; when false,
    /// every facet uses MonoBrush.
    /// </summary>
    public static readonly DependencyProperty UseFacetsProperty = DependencyProperty.Register(
        nameof(UseFacets), typeof(bool), typeof(MoldsIntroMark),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Static initializers run top to bottom. This one reads Seam, and others read NaturalWidth,
    /// WordmarkLeft, WordmarkTop and the colours, so those fields must stay declared above their
    /// users or they would be read before they are set.
    /// </summary>
    private static readonly Geometry SeamGeometry = CreateSeamGeometry();

    /// <summary>
    /// Decorative only: the element ignores the mouse and focus, and it exposes a fixed accessible
    /// name through its automation peer.
    /// </summary>
    public MoldsIntroMark()
    {
        IsHitTestVisible = false;
        Focusable = false;
        SnapsToDevicePixels = true;
        AutomationProperties.SetName(this, "MOLDS");
    }

    /// <summary>Timeline position in <c>[0, 1]</c>; 1 is the fully lit rest state.</summary>
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

    /// <summary>Seconds on the idle clock that drives the rest shine (<see cref="BrandIntroTimeline.Breath"/>) and the seam pulse.</summary>
    public double IdleTime { get => (double)GetValue(IdleTimeProperty); set => SetValue(IdleTimeProperty, value); }

    /// <summary>Strength of the idle seam pulse and rest shine, in <c>[0, 1]</c>.</summary>
    public double Ambient { get => (double)GetValue(AmbientProperty); set => SetValue(AmbientProperty, value); }

    public Brush? Foreground { get => (Brush?)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    public bool UseFacets { get => (bool)GetValue(UseFacetsProperty); set => SetValue(UseFacetsProperty, value); }

    /// <summary>
    /// Width over height of the natural design box, for callers that size the element to the mark.
    /// </summary>
    public static double AspectRatio => NaturalWidth / BrandGeometry.SymbolExtent;

    /// <summary>
    /// Uniform fit that never stretches. An unbounded axis counts as scale 1, so with width twice
    /// NaturalWidth and infinite height the scale is min(2, 1) = 1. The element therefore only
    /// grows beyond its natural size when both axes are bounded and allow it.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double widthScale = double.IsInfinity(availableSize.Width) ? 1 : availableSize.Width / NaturalWidth;
        double heightScale = double.IsInfinity(availableSize.Height) ? 1 : availableSize.Height / BrandGeometry.SymbolExtent;
        double scale = Math.Min(widthScale, heightScale);
        return new Size(NaturalWidth * scale, BrandGeometry.SymbolExtent * scale);
    }

    /// <summary>
    /// Returns early at zero size so no zero-scale transform is pushed. Otherwise it scales by the
    /// tighter axis and centres the leftover space: a 200×48 box around a 100×48 design gets scale
    /// 1 and a 50-unit left offset.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        if (RenderSize.Width <= 0 || RenderSize.Height <= 0) return;
        double scale = Math.Min(RenderSize.Width / NaturalWidth, RenderSize.Height / BrandGeometry.SymbolExtent);
        drawingContext.PushTransform(new MatrixTransform(
            scale, 0, 0, scale,
            (RenderSize.Width - NaturalWidth * scale) / 2,
            (RenderSize.Height - BrandGeometry.SymbolExtent * scale) / 2));
        // The pixel width is passed in mark units so that hairline pens stay one device pixel wide
        // at any scale and DPI.
        Draw(drawingContext, Progress, IdleTime, Ambient, UseFacets, Foreground!,
            DevicePixel(this, scale));
        drawingContext.Pop();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new IntroMarkAutomationPeer(this);

    /// <summary>A line of this many DIPs lands on exactly one device pixel at <paramref name="scale"/> (pixels per unit, before DPI).</summary>
    internal static double DevicePixel(Visual visual, double scale) => 1 / Math.Max(0.01, scale * IntroDpi.Of(visual));

    /// <summary>Live path. <paramref name="pixel"/> is the width of one device pixel in mark units.</summary>
    public static void Draw(DrawingContext drawingContext, double progress, double idle, double ambient,
        bool useFacets, Brush wordmarkBrush, double pixel = 0.4)
    {
        // Progress is turned into seconds on the timeline; every stage function below receives t
        // rather than the raw fraction.
        progress = BrandIntroTimeline.Clamp01(progress);
        double t = progress * BrandIntroTimeline.CoreSeconds;
        // The rest branch returns early, so nothing after it runs once the reveal is complete.
        if (progress >= 1)
        {
            DrawRest(drawingContext, useFacets, wordmarkBrush);
            DrawSeamPulse(drawingContext, idle, ambient, emission: false);
            return;
        }

        // Painter's order: blueprint lowest, then the fills, the heat on top of both fills, the
        // strike and the sweep, and the wordmark last.
        DrawBlueprint(drawingContext, t, pixel);
        DrawPour(drawingContext, 0, 1, BrandIntroTimeline.PourTop(t), useFacets);
        DrawPour(drawingContext, 2, 3, BrandIntroTimeline.PourLower(t), useFacets);
        // The heat is drawn only after both pours, so neither band's fill can cover the other
        // band's glow.
        DrawHeat(drawingContext, TopBand, BrandIntroTimeline.PourTop(t), BrandIntroTimeline.Heat(t, BrandIntroTimeline.TopPourEnd), BrandIntroTimeline.FrontIntensity(t, BrandIntroTimeline.TopPourStart, BrandIntroTimeline.TopPourEnd), emission: false);
        DrawHeat(drawingContext, LowerBand, BrandIntroTimeline.PourLower(t), BrandIntroTimeline.Heat(t, BrandIntroTimeline.LowerPourEnd), BrandIntroTimeline.FrontIntensity(t, BrandIntroTimeline.LowerPourStart, BrandIntroTimeline.LowerPourEnd), emission: false);
        DrawStrike(drawingContext, t, emission: false);
        DrawSpecular(drawingContext, t, emission: false);
        DrawWordmark(drawingContext, t, wordmarkBrush, pixel);
    }

    /// <summary>
    /// Emission path: the light the mark gives off at this point of the timeline, drawn as a separate layer
    /// for a glow pass.
    /// </summary>
    public static void DrawEmission(DrawingContext drawingContext, double progress, double idle, double ambient,
        double pixel = 0.4)
    {
        // Mirrors Draw but gives off light only: no grid, brackets, fills or glyphs. Strokes and
        // sparks are larger so the glow pass has something to spread.
        progress = BrandIntroTimeline.Clamp01(progress);
        double t = progress * BrandIntroTimeline.CoreSeconds;

        if (progress >= 1)
        {
            // The rest shine appears only when both the breath curve and Ambient are positive.
            double breath = BrandIntroTimeline.Breath(idle) * ambient;
            if (breath > 0)
            {
                drawingContext.PushOpacity(0.34 * breath);
                drawingContext.DrawGeometry(Fill(IceDeep, 1), null, Silhouette);
                drawingContext.Pop();
            }

            DrawSeamPulse(drawingContext, idle, ambient, emission: true);
            return;
        }

        // Same outline stage as DrawBlueprint, at 0.75 of its opacity, with a pen at least 0.7
        // units wide and spark heads twice the radius.
        double outline = BrandIntroTimeline.OutlineOpacity(t) * 0.75;
        if (outline > 0)
        {
            double drawn = BrandIntroTimeline.OutlineDraw(t);
            Pen edge = Frozen(new Pen(Fill(Ice, outline), Math.Max(0.7, pixel * 2.6)) { LineJoin = PenLineJoin.Round });
            TopOutline.Draw(drawingContext, drawn, edge, out Point topHead);
            LowerOutline.Draw(drawingContext, drawn, edge, out Point lowerHead);
            // Spark heads mark the moving ends only while the outline is partly drawn.
            if (drawn > 0 && drawn < 1)
            {
                drawingContext.PushOpacity(outline);
                drawingContext.DrawEllipse(SparkHeadBrush, null, topHead, 2.2, 2.2);
                drawingContext.DrawEllipse(SparkHeadBrush, null, lowerHead, 2.2, 2.2);
                drawingContext.Pop();
            }
        }

        DrawHeat(drawingContext, TopBand, BrandIntroTimeline.PourTop(t), BrandIntroTimeline.Heat(t, BrandIntroTimeline.TopPourEnd), BrandIntroTimeline.FrontIntensity(t, BrandIntroTimeline.TopPourStart, BrandIntroTimeline.TopPourEnd), emission: true);
        DrawHeat(drawingContext, LowerBand, BrandIntroTimeline.PourLower(t), BrandIntroTimeline.Heat(t, BrandIntroTimeline.LowerPourEnd), BrandIntroTimeline.FrontIntensity(t, BrandIntroTimeline.LowerPourStart, BrandIntroTimeline.LowerPourEnd), emission: true);
        DrawStrike(drawingContext, t, emission: true);
        DrawSpecular(drawingContext, t, emission: true);

        double engraveHeat = BrandIntroTimeline.EngraveHeat(t);
        double engrave = BrandIntroTimeline.Engrave(t);
        // The laser glow is emitted only while the engrave is under way and still hot.
        if (engraveHeat > 0 && engrave > 0 && engrave < 1)
        {
            double laser = LaserX(engrave);
            drawingContext.DrawLine(Frozen(new Pen(Fill(Ice, engraveHeat), 1.8)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            }),
                new Point(laser, WordmarkTop - 3), new Point(laser, WordmarkTop + WordmarkHeightUnits + 3));
            DrawEngravedHeat(drawingContext, laser, engraveHeat * 0.9);
        }
    }

    /// <summary>
    /// Final state: every facet, or the mono silhouette, then the full wordmark.
    /// </summary>
    private static void DrawRest(DrawingContext drawingContext, bool useFacets, Brush wordmarkBrush)
    {
        if (useFacets)
            for (int index = 0; index < Facets.Count; index++)
                drawingContext.DrawGeometry(FacetBrushes[index], null, Facets[index].Geometry);
        else
            drawingContext.DrawGeometry(MonoBrush, null, Silhouette);
        DrawGlyphs(drawingContext, wordmarkBrush);
    }

    /// <summary>
    /// GlyphTransform places the glyphs at WordmarkLeft and WordmarkTop at 1.15 scale, which
    /// matches StageWordmark.
    /// </summary>
    private static void DrawGlyphs(DrawingContext drawingContext, Brush wordmarkBrush)
    {
        drawingContext.PushTransform(GlyphTransform);
        for (int index = 0; index < Glyphs.Length; index++)
            drawingContext.DrawGeometry(wordmarkBrush, null, Glyphs[index].Geometry);
        drawingContext.Pop();
    }

    /// <summary>
    /// Three independent layers, each skipped when its opacity is zero: the clipped grid and
    /// guides, the corner brackets, and the tracing outline.
    /// </summary>
    private static void DrawBlueprint(DrawingContext drawingContext, double t, double pixel)
    {
        double grid = BrandIntroTimeline.GridOpacity(t);
        if (grid > 0)
        {
            // The grid shows through a horizontal band that scans open around the seam centre.
            double halfSpan = BrandIntroTimeline.ScanOpen(t) * 30;
            drawingContext.PushClip(Frozen(new RectangleGeometry(new Rect(-60, SeamCentre.Y - halfSpan, NaturalWidth + 120, halfSpan * 2))));
            // Minor lines are about half as strong as major ones, and both scale with the grid
            // opacity.
            Pen minorPen = Frozen(new Pen(GridBrush(0.085 * grid), pixel));
            Pen majorPen = Frozen(new Pen(GridBrush(0.16 * grid), pixel));
            drawingContext.DrawGeometry(null, minorPen, MinorVerticals);
            drawingContext.DrawGeometry(null, majorPen, MajorVerticals);
            drawingContext.DrawGeometry(null, minorPen, MinorHorizontals);
            drawingContext.DrawGeometry(null, majorPen, MajorHorizontals);
            Pen guide = Frozen(new Pen(GridBrush(0.22 * grid), pixel) { DashStyle = GuideDash });
            foreach (double y in GuideBaselines)
            {
                // Both lines have slope 0.5. For baseline 7, the first passes (5,7) and (24,16.5),
                // the top band's upper-left edge, and the second mirrors it through (43,7).
                drawingContext.DrawLine(guide, new Point(-6, y - 5.5), new Point(54, y + 24.5));
                drawingContext.DrawLine(guide, new Point(54, y - 5.5), new Point(-6, y + 24.5));
            }

            drawingContext.Pop();
        }

        // At snap 1 the brackets sit 7 units outside the design width and 26 units above and below
        // y 24. At snap 0 all four collapse onto the point (NaturalWidth/2, 24).
        double bracket = BrandIntroTimeline.BracketOpacity(t);
        if (bracket > 0)
        {
            Pen pen = Frozen(new Pen(Fill(Ice, 0.42 * bracket), pixel * 1.4));
            double outerSnap = BrandIntroTimeline.BracketSnap(t);
            double half = NaturalWidth / 2;
            double inset = (NaturalWidth / 2 + 7) * outerSnap;
            double gap = 26 * outerSnap;
            double left = half - inset, right = half + inset, top = 24 - gap, bottom = 24 + gap;
            DrawBracket(drawingContext, pen, left, top, 1, 1);   // ⌐
            DrawBracket(drawingContext, pen, right, top, -1, 1); // ⌐ mirrored
            DrawBracket(drawingContext, pen, left, bottom, 1, -1);
            DrawBracket(drawingContext, pen, right, bottom, -1, -1);
        }

        // The band outlines trace from their first vertex, with a small spark at each moving head.
        double outline = BrandIntroTimeline.OutlineOpacity(t);
        if (outline > 0)
        {
            double drawn = BrandIntroTimeline.OutlineDraw(t);
            Pen edge = Frozen(new Pen(Fill(Ice, 0.9 * outline), pixel * 1.4) { LineJoin = PenLineJoin.Round });
            TopOutline.Draw(drawingContext, drawn, edge, out Point topHead);
            LowerOutline.Draw(drawingContext, drawn, edge, out Point lowerHead);
            if (drawn > 0 && drawn < 1)
            {
                drawingContext.PushOpacity(outline);
                drawingContext.DrawEllipse(SparkHeadBrush, null, topHead, 1.1, 1.1);
                drawingContext.DrawEllipse(SparkHeadBrush, null, lowerHead, 1.1, 1.1);
                drawingContext.Pop();
            }
        }
    }

    /// <summary>
    /// dx and dy pick the direction of the two 6-unit arms, so the four calls give four
    /// inward-facing corners.
    /// </summary>
    private static void DrawBracket(DrawingContext drawingContext, Pen pen, double x, double y, int dx, int dy)
    {
        drawingContext.DrawLine(pen, new Point(x, y), new Point(x + dx * 6, y));
        drawingContext.DrawLine(pen, new Point(x, y), new Point(x, y + dy * 6));
    }

    /// <summary>Horizontal offset from the mark's centre axis to a band's pour front; the fronts start at the outer tips and meet on the axis at pour 1.</summary>
    internal static double FrontOffset(double pour) => 19 * (1 - BrandIntroTimeline.Clamp01(pour));

    /// <summary>Clips the pour bands to the region they have so far revealed.</summary>
    private static Geometry? PourClip(double pour)
    {
        if (pour >= 1) return null;
        double front = FrontOffset(pour);
        var group = new GeometryGroup();
        group.Children.Add(new RectangleGeometry(new Rect(-1, -1, 25 - front, 50)));
        group.Children.Add(new RectangleGeometry(new Rect(24 + front, -1, 25 - front, 50)));
        return Frozen(group);
    }

    /// <summary>
    /// Nothing is drawn before a pour starts. The clip push and pop are both guarded by the same
    /// null check, which keeps the stack balanced.
    /// </summary>
    private static void DrawPour(DrawingContext drawingContext, int leftFacet, int rightFacet, double pour, bool useFacets)
    {
        if (pour <= 0) return;
        Geometry? clip = PourClip(pour);
        if (clip != null) drawingContext.PushClip(clip);
        drawingContext.DrawGeometry(useFacets ? FacetBrushes[leftFacet] : MonoBrush, null, Facets[leftFacet].Geometry);
        drawingContext.DrawGeometry(useFacets ? FacetBrushes[rightFacet] : MonoBrush, null, Facets[rightFacet].Geometry);
        if (clip != null) drawingContext.Pop();
    }

    /// <summary>The deposition heat and lit front of one pour, inside its band.</summary>
    private static void DrawHeat(DrawingContext drawingContext, Geometry band, double pour, double heat, double front, bool emission)
    {
        if (pour <= 0 || heat <= 0 && front <= 0) return;
        double offset = FrontOffset(pour);
        double leftFront = 24 - offset, rightFront = 24 + offset;
        double ceiling = emission ? 1.0 : 0.85;
        drawingContext.PushClip(band);
        if (heat > 0)
        {
            DrawHeatHalf(drawingContext, 5, leftFront, heat * ceiling, emission);
            DrawHeatHalf(drawingContext, 43, rightFront, heat * ceiling, emission);
        }
        // The strips lie on the poured side of each front: the left strip runs from leftFront -
        // strength to leftFront + 0.35. They stop once the fronts meet at pour 1.
        if (front > 0 && pour < 1)
        {
            // a bright strip at each lit front
            double strength = emission ? 2.6 : 0.55;
            drawingContext.DrawRectangle(Fill(HotWhite, front * (emission ? 1.0 : 0.95)), null,
                new Rect(leftFront - strength, -1, strength + 0.35, 50));
            drawingContext.DrawRectangle(Fill(HotWhite, front * (emission ? 1.0 : 0.95)), null,
                new Rect(rightFront - 0.35, -1, strength + 0.35, 50));
        }
        drawingContext.Pop();
    }

    /// <summary>One half-band's deposition gradient: cold at its outer tip, rising to hot-white at the lit front.</summary>
    private static void DrawHeatHalf(DrawingContext drawingContext, double tip, double front, double heat, bool emission)
    {
        if (Math.Abs(front - tip) < 0.05) return;
        var gradient = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(tip, 0), EndPoint = new Point(front, 0) };
        gradient.GradientStops.Add(new GradientStop(WithAlpha(IceDeep, (emission ? 0.55 : 0.3) * heat), 0));
        gradient.GradientStops.Add(new GradientStop(WithAlpha(HotIce, (emission ? 0.85 : 0.7) * heat), 0.7));
        gradient.GradientStops.Add(new GradientStop(WithAlpha(HotWhite, (emission ? 1.0 : 0.92) * heat), 1));
        drawingContext.DrawRectangle(Frozen(gradient), null, new Rect(Math.Min(tip, front), -1, Math.Abs(front - tip), 50));
    }

    /// <summary>
    /// The strike spark sits at (24, 20.5), midway between the top band's inner vertices at
    /// (24,16.5) and (24,24.5). The seam flash follows; in emission it also washes the whole
    /// silhouette.
    /// </summary>
    private static void DrawStrike(DrawingContext drawingContext, double t, bool emission)
    {
        double close = BrandIntroTimeline.TopClose(t);
        if (close > 0)
        {
            double r = emission ? 7 : 3.5;
            drawingContext.PushOpacity(close);
            drawingContext.DrawEllipse(SparkHeadBrush, null, new Point(24, 20.5), r, r);
            drawingContext.Pop();
        }

        double flash = BrandIntroTimeline.SeamFlash(t);
        if (flash <= 0) return;
        if (emission)
        {
            drawingContext.PushOpacity(0.55 * flash);
            drawingContext.DrawGeometry(Fill(HotWhite, 1), null, Silhouette);
            drawingContext.Pop();
        }
        Pen pen = Frozen(new Pen(Fill(emission ? Ice : HotWhite, flash), emission ? 3.6 : 1.1)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        });
        drawingContext.DrawGeometry(null, pen, SeamGeometry);
    }

    /// <summary>
    /// A negative skim means the sweep is inactive. The sin curve fades the stripe in and out,
    /// peaking at skim 0.5, when the centre is at (25, 24). The stripe is 16 units wide across the
    /// (1, 0.62) axis and is clipped to the silhouette.
    /// </summary>
    private static void DrawSpecular(DrawingContext drawingContext, double t, bool emission)
    {
        double skim = BrandIntroTimeline.Specular(t);
        if (skim < 0) return;
        double opacity = Math.Sin(Math.PI * skim) * (emission ? 0.5 : 0.62);
        var center = new Point(-14 + 78 * skim, -6 + 60 * skim);
        var along = new Vector(1, 0.62);
        along.Normalize();
        var gradient = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = center - along * 8,
            EndPoint = center + along * 8
        };
        gradient.GradientStops.Add(new GradientStop(WithAlpha(HotWhite, 0), 0));
        gradient.GradientStops.Add(new GradientStop(WithAlpha(HotWhite, opacity), 0.5));
        gradient.GradientStops.Add(new GradientStop(WithAlpha(HotWhite, 0), 1));
        drawingContext.PushClip(Silhouette);
        drawingContext.DrawRectangle(Frozen(gradient), null, new Rect(-1, -1, 50, 50));
        drawingContext.Pop();
    }

    /// <summary>The laser head's x along the run; it enters left of the run, so the burn starts from zero width.</summary>
    internal static double LaserX(double engrave)
        => WordmarkLeft - 2 + (WordmarkWidthUnits + 4) * BrandIntroTimeline.Clamp01(engrave);

    /// <summary>
    /// The ghost uses the same mapping as LaserX and shows only between the laser and its own edge,
    /// the part not yet engraved. Revealed glyphs are clipped from just left of the wordmark up to
    /// the laser.
    /// </summary>
    private static void DrawWordmark(DrawingContext drawingContext, double t, Brush brush, double pixel)
    {
        double engrave = BrandIntroTimeline.Engrave(t);
        double laser = LaserX(engrave);

        // a dim outline of the wordmark ahead of the laser, before the engrave reveals it
        double ghost = BrandIntroTimeline.WordmarkGhost(t);
        if (ghost > 0 && engrave < 1)
        {
            double ghostEdge = WordmarkLeft - 2 + (WordmarkWidthUnits + 4) * ghost;
            if (ghostEdge > laser)
            {
                drawingContext.PushClip(Frozen(new RectangleGeometry(new Rect(laser, WordmarkTop - 4, ghostEdge - laser, WordmarkHeightUnits + 8))));
                double opacity = 0.5 * BrandIntroTimeline.Window(t, 0.75, 0.85);
                drawingContext.DrawGeometry(null, Frozen(new Pen(Fill(Ice, opacity), pixel * 1.2)), StageWordmark);
                drawingContext.Pop();
            }
        }

        if (engrave <= 0) return;
        drawingContext.PushClip(Frozen(new RectangleGeometry(
            new Rect(WordmarkLeft - 2, WordmarkTop - 4, Math.Max(0, laser - WordmarkLeft + 2), WordmarkHeightUnits + 8))));
        DrawGlyphs(drawingContext, brush);
        drawingContext.Pop();

        // The hot trail, laser line and spark follow the laser; the line and spark disappear once
        // the engrave completes.
        double heat = BrandIntroTimeline.EngraveHeat(t);
        if (heat > 0)
        {
            DrawEngravedHeat(drawingContext, laser, heat);
            if (engrave < 1)
            {
                drawingContext.DrawLine(Frozen(new Pen(Fill(HotWhite, heat), Math.Max(0.45, pixel * 1.8))),
                    new Point(laser, WordmarkTop - 3.5), new Point(laser, WordmarkTop + WordmarkHeightUnits + 3.5));
                drawingContext.PushOpacity(heat);
                drawingContext.DrawEllipse(SparkHeadBrush, null, new Point(laser, WordmarkTop + WordmarkHeightUnits / 2), 1.6, 1.6);
                drawingContext.Pop();
            }
        }
    }

    /// <summary>
    /// A 22-unit gradient trails behind the laser, transparent at its far end and hottest at the
    /// laser. Clipping to StageWordmark lets only the glyph shapes glow.
    /// </summary>
    private static void DrawEngravedHeat(DrawingContext drawingContext, double laser, double heat)
    {
        var gradient = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(laser - 22, 0),
            EndPoint = new Point(laser, 0)
        };
        gradient.GradientStops.Add(new GradientStop(WithAlpha(Ice, 0), 0));
        gradient.GradientStops.Add(new GradientStop(WithAlpha(HotIce, 0.55 * heat), 0.65));
        gradient.GradientStops.Add(new GradientStop(WithAlpha(HotWhite, 0.95 * heat), 1));
        drawingContext.PushClip(StageWordmark);
        drawingContext.DrawRectangle(Frozen(gradient), null, new Rect(laser - 22, WordmarkTop - 1, 22, WordmarkHeightUnits + 2));
        drawingContext.Pop();
    }

    /// <summary>
    /// A negative pulse means no pulse is running, and zero ambient disables it. The streak trails
    /// 6 units (9 in emission) behind the moving point and leads by 1.2, with a spark at the point.
    /// </summary>
    private static void DrawSeamPulse(DrawingContext drawingContext, double idle, double ambient, bool emission)
    {
        double pulse = BrandIntroTimeline.SeamPulse(idle);
        if (pulse < 0 || ambient <= 0) return;
        Point point = PointOnSeam(pulse, out Vector along);
        double opacity = Math.Sin(Math.PI * pulse) * ambient * (emission ? 0.9 : 0.75);
        Pen pen = Frozen(new Pen(Fill(emission ? Ice : HotIce, opacity), emission ? 2.8 : 1)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        });
        drawingContext.DrawLine(pen, point - along * (emission ? 9 : 6), point + along * 1.2);
        drawingContext.PushOpacity(opacity);
        drawingContext.DrawEllipse(SparkHeadBrush, null, point, emission ? 3.2 : 1.6, emission ? 3.2 : 1.6);
        drawingContext.Pop();
    }

    /// <summary>
    /// Arc-length walk along the two seam segments. With lengths 10 and 30, position 0.5 gives
    /// distance 20, which is 10 units along the second segment. direction returns that segment's
    /// unit tangent.
    /// </summary>
    internal static Point PointOnSeam(double position, out Vector direction)
    {
        double firstLength = (Seam[1] - Seam[0]).Length;
        double secondLength = (Seam[2] - Seam[1]).Length;
        double distance = BrandIntroTimeline.Clamp01(position) * (firstLength + secondLength);
        if (distance <= firstLength)
        {
            direction = Seam[1] - Seam[0];
            direction.Normalize();
            return Seam[0] + direction * distance;
        }

        direction = Seam[2] - Seam[1];
        direction.Normalize();
        return Seam[1] + direction * (distance - firstLength);
    }

    /// <summary>
    /// Alpha is clamped and then rounded to a byte: 0.5 gives 128, and any negative alpha gives 0.
    /// </summary>
    internal static Color WithAlpha(Color color, double alpha) => Color.FromArgb((byte)Math.Round(255 * BrandIntroTimeline.Clamp01(alpha)), color.R, color.G, color.B);

    /// <summary>
    /// Creates a new frozen brush on each call.
    /// </summary>
    internal static Brush Fill(Color color, double alpha) => Frozen(new SolidColorBrush(WithAlpha(color, alpha)));

    /// <summary>
    /// A radial fade centred 22 units left of the middle at seam height, so grid lines thin out
    /// toward the ends and vanish at the radii.
    /// </summary>
    private static Brush GridBrush(double alpha)
    {
        var center = new Point(NaturalWidth / 2 - 22, SeamCentre.Y);
        return Frozen(new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = center,
            GradientOrigin = center,
            RadiusX = NaturalWidth * 0.62,
            RadiusY = 46,
            GradientStops =
            {
                new GradientStop(WithAlpha(Ice, alpha), 0),
                new GradientStop(WithAlpha(Ice, alpha * 0.7), 0.55),
                new GradientStop(WithAlpha(Ice, 0), 1)
            }
        });
    }

    /// <summary>
    /// Freezes and returns the same instance, so objects can be built and frozen in one expression.
    /// </summary>
    internal static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    private static Geometry CreateGridLines(bool vertical, bool major)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            if (vertical)
            {
                // C# % keeps the sign, so -48 counts as major while -44 (remainder -12) counts as
                // minor. Lines extend 16 units beyond the 0 to 48 height.
                for (double x = -48; x <= NaturalWidth + 48; x += 4)
                {
                    if (((int)Math.Round(x) % 16 == 0) != major) continue;
                    context.BeginFigure(new Point(x, -16), false, false);
                    context.LineTo(new Point(x, 64), isStroked: true, isSmoothJoin: false);
                }
            }
            else
            {
                for (double y = -16; y <= 64; y += 4)
                {
                    if (((int)Math.Round(y) % 16 == 0) != major) continue;
                    context.BeginFigure(new Point(-48, y), false, false);
                    context.LineTo(new Point(NaturalWidth + 48, y), isStroked: true, isSmoothJoin: false);
                }
            }
        }

        return Frozen(geometry);
    }

    /// <summary>
    /// WPF dash lengths are multiples of the pen thickness, so these dashes scale with the hairline
    /// pen width.
    /// </summary>
    private static DashStyle CreateGuideDash() => Frozen(new DashStyle(new[] { 6.0, 6.0 }, 0));

    /// <summary>
    /// Same matrix that StageWordmark bakes in, so glyphs and their clip outline line up.
    /// </summary>
    private static Transform CreateGlyphTransform() => Frozen(new MatrixTransform(WordmarkScale, 0, 0, WordmarkScale, WordmarkLeft, WordmarkTop));

    /// <summary>
    /// Uses the default bounding-box mapping, so each spark ellipse gets the full inner-to-outer
    /// ramp across its own size.
    /// </summary>
    internal static Brush CreateRadial(Color inner, double innerAlpha, Color outer, double outerAlpha) => Frozen(new RadialGradientBrush(WithAlpha(inner, innerAlpha), WithAlpha(outer, outerAlpha)));

    /// <summary>
    /// Examples: -3 becomes 0, NaN becomes 0, 2.5 stays 2.5.
    /// </summary>
    private static object CoerceNonNegative(DependencyObject _, object value)
        => value is double v && double.IsFinite(v) ? Math.Max(0, v) : 0.0;

    private static Geometry CreateStageWordmark()
    {
        var stage = new GeometryGroup { FillRule = FillRule.EvenOdd };
        stage.Transform = new MatrixTransform(WordmarkScale, 0, 0, WordmarkScale, WordmarkLeft, WordmarkTop);
        stage.Children.Add(BrandGeometry.CreateWordmark());
        stage.Freeze();
        return stage;
    }

    /// <summary>
    /// An open, unfilled polyline through the three seam points, stroked by DrawStrike.
    /// </summary>
    private static Geometry CreateSeamGeometry()
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(Seam[0], false, false);
            context.PolyLineTo([Seam[1], Seam[2]], isStroked: true, isSmoothJoin: true);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Handles only absolute "M", "L" and "Z" tokens separated by spaces, parsed with the invariant
    /// culture. "M5,7" becomes (5,7), and a lone "Z" trims to empty and is dropped.
    /// </summary>
    internal static Point[] ParsePolygon(string path) => [.. path.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(token => token.TrimStart('M', 'L').TrimEnd('Z'))
        .Where(token => token.Length > 0)
        .Select(token => { string[] xy = token.Split(','); return new Point(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture)); })];

    /// <summary>Walks a closed polyline from its first point along its edges at constant speed.</summary>
    private sealed class Outline
    {
        private readonly Point[] _points;
        /// <summary>
        /// _lengths[i] is the edge from point i to the next point, wrapping, so the last entry is
        /// the closing edge; _total is the perimeter.
        /// </summary>
        private readonly double[] _lengths;
        private readonly double _total;

        public Outline(Point[] points)
        {
            _points = points;
            _lengths = new double[points.Length];
            for (int index = 0; index < points.Length; index++)
            {
                _lengths[index] = (points[(index + 1) % points.Length] - points[index]).Length;
                _total += _lengths[index];
            }
        }

        /// <summary>
        /// The head starts at the first point and stays there when the fraction is zero or less.
        /// Example: a square with 10-unit sides has a 40-unit perimeter; fraction 0.3 gives 12, so
        /// one full edge is drawn plus 2 units of the second. The figure closes only at fraction 1
        /// or more.
        /// </summary>
        public void Draw(DrawingContext drawingContext, double fraction, Pen pen, out Point head)
        {
            head = _points[0];
            if (fraction <= 0) return;
            double remaining = BrandIntroTimeline.Clamp01(fraction) * _total;
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(_points[0], false, fraction >= 1);
                for (int index = 0; index < _points.Length && remaining > 0; index++)
                {
                    Point from = _points[index];
                    Point to = _points[(index + 1) % _points.Length];
                    if (remaining >= _lengths[index])
                    {
                        context.LineTo(to, isStroked: true, isSmoothJoin: true);
                        head = to;
                        remaining -= _lengths[index];
                    }
                    else
                    {
                        Vector direction = to - from;
                        direction.Normalize();
                        head = from + direction * remaining;
                        context.LineTo(head, isStroked: true, isSmoothJoin: true);
                        remaining = 0;
                    }
                }
            }
            geometry.Freeze();
            drawingContext.DrawGeometry(null, pen, geometry);
        }
    }

    /// <summary>
    /// Reports the element to accessibility tools as an Image with its own class name; the name
    /// comes from the constructor.
    /// </summary>
    private sealed class IntroMarkAutomationPeer(MoldsIntroMark owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override string GetClassNameCore() => nameof(MoldsIntroMark);

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Image;
    }
}
