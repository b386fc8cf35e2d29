/*
 * Renders the brand mark as a WPF element and also supplies frozen drawings and images of it for
 * icons and other surfaces. The geometries and the two faceted drawings, one per palette, are
 * built once in static initializers and shared by every instance and static helper. Measuring and
 * rendering both take a natural size from ShowWordmark and ShowSymbol and scale it uniformly.
 * OnRender then centers that box and draws the symbol, the wordmark, or both side by side. While
 * RevealProgress is below 1, the symbol is drawn band by band with a slide and fade instead of
 * from the cached drawings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace Molds.Desktop.Controls;

/// <summary>
/// The application's brand mark: a shield of colored facets on a 48×48 grid, optionally followed
/// by the wordmark. The symbol and wordmark are frozen geometry scaled to fit the control.
/// </summary>
public sealed class MoldsBrand : FrameworkElement
{
    /// <summary>
    /// Side of the square design grid that every mark geometry and cached drawing uses; DrawMark
    /// and the layout code divide by it to get a scale.
    /// </summary>
    private const double MarkExtent = 48;
    /// <summary>
    /// Enlargement applied to the wordmark only in the symbol-plus-wordmark lockup, both in
    /// NaturalSize and in OnRender's wordmark transform.
    /// </summary>
    private const double LockupWordmarkScale = 1.15;

    private static readonly Geometry Silhouette = BrandGeometry.CreateSilhouette();

    /// <summary>
    /// Drawn only in one-color mode while the reveal runs, moving with the upper half of the
    /// animation.
    /// </summary>
    private static readonly Geometry TopBand = BrandGeometry.Parse(
        "M5,7 L24,16.5 L43,7 L43,15 L24,24.5 L5,15 Z");

    /// <summary>
    /// The one-color counterpart of the lower moving half of the reveal.
    /// </summary>
    private static readonly Geometry LowerBand = BrandGeometry.Parse(
        "M5,19 L24,28.5 L43,19 L43,30 L35,41 L37,28 L24,36.5 L11,28 L13,41 L5,30 Z");

    /// <summary>
    /// DrawSymbol indexes these lists directly: entries 0 and 1 move with the top band and entries
    /// 2 and 3 with the lower band, so each list needs at least four entries in that order.
    /// </summary>
    private static readonly IReadOnlyList<(Geometry Geometry, Color Color)> DarkFacets = BrandGeometry.CreateFacets(false);
    private static readonly IReadOnlyList<(Geometry Geometry, Color Color)> LightFacets = BrandGeometry.CreateFacets(true);

    private static readonly Geometry Wordmark = BrandGeometry.CreateWordmark();

    /// <summary>
    /// Static initializers run in source order, and this call reads DarkFacets, LightFacets and
    /// Silhouette, so those fields must stay declared above it.
    /// </summary>
    private static readonly DrawingGroup FullMarkDrawing = CreateMarkDrawingCore(null, true, false);
    private static readonly DrawingGroup LightMarkDrawing = CreateMarkDrawingCore(null, true, true);

    /// <summary>
    /// The app icon: the faceted mark scaled by 0.78 on a 48×48 rounded plate.
    /// </summary>
    private static readonly DrawingImage AppIcon = CreateAppIconImage();

    /// <summary>
    /// Paints the wordmark, and also the symbol when UseFacets is off; it changes no size, so it
    /// only invalidates rendering.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground),
        typeof(Brush),
        typeof(MoldsBrand),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Also affects measure, because NaturalSize switches between the symbol-only box and a wider
    /// lockup.
    /// </summary>
    public static readonly DependencyProperty ShowWordmarkProperty = DependencyProperty.Register(
        nameof(ShowWordmark),
        typeof(bool),
        typeof(MoldsBrand),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Draws each facet of the symbol in its own color; when cleared, Foreground paints the whole
    /// silhouette.
    /// </summary>
    public static readonly DependencyProperty UseFacetsProperty = DependencyProperty.Register(
        nameof(UseFacets),
        typeof(bool),
        typeof(MoldsBrand),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Only matters while ShowWordmark is true; with the wordmark hidden, NaturalSize and OnRender
    /// draw the symbol regardless.
    /// </summary>
    public static readonly DependencyProperty ShowSymbolProperty = DependencyProperty.Register(
        nameof(ShowSymbol),
        typeof(bool),
        typeof(MoldsBrand),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Uses the facet colors meant for a light background.
    /// </summary>
    public static readonly DependencyProperty LightBackgroundProperty = DependencyProperty.Register(
        nameof(LightBackground),
        typeof(bool),
        typeof(MoldsBrand),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The default of 1 makes DrawSymbol take the cached-drawing path; values below 1 switch to the
    /// animated band drawing.
    /// </summary>
    public static readonly DependencyProperty RevealProgressProperty = DependencyProperty.Register(
        nameof(RevealProgress),
        typeof(double),
        typeof(MoldsBrand),
        new FrameworkPropertyMetadata(
            1.0,
            FrameworkPropertyMetadataOptions.AffectsRender,
            propertyChangedCallback: null,
            coerceValueCallback: CoerceRevealProgress));

    public MoldsBrand()
    {
        // The mark is decorative, so it neither takes clicks nor keyboard focus; its only
        // interaction surface is the automation name below, exposed through the Image peer.
        IsHitTestVisible = false;
        Focusable = false;
        SnapsToDevicePixels = true;
        AutomationProperties.SetName(this, "MOLDS");
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public bool ShowWordmark
    {
        get => (bool)GetValue(ShowWordmarkProperty);
        set => SetValue(ShowWordmarkProperty, value);
    }

    public bool UseFacets
    {
        get => (bool)GetValue(UseFacetsProperty);
        set => SetValue(UseFacetsProperty, value);
    }

    public bool ShowSymbol
    {
        get => (bool)GetValue(ShowSymbolProperty);
        set => SetValue(ShowSymbolProperty, value);
    }

    public bool LightBackground
    {
        get => (bool)GetValue(LightBackgroundProperty);
        set => SetValue(LightBackgroundProperty, value);
    }

    public double RevealProgress
    {
        get => (double)GetValue(RevealProgressProperty);
        set => SetValue(RevealProgressProperty, value);
    }

    /// <summary>
    /// Creates a frozen image of the mark: the colored facets when no brush is given, otherwise
    /// the silhouette painted with that brush.
    /// </summary>
    public static DrawingImage CreateMarkImage(Brush? foreground = null)
    {
        // A supplied brush turns facets off, so the result is the silhouette in that brush; with
        // no brush, the shared dark-palette drawing is wrapped.
        var image = new DrawingImage(GetMarkDrawing(foreground, useFacets: foreground is null));
        // Freezing makes the image immutable, so it can be shared and used from other threads.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The window icon: <see cref="AppIcon"/>, or, for a one-color brush, a plain render of the
    /// silhouette.
    /// </summary>
    public static DrawingImage GetWindowIcon(Brush? foreground = null)
        => foreground is null ? AppIcon : CreateMarkImage(foreground);

    private static DrawingImage CreateAppIconImage()
    {
        // Built once for the AppIcon field; this 0.78 matches CreateAppIconDrawing's default.
        var image = new DrawingImage(CreateAppIconDrawing(0.78));
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The frozen 48×48 mark drawing: the shared faceted drawing, or a one-color silhouette when
    /// facets are turned off.
    /// </summary>
    public static DrawingGroup GetMarkDrawing(
        Brush? foreground = null,
        bool useFacets = true)
        => useFacets ? FullMarkDrawing : CreateMarkDrawingCore(foreground, false, false);

    /// <summary>
    /// Returns the same frozen instance on every call, drawn with the light-background facet
    /// palette.
    /// </summary>
    public static DrawingGroup GetLightBackgroundMarkDrawing()
        => LightMarkDrawing;

    /// <summary>
    /// The mark as a standalone icon drawing: a rounded gradient plate with an edge stroke, and
    /// the faceted symbol scaled by <paramref name="symbolScale"/> on top of it.
    /// </summary>
    public static DrawingGroup CreateAppIconDrawing(double symbolScale = 0.78)
    {
        var icon = new DrawingGroup();
        // At a 90-degree angle, PlateTop runs to PlateBottom from the top of the plate to its
        // bottom.
        var plateFill = new LinearGradientBrush(BrandGeometry.PlateTop, BrandGeometry.PlateBottom, 90);
        plateFill.Freeze();
        var plateEdge = new Pen(BrandGeometry.Frozen(BrandGeometry.PlateEdge), 1);
        plateEdge.Freeze();
        // The 46-unit square inset by 1 keeps the 1-wide edge stroke, which is centered on the
        // outline, inside the 48-unit grid.
        icon.Children.Add(new GeometryDrawing(
            plateFill,
            plateEdge,
            new RectangleGeometry(new Rect(1, 1, 46, 46), 11, 11)));

        // Scales about the grid center and then nudges down 0.6: a point at y 24 lands at 24.6.
        // With 0.78 the offsets are 24 - 18.72 = 5.28 horizontally and 24.6 - 18.72 = 5.88
        // vertically.
        var symbol = new DrawingGroup
        {
            Transform = new MatrixTransform(
                symbolScale,
                0,
                0,
                symbolScale,
                24 - (24 * symbolScale),
                24.6 - (24 * symbolScale)),
        };
        // The icon always uses the dark palette, since the plate supplies its own ground.
        foreach (var (geometry, color) in DarkFacets)
        {
            symbol.Children.Add(new GeometryDrawing(BrandGeometry.Frozen(color), null, geometry));
        }

        icon.Children.Add(symbol);
        icon.Freeze();
        return icon;
    }

    /// <summary>
    /// Draws the 48×48 mark scaled uniformly and centered within <paramref name="bounds"/>.
    /// </summary>
    public static void DrawMark(DrawingContext drawingContext, Rect bounds, Brush? foreground = null, bool useFacets = true)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        // An empty or negative area draws nothing instead of pushing a zero or negative scale.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // Uniform fit to the smaller axis, then the leftover space is split evenly. Bounds of
        // 100×60 at 0,0 give scale min(2.08, 1.25) = 1.25, a 60×60 mark, and an x offset of 20.
        var scale = Math.Min(bounds.Width / MarkExtent, bounds.Height / MarkExtent);
        drawingContext.PushTransform(new MatrixTransform(
            scale,
            0,
            0,
            scale,
            bounds.X + ((bounds.Width - MarkExtent * scale) / 2),
            bounds.Y + ((bounds.Height - MarkExtent * scale) / 2)));
        // With useFacets true, GetMarkDrawing returns the shared faceted drawing and ignores the
        // brush.
        drawingContext.DrawDrawing(GetMarkDrawing(foreground, useFacets));
        // Pops the transform pushed above, so later drawing on the same context is unaffected.
        drawingContext.Pop();
    }

    /// <summary>
    /// The three layouts in grid units: symbol alone is 48×48, wordmark alone is WordmarkWidth×16,
    /// and the lockup is 48 high with the wordmark starting at x 58, the same offset OnRender uses.
    /// </summary>
    private (double Width, double Height) NaturalSize
        => !ShowWordmark
            ? (MarkExtent, MarkExtent)
            : !ShowSymbol
                ? (BrandGeometry.WordmarkWidth, 16)
                : (58 + BrandGeometry.WordmarkWidth * LockupWordmarkScale, MarkExtent);

    /// <summary>
    /// Reports the natural size scaled to fit. An infinite axis counts as scale 1, so with one open
    /// axis the element can shrink but never grow past natural size; only with both axes bounded
    /// can it grow. For example, with 96 wide and infinite height, the symbol alone measures min(2,
    /// 1) = 1, so 48×48.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var (width, height) = NaturalSize;
        var scale = Math.Min(
            double.IsInfinity(availableSize.Width) ? 1 : availableSize.Width / width,
            double.IsInfinity(availableSize.Height) ? 1 : availableSize.Height / height);

        return new Size(width * scale, height * scale);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Nothing is drawn at zero size, which also avoids a zero scale.
        if (RenderSize.Width <= 0 || RenderSize.Height <= 0) return;

        var (width, height) = NaturalSize;
        var scale = Math.Min(RenderSize.Width / width, RenderSize.Height / height);

        // Centers the scaled natural box, so every branch below draws in unscaled grid units.
        drawingContext.PushTransform(new MatrixTransform(
            scale,
            0,
            0,
            scale,
            (RenderSize.Width - (width * scale)) / 2,
            (RenderSize.Height - (height * scale)) / 2));

        if (!ShowWordmark)
        {
            DrawSymbol(drawingContext);
        }
        else if (!ShowSymbol)
        {
            drawingContext.DrawGeometry(Foreground, null, Wordmark);
        }
        else
        {
            DrawSymbol(drawingContext);

            // 18.4 is the wordmark's 16-unit natural height times 1.15, so the translation of 24 -
            // 9.2 = 14.8 centers the enlarged wordmark on the mark's vertical midline.
            const double wordmarkHeight = 18.4;
            drawingContext.PushTransform(new MatrixTransform(
                LockupWordmarkScale,
                0,
                0,
                LockupWordmarkScale,
                58,
                24 - (wordmarkHeight / 2)));
            drawingContext.DrawGeometry(Foreground, null, Wordmark);
            drawingContext.Pop();
        }

        // Matches the centering transform pushed before the branches.
        drawingContext.Pop();
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new MoldsBrandAutomationPeer(this);

    /// <summary>
    /// Reports the brand mark to UI Automation as an Image with this class name; together with the
    /// name set in the constructor, it is what assistive tools see.
    /// </summary>
    private sealed class MoldsBrandAutomationPeer(MoldsBrand owner)
        : FrameworkElementAutomationPeer(owner)
    {
        protected override string GetClassNameCore()
            => nameof(MoldsBrand);

        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Image;
    }

    private void DrawSymbol(DrawingContext drawingContext)
    {
        var progress = RevealProgress;
        // At full progress, facets come from the cached frozen drawings and Foreground is ignored;
        // otherwise Foreground fills the whole silhouette.
        if (progress >= 1)
        {
            if (UseFacets)
            {
                drawingContext.DrawDrawing(LightBackground ? GetLightBackgroundMarkDrawing() : FullMarkDrawing);
            }
            else
            {
                drawingContext.DrawGeometry(Foreground, null, Silhouette);
            }

            return;
        }

        // Ease out cubically: the top band slides in from above and the lower band from below
        // while the symbol fades in.
        var eased = 1 - Math.Pow(1 - progress, 3);
        var facets = LightBackground ? LightFacets : DarkFacets;

        // This opacity covers both bands and is popped last, after both translates.
        drawingContext.PushOpacity(eased);
        drawingContext.PushTransform(new TranslateTransform(0, -9 * (1 - eased)));
        if (UseFacets)
        {
            drawingContext.DrawGeometry(BrandGeometry.Frozen(facets[0].Color), null, facets[0].Geometry);
            drawingContext.DrawGeometry(BrandGeometry.Frozen(facets[1].Color), null, facets[1].Geometry);
        }
        else
        {
            drawingContext.DrawGeometry(Foreground, null, TopBand);
        }

        // Ends the top band's upward offset before the lower band gets its own downward one.
        drawingContext.Pop();

        drawingContext.PushTransform(new TranslateTransform(0, 9 * (1 - eased)));
        if (UseFacets)
        {
            drawingContext.DrawGeometry(BrandGeometry.Frozen(facets[2].Color), null, facets[2].Geometry);
            drawingContext.DrawGeometry(BrandGeometry.Frozen(facets[3].Color), null, facets[3].Geometry);
        }
        else
        {
            drawingContext.DrawGeometry(Foreground, null, LowerBand);
        }

        drawingContext.Pop();
        // Pops the opacity pushed before the bands.
        drawingContext.Pop();
    }

    private static DrawingGroup CreateMarkDrawingCore(Brush? foreground, bool useFacets, bool forLightBackground)
    {
        var drawing = new DrawingGroup();
        // A transparent 48×48 rectangle fixes the drawing's bounds to the full grid, so images and
        // scaled draws of the mark align the same whatever extent the visible shapes have.
        drawing.Children.Add(new GeometryDrawing(
            Brushes.Transparent,
            null,
            new RectangleGeometry(new Rect(0, 0, MarkExtent, MarkExtent))));

        if (useFacets)
        {
            foreach (var facet in forLightBackground ? LightFacets : DarkFacets)
            {
                var geometry = facet.Geometry;
                var color = facet.Color;
                drawing.Children.Add(new GeometryDrawing(BrandGeometry.Frozen(color), null, geometry));
            }
        }
        else
        {
            // Without a brush, the silhouette is white, matching Foreground's default.
            var brush = foreground ?? Brushes.White;
            // Cloning means the caller's brush is never frozen by this call; the clone takes the
            // brush's current value rather than any running animation.
            var plate = brush.CloneCurrentValue();
            if (!plate.CanFreeze)
            {
                // A brush that cannot freeze, for example one bound to live data, would stop the
                // drawing itself from being frozen, so it is rejected here.
                throw new ArgumentException("The foreground brush must support a frozen mark drawing.", nameof(foreground));
            }

            plate.Freeze();
            drawing.Children.Add(new GeometryDrawing(plate, null, Silhouette));
        }

        // Frozen drawings are stored in static fields and shared across every instance.
        drawing.Freeze();
        return drawing;
    }

    private static object CoerceRevealProgress(DependencyObject _d, object value)
    {
        // A binding may transiently hold NaN while it resolves; NaN reads as the fully revealed
        // mark, and other values are clamped to 0-1.
        var progress = (double)value;
        // For example, -0.2 coerces to 0 and 1.7 to 1.
        return double.IsNaN(progress) ? 1.0 : Math.Clamp(progress, 0, 1);
    }
}
