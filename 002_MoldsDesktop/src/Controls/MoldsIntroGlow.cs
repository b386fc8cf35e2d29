/*
 * Sizes and renders the intro glow layer, delegating the drawing itself to
 * MoldsIntroMark.DrawEmission. Its box is MoldsIntroMark.NaturalWidth wide and
 * BrandGeometry.SymbolExtent high, scaled uniformly and centered the same way MoldsBrand fits its
 * mark. The three inputs are coerced dependency properties, and any change to them triggers a
 * re-render.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Molds.Desktop.Controls;

/// <summary>
/// Draws the launch intro's emission around the mark, scaled uniformly and centered in the
/// control with the intro mark's proportions.
/// </summary>
public sealed class MoldsIntroGlow : FrameworkElement
{
    /// <summary>
    /// The intro's progress, coerced into the unit interval.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(
            nameof(Progress),
            typeof(double),
            typeof(MoldsIntroGlow),
            new FrameworkPropertyMetadata(1.0,
                FrameworkPropertyMetadataOptions.AffectsRender,
                propertyChangedCallback: null,
                coerceValueCallback: static (_, value) => BrandIntroTimeline.Clamp01((double)value)));

    /// <summary>The idle phase's elapsed seconds; non-finite values coerce to 0 and negatives to 0.</summary>
    public static readonly DependencyProperty IdleTimeProperty =
        DependencyProperty.Register(
            nameof(IdleTime),
            typeof(double),
            typeof(MoldsIntroGlow),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender,
                propertyChangedCallback: null,
                coerceValueCallback: static (_, value) => value is double d && double.IsFinite(d) ? Math.Max(0, d) : 0.0));

    /// <summary>
    /// The ambient glow level, coerced into [0,1].
    /// </summary>
    public static readonly DependencyProperty AmbientProperty =
        DependencyProperty.Register(
            nameof(Ambient),
            typeof(double),
            typeof(MoldsIntroGlow),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender,
                propertyChangedCallback: null,
                coerceValueCallback: static (_, value) => BrandIntroTimeline.Clamp01((double)value)));

    public MoldsIntroGlow()
    {
        // The glow is purely visual, so clicks and focus pass to whatever lies beneath it.
        IsHitTestVisible = false;
        Focusable = false;
    }

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public double IdleTime
    {
        get => (double)GetValue(IdleTimeProperty);
        set => SetValue(IdleTimeProperty, value);
    }

    public double Ambient
    {
        get => (double)GetValue(AmbientProperty);
        set => SetValue(AmbientProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Infinite axes count as scale 1, so with one unbounded axis the element never exceeds its
        // natural box; it can grow only when both axes are bounded.
        var scale = Math.Min(
            double.IsInfinity(availableSize.Width) ? 1 : availableSize.Width / MoldsIntroMark.NaturalWidth,
            double.IsInfinity(availableSize.Height) ? 1 : availableSize.Height / BrandGeometry.SymbolExtent);
        return new Size(MoldsIntroMark.NaturalWidth * scale, BrandGeometry.SymbolExtent * scale);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Skipping zero size avoids a zero scale transform.
        if (RenderSize.Width <= 0 || RenderSize.Height <= 0) return;

        // Uniform fit to the tighter axis; the offsets below split the leftover space evenly so
        // the box stays centered.
        var scale = Math.Min(
            RenderSize.Width / MoldsIntroMark.NaturalWidth,
            RenderSize.Height / BrandGeometry.SymbolExtent);
        drawingContext.PushTransform(new MatrixTransform(
            scale,
            0,
            0,
            scale,
            (RenderSize.Width - (MoldsIntroMark.NaturalWidth * scale)) / 2,
            (RenderSize.Height - (BrandGeometry.SymbolExtent * scale)) / 2));
        // Draws in unscaled units inside the pushed transform. The element and the current scale
        // are passed to DevicePixel, and its result goes to DrawEmission along with the three
        // coerced inputs.
        MoldsIntroMark.DrawEmission(drawingContext, Progress, IdleTime, Ambient, MoldsIntroMark.DevicePixel(this, scale));
        // Pops the fit transform so later drawing on this context is unaffected.
        drawingContext.Pop();
    }
}
