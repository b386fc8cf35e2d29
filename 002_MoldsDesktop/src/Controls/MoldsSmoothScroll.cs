using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Molds.Desktop.Controls;

/// <summary>
/// Attached smooth wheel scrolling for ScrollViewers. A wheel notch moves the target offset
/// and the viewport follows it with exponential settling, driven from
/// CompositionTarget.Rendering. Keyboard input, presses on a scroll bar, bring-into-view
/// requests, unloading and hiding stop the glide.
/// </summary>
public static class MoldsSmoothScroll
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled",
        typeof(bool),
        typeof(MoldsSmoothScroll),
        new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Per-scroller glide state is created lazily on the first wheel notch that is accepted.
    /// </summary>
    private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State",
        typeof(ScrollState),
        typeof(MoldsSmoothScroll),
        new PropertyMetadata(null));

    /// <summary>
    /// Exponential damping rate: the remainder shrinks by a factor of 0.001 every
    /// 1 / <see cref="Sharpness"/> seconds.
    /// </summary>
    public const double Sharpness = 3.2;

    /// <summary>
    /// The residue, in device-independent pixels, within which the animation lands on its
    /// target and stops ticking.
    /// </summary>
    public const double SettleDistance = 0.5;

    /// <summary>
    /// A wheel line in device-independent pixels.
    /// </summary>
    public const double LineHeight = 16;

    /// <summary>
    /// The largest time ever stepped as one frame.
    /// </summary>
    private const double MaximumFrameSeconds = 0.05;

    /// <summary>
    /// Only scrollers that are gliding are listed here, and the Rendering handler stays subscribed
    /// only while the list is not empty.
    /// </summary>
    private static readonly List<ScrollState> Active = [];
    /// <summary>
    /// This transform is never shown; it is animated only so that frames keep coming.
    /// </summary>
    private static readonly TranslateTransform Pacer = new();
    private static bool _subscribed;
    private sealed class ScrollState
    {
        private readonly ScrollViewer _scroller;

        private TimeSpan? _lastFrame;

        private double _position;

        public ScrollState(ScrollViewer scroller) => _scroller = scroller;

        public bool IsAnimating { get; private set; }

        public double Target { get; set; }

        public double Applied { get; private set; }

        public void Start(double target)
        {
            Target = target;
            if (IsAnimating)
            {
                return;
            }
            IsAnimating = true;
            // A glide that starts from rest picks up from the live offset; one already running
            // keeps its position and only changes target.
            _position = _scroller.VerticalOffset;
            Applied = _position;
            _lastFrame = null;
            Track(this, true);
        }

        public void Stop()
        {
            if (!IsAnimating)
            {
                return;
            }
            IsAnimating = false;
            // Once stopped, the target is reset to the live offset so a later GetTargetOffset or
            // notch does not build on a stale goal.
            Target = _scroller.VerticalOffset;
            Track(this, false);
        }

        public void Tick(TimeSpan frame)
        {
            if (!IsAnimating)
            {
                return;
            }

            // A scroller out of sight, or with motion turned off, lands at once.
            if (!_scroller.IsVisible || !MoldsMotion.CanAnimate)
            {
                Land(Target);
                return;
            }

            var previous = _lastFrame;
            // The timestamp is cleared on each Start, so a run that resumes after a pause does not
            // step across the whole idle gap.
            if (previous is not { } then)
            {
                _lastFrame = frame;

                // The first frame of a run has no previous timestamp; it steps one
                // nominal 120 Hz frame.
                Step(1.0 / 120);
                return;
            }

            // A timestamp that does not move forward is skipped.
            if (frame <= then)
            {
                return;
            }
            _lastFrame = frame;
            Step((frame - then).TotalSeconds);
        }

        public void Advance(double seconds) => Step(seconds);

        private void Step(double seconds)
        {
            // The range is clamped again on every step, since content can grow or shrink while a
            // glide runs.
            Target = Math.Clamp(Target, 0, Math.Max(0, _scroller.ScrollableHeight));
            // Each step covers a fixed fraction of what remains. At 1/120 s the factor is 1 -
            // 0.001^(3.2/120), about 0.17.
            _position += (Target - _position) * StepFactor(seconds);
            // Within half a pixel the glide snaps to the target, so it ends after a finite number
            // of frames instead of creeping forever.
            if (Math.Abs(Target - _position) < SettleDistance)
            {
                Land(Target);
                return;
            }
            Apply(_position);
        }

        private void Land(double offset)
        {
            Apply(offset);
            IsAnimating = false;
            Track(this, false);
        }

        private void Apply(double offset)
        {
            Applied = offset;

            // Without content scrolling the template's presenter is scrolled directly.
            if (!_scroller.CanContentScroll
                && _scroller.Template?.FindName("PART_ScrollContentPresenter", _scroller) is IScrollInfo presenter)
            {
                presenter.SetVerticalOffset(offset);
                return;
            }
            _scroller.ScrollToVerticalOffset(offset);
        }
    }

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Whether any scroller is currently gliding.
    /// </summary>
    public static bool IsAnyAnimating => Active.Count > 0;

    /// <summary>
    /// The fraction of the remaining distance covered across one frame of the given length,
    /// capped at <see cref="MaximumFrameSeconds"/>. A zero or negative interval covers none.
    /// </summary>
    public static double StepFactor(double seconds) =>
        seconds > 0 ? 1.0 - Math.Pow(0.001, Math.Min(seconds, MaximumFrameSeconds) * Sharpness) : 0;

    /// <summary>
    /// The distance, in device-independent pixels, of a single wheel notch: the system's
    /// wheel lines (at least one) times <see cref="LineHeight"/>, or one viewport, at least a
    /// line high, when the system scrolls by pages.
    /// </summary>
    public static double NotchDistance(int wheelScrollLines, double viewportHeight) =>
        wheelScrollLines >= 0 ? Math.Max(1, wheelScrollLines) * LineHeight : Math.Max(LineHeight, viewportHeight);

    public static bool GetIsAnimating(ScrollViewer scroller) =>
        scroller.GetValue(StateProperty) is ScrollState state && state.IsAnimating;

    /// <summary>
    /// The offset a glide is travelling towards, or the current offset when none is.
    /// </summary>
    public static double GetTargetOffset(ScrollViewer scroller) =>
        scroller.GetValue(StateProperty) is ScrollState state && state.IsAnimating ? state.Target : scroller.VerticalOffset;

    /// <summary>
    /// Advances a glide by an exact interval. A no-op for a scroller with nothing in motion.
    /// </summary>
    public static void Advance(ScrollViewer scroller, TimeSpan elapsed)
    {
        ArgumentNullException.ThrowIfNull(scroller);
        if (scroller.GetValue(StateProperty) is ScrollState state && state.IsAnimating)
        {
            state.Advance(elapsed.TotalSeconds);
        }
    }

    public static void Stop(ScrollViewer scroller)
    {
        if (scroller.GetValue(StateProperty) is ScrollState state)
        {
            state.Stop();
        }
    }

    /// <summary>
    /// Adds a wheel delta to the scroller's target, joining any glide in flight. Returns false
    /// when motion is off, the delta is zero or the scroller cannot scroll at all.
    /// </summary>
    public static bool AddWheelDelta(ScrollViewer scroller, int delta)
    {
        ArgumentNullException.ThrowIfNull(scroller);
        if (!MoldsMotion.CanAnimate || delta == 0 || scroller.ScrollableHeight <= 0)
        {
            return false;
        }

        var state = Ensure(scroller);
        // Joining a glide in flight builds on its target, not the current offset, so quick notches
        // add up instead of restarting from where the viewport happens to be.
        var from = state.IsAnimating ? state.Target : scroller.VerticalOffset;
        // A standard wheel notch reports a delta of 120, so a delta of 240 is two notches and a
        // finer device can give a fraction of one.
        var notches = delta / 120.0;
        // A positive delta scrolls up, so it lowers the offset. With three wheel lines one notch
        // is 3 * 16 = 48 pixels.
        var target = from - notches * NotchDistance(SystemParameters.WheelScrollLines, scroller.ViewportHeight);
        var clamped = Math.Clamp(target, 0, scroller.ScrollableHeight);
        // Landing within 0.01 of where the scroller already sits means there is nothing to move,
        // and no glide is started.
        if (!state.IsAnimating && Math.Abs(clamped - scroller.VerticalOffset) < 0.01)
        {
            // A notch the scroller cannot take is still consumed as a wheel scroll.
            return true;
        }

        state.Start(clamped);
        return true;
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer scroller)
        {
            return;
        }
        // Handlers are always detached first, so setting true twice never subscribes twice.
        scroller.PreviewMouseWheel -= OnPreviewMouseWheel;
        scroller.ScrollChanged -= OnScrollChanged;
        scroller.PreviewKeyDown -= OnPreviewKeyDown;
        scroller.PreviewMouseDown -= OnPreviewMouseDown;
        scroller.RemoveHandler(FrameworkElement.RequestBringIntoViewEvent, new RequestBringIntoViewEventHandler(OnRequestBringIntoView));
        scroller.Unloaded -= OnUnloaded;
        scroller.IsVisibleChanged -= OnIsVisibleChanged;
        if (e.NewValue is true)
        {
            scroller.PreviewMouseWheel += OnPreviewMouseWheel;
            scroller.ScrollChanged += OnScrollChanged;
            scroller.PreviewKeyDown += OnPreviewKeyDown;
            scroller.PreviewMouseDown += OnPreviewMouseDown;
            // handledEventsToo is true, so bring-into-view requests a child has already handled
            // still stop the glide.
            scroller.AddHandler(FrameworkElement.RequestBringIntoViewEvent, new RequestBringIntoViewEventHandler(OnRequestBringIntoView), true);
            scroller.Unloaded += OnUnloaded;
            scroller.IsVisibleChanged += OnIsVisibleChanged;
            return;
        }
        // Turning the behaviour off stops any glide in flight, so nothing keeps being ticked for a
        // scroller that has opted out.
        Stop(scroller);
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var scroller = (ScrollViewer)sender;
        if (e.Handled
            || Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            || NestedScrollerTakesWheel(e.OriginalSource as DependencyObject, scroller, e.Delta))
        {
            return;
        }
        if (AddWheelDelta(scroller, e.Delta))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Whether a nested element inside this scroller takes the wheel: a combo box that is
    /// open or holds keyboard focus, or a nested scroller that can still move in the delta's
    /// direction. A nested scroller at its travel limit hands the wheel on.
    /// </summary>
    private static bool NestedScrollerTakesWheel(DependencyObject? source, ScrollViewer page, int delta)
    {
        for (var node = source; node is not null && node != page; node = Parent(node))
        {
            if (node is ComboBox { IsDropDownOpen: true } or ComboBox { IsKeyboardFocusWithin: true })
            {
                return true;
            }
            if (node is ScrollViewer nested && nested.ScrollableHeight > 0)
            {
                // A positive delta moves up, so a nested scroller already at offset 0 can take no
                // more and passes the wheel on.
                var atLimit = delta > 0 ? nested.VerticalOffset <= 0 : nested.VerticalOffset >= nested.ScrollableHeight;
                if (!atLimit)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static DependencyObject? Parent(DependencyObject element) =>
        (element is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : null)
        ?? LogicalTreeHelper.GetParent(element);

    private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only a change on the scroller itself, and only while it is gliding.
        if (!ReferenceEquals(e.OriginalSource, sender))
        {
            return;
        }
        if (sender is not ScrollViewer scroller || scroller.GetValue(StateProperty) is not ScrollState state || !state.IsAnimating)
        {
            return;
        }

        // An offset this class did not apply means something else scrolled; the glide yields.
        if (Math.Abs(scroller.VerticalOffset - state.Applied) > 0.75)
        {
            state.Stop();
            return;
        }

        // The scrollable range can shrink below a target already in flight.
        if (state.Target > scroller.ScrollableHeight)
        {
            state.Target = scroller.ScrollableHeight;
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e) => Stop((ScrollViewer)sender);

    private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }
        for (var node = source; node is not null && node != sender; node = Parent(node))
        {
            if (node is ScrollBar)
            {
                Stop((ScrollViewer)sender);
                return;
            }
        }
    }

    private static void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) =>
        Stop((ScrollViewer)sender);

    private static void OnUnloaded(object sender, RoutedEventArgs e) => Stop((ScrollViewer)sender);

    private static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true)
        {
            Stop((ScrollViewer)sender);
        }
    }

    private static ScrollState Ensure(ScrollViewer scroller)
    {
        if (scroller.GetValue(StateProperty) is not ScrollState state)
        {
            state = new ScrollState(scroller);
            scroller.SetValue(StateProperty, state);
        }
        return state;
    }

    private static void OnRendering(object? sender, EventArgs e)
    {
        // A Rendering event without RenderingEventArgs falls back to the tick count, so frame
        // times always move forward.
        var frame = e is RenderingEventArgs eventArgs
            ? eventArgs.RenderingTime
            : TimeSpan.FromTicks(Environment.TickCount64 * TimeSpan.TicksPerMillisecond);
        // A snapshot is iterated because Tick can land a glide and take it out of Active.
        foreach (var state in Active.ToArray())
        {
            state.Tick(frame);
        }
    }

    private static void Track(ScrollState state, bool active)
    {
        if (active)
        {
            if (!Active.Contains(state))
            {
                Active.Add(state);
            }
            if (!_subscribed)
            {
                CompositionTarget.Rendering += OnRendering;

                // A repeating animation keeps frames coming while any glide runs.
                Pacer.BeginAnimation(
                    TranslateTransform.XProperty,
                    MoldsMotion.AtFrameRate(new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1))
                    {
                        RepeatBehavior = RepeatBehavior.Forever,
                    }));
                _subscribed = true;
            }
            return;
        }

        Active.Remove(state);
        if (Active.Count == 0 && _subscribed)
        {
            CompositionTarget.Rendering -= OnRendering;
            Pacer.BeginAnimation(TranslateTransform.XProperty, null);
            _subscribed = false;
        }
    }
}
