using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Molds.Desktop.Controls;

/// <summary>
/// One indeterminate bar: a brand pulse keeps crossing the same static track.
/// </summary>
public sealed class LoadingSweep : Border
{
    /// <summary>One crossing, end to end.</summary>
    private static readonly TimeSpan SweepDuration = TimeSpan.FromMilliseconds(1400);

    public static readonly DependencyProperty SweepBrushProperty = DependencyProperty.Register(
        nameof(SweepBrush),
        typeof(Brush),
        typeof(LoadingSweep),
        new PropertyMetadata(Brushes.DeepSkyBlue, OnSweepBrushChanged));

    private readonly Border _segment;
    private readonly TranslateTransform _move = new();

    public LoadingSweep()
    {
        Height = 4;
        CornerRadius = new CornerRadius(2);
        // Clipping hides the segment while it sits off either end of the track.
        ClipToBounds = true;
        _segment = new Border
        {
            CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            RenderTransform = _move,
        };
        // Initial fill set here because the change callback fires only when the value changes away
        // from the default.
        _segment.Background = SweepBrush;
        Child = _segment;
        // Visibility and size changes both rebuild the animation, since its start and end points
        // depend on the current width.
        IsVisibleChanged += (_, _) => Restart();
        SizeChanged += (_, _) => Restart();
    }

    public Brush SweepBrush
    {
        get => (Brush)GetValue(SweepBrushProperty);
        set => SetValue(SweepBrushProperty, value);
    }

    /// <summary>True while the element is visible and the animation is actually crossing the track.</summary>
    public bool IsSweeping { get; private set; }

    /// <summary>
    /// Keeps the moving segment's fill in step with <see cref="SweepBrush"/>.
    /// </summary>
    private static void OnSweepBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is LoadingSweep sweep)
        {
            sweep._segment.Background = (Brush)e.NewValue;
        }
    }

    private void Restart()
    {
        var width = ActualWidth;
        // Clamped to at least 48 dp so the bar is never a featureless flat line between laps.
        _segment.Width = Math.Max(48, width * 0.28);

        // Hidden, zero-width or motion-disabled: the animation is cleared so the local X value
        // takes effect again.
        if (!IsVisible || width <= 0 || !MoldsMotion.CanAnimate)
        {
            // Park the thumb in the centre of the track instead of freezing it mid-stride.
            _move.BeginAnimation(TranslateTransform.XProperty, null);
            // Clamped at 0 so a track narrower than the 48 dp minimum segment leaves the segment
            // at the left edge.
            _move.X = Math.Max(0, (width - _segment.Width) / 2);
            IsSweeping = false;
            return;
        }

        // Starts fully off the left edge and ends just past the right edge, so every lap enters
        // and leaves out of view.
        var animation = new DoubleAnimation(-_segment.Width, width, SweepDuration)
        {
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
        };
        _move.BeginAnimation(TranslateTransform.XProperty, MoldsMotion.AtFrameRate(animation));
        IsSweeping = true;
    }
}
