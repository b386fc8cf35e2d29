/*
 * Draws a panel background whose top-right corner is cut on a diagonal and whose other three
 * corners are rounded, then optionally a faint clipped silhouette and a one-pixel outline on top.
 * Layout works like a padded decorator: measure and arrange subtract Padding around the single
 * child. Rendering gets the shape from CreateOutline, which is public and static, so callers can
 * build the same geometry. Padding is registered to trigger a remeasure and each other property a
 * redraw when it changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Molds.Desktop.Controls;

/// <summary>Renders a chamfered technical panel and its silhouette watermark.</summary>
public sealed class FacetPanel : Decorator
{
    public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(FacetPanel), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register(nameof(BorderBrush), typeof(Brush), typeof(FacetPanel), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CutProperty = DependencyProperty.Register(nameof(Cut), typeof(double), typeof(FacetPanel), new FrameworkPropertyMetadata(22d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(FacetPanel), new FrameworkPropertyMetadata(10d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PaddingProperty = DependencyProperty.Register(nameof(Padding), typeof(Thickness), typeof(FacetPanel), new FrameworkPropertyMetadata(new Thickness(24), FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty ShowWatermarkProperty = DependencyProperty.Register(nameof(ShowWatermark), typeof(bool), typeof(FacetPanel), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Built once and shared by every FacetPanel instance.
    /// </summary>
    private static readonly Geometry Watermark = BrandGeometry.CreateSilhouette();

    public Brush? Background
    {
        get => (Brush?)GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public Brush? BorderBrush
    {
        get => (Brush?)GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    public double Cut
    {
        get => (double)GetValue(CutProperty);
        set => SetValue(CutProperty, value);
    }

    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public Thickness Padding
    {
        get => (Thickness)GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }

    public bool ShowWatermark
    {
        get => (bool)GetValue(ShowWatermarkProperty);
        set => SetValue(ShowWatermarkProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        Thickness padding = Padding;
        double horizontal = padding.Left + padding.Right;
        double vertical = padding.Top + padding.Bottom;
        if (Child is null)
        {
            // With no child the panel still asks for its padding: 48 by 48 with the default 24 on
            // each side.
            return new Size(horizontal, vertical);
        }
        // Clamped at zero, so padding larger than the offered space never passes a negative size
        // to the child.
        Child.Measure(new Size(Math.Max(0, constraint.Width - horizontal), Math.Max(0, constraint.Height - vertical)));
        return new Size(Child.DesiredSize.Width + horizontal, Child.DesiredSize.Height + vertical);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        Thickness padding = Padding;
        Child?.Arrange(new Rect(
            padding.Left,
            padding.Top,
            Math.Max(0, arrangeSize.Width - padding.Left - padding.Right),
            Math.Max(0, arrangeSize.Height - padding.Top - padding.Bottom)));
        return arrangeSize;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        double width = ActualWidth;
        double height = ActualHeight;
        // Too small to hold the half-pixel inset outline, so nothing is drawn.
        if (width <= 2 || height <= 2)
        {
            return;
        }

        // The half-pixel inset centres the one-pixel pen on whole pixels, and the same outline
        // serves for the fill, the clip and the border.
        Geometry outline = CreateOutline(new Rect(0.5, 0.5, width - 1, height - 1), CornerRadius, Cut);
        drawingContext.DrawGeometry(Background, null, outline);

        if (ShowWatermark)
        {
            double size = height * 1.15;
            drawingContext.PushClip(outline);
            drawingContext.PushOpacity(0.045);
            // The symbol is scaled so SymbolExtent maps to 1.15 times the panel height, and its
            // origin is placed 0.62 and 0.86 of that size left of and above the bottom-right
            // corner; the clip trims whatever falls outside the outline.
            drawingContext.PushTransform(new MatrixTransform(new Matrix(size / BrandGeometry.SymbolExtent, 0, 0, size / BrandGeometry.SymbolExtent, width - size * 0.62, height - size * 0.86)));
            drawingContext.DrawGeometry(Brushes.White, null, Watermark);
            // The three pops undo the transform, opacity and clip in reverse push order, so the
            // border drawn next is neither faded nor moved.
            drawingContext.Pop();
            drawingContext.Pop();
            drawingContext.Pop();
        }

        if (BorderBrush is { } border)
        {
            // Drawn last, so the stroke lies over both the fill and the watermark.
            drawingContext.DrawGeometry(null, new Pen(border, 1), outline);
        }
    }

    public static Geometry CreateOutline(Rect bounds, double radius, double cut)
    {
        // Radius is capped at half the shorter side, and cut is capped so the top edge and
        // diagonal fit. For a 40 by 30 box the radius stays 10, and cut 22 drops to min(30 - 10,
        // (40 - 10) / 2) = 15.
        radius = Math.Max(0, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2));
        cut = Math.Max(0, Math.Min(cut, Math.Min(bounds.Height - radius, (bounds.Width - radius) / 2)));
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            double left = bounds.Left, top = bounds.Top, right = bounds.Right, bottom = bounds.Bottom;
            context.BeginFigure(new Point(left + radius, top), true, true);
            // The top edge stops at twice the cut from the right, so the chamfer runs two units
            // across for each unit down.
            context.LineTo(new Point(right - cut * 2, top), true, true);
            context.LineTo(new Point(right, top + cut), true, true);
            context.LineTo(new Point(right, bottom - radius), true, true);
            // Clockwise arcs of the clamped radius round the bottom-right, bottom-left and
            // top-left corners; the last arc ends at the start point, and the figure is closed and
            // filled.
            context.ArcTo(new Point(right - radius, bottom), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, true);
            context.LineTo(new Point(left + radius, bottom), true, true);
            context.ArcTo(new Point(left, bottom - radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, true);
            context.LineTo(new Point(left, top + radius), true, true);
            context.ArcTo(new Point(left + radius, top), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, true);
        }
        // Freezing makes the returned geometry read-only and usable from any thread.
        geometry.Freeze();
        return geometry;
    }
}
