/*
 * Draws a small percentage chart in a WPF element: three faint guide lines at top, middle and
 * bottom, then the samples as dots joined by line segments, with the newest dot enlarged. Both
 * dependency properties are marked AffectsRender, so assigning a new sample list or brush redraws
 * the trace.
 */
using System.Windows;
using System.Windows.Media;

namespace Molds.Desktop.Controls;

public sealed class SignalTrace : FrameworkElement
{
    public static readonly DependencyProperty SamplesProperty = DependencyProperty.Register(
        nameof(Samples),
        typeof(IReadOnlyList<double?>),
        typeof(SignalTrace),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground),
        typeof(Brush),
        typeof(SignalTrace),
        new FrameworkPropertyMetadata(Brushes.LightBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<double?>? Samples
    {
        get => (IReadOnlyList<double?>?)GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        double width = ActualWidth;
        double height = ActualHeight;
        // Nothing is drawn before layout gives the element a real size.
        if (width <= 0 || height <= 0) return;

        Pen grid = new(new SolidColorBrush(Color.FromArgb(35, 160, 183, 201)), 1);
        foreach (double level in new[] { 0.0, 0.5, 1.0 })
        {
            double y = 1 + level * (height - 2);
            drawingContext.DrawLine(grid, new Point(0, y), new Point(width, y));
        }

        IReadOnlyList<double?>? samples = Samples;
        if (samples is null || samples.Count == 0) return;
        Pen pen = new(Foreground, 1.7);
        Point? previous = null;
        for (int index = 0; index < samples.Count; index++)
        {
            double? value = samples[index];
            // Null, NaN, infinite or out-of-range values break the line: clearing previous makes
            // the next valid sample start a new segment instead of bridging the gap.
            if (value is null || double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value is < 0 or > 100)
            {
                previous = null;
                continue;
            }

            // X puts the last sample at the right edge with 29 gaps across the width, so 30
            // samples fill it; with 10 samples, index 0 lands at width*20/29. Y maps 0 to height-2
            // and 100 to 2.
            Point point = new(width * (30 - samples.Count + index) / 29.0, height - 2 - value.Value * (height - 4) / 100.0);
            if (previous is { } left) drawingContext.DrawLine(pen, left, point);
            // The newest sample gets a dot of radius 2.7, every other sample radius 1.
            drawingContext.DrawEllipse(Foreground, null, point, index == samples.Count - 1 ? 2.7 : 1, index == samples.Count - 1 ? 2.7 : 1);
            previous = point;
        }
    }
}
