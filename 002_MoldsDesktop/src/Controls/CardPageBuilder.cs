using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Molds.Desktop.ViewModels;

namespace Molds.Desktop.Controls;

/// <summary>
/// Materializes card pages under a per-slice deadline instead of rebuilding a
/// whole page between two frames. The foreground pump builds the shown page's
/// pending rows at input priority, one short slice per dispatcher turn.
/// Queued warming runs at context-idle priority, backs off while the
/// foreground pump is active, and keeps each bounded slice clear of user input.
/// </summary>
public sealed class CardPageBuilder
{
    public static readonly TimeSpan ForegroundSlice = TimeSpan.FromMilliseconds(8);
    public static readonly TimeSpan BackgroundSlice = TimeSpan.FromMilliseconds(5);
    public static readonly TimeSpan BusyRetry = TimeSpan.FromMilliseconds(250);
    private static readonly DependencyPropertyDescriptor VisibilityDescriptor =
        DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(FrameworkElement));

    private readonly UIElement _layoutRoot;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// The queue is FIFO: the head page is built to completion before later ones start.
    /// </summary>
    private readonly Queue<(CardPageViewModel Page, Func<bool> Prepare, FrameworkElement? Root, Func<bool>? CanBuild)>
        _warmQueue = [];
    private readonly HashSet<FrameworkElement> _heldRoots = [];
    private bool _foregroundActive;
    private bool _foregroundQueued;
    private bool _warmQueued;
    /// <summary>
    /// Starting estimate for the running per-row cost, used before any row has been measured.
    /// </summary>
    private double _millisecondsPerRow = 3;

    public Func<bool> CanWarm { get; set; } = () => true;
    public Func<CardPageViewModel?> ShownPage { get; set; } = () => null;
    public Func<Thickness> HeldRootMargin { get; set; } = () => default;

    public CardPageBuilder(UIElement layoutRoot)
    {
        _layoutRoot = layoutRoot ?? throw new ArgumentNullException(nameof(layoutRoot));
        _dispatcher = layoutRoot.Dispatcher;
    }

    public int RowsBuilt { get; private set; }
    public int SlicesRun { get; private set; }
    public double LongestSliceMilliseconds { get; private set; }
    public double MillisecondsPerRow => _millisecondsPerRow;
    public bool IsWarming => _warmQueue.Count > 0;

    /// <summary>Schedule the visible page's own remaining rows at input
    /// priority. Each slice is bounded, then the same page resumes on the
    /// next dispatcher turn.</summary>
    public void RequestShown()
        => QueueForeground();

    /// <summary>Materialize a page one idle slice at a time.
    /// <paramref name="prepare"/> loads its projections only when idle reaches
    /// it; <paramref name="root"/> is the off-screen element kept hidden at
    /// full width while the page is built.
    /// <paramref name="canBuild"/>, when provided, must prove the queued page
    /// has not been invalidated immediately before that page is materialized.</summary>
    public void Warm(CardPageViewModel page, Func<bool> prepare,
        FrameworkElement? root, Func<bool>? canBuild = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        _warmQueue.Enqueue((page, prepare, root, canBuild));
        QueueWarm(TimeSpan.Zero);
    }

    /// <summary>Run one bounded materialization slice. Test and diagnostic
    /// callers use this directly; normal rendering uses the dispatcher pumps.</summary>
    public int RunSlice(CardPageViewModel page, TimeSpan budget)
    {
        ArgumentNullException.ThrowIfNull(page);
        var watch = Stopwatch.StartNew();
        int built = 0;
        while (page.HasPendingRows)
        {
            double remaining = (budget - watch.Elapsed).TotalMilliseconds;
            if (remaining <= 0) break;
            // The batch aims to fit the remaining budget: 6 ms left at 3 ms per row gives 2 rows.
            // The 0.25 floor and the cap of 24 bound the batch, and at least one row always runs,
            // so a slice can overrun.
            int targetRows = (int)Math.Clamp(
                Math.Floor(remaining / Math.Max(0.25, _millisecondsPerRow)), 1, 24);
            TimeSpan rowStarted = watch.Elapsed;
            int rows = page.MaterializeStep(targetRows);
            // A step that builds nothing ends the slice, so a page that stays pending without
            // progress cannot spin.
            if (rows == 0) break;
            // A queue item's own UI is not arranged by WPF until its next
            // render pass. Its edges must be final before another page's row
            // can take its place inside the cached panel.
            _layoutRoot.UpdateLayout();
            double elapsedMs = (watch.Elapsed - rowStarted).TotalMilliseconds;
            // Moving average with 40% weight on the newest batch: 3 ms before and 8 ms measured
            // gives 5 ms.
            _millisecondsPerRow = 0.6 * _millisecondsPerRow
                + 0.4 * (elapsedMs / rows);
            built += rows;
        }
        RowsBuilt += built;
        SlicesRun++;
        LongestSliceMilliseconds = Math.Max(LongestSliceMilliseconds,
            watch.Elapsed.TotalMilliseconds);
        return built;
    }

    private void QueueForeground()
    {
        // At most one foreground turn is queued at a time, however often it is requested.
        if (_foregroundQueued) return;
        _foregroundQueued = true;
        _dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(RunForeground));
    }

    private void RunForeground()
    {
        _foregroundQueued = false;
        CardPageViewModel? page = ShownPage();
        if (page == null || !page.HasPendingRows)
        {
            // Clearing the flag here releases the warming loop, which backs off while it is set.
            _foregroundActive = false;
            return;
        }
        _foregroundActive = true;
        page.IsRealized = true;
        if (RunSlice(page, ForegroundSlice) == 0)
        {
            _foregroundActive = false;
            return;
        }
        // The next slice goes back through the dispatcher so input and rendering can run between
        // slices.
        QueueForeground();
    }

    private void QueueWarm(TimeSpan delay)
    {
        // At most one warming turn or timer is pending at once.
        if (_warmQueued) return;
        _warmQueued = true;
        if (delay <= TimeSpan.Zero)
        {
            _dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(RunWarm));
            return;
        }
        // One-shot timer: it stops on its first tick, so each retry fires once.
        var timer = new DispatcherTimer(DispatcherPriority.ContextIdle, _dispatcher) { Interval = delay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            RunWarm();
        };
        timer.Start();
    }

    private void RunWarm()
    {
        _warmQueued = false;
        while (_warmQueue.Count > 0)
        {
            // The idle loop arrives at context-idle priority. Honor the
            // caller's predicate too, not just the lower event priority, and
            // back off instead of spinning while the foreground pump is active.
            if (_foregroundActive || !CanWarm())
            {
                QueueWarm(BusyRetry);
                return;
            }

            var item = _warmQueue.Peek();
            // Prepare is only called when the page has no pending rows; false means nothing is
            // left to build and the item is dropped.
            if (!item.Page.HasPendingRows && (item.Prepare == null || !item.Prepare()))
            {
                _warmQueue.Dequeue();
                continue;
            }

            // The root is held before the build so the rows lay out at full width.
            Hold(item.Root);
            // Generation can change between the predicate a caller evaluated
            // and the idle dispatcher turn that reaches this item.
            // Rechecking immediately at the proof boundary prevents one final
            // materialization from being initiated after invalidation.
            if (item.CanBuild != null && !item.CanBuild())
            {
                QueueWarm(BusyRetry);
                return;
            }
            // A slice that builds nothing drops the page, as the foreground pump stops; it is
            // built when shown.
            if (RunSlice(item.Page, BackgroundSlice) == 0 || !item.Page.HasPendingRows)
                _warmQueue.Dequeue();
            if (_warmQueue.Count > 0)
            {
                // Only one slice runs per dispatcher turn, which keeps input responsive between
                // slices.
                QueueWarm(TimeSpan.Zero);
                return;
            }
        }
        // Roots are released only when the queue is empty, so every held root stays hidden until
        // all queued pages are built.
        ReleaseRoots();
    }

    /// <summary>A collapsed warming root is made hidden so layout gives it its
    /// full width, and it keeps <see cref="HeldRootMargin"/> while hidden
    /// until every queued page is built.</summary>
    private void Hold(FrameworkElement? root)
    {
        if (root == null) return;
        if (root.Visibility == Visibility.Collapsed)
        {
            // SetCurrentValue leaves any binding on Visibility in place, so the release can
            // restore it.
            root.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Hidden);
            if (_heldRoots.Add(root))
                VisibilityDescriptor.AddValueChanged(root, OnHeldRootVisibilityChanged);
        }
        // Margin is applied only while the root is still hidden by this builder, never to a root
        // that has already been shown.
        if (!_heldRoots.Contains(root) || root.Visibility != Visibility.Hidden) return;

        // The held root takes the same margin the page uses when it is shown.
        Thickness target = HeldRootMargin();
        if (root.Margin != target)
            root.Margin = target;
    }

    private static void OnHeldRootVisibilityChanged(object? sender, EventArgs e)
    {
        // Once the page is really shown, its own margin takes over again.
        if (sender is FrameworkElement root && root.Visibility == Visibility.Visible)
            root.ClearValue(FrameworkElement.MarginProperty);
    }

    private void ReleaseRoots()
    {
        foreach (FrameworkElement root in _heldRoots)
        {
            VisibilityDescriptor.RemoveValueChanged(root, OnHeldRootVisibilityChanged);
            root.ClearValue(FrameworkElement.MarginProperty);
            BindingExpressionBase? expression =
                BindingOperations.GetBindingExpressionBase(root, UIElement.VisibilityProperty);
            // A bound visibility is re-read from its source; an unbound root that is still hidden
            // goes back to collapsed.
            if (expression != null)
                expression.UpdateTarget();
            else if (root.Visibility == Visibility.Hidden)
                root.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        }
        _heldRoots.Clear();
    }
}
