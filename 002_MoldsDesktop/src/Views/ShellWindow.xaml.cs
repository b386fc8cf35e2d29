/*
 * Runs the main shell window: a startup identity intro, a floating hint that counts unapplied
 * tweak rows below the visible part of a page, and gating for keyboard focus, Escape and title
 * chrome while dialogs are open. It also schedules progressive card-page building and warm-up once
 * input is quiet, and refuses to close while work is running. The constructor wires input and
 * lifetime events, and OnShellLoaded attaches the view model, then starts the intro. The intro is
 * drawn on an IntroRenderThread when one can start; otherwise, or when that thread hands over or
 * fails, it is driven from CompositionTarget.Rendering on the UI thread. FinishIdentityIntro tears
 * down either path and restores the final visuals. The hint keeps a per-scroller cache of rows and
 * shields, and PropertyChanged subscriptions are dropped whenever that cache is invalidated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Molds.Desktop.Controls;
using Molds.Desktop.Services;
using Molds.Desktop.ViewModels;
using Molds.Contracts.Presentation;

namespace Molds.Desktop.Views
{
    public partial class ShellWindow : Window
    {
        /// <summary>
        /// A row counts as below the fold when its top plus the smaller of this depth and half its
        /// height passes the viewport bottom. A click on the hint scrolls the target row to this
        /// distance below the viewport top.
        /// </summary>
        public const double NotAppliedHintRevealDepth = 24d;
        /// <summary>
        /// QueueNotAppliedHint restarts the timer on each call, so a burst of changes produces one
        /// recount this long after the last change.
        /// </summary>
        private static readonly TimeSpan NotAppliedHintDelay = TimeSpan.FromMilliseconds(160);
        /// <summary>
        /// Created in AttachAccount; until then QueueNotAppliedHint does nothing.
        /// </summary>
        private DispatcherTimer? _notAppliedHintTimer;
        /// <summary>
        /// The page scroller the hint last measured. It is cleared on navigation and refreshed by
        /// scroll events or by a search of the visual tree.
        /// </summary>
        private ScrollViewer? _notAppliedHintScroller;
        /// <summary>
        /// The topmost counted row; NotAppliedHint_Click scrolls to it.
        /// </summary>
        private FrameworkElement? _notAppliedHintTarget;
        /// <summary>
        /// The scroller that _notAppliedRows and _notAppliedShields were collected from; a
        /// different scroller forces them to be collected again.
        /// </summary>
        private ScrollViewer? _notAppliedRowsScroller;
        private List<(FrameworkElement Row, TweakCardViewModel Card)>? _notAppliedRows;
        private List<FrameworkElement>? _notAppliedShields;
        /// <summary>
        /// Starts at -1 so the first non-zero count always writes the label. A zero count sets it
        /// to 0, so the label is rewritten when the hint reappears.
        /// </summary>
        private int _notAppliedHintShownCount = -1;

        /// <summary>
        /// Each delay gets its own timer, and all the timers start together, so refreshes fire at
        /// 1.5, 4 and 10 seconds after the first render, not one after another.
        /// </summary>
        internal static readonly TimeSpan[] TaskbarIconRefreshDelays =
        {
            TimeSpan.FromSeconds(1.5),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// These three sizes define the band used by OverlapsHintBand: the pill's bottom margin,
        /// the extra clearance around it, and the pill height used when the real one is not yet
        /// measured.
        /// </summary>
        public const double NotAppliedHintBottomMargin = 22d;
        public const double NotAppliedHintClearance = 10d;
        public const double NotAppliedHintEstimatedHeight = 34d;
        private MoldsTaskbarIdentity.WindowIcons? _taskbarIcons;
        private int _taskbarIconRefreshes;
        private bool _taskbarIconRefreshScheduled;
        /// <summary>
        /// Height of the intro mark host; its width comes from MoldsIntroMark.AspectRatio, and the
        /// start pose's scale is TitleBrand height divided by this value.
        /// </summary>
        private const double IntroStageHeight = 112d;
        /// <summary>
        /// Set while code assigns IsChecked on the two animation checkboxes, so their Changed
        /// handlers return early instead of writing the value back to preferences.
        /// </summary>
        private bool _showingPreferences;
        private readonly DesktopPreferences _preferences = DesktopPreferences.Load();
        private ShellViewModel? _identityIntroViewModel;
        private bool _introFrameSubscribed;
        private bool _introPreview;
        /// <summary>
        /// Becomes true once a scan or background inventory has been seen, and stays true, so
        /// ReadIntroLoad moves past the "Starting up" stage.
        /// </summary>
        private bool _introSawStartupScan;
        private bool _introStartupReady;
        private double _introLastFrame;
        private double _introNextFrame;
        /// <summary>
        /// Eased load fraction shown on the intro, from 0 to 1.
        /// </summary>
        private double _introLoadShown;
        private long _introStart;
        /// <summary>
        /// Positive infinity means hand-off has not begun; elapsed minus infinity is negative
        /// infinity, so the finish test in OnIntroFrame cannot pass until a real start is stored.
        /// </summary>
        private double _introHandoffStart = double.PositiveInfinity;
        /// <summary>
        /// NaN means the next Rendering frame anchors its rendering time against the stopwatch.
        /// </summary>
        private double _introTimeOrigin = double.NaN;
        private IntroPose _introPose;
        private string _introLoadCaption = string.Empty;
        private IntroRenderThread? _introThread;
        private bool _startupInitializationTracked;
        /// <summary>
        /// Stays null after ExpectStartupInitialization until TrackStartupInitialization supplies
        /// the task, so startup counts as incomplete in between.
        /// </summary>
        private Task? _startupInitialization;
        private bool _introAwaitsStartup;
        /// <summary>
        /// Updated after every processed input. CanWarmCardPages needs 300 ms of quiet before
        /// warming.
        /// </summary>
        private long _lastInputTimestamp = Stopwatch.GetTimestamp();
        private IInputElement? _dialogReturnFocus;
        private CardPageBuilder? _cardPageBuilder;
        private bool _cardPageWarmupStarted;
        private static readonly TimeSpan CardPageWarmupInputQuiet = TimeSpan.FromMilliseconds(300);
        private bool _shellClosed;
        /// <summary>
        /// The monitor handle last used to sample the frame rate; moves within the same monitor
        /// skip re-sampling.
        /// </summary>
        private nint _motionMonitor;

        public ShellWindow()
        {
            InitializeComponent();
            // The checkboxes are seeded from saved preferences with the guard raised, so their
            // Changed handlers do not save the same values again.
            _showingPreferences = true;
            IntroWithoutWindowsAnimations.IsChecked = _preferences.PlayIntroWithoutWindowsAnimations;
            MotionWithoutWindowsAnimations.IsChecked = _preferences.PlayMotionWithoutWindowsAnimations;
            _showingPreferences = false;
            // The field stays settable after launch -- the Account toggle flips it at runtime,
            // and behavior only reads it at a motion's next start -- but this is the sole
            // launch-time seeding point: it precedes the Loaded hook, so nothing reads a reset.
            MoldsMotion.PlaysWithoutWindowsAnimations = _preferences.PlayMotionWithoutWindowsAnimations;
            Loaded += OnShellLoaded;
            Closed += OnShellClosed;
            PreviewMouseDown += OnEntryMouseDown;
            PreviewMouseWheel += OnEntryMouseWheel;
            PreviewKeyDown += OnEntryKeyDown;
            // FocusHygiene gets the root element and two predicates that pick out search boxes and
            // disclosure toggle bars by reference or by shared style resource.
            FocusHygiene.Attach(this, WindowLayerRoot, IsFocusReleasingSearchBox, IsFocusReleasingDisclosureBar);
            // Keeps focus on the execution dialog's Continue button once it becomes enabled; see
            // OnExecutionContinueEnabledChanged.
            ExecutionContinue.IsEnabledChanged += OnExecutionContinueEnabledChanged;
        }

        /// <summary>
        /// A box matches when it is the global search box itself or uses the same
        /// SearchTextBoxStyle resource instance.
        /// </summary>
        private bool IsFocusReleasingSearchBox(TextBox box)
            => ReferenceEquals(box, GlobalSearchBox)
                || ReferenceEquals(box.Style, TryFindResource("SearchTextBoxStyle"));

        private bool IsFocusReleasingDisclosureBar(ButtonBase button)
            => button is ToggleButton && ReferenceEquals(button.Style, TryFindResource("MoldsDisclosureBarStyle"));

        /// <summary>
        /// The caller passes RenderCapability.Tier shifted right by 16, which gives WPF's rendering
        /// tier; tier 0 means no hardware acceleration, so the intro is skipped.
        /// </summary>
        public static bool ShouldAnimateIdentity(bool clientAreaAnimation, bool highContrast, int renderingTier)
        {
            return clientAreaAnimation && !highContrast && renderingTier > 0;
        }

        /// <summary>
        /// Any open dialog or menu, running operation, or pending recovery keeps the identity intro
        /// from starting or ends it.
        /// </summary>
        public static bool ShouldDismissIdentity(
            bool hasDialog,
            bool hasActiveOperation,
            bool recoveryRequired) => hasDialog || hasActiveOperation || recoveryRequired;

        /// <summary>
        /// Closing waits when the workflow forbids it or when any of the three busy flags is set.
        /// OnClosing and the runtime-protection close share this rule.
        /// </summary>
        public static bool ShouldDeferClosing(
            bool workflowAllowsClose,
            bool nvidiaBusy,
            bool gpuBusy,
            bool toolBusy) => !workflowAllowsClose || nvidiaBusy || gpuBusy || toolBusy;

        /// <summary>
        /// Folds every dialog, menu, busy and recovery flag into the three ShouldDismissIdentity
        /// groups. It is false when there is no ShellViewModel.
        /// </summary>
        private bool HasPriorityContent => DataContext is ShellViewModel viewModel
            && ShouldDismissIdentity(
                viewModel.IsDetailsOpen
                || viewModel.IsAdamWarningDialogOpen
                || viewModel.IsExecutionOverlayOpen
                || viewModel.IsGeneralActionConfirmationOpen
                || viewModel.IsGeneralRestoreConfirmationOpen
                || viewModel.IsBenchmarkConsentOpen
                || viewModel.IsApplicationOptimizationLevelSelectorOpen
                || viewModel.IsGpuDriverWarningOpen
                || viewModel.IsGpuDduWarningOpen
                || viewModel.IsNvidiaProfileActionConfirmationOpen
                || viewModel.IsGpuOptimizationConfirmationOpen
                || viewModel.IsGpuOptimizationDetailsOpen
                || viewModel.IsUserMenuOpen,
                viewModel.IsExecutionRunning
                || viewModel.IsLiveBenchmarkRunning
                || viewModel.IsGameModeProcessSessionRunning
                || viewModel.IsGeneralActionBusy
                || viewModel.IsNvidiaProfileOperationBusy
                || viewModel.IsGpuOptimizationOperationBusy
                || viewModel.IsGpuToolBusy
                || viewModel.IsGameModeSetupBusy
                || viewModel.IsGameModePresetBenchmarkActive
                || viewModel.IsExplorerRefreshRunning
                || viewModel.IsGameModeFrameTelemetryRunning
                || viewModel.IsGameModeCompatibilityCheckRunning,
                viewModel.HasGeneralActionRecoveryRequired
                || viewModel.HasPendingGameModeRecovery
                || viewModel.ShowNvidiaProfileRecoveryWarning
                || viewModel.IsExecutionRecoveryRequired);

        private void OnShellLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes at once, so attaching the view model and starting the intro happen only
            // on the first Loaded event.
            Loaded -= OnShellLoaded;
            if (DataContext is ShellViewModel viewModel)
            {
                viewModel.PropertyChanged += OnWorkspaceChanged;
                // Motion is suppressed while a Game Mode process session runs; OnWorkspaceChanged
                // keeps this in step afterwards.
                MoldsMotion.IsSuppressed = viewModel.IsGameModeProcessSessionRunning;
                AttachCardPages(viewModel);
                AttachAccount(viewModel);
                viewModel.SystemPulse.Start();
            }

            // Runs after the view model is attached, so the title chrome reflects any dialog
            // already open, and the intro starts last, after layout and frame rate are in place.
            UpdateModalChrome();
            UpdateMotionFrameRate();
            // A move can put the window on a monitor with another refresh rate;
            // UpdateMotionFrameRate re-samples only when the monitor changed.
            LocationChanged += (_, _) => UpdateMotionFrameRate();
            StartIdentityIntro();
        }

        /// <summary>
        /// Wires the not-applied hint. View model changes and page resizes feed it, and so do
        /// scroll events bubbling from any ScrollViewer inside PageHost. The debounce timer is
        /// created last, so queued requests before this point are dropped.
        /// </summary>
        private void AttachAccount(ShellViewModel viewModel)
        {
            viewModel.Account.AttachPreferences(_preferences);
            viewModel.Account.PropertyChanged += OnAccountChanged;
            // The live metrics get the refresh rate of the display this window is on.
            viewModel.RefreshAccountLiveMetrics(DisplayRefresh.ForWindow(new WindowInteropHelper(this).Handle));
            viewModel.PropertyChanged += OnNotAppliedHintSourceChanged;
            PageHost.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnPageScrollChanged));
            // A resize moves rows relative to the viewport, so the cached rows are dropped and the
            // hint is recounted at once, not debounced.
            PageHost.SizeChanged += (_, _) =>
            {
                InvalidateNotAppliedRows();
                UpdateNotAppliedHint();
            };
            _notAppliedHintTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = NotAppliedHintDelay };
            _notAppliedHintTimer.Tick += (_, _) =>
            {
                // Stopping inside the tick makes the timer one-shot; QueueNotAppliedHint starts it
                // again.
                _notAppliedHintTimer.Stop();
                InvalidateNotAppliedRows();
                UpdateNotAppliedHint();
            };
        }

        private void OnAccountChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not AccountViewModel account)
                return;

            // A null or empty property name means every property may have changed. The pattern
            // binds before &&, so the checkbox is rewritten only when it differs from
            // SmoothTransitions, with the guard raised so the Changed handler does not save it
            // again.
            if (e.PropertyName is null or "" or nameof(AccountViewModel.SmoothTransitions)
                && MotionWithoutWindowsAnimations.IsChecked != account.SmoothTransitions)
            {
                _showingPreferences = true;
                MotionWithoutWindowsAnimations.IsChecked = account.SmoothTransitions;
                _showingPreferences = false;
            }

            // Turning hints on or off recounts after the debounce delay.
            if (e.PropertyName is null or "" or nameof(AccountViewModel.ShowNotAppliedHints))
                QueueNotAppliedHint();
        }

        private void OnNotAppliedHintSourceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // These properties change which page or rows are shown, or whether toggles can be
            // used, so the hint is recounted.
            if (e.PropertyName is nameof(ShellViewModel.SelectedNavigation)
                or nameof(ShellViewModel.SelectedProductAreaSection)
                or nameof(ShellViewModel.SelectedCardFilter)
                or nameof(ShellViewModel.IsGeneralActionBusy)
                or nameof(ShellViewModel.IsScanning))
            {
                // A new page has its own scroller, so the cached one is forgotten and
                // UpdateNotAppliedHint searches again.
                if (e.PropertyName == nameof(ShellViewModel.SelectedNavigation))
                    _notAppliedHintScroller = null;
                QueueNotAppliedHint();
            }
        }

        private void OnPageScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged bubbles up from every nested ScrollViewer; only a visible scroller
            // with the page style drives the hint.
            if (e.OriginalSource is not ScrollViewer scroller || !IsPageScroller(scroller))
                return;

            _notAppliedHintScroller = scroller;
            // A pure offset change keeps the cached rows and only recomputes their positions. A
            // change in extent or viewport, or a different scroller, means rows may have appeared
            // or moved, so they are collected again.
            if (e.ExtentHeightChange != 0d || e.ViewportHeightChange != 0d
                || !ReferenceEquals(_notAppliedRowsScroller, scroller))
                InvalidateNotAppliedRows();
            UpdateNotAppliedHint();
        }

        private void InvalidateNotAppliedRows()
        {
            // Each cached card was subscribed to in UpdateNotAppliedHint. Unsubscribing here stops
            // dropped rows from triggering recounts.
            if (_notAppliedRows is { } rows)
            {
                foreach (var (_, card) in rows)
                    card.PropertyChanged -= OnNotAppliedRowChanged;
            }
            _notAppliedRows = null;
            _notAppliedShields = null;
            _notAppliedRowsScroller = null;
        }

        private void OnNotAppliedRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the properties that IsNotAppliedRow reads, or a change of every property,
            // affect the count.
            if (e.PropertyName is not (null or ""
                or nameof(TweakCardViewModel.ToggleIsOn)
                or nameof(TweakCardViewModel.IsToggleTransitioning)
                or nameof(TweakCardViewModel.CanToggleInteract)
                or nameof(TweakCardViewModel.ShowsPremiumToggle)
                or nameof(TweakCardViewModel.HasRequiredVendorLabel)))
                return;

            // If the card raises the event off the UI thread, the recount is posted to the
            // dispatcher, because it reads visual positions.
            if (Dispatcher.CheckAccess())
                UpdateNotAppliedHint();
            else
                Dispatcher.BeginInvoke(new Action(UpdateNotAppliedHint));
        }

        private void QueueNotAppliedHint()
        {
            if (_notAppliedHintTimer is null)
                return;
            // Stop then Start restarts the interval, so the recount runs 160 ms after the most
            // recent request.
            _notAppliedHintTimer.Stop();
            _notAppliedHintTimer.Start();
        }

        /// <summary>
        /// Matches the page style by resource instance; a hidden scroller never counts.
        /// </summary>
        private bool IsPageScroller(ScrollViewer scroller)
            => scroller.IsVisible && ReferenceEquals(scroller.Style, TryFindResource("PageScrollViewerStyle"));

        /// <summary>
        /// Recomputes the hint. It finds the visible page scroller and, if needed, collects rows
        /// and shields and subscribes to the cards. It then counts not-applied rows below the
        /// viewport. The count stays zero when hints are off, when the page is not a tweak list,
        /// NVIDIA or product area page, when no scroller is found, or when there is nothing to
        /// scroll.
        /// </summary>
        private void UpdateNotAppliedHint()
        {
            var count = 0;
            _notAppliedHintTarget = null;
            if (DataContext is ShellViewModel { Account.ShowNotAppliedHints: true } viewModel
                && (viewModel.IsTweakListPage || viewModel.IsNvidiaPage || viewModel.IsProductAreaPage))
            {
                // A cached scroller is reused while it is visible; otherwise the visual tree under
                // PageHost is searched.
                var scroller = _notAppliedHintScroller is { IsVisible: true } current
                    ? current : FindVisiblePageScroller(PageHost);
                _notAppliedHintScroller = scroller;
                if (scroller is { ScrollableHeight: > 0d })
                {
                    if (_notAppliedRows is null || !ReferenceEquals(_notAppliedRowsScroller, scroller))
                    {
                        InvalidateNotAppliedRows();
                        _notAppliedRows = CollectNotAppliedRows(scroller);
                        _notAppliedShields = CollectHintShields(scroller);
                        _notAppliedRowsScroller = scroller;
                        foreach (var (_, card) in _notAppliedRows)
                            card.PropertyChanged += OnNotAppliedRowChanged;
                    }

                    // The count is recomputed on every call from the cached rows, so toggling a
                    // card needs no new collection.
                    count = CountNotAppliedBelow(scroller, _notAppliedRows, out _notAppliedHintTarget);
                    // A shield under the pill's band hides the hint completely, not just its text.
                    if (count > 0 && IsPillOverShield(_notAppliedShields))
                        count = 0;
                }
            }

            if (count == 0)
            {
                // Resetting to 0 makes the label be written again when a non-zero count returns.
                _notAppliedHintShownCount = 0;
                NotAppliedHint.Visibility = Visibility.Collapsed;
                return;
            }

            if (count != _notAppliedHintShownCount)
            {
                _notAppliedHintShownCount = count;
                NotAppliedHintText.Text = NotAppliedHintLabel(count);
            }

            // The entrance animation plays only on the change from hidden to visible, not on every
            // count change.
            if (NotAppliedHint.Visibility != Visibility.Visible)
            {
                NotAppliedHint.Visibility = Visibility.Visible;
                MoldsMotion.PlayEntrance(NotAppliedHint, null, 6d, MoldsMotion.RevealDuration, MoldsMotion.RevealDuration);
            }
        }

        /// <summary>
        /// A not-applied row has a premium toggle that can be used, is off, is not changing, and
        /// has no required vendor label. A null card fails the pattern.
        /// </summary>
        public static bool IsNotAppliedRow(TweakCardViewModel? card) => card is
        {
            ShowsPremiumToggle: true,
            CanToggleInteract: true,
            ToggleIsOn: false,
            IsToggleTransitioning: false,
            HasRequiredVendorLabel: false
        };

        /// <summary>
        /// For example, 1 gives "1 tweak not applied below" and 3 gives "3 tweaks not applied
        /// below".
        /// </summary>
        public static string NotAppliedHintLabel(int count)
            => count == 1 ? "1 tweak not applied below" : $"{count} tweaks not applied below";

        /// <summary>
        /// Returns every visible row under the scroller's content, whether applied or not;
        /// CountNotAppliedBelow filters them each time.
        /// </summary>
        public static List<(FrameworkElement Row, TweakCardViewModel Card)> CollectNotAppliedRows(ScrollViewer scroller)
        {
            ArgumentNullException.ThrowIfNull(scroller);
            var rows = new List<(FrameworkElement Row, TweakCardViewModel Card)>();
            if (scroller.Content is DependencyObject content)
                CollectRows(content, rows);
            return rows;
        }

        /// <summary>
        /// Depth-first in child order. Invisible subtrees are skipped, and the search does not go
        /// inside an element that presents a TweakCardViewModel, so nested cards are not collected
        /// twice.
        /// </summary>
        private static void CollectRows(DependencyObject parent, List<(FrameworkElement Row, TweakCardViewModel Card)> rows)
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                if (VisualTreeHelper.GetChild(parent, index) is not FrameworkElement { IsVisible: true } child)
                    continue;
                var card = child switch
                {
                    ContentPresenter { Content: TweakCardViewModel presented } => presented,
                    ContentControl { Content: TweakCardViewModel contained } => contained,
                    _ => null
                };
                if (card is not null)
                    rows.Add((child, card));
                else
                    CollectRows(child, rows);
            }
        }

        /// <summary>
        /// Counts rows that are visible, still inside the scroller, not applied and below the
        /// visible bottom. It reports through first the counted row with the smallest top, measured
        /// from the scroller's own origin.
        /// </summary>
        public static int CountNotAppliedBelow(
            ScrollViewer scroller,
            IReadOnlyList<(FrameworkElement Row, TweakCardViewModel Card)> rows,
            out FrameworkElement? first)
        {
            ArgumentNullException.ThrowIfNull(scroller);
            ArgumentNullException.ThrowIfNull(rows);
            first = null;
            var count = 0;
            var firstTop = double.MaxValue;
            foreach (var (row, card) in rows)
            {
                // IsAncestorOf drops cached rows that were detached from this scroller since they
                // were collected.
                if (!row.IsVisible || !IsNotAppliedRow(card) || !scroller.IsAncestorOf(row))
                    continue;
                var top = row.TransformToAncestor(scroller).Transform(new Point(0d, 0d)).Y;
                if (!IsBelowVisibleBottom(top, row.ActualHeight, scroller.ViewportHeight))
                    continue;
                count++;
                if (top < firstTop)
                {
                    firstTop = top;
                    first = row;
                }
            }
            return count;
        }

        /// <summary>
        /// For example, top 500, height 80 and viewport 520 give 500 + min(24, 40) = 524 &gt; 520,
        /// so the row counts. Top 500 with height 30 gives 500 + 15 = 515, so it does not.
        /// </summary>
        public static bool IsBelowVisibleBottom(double top, double height, double viewportHeight)
            => top + Math.Min(NotAppliedHintRevealDepth, Math.Max(0d, height) / 2d) > viewportHeight;

        /// <summary>
        /// Collects visible elements marked with MoldsHintShield's IsShield attached property; the
        /// pill is hidden whenever one of them lies under its band.
        /// </summary>
        public static List<FrameworkElement> CollectHintShields(ScrollViewer scroller)
        {
            ArgumentNullException.ThrowIfNull(scroller);
            var shields = new List<FrameworkElement>();
            if (scroller.Content is DependencyObject content)
                CollectShields(content, shields, 0);
            return shields;
        }

        private static void CollectShields(DependencyObject parent, List<FrameworkElement> shields, int depth)
        {
            // The search stops at a shield, so shields nested inside a shield are not listed
            // separately.
            if (parent is FrameworkElement { IsVisible: true } element && MoldsHintShield.GetIsShield(element))
            {
                shields.Add(element);
                return;
            }
            // The search also stops below depth 48 and at any card row, so shields inside cards
            // are never collected.
            if (depth > 48
                || parent is ContentPresenter { Content: TweakCardViewModel }
                    or ContentControl { Content: TweakCardViewModel })
                return;
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                if (VisualTreeHelper.GetChild(parent, index) is FrameworkElement { IsVisible: true } child)
                    CollectShields(child, shields, depth + 1);
            }
        }

        /// <summary>
        /// For example, page height 700 and no measured pill (so 34) give a band from 700 - 22 - 34
        /// - 10 = 634 to 700 - 22 + 10 = 688. A shield from 600 to 640 overlaps it; one from 690 to
        /// 720 does not.
        /// </summary>
        public static bool OverlapsHintBand(double shieldTop, double shieldBottom, double pageHeight, double pillHeight)
        {
            var pill = pillHeight > 0d ? pillHeight : NotAppliedHintEstimatedHeight;
            var bandBottom = pageHeight - NotAppliedHintBottomMargin + NotAppliedHintClearance;
            var bandTop = pageHeight - NotAppliedHintBottomMargin - pill - NotAppliedHintClearance;
            return shieldBottom > bandTop && shieldTop < bandBottom;
        }

        /// <summary>
        /// Positions are taken relative to PageHost and tested against the band at its bottom. The
        /// pill's ActualHeight is 0 while it is collapsed, so OverlapsHintBand then uses the
        /// estimated height.
        /// </summary>
        private bool IsPillOverShield(IReadOnlyList<FrameworkElement>? shields)
        {
            if (shields is null || shields.Count == 0 || PageHost.ActualHeight <= 0d)
                return false;
            foreach (var shield in shields)
            {
                // Cached shields that are hidden or no longer under PageHost are ignored.
                if (!shield.IsVisible || !PageHost.IsAncestorOf(shield))
                    continue;
                var top = shield.TransformToAncestor(PageHost).Transform(new Point(0d, 0d)).Y;
                if (OverlapsHintBand(top, top + shield.ActualHeight, PageHost.ActualHeight, NotAppliedHint.ActualHeight))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Depth-first search, down to depth 8, for the first visible scroller that has content,
        /// room to scroll, and the application-level PageScrollViewerStyle. Hidden elements are
        /// skipped along with their subtrees.
        /// </summary>
        private static ScrollViewer? FindVisiblePageScroller(DependencyObject parent, int depth = 0)
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                var child = VisualTreeHelper.GetChild(parent, index);
                if (child is UIElement { IsVisible: false })
                    continue;
                if (child is ScrollViewer { ScrollableHeight: > 0d, Content: not null } scroller
                    && System.Windows.Application.Current?.TryFindResource("PageScrollViewerStyle") is { } style
                    && ReferenceEquals(scroller.Style, style))
                    return scroller;
                if (depth < 8 && FindVisiblePageScroller(child, depth + 1) is { } nested)
                    return nested;
            }
            return null;
        }

        private void NotAppliedHint_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless a counted target exists and is still visible.
            if (_notAppliedHintScroller is not { } scroller
                || _notAppliedHintTarget is not { IsVisible: true } target)
                return;
            var top = target.TransformToAncestor(scroller).Transform(new Point(0d, 0d)).Y;
            // Moves the target row to 24 px below the viewport top. For example, offset 300 and
            // target top 650 give 300 + 650 - 24 = 926; an offset below 0 is clamped to 0.
            scroller.ScrollToVerticalOffset(Math.Max(0d, scroller.VerticalOffset + top - NotAppliedHintRevealDepth));
            // After the scroll the count changes, so a recount is queued.
            QueueNotAppliedHint();
        }

        // DWM paces motion, scroll smoothing, and indicator interpolation at the window's monitor
        // rate; a cached value goes stale on mixed-rate multimonitor setups. Re-sampled only when
        // the window is on another monitor -- a same-monitor move cannot change its rate.
        private void UpdateMotionFrameRate()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var monitor = DisplayRefresh.MonitorFor(hwnd);
            // A zero monitor handle never matches a cached handle, so when the monitor can't be
            // found the rate is sampled every time.
            if (monitor != IntPtr.Zero && monitor == _motionMonitor)
                return;
            _motionMonitor = monitor;
            MoldsMotion.FrameRate = DisplayRefresh.ForWindow(hwnd);
        }

        private void AttachCardPages(ShellViewModel viewModel)
        {
            // The builder gets three callbacks: whether warming may run now, which pending page is
            // shown, and the left margin for a held page root.
            _cardPageBuilder = new CardPageBuilder(this)
            {
                CanWarm = CanWarmCardPages,
                ShownPage = FindShownPendingCardPage,
                HeldRootMargin = HeldPageRootMargin
            };
            foreach (var page in viewModel.AllCardPages)
            {
                // Every card page builds its rows in steps, and a change to a page's pending or
                // selected state asks the builder to build the shown page.
                page.BuildsProgressively = true;
                page.PropertyChanged += OnCardPageChanged;
            }
            // A global input hook records the time of the last input for the warm-up quiet check;
            // OnShellClosed removes it, since a static event would otherwise keep the window
            // reachable.
            InputManager.Current.PostProcessInput += OnPostProcessInput;
            // The page shown now is built first; warm-up of the rest then starts if its conditions
            // allow.
            _cardPageBuilder.RequestShown();
            TryStartCardPageWarmup();
        }

        private void OnCardPageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(CardPageViewModel.HasPendingRows)
                or nameof(CardPageViewModel.IsSelected))
            {
                // Building is requested only for a page that is both selected and still has
                // pending rows.
                if (sender is CardPageViewModel { HasPendingRows: true, IsSelected: true })
                    _cardPageBuilder?.RequestShown();
            }
        }

        private void OnPostProcessInput(object sender, ProcessInputEventArgs e) => _lastInputTimestamp = Stopwatch.GetTimestamp();

        private CardPageViewModel? FindShownPendingCardPage()
        {
            if (DataContext is not ShellViewModel viewModel)
                return null;
            // The first page in AllCardPages order that has pending rows and whose host list is
            // visible; null when there is none.
            return viewModel.AllCardPages.FirstOrDefault(page =>
                page.HasPendingRows && IsCardPageShown(page));
        }

        private bool IsCardPageShown(CardPageViewModel page)
        {
            if (!page.IsSelected)
                return false;
            // Arm order matters: UiCategory.Nvidia and ProductAreaSection.HardwareGpu must come
            // before the general UiCategory and ProductAreaSection arms, or the general arms would
            // catch them.
            FrameworkElement? host = page.Key switch
            {
                UiCategory.Nvidia => NvidiaCardList,
                UiCategory => CategoryCardPages,
                GeneralSection => GeneralCardList,
                ProductAreaSection.HardwareGpu => GpuProductAreaCardList,
                ProductAreaSection => ProductAreaCardList,
                _ => null
            };
            return host is not null && host.IsVisible;
        }

        private void TryStartCardPageWarmup()
        {
            // Warm-up starts at most once. Later calls (from loading, from scan or inventory
            // ending, and from the end of the intro) return early. Warm-up also waits for a
            // loaded, open window with no scan or background inventory running.
            if (_cardPageWarmupStarted
                || _shellClosed
                || _cardPageBuilder is not { } warmupBuilder
                || !IsLoaded
                || DataContext is not ShellViewModel { IsScanning: false, IsBackgroundInventoryRunning: false } viewModel)
                return;
            _cardPageWarmupStarted = true;
            // Every Tune page except Privacy is warmed under TunePageRoot.
            foreach (var page in viewModel.TuneCardPages.Where(page => page.Key is not UiCategory.Privacy))
                warmupBuilder.Warm(page, () => viewModel.PrepareCardPageWarmup(page), TunePageRoot);
            warmupBuilder.Warm(viewModel.NvidiaCardPage,
                () => viewModel.PrepareCardPageWarmup(viewModel.NvidiaCardPage), NvidiaPageRoot);
            foreach (var page in viewModel.ProductAreaCardPages.Where(page =>
                page.Key is ProductAreaSection section && section - ProductAreaSection.HardwareGpu is >= 1 and <= 4))
                warmupBuilder.Warm(page, () => viewModel.PrepareCardPageWarmup(page), ProductAreaPageRoot, IsRegularProductAreaHostMeasurable);
        }

        private bool IsRegularProductAreaHostMeasurable()
            => RegularProductAreaHost.Visibility != Visibility.Collapsed;

        /// <summary>
        /// A full-width workspace offsets the held page root by the rail width; otherwise the
        /// margin is zero.
        /// </summary>
        private Thickness HeldPageRootMargin()
            => DataContext is ShellViewModel { IsFullWidthWorkspace: true }
                ? new Thickness(RailWidth, 0d, 0d, 0d) : default;

        /// <summary>
        /// Reads the Width setter from RailColumn's style, not the column's current width. With a
        /// setter of Width 72 this gives 72; with no style or setter, or an Auto or star width, it
        /// gives 0.
        /// </summary>
        internal double RailWidth => RailColumn.Style?.Setters
            .OfType<Setter>()
            .FirstOrDefault(setter => ReferenceEquals(setter.Property, ColumnDefinition.WidthProperty))
            ?.Value is GridLength width && width.IsAbsolute ? width.Value : 0;

        /// <summary>
        /// Warming runs only while the window is open and idle. That means no dialog, Game Mode
        /// session, scan, general action, entrance animation or smooth scroll, and 300 ms since the
        /// last input.
        /// </summary>
        private bool CanWarmCardPages() => !_shellClosed
            && IsLoaded
            && DataContext is ShellViewModel viewModel
            && GetActiveDialog() is null
            && !viewModel.IsGameModeProcessSessionRunning
            && !viewModel.IsScanning
            && !viewModel.IsGeneralActionBusy
            && !MoldsMotion.IsEntranceRunning
            && !MoldsSmoothScroll.IsAnyAnimating
            && Stopwatch.GetElapsedTime(_lastInputTimestamp) >= CardPageWarmupInputQuiet;

        private void IntroWithoutWindowsAnimations_Changed(object sender, RoutedEventArgs e)
        {
            if (_showingPreferences)
                return;

            // The control's value is the saved preference; nothing else holds it. Reopening the
            // shell re-reads the file through DesktopPreferences.Load.
            var next = IntroWithoutWindowsAnimations.IsChecked == true;
            // A refused save puts the checkbox back to the stored value, with the guard raised so
            // this handler does not run again.
            if (!_preferences.TrySetPlayIntroWithoutWindowsAnimations(next))
            {
                _showingPreferences = true;
                IntroWithoutWindowsAnimations.IsChecked = _preferences.PlayIntroWithoutWindowsAnimations;
                _showingPreferences = false;
            }
        }

        // Mirrors the intro toggle: the preference, the shared gate the controls consult and the
        // live account property must agree, or the row, its pages and Reset would fall out of
        // step with the rest of the motion.
        private void MotionWithoutWindowsAnimations_Changed(object sender, RoutedEventArgs e)
        {
            if (_showingPreferences)
                return;

            var next = MotionWithoutWindowsAnimations.IsChecked == true;
            if (!_preferences.TrySetPlayMotionWithoutWindowsAnimations(next))
            {
                _showingPreferences = true;
                MotionWithoutWindowsAnimations.IsChecked = _preferences.PlayMotionWithoutWindowsAnimations;
                _showingPreferences = false;
            }

            // The shared gate is set from the stored preference, not from the checkbox, so it
            // stays at the earlier value when the save was refused.
            MoldsMotion.PlaysWithoutWindowsAnimations = _preferences.PlayMotionWithoutWindowsAnimations;
            // A write refused above leaves both the preference and the account property untouched.
            if (DataContext is ShellViewModel viewModel)
                viewModel.Account.SyncSmoothTransitions(_preferences.PlayMotionWithoutWindowsAnimations);
        }

        /// <summary>
        /// Replay runs in preview mode: it ignores the system animation setting and startup
        /// progress, and any click or key ends it.
        /// </summary>
        private void ReplayIdentity_Click(object sender, RoutedEventArgs e) => StartIdentityIntro(true);

        /// <summary>
        /// Lets startup be treated as incomplete before its task exists;
        /// IsStartupInitializationComplete then stays false until a completed task is tracked.
        /// </summary>
        internal void ExpectStartupInitialization() => _startupInitializationTracked = true;

        internal void TrackStartupInitialization(Task initialization)
        {
            _startupInitializationTracked = true;
            _startupInitialization = initialization;
            // When the task finishes, on whatever thread, a PublishIntroLoad call is posted to the
            // dispatcher so a running intro thread learns that startup is ready.
            _ = initialization.ContinueWith(_ => Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal, (Action)PublishIntroLoad),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Startup counts as complete when nobody declared it, or when the tracked task has
        /// completed in any state.
        /// </summary>
        private bool IsStartupInitializationComplete => !_startupInitializationTracked
            || _startupInitialization is { IsCompleted: true };

        private void StartIdentityIntro(bool previewMotion = false)
        {
            // Any running intro is torn down first, so a replay starts from a clean state; the
            // intro then starts only if the window is loaded and nothing takes priority.
            FinishIdentityIntro();
            if (HasPriorityContent || !IsLoaded)
                return;

            // The intro animates when Windows client-area animation is on, when this is a preview,
            // or when the saved preference overrides the system setting. High contrast or
            // rendering tier 0 still skips it.
            if (!ShouldAnimateIdentity(SystemParameters.ClientAreaAnimation || previewMotion || _preferences.PlayIntroWithoutWindowsAnimations,
                SystemParameters.HighContrast, RenderCapability.Tier >> 16))
                return;

            if (DataContext is ShellViewModel viewModel)
            {
                _identityIntroViewModel = viewModel;
                viewModel.PropertyChanged += OnIdentityPriorityChanged;
            }

            _introPreview = previewMotion;
            // Only a real launch whose startup work is still running waits for it; this switches
            // ShouldHandOff to its longer 60-second cap.
            _introAwaitsStartup = !previewMotion && !IsStartupInitializationComplete;
            _introSawStartupScan = false;
            _introStartupReady = false;
            _introHandoffStart = double.PositiveInfinity;
            _introLastFrame = 0d;
            _introNextFrame = 0d;
            _introTimeOrigin = double.NaN;
            _introLoadShown = 0d;
            _introLoadCaption = string.Empty;
            // All intro timing and load fields are reset before poses are computed and the first
            // frame is drawn at time 0.
            PrepareIntroPoses();
            IdentityIntroMark.UseFacets = !SystemParameters.HighContrast;
            // The glow needs pixel shader 2.0, so without it the glow is hidden and the render
            // thread is told not to draw it.
            var hasShader = RenderCapability.IsPixelShaderVersionSupported(2, 0);
            IdentityIntroGlow.Visibility = hasShader ? Visibility.Visible : Visibility.Collapsed;
            IdentityIntro.Visibility = Visibility.Visible;
            _introStart = Stopwatch.GetTimestamp();
            ApplyIntroFrame(0);
            SizeChanged += OnIntroSizeChanged;
            // If the render thread cannot start, frames are driven from
            // CompositionTarget.Rendering on the UI thread.
            if (!TryStartIntroThread(hasShader))
                SubscribeIntroFrames();
        }

        private double IntroElapsed => Stopwatch.GetElapsedTime(_introStart).TotalSeconds;

        /// <summary>
        /// The in-window stage is hidden while the thread draws onto IntroThreadSurface, and it is
        /// shown again if starting fails. The thread gets the pose, size, stage margin, text
        /// colour, glow and facet flags, DPI scale, and the preview and wait modes.
        /// </summary>
        private bool TryStartIntroThread(bool useGlow)
        {
            try
            {
                SetWindowStage(false);
                IntroThreadSurface.Visibility = Visibility.Visible;
                // Text ink comes from the TextPrimaryBrush resource, falling back to white when it
                // is missing or not a solid brush.
                var ink = (TryFindResource("TextPrimaryBrush") as SolidColorBrush)?.Color ?? Colors.White;
                _introThread = IntroRenderThread.Start(
                    IntroThreadSurface.Attach(),
                    new IntroRenderThread.Settings(
                        _introPose,
                        new Size(WindowLayerRoot.ActualWidth, WindowLayerRoot.ActualHeight),
                        IntroStageBack.Margin,
                        ink,
                        useGlow,
                        !SystemParameters.HighContrast,
                        VisualTreeHelper.GetDpi(this).PixelsPerDip,
                        _introPreview,
                        _introAwaitsStartup),
                    Dispatcher, OnIntroThreadTakeOver, OnIntroThreadFailed);
                // Sends the current load state at once, so the thread does not start from an empty
                // progress bar.
                PublishIntroLoad();
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or OutOfMemoryException
                or ThreadStateException)
            {
                // Only these three exception types fall back to UI-thread rendering; the partly
                // started thread is stopped and the surface detached first.
                StopIntroThread();
                SetWindowStage(true);
                return false;
            }
        }

        private void SubscribeIntroFrames()
        {
            // The guard keeps OnIntroFrame from being added twice when TakeOverIntro follows a
            // fallback.
            if (_introFrameSubscribed)
                return;
            CompositionTarget.Rendering += OnIntroFrame;
            _introFrameSubscribed = true;
        }

        private void SetWindowStage(bool visible)
        {
            var state = visible ? Visibility.Visible : Visibility.Collapsed;
            IntroStageBack.Visibility = state;
            IntroCanvas.Visibility = state;
            IntroStageFront.Visibility = state;
        }

        private void OnIntroThreadTakeOver(IntroRenderThread thread)
        {
            // Callbacks from a replaced or stopped thread, or after the intro was hidden, are
            // ignored.
            if (ReferenceEquals(_introThread, thread) && IdentityIntro.Visibility == Visibility.Visible)
                TakeOverIntro(thread, true);
        }

        private void OnIntroThreadFailed(IntroRenderThread thread)
        {
            if (ReferenceEquals(_introThread, thread) && IdentityIntro.Visibility == Visibility.Visible)
                TakeOverIntro(thread, false);
        }

        private void TakeOverIntro(IntroRenderThread thread, bool handOff)
        {
            // Restart from the thread's own clock origin, or the mark's timeline would jump
            // on the hand-off.
            if (thread.TryGetStart(out var start))
                _introStart = start;
            (_introLoadShown, var caption) = thread.Load;
            // Progress and caption carry over from the thread so the bar does not restart; an
            // empty caption keeps the current one.
            if (caption.Length > 0)
                _introLoadCaption = caption;

            // Setting the last frame to now makes the first UI-thread frame ease over zero elapsed
            // time. The NaN origin re-anchors rendering time, and a next-frame time of 0 lets the
            // first frame through.
            StopIntroThread();
            var elapsed = IntroElapsed;
            _introLastFrame = elapsed;
            _introTimeOrigin = double.NaN;
            _introNextFrame = 0d;
            // A hand-off starts the hand-off phase now; a failure carries on the same timeline in
            // the window.
            if (handOff)
                _introHandoffStart = elapsed;
            SetWindowStage(true);
            ApplyIntroFrame(elapsed);
            SubscribeIntroFrames();
        }

        private void StopIntroThread()
        {
            // The field is cleared before Stop, so callbacks raised while stopping fail the
            // ReferenceEquals checks in the take-over handlers.
            var thread = _introThread;
            if (thread is not null)
            {
                _introThread = null;
                thread.Stop();
            }
            IntroThreadSurface.Detach();
            IntroThreadSurface.Visibility = Visibility.Collapsed;
        }

        private void PublishIntroLoad()
        {
            // Only a non-preview intro with a live thread and a view model publishes; otherwise
            // nothing happens.
            if (_introThread is not { } thread || _introPreview || _identityIntroViewModel is not { } viewModel)
                return;
            var (target, caption, ready) = ReadIntroLoad(viewModel);
            thread.Publish(target, caption, ready);
        }

        private void OnIntroSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IdentityIntro.Visibility != Visibility.Visible)
                return;
            // Poses are recomputed against the new size and sent to the render thread; the
            // UI-thread path reads _introPose on its next frame.
            PrepareIntroPoses();
            _introThread?.Resize(
                new Size(WindowLayerRoot.ActualWidth, WindowLayerRoot.ActualHeight),
                _introPose);
        }

        private void PrepareIntroPoses()
        {
            // Forces a layout pass so the ActualWidth, ActualHeight and TranslatePoint values
            // below are current.
            UpdateLayout();
            var markWidth = IntroStageHeight * MoldsIntroMark.AspectRatio;
            IntroMarkHost.Width = markWidth;
            IntroMarkHost.Height = IntroStageHeight;
            var contentTop = TitleBar.ActualHeight + 1;
            var contentHeight = Math.Max(IntroStageHeight, WindowLayerRoot.ActualHeight - contentTop);
            // The mark is centred horizontally and sits 7% of the content height above vertical
            // centre in the area below the title bar. For example, root 800 high and title bar 40
            // give content top 41 and height 759, so Y = round(41 + 323.5 - 53.13) = 311.
            var target = new Point(
                Math.Round((WindowLayerRoot.ActualWidth - markWidth) / 2),
                Math.Round(contentTop + (contentHeight - IntroStageHeight) / 2 - contentHeight * 0.07));
            var origin = new Vector(IntroStageBack.Margin.Left, IntroStageBack.Margin.Top);
            // The intro starts at the title brand's position, scaled to its height divided by 112,
            // and travels to the target. If the brand has no height yet, start equals target at
            // scale 1.
            _introPose = TitleBrand.ActualHeight > 0
                ? new(target,
                    TitleBrand.TranslatePoint(new(0, 0), WindowLayerRoot),
                    TitleBrand.ActualHeight / IntroStageHeight, origin, IntroStageHeight)
                : new(target, target, 1d, origin, IntroStageHeight);
        }

        /// <summary>
        /// Drives the UI-thread intro. It times frames from RenderingTime anchored to the
        /// stopwatch, limits the frame rate, eases the load bar, decides when hand-off starts, and
        /// finishes the intro once hand-off has run for HandoffSeconds.
        /// </summary>
        private void OnIntroFrame(object? sender, EventArgs e)
        {
            var elapsed = IntroElapsed;
            if (e is RenderingEventArgs rendering)
            {
                var renderingTime = rendering.RenderingTime.TotalSeconds;
                if (double.IsNaN(_introTimeOrigin))
                    _introTimeOrigin = renderingTime - elapsed;
                // The first frame sets the origin so elapsed time matches the stopwatch; the floor
                // at zero keeps later frames from going negative.
                elapsed = Math.Max(0d, renderingTime - _introTimeOrigin);
                // After the core animation, while still scanning and before hand-off, frames drop
                // to 30 per second; otherwise they run at 60.
                var interval = elapsed >= BrandIntroTimeline.CoreSeconds && double.IsInfinity(_introHandoffStart)
                    && _identityIntroViewModel?.IsScanning == true
                    ? 1d / 30d : 1d / 60d;
                if (!TryScheduleIntroFrame(renderingTime, interval, ref _introNextFrame))
                    return;
            }

            // The load bar eases by the time since the last processed frame, not since the start.
            UpdateIntroLoad(elapsed - _introLastFrame);
            _introLastFrame = elapsed;
            if (double.IsInfinity(_introHandoffStart) && elapsed >= BrandIntroTimeline.CoreSeconds
                && ShouldHandOff(elapsed - BrandIntroTimeline.CoreSeconds, _introPreview, _introStartupReady, _introLoadShown, _introAwaitsStartup))
                _introHandoffStart = elapsed;
            // Before hand-off the difference is negative infinity, so this test cannot pass.
            if (elapsed - _introHandoffStart >= BrandIntroTimeline.HandoffSeconds)
            {
                FinishIdentityIntro();
                return;
            }

            ApplyIntroFrame(elapsed);
        }

        /// <summary>
        /// Skips frames that arrive more than 2 ms early and schedules the next one. For example,
        /// with interval 1/60, nextFrame 1.0 and a frame at 0.999, the frame is accepted and next
        /// becomes max(1.0167, 1.0073) = 1.0167. A frame more than one interval late sets next to
        /// its own time plus the interval, so missed frames are not chased.
        /// </summary>
        public static bool TryScheduleIntroFrame(double frameTime, double interval, ref double nextFrame)
        {
            if (frameTime < nextFrame - 0.002)
                return false;

            nextFrame = frameTime - nextFrame > interval ? frameTime + interval : Math.Max(nextFrame + interval, frameTime + interval / 2d);
            return true;
        }

        private void UpdateIntroLoad(double elapsed)
        {
            if (_introPreview || _identityIntroViewModel is not { } viewModel)
                return;

            // Reads the target, caption and readiness from the view model each frame and eases the
            // shown fraction toward the target.
            var (target, caption, ready) = ReadIntroLoad(viewModel);
            _introLoadCaption = caption;
            _introStartupReady = ready;
            _introLoadShown = EaseIntroLoad(_introLoadShown, target, elapsed, _introStartupReady);
        }

        /// <summary>
        /// Maps startup into load stages. Until a scan or inventory has been seen the target is
        /// 0.05. A scan fills 0.08 to 0.70 by the scanned fraction; for example, 30 of 120 gives
        /// 0.08 + 0.62 * 0.25 = 0.235. After the scan the target is 0.72, plus 0.14 each for
        /// settled inventory and finished startup, reaching 1.0 only when ready.
        /// </summary>
        private (double Target, string Caption, bool Ready) ReadIntroLoad(ShellViewModel viewModel)
        {
            if (viewModel.IsScanning || viewModel.IsBackgroundInventoryRunning)
                _introSawStartupScan = true;
            if (!_introSawStartupScan)
                return (0.05, "Starting up", false);
            if (viewModel.IsScanning)
            {
                var (scanned, total) = ParseScanCount(viewModel.ScanStatus);
                return (0.08 + 0.62 * (total > 0 ? scanned / (double)total : 0),
                    total > 0 ? $"Checking settings · {scanned} of {total}" : "Checking settings", false);
            }
            var startupInventoryReady = viewModel.IsStartupInventorySettled;
            var startupReady = !viewModel.IsBackgroundInventoryRunning && IsStartupInitializationComplete;
            return (0.72 + (startupInventoryReady ? 0.14 : 0)
                + (startupReady ? 0.14 : 0),
                !startupInventoryReady ? "Reading hardware details" : !startupReady ? "Finishing up" : "Ready",
                startupInventoryReady && startupReady);
        }

        /// <summary>
        /// Moves shown toward target exponentially, with a time constant of 0.06 s when ready and
        /// 0.14 s otherwise, and never moves backwards. For example, shown 0.235, target 0.72 and
        /// 1/60 s not ready give approach 0.112, so shown becomes 0.289. When ready, values above
        /// 0.995 snap to 1, so the hand-off test can pass.
        /// </summary>
        public static double EaseIntroLoad(double shown, double target, double elapsed, bool ready)
        {
            var approach = 1 - Math.Exp(-Math.Max(0, elapsed) / (ready ? 0.06 : 0.14));
            shown = Math.Max(shown, shown + (target - shown) * approach);
            return ready && shown > 0.995 ? 1 : shown;
        }

        /// <summary>
        /// A preview holds for PreviewHoldSeconds. A launch holds until ready with a full bar.
        /// Either way the hold ends after MaxHoldSeconds.
        /// </summary>
        public static bool ShouldHandOff(double hold, bool preview, bool ready, double loadShown)
        {
            return (preview ? hold >= BrandIntroTimeline.PreviewHoldSeconds : ready && loadShown >= 1) || hold >= BrandIntroTimeline.MaxHoldSeconds;
        }

        public static bool ShouldHandOff(double hold, bool preview, bool ready, double loadShown, bool awaitsStartup)
        {
            // When a launch waits for startup work, the cap rises from MaxHoldSeconds to 60
            // seconds; otherwise the four-argument rule applies.
            if (!awaitsStartup || preview)
                return ShouldHandOff(hold, preview, ready, loadShown);
            return ready && loadShown >= 1 || hold >= 60;
        }

        /// <summary>
        /// Reads "scanned/total" from the text after the last middle dot, for example "· 12/40"
        /// gives (12, 40). Missing text, no dot, a part count other than two, a total of zero, or a
        /// scanned value outside 0 to total all give (0, 0).
        /// </summary>
        public static (int Scanned, int Total) ParseScanCount(string? status)
        {
            if (string.IsNullOrEmpty(status))
                return (0, 0);
            var marker = status.LastIndexOf('·');
            if (marker < 0)
                return (0, 0);
            var parts = status[(marker + 1)..].Trim().Split('/');
            return parts.Length == 2
                && int.TryParse(parts[0], out var scanned)
                && int.TryParse(parts[1], out var total)
                && total > 0 && scanned >= 0 && scanned <= total
                    ? (scanned, total) : (0, 0);
        }

        private void ApplyIntroFrame(double time)
        {
            // IntroFrameState turns time, hand-off start and pose into every animated value, and
            // each one is written to the mark, glow, stages and page.
            var frame = IntroFrameState.Compute(time, _introHandoffStart, _introPose);
            IdentityIntroMark.Progress = frame.Progress;
            IdentityIntroMark.IdleTime = frame.Idle;
            IdentityIntroMark.Ambient = frame.Ambient;
            IdentityIntroGlow.Progress = frame.Progress;
            IdentityIntroGlow.IdleTime = frame.Idle;
            IdentityIntroGlow.Ambient = frame.Ambient;
            IdentityIntroGlow.Opacity = frame.Ambient;
            IntroMarkScale.ScaleX = frame.Scale;
            IntroMarkScale.ScaleY = frame.Scale;
            IntroMarkTranslate.X = frame.Origin.X;
            IntroMarkTranslate.Y = frame.Origin.Y;
            foreach (var stage in new[] { IntroStageBack, IntroStageFront })
            {
                stage.Time = time;
                stage.HandoffStart = _introHandoffStart;
                stage.Centre = frame.Centre;
                stage.Unit = frame.Unit;
            }
            // A preview passes NaN in place of a load fraction.
            IntroStageFront.LoadProgress = _introPreview ? double.NaN : _introLoadShown;
            IntroStageFront.LoadCaption = _introLoadCaption;
            // As reveal goes from 0 to 1, the backdrop fades from opaque to clear, the grain from
            // 0.04 to 0, and the page slides up from 16 px to 0.
            IntroBackdrop.Opacity = 1 - frame.Reveal;
            IntroGrain.Opacity = 0.04 * (1 - frame.Reveal);
            PageHostTranslate.Y = 16 * (1 - frame.Reveal);
            // The title brand stays hidden during the intro, and FinishIdentityIntro makes it
            // visible again.
            TitleBrand.Opacity = 0;
            SetTitleChromeOpacity(frame.Chrome);
        }

        private void SetTitleChromeOpacity(double opacity)
        {
            foreach (var element in new UIElement[] { TitleNav, GlobalStatusChip, GlobalSearchBox, TitleTools })
                element.Opacity = opacity;
        }

        private void OnEntryMouseDown(object sender, MouseButtonEventArgs e)
        {
            // During the intro, clicks are swallowed. A launch intro still lets clicks on the
            // window caption buttons through, and a preview ends on any click.
            if (IdentityIntro.Visibility != Visibility.Visible)
                return;

            if (!_introPreview && IsWindowCaptionInput(e.OriginalSource as DependencyObject))
                return;

            e.Handled = true;
            if (_introPreview)
                FinishIdentityIntro();
        }

        private void OnEntryMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (IdentityIntro.Visibility == Visibility.Visible)
                e.Handled = true;
        }

        /// <summary>
        /// Walks up visual parents for visuals and logical parents for other elements, such as text
        /// content, until it reaches the caption buttons or the root.
        /// </summary>
        private bool IsWindowCaptionInput(DependencyObject? source)
        {
            for (var current = source; current is not null; current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, WindowCaptionButtons))
                    return true;
            }
            return false;
        }

        private void OnEntryKeyDown(object sender, KeyEventArgs e)
        {
            // During a launch intro, system keys such as Alt combinations still pass; every other
            // key is swallowed, and in a preview any key ends it.
            if (IdentityIntro.Visibility == Visibility.Visible)
            {
                if (!_introPreview && e.Key == Key.System)
                    return;
                e.Handled = true;
                if (_introPreview)
                    FinishIdentityIntro();
                return;
            }

            var activeDialog = GetActiveDialog();
            if (activeDialog is not null)
            {
                // Focus is kept inside the open dialog: a key pressed while focus is outside is
                // swallowed and focus moves to the dialog's initial element.
                if (!activeDialog.Value.Dialog.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    activeDialog.Value.Initial.Focus();
                    return;
                }
                // Escape runs the dismiss command for the open dialog only when one exists and can
                // run; the execution overlay has none.
                if (e.Key == Key.Escape && DataContext is ShellViewModel viewModel
                    && GetDismissCommand(viewModel) is { } dismissCommand && dismissCommand.CanExecute(null))
                {
                    e.Handled = true;
                    dismissCommand.Execute(null);
                }
                return;
            }

            // Modifiers must equal Control exactly, so Ctrl+Shift+F does not match. Ctrl+F prefers
            // the visible page search box and Ctrl+K always uses the global one.
            var controlHeld = Keyboard.Modifiers == ModifierKeys.Control;
            if (controlHeld && e.Key is Key.F or Key.K)
            {
                var searchBox = e.Key == Key.F ? VisiblePageSearchBox() ?? GlobalSearchBox : GlobalSearchBox;
                if (searchBox.IsVisible && searchBox.IsEnabled)
                {
                    e.Handled = true;
                    searchBox.Focus();
                    searchBox.SelectAll();
                }
            }
        }

        /// <summary>
        /// When several page search boxes are visible and enabled, the first in this order wins.
        /// </summary>
        private TextBox? VisiblePageSearchBox() => new TextBox?[] { CategorySearchBox, GeneralRestoreSearchTextBox, GeneralSearchBox, AppsSearchBox, ProductAreaSearchBox, GpuSearchBox }
            .FirstOrDefault(box => box is not null && box.IsVisible && box.IsEnabled);

        /// <summary>
        /// The first open dialog in this order is treated as active, paired with the element that
        /// should hold focus. The execution overlay focuses Continue when it is enabled and the
        /// card otherwise.
        /// </summary>
        private (Grid Dialog, IInputElement Initial)? GetActiveDialog()
        {
            if (WarningReviewPanel.Visibility == Visibility.Visible)
                return (WarningReviewPanel, WarningReviewCloseButton);
            if (DataContext is ShellViewModel { IsEliteUnlockOpen: true }
                && EliteUnlockPanel.Visibility == Visibility.Visible)
                return (EliteUnlockPanel, EliteUnlockGoToAccountButton);
            if (DataContext is ShellViewModel { IsNvidiaCleanConfirmOpen: true }
                && NvidiaCleanConfirmPanel.Visibility == Visibility.Visible)
                return (NvidiaCleanConfirmPanel, NvidiaCleanConfirmStartButton);
            if (GpuReviewPanel.Visibility == Visibility.Visible)
                return (GpuReviewPanel, GpuReviewCloseButton);
            if (DataContext is ShellViewModel viewModel)
            {
                if (viewModel.IsGpuOptimizationConfirmationOpen)
                    return (GpuConfirmDialog, GpuConfirmCancel);
                if (viewModel.IsNvidiaProfileActionConfirmationOpen)
                    return (NvidiaConfirmDialog, NvidiaConfirmCancel);
                if (viewModel.IsGpuDriverWarningOpen)
                    return (DriverWarningDialog, DriverWarningCancel);
                if (viewModel.IsGpuDduWarningOpen)
                    return (DduWarningDialog, DduWarningCancel);
                if (viewModel.IsExecutionOverlayOpen)
                    return (ExecutionDialog, ExecutionContinue.IsEnabled ? ExecutionContinue : ExecutionCard);
                if (viewModel.IsGeneralRestoreConfirmationOpen)
                    return (GeneralRestoreDialog, GeneralRestoreCancel);
                if (viewModel.IsGeneralActionConfirmationOpen)
                    return (GeneralConfirmDialog, GeneralConfirmCancel);
                if (viewModel.IsAppSuiteConfirmationOpen)
                    return (AppSuiteConfirmDialog, AppSuiteConfirmCancel);
                if (viewModel.IsBenchmarkConsentOpen)
                    return (BenchmarkConsentDialog, BenchmarkConsentCancel);
                if (viewModel.IsApplicationOptimizationLevelSelectorOpen)
                    return (AppLevelDialog, AppLevelCancel);
            }
            if (TaskReviewPanel.Visibility == Visibility.Visible)
                return (TaskReviewPanel, TaskReviewCloseButton);
            return null;
        }

        /// <summary>
        /// The first open dialog in this order picks the Escape command. The execution overlay
        /// returns null so Escape does nothing there, and details are closed only when no dialog
        /// before them is open.
        /// </summary>
        private static ICommand? GetDismissCommand(ShellViewModel viewModel)
        {
            if (viewModel.IsAdamWarningDialogOpen) return viewModel.CloseAdamWarningDialogCommand;
            if (viewModel.IsEliteUnlockOpen) return viewModel.CloseEliteUnlockCommand;
            if (viewModel.IsNvidiaCleanConfirmOpen) return viewModel.CancelNvidiaCleanConfirmCommand;
            if (viewModel.IsGpuOptimizationDetailsOpen) return viewModel.CloseGpuOptimizationDetailsCommand;
            if (viewModel.IsGpuOptimizationConfirmationOpen) return viewModel.CancelGpuOptimizationCommand;
            if (viewModel.IsNvidiaProfileActionConfirmationOpen) return viewModel.CancelNvidiaProfileActionCommand;
            if (viewModel.IsGpuDriverWarningOpen) return viewModel.CancelAdvancedNvidiaInstallerCommand;
            if (viewModel.IsGpuDduWarningOpen) return viewModel.CancelDduToolCommand;
            if (viewModel.IsExecutionOverlayOpen) return null;
            if (viewModel.IsGeneralRestoreConfirmationOpen) return viewModel.CancelGeneralRestoreCommand;
            if (viewModel.IsGeneralActionConfirmationOpen) return viewModel.CancelGeneralActionCommand;
            if (viewModel.IsAppSuiteConfirmationOpen) return viewModel.CancelAppSuiteCommand;
            if (viewModel.IsBenchmarkConsentOpen) return viewModel.CancelNetworkEeeBenchmarkCommand;
            if (viewModel.IsApplicationOptimizationLevelSelectorOpen) return viewModel.CancelApplicationOptimizationLevelCommand;
            return viewModel.IsDetailsOpen ? viewModel.CloseDetailsCommand : null;
        }

        private void OnReadOnlyDialogVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a boxed true counts as opening; any other value counts as closing.
            OnDialogVisibilityChanged(e.NewValue is true);
        }

        private void OnConfirmationDialogVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            OnDialogVisibilityChanged(e.NewValue is true);
        }

        /// <summary>
        /// Opening keeps the first focused element in a stack of dialogs, ends the intro, and
        /// focuses the dialog's initial element at Input priority, after layout. Closing moves
        /// focus to a dialog still open; when none is left, focus returns to the saved element if
        /// it is visible and enabled.
        /// </summary>
        private void OnDialogVisibilityChanged(bool opened)
        {
            UpdateModalChrome();
            if (opened)
            {
                _dialogReturnFocus ??= Keyboard.FocusedElement;
                FinishIdentityIntro();
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (IsLoaded && GetActiveDialog() is { Initial: var initial })
                        initial.Focus();
                }));
            }
            else if (GetActiveDialog() is { Dialog: var dialog, Initial: var initial })
            {
                if (!dialog.IsKeyboardFocusWithin)
                    initial.Focus();
            }
            else
            {
                var returnTarget = _dialogReturnFocus;
                _dialogReturnFocus = null;
                if (returnTarget is UIElement { IsVisible: true, IsEnabled: true } returnFocus)
                    returnFocus.Focus();
            }
        }

        private void OnExecutionContinueEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When Continue becomes enabled while the card holds focus, focus moves to Continue,
            // matching GetActiveDialog's choice.
            if (e.NewValue is true && ExecutionCard.IsKeyboardFocused)
                ExecutionContinue.Focus();
        }

        private void UpdateModalChrome()
        {
            // Title navigation, status chip, global search and tools are disabled while any dialog
            // is active.
            var enabled = GetActiveDialog() is null;
            TitleNav.IsEnabled = enabled;
            GlobalStatusChip.IsEnabled = enabled;
            GlobalSearchBox.IsEnabled = enabled;
            TitleTools.IsEnabled = enabled;
        }

        private void OnShellClosed(object? sender, EventArgs e)
        {
            // Marks the shell closed first, so pending warm-up and taskbar timers stop acting,
            // then removes the handlers added during load and stops view model services.
            _shellClosed = true;
            FinishIdentityIntro();
            _dialogReturnFocus = null;
            ExecutionContinue.IsEnabledChanged -= OnExecutionContinueEnabledChanged;
            InputManager.Current.PostProcessInput -= OnPostProcessInput;
            if (DataContext is ShellViewModel viewModel)
            {
                viewModel.PropertyChanged -= OnWorkspaceChanged;
                viewModel.SystemPulse.Stop();
                viewModel.ShutdownPlayBoosts();
                foreach (var page in viewModel.AllCardPages)
                    page.PropertyChanged -= OnCardPageChanged;
            }
        }

        private void OnWorkspaceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A navigation change scrolls every page to the top, plays the page entrance, and
            // builds the newly shown page.
            if (e.PropertyName == nameof(ShellViewModel.SelectedNavigation))
            {
                ScrollPagesToTop(PageHost);
                PlayPageEntrance();
                _cardPageBuilder?.RequestShown();
            }
            if (e.PropertyName is nameof(ShellViewModel.SelectedGeneralSection)
                or nameof(ShellViewModel.SelectedProductAreaSection))
            {
                PlayPageEntrance();
                _cardPageBuilder?.RequestShown();
            }
            // The vendor catalog list is animated only when it appears on a page for an absent
            // vendor.
            if (e.PropertyName == nameof(ShellViewModel.ShowsVendorCatalogList)
                && DataContext is ShellViewModel { ShowsVendorCatalogList: true, IsAbsentVendorPage: true })
            {
                _cardPageBuilder?.RequestShown();
                PlayListEntrance(CategoryCardPages);
                PlayListEntrance(NvidiaCardList);
            }
            // The end of a scan or background inventory is a chance to start the deferred warm-up.
            if (e.PropertyName is nameof(ShellViewModel.IsScanning)
                or nameof(ShellViewModel.IsBackgroundInventoryRunning))
                TryStartCardPageWarmup();
            if (e.PropertyName == nameof(ShellViewModel.SelectedCardFilter))
            {
                PlayListEntrance(CategoryCardPages);
                PlayListEntrance(NvidiaCardList);
            }
            if (e.PropertyName == nameof(ShellViewModel.SelectedGeneralFilter))
                PlayListEntrance(GeneralCardList);
            if (e.PropertyName == nameof(ShellViewModel.SelectedProductAreaFilter))
                PlayListEntrance(ProductAreaCardList);
            if (e.PropertyName == nameof(ShellViewModel.IsGameModeProcessSessionRunning) && sender is ShellViewModel suppressedViewModel)
                MoldsMotion.IsSuppressed = suppressedViewModel.IsGameModeProcessSessionRunning;
            // Opening or closing one of these dialogs refreshes whether the title chrome is
            // enabled.
            if (e.PropertyName is nameof(ShellViewModel.IsGpuOptimizationConfirmationOpen)
                or nameof(ShellViewModel.IsNvidiaProfileActionConfirmationOpen)
                or nameof(ShellViewModel.IsGpuDriverWarningOpen)
                or nameof(ShellViewModel.IsExecutionOverlayOpen)
                or nameof(ShellViewModel.IsBenchmarkConsentOpen)
                or nameof(ShellViewModel.IsGpuDduWarningOpen)
                or nameof(ShellViewModel.IsGeneralRestoreConfirmationOpen)
                or nameof(ShellViewModel.IsGeneralActionConfirmationOpen)
                or nameof(ShellViewModel.IsApplicationOptimizationLevelSelectorOpen))
                UpdateModalChrome();
        }

        private void PlayPageEntrance()
        {
            // No page entrance plays while the intro covers the window.
            if (IdentityIntro.Visibility == Visibility.Visible)
                return;
            // The entrance offset reuses NotAppliedHintClearance, 10 px.
            MoldsMotion.PlayEntrance(PageHost, PageHostTranslate, NotAppliedHintClearance);
        }

        // Only lists actually on screen take the pass.
        private static void PlayListEntrance(FrameworkElement list)
        {
            if (list.IsVisible)
                MoldsMotion.PlayEntrance(list, null, 4d, MoldsMotion.RevealDuration, MoldsMotion.RevealDuration);
        }

        // NVIDIA, Tune, Hardware and More run as persistent layers above suspended window
        // content, so switching between them keeps each page's vertical position. The shell
        // is the one place that knows the user changed where they are.
        internal static void ScrollPagesToTop(DependencyObject pages, int depth = 0)
        {
            // Recursion does not enter a ScrollViewer it has already reset and stops below depth
            // 4, so scrollers nested inside a page keep their positions.
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(pages); index++)
            {
                var child = VisualTreeHelper.GetChild(pages, index);
                // Stopping first means the tab switch appears as instantaneous as it always
                // was, never as a scroll still gliding toward the previous place.
                if (child is ScrollViewer scroll)
                {
                    MoldsSmoothScroll.Stop(scroll);
                    scroll.ScrollToTop();
                }
                else if (depth < 4)
                {
                    ScrollPagesToTop(child, depth + 1);
                }
            }
        }

        private void OnIdentityPriorityChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Every view model change republishes load progress to the render thread.
            PublishIntroLoad();
            // The intro ends only when priority content is now present and the changed property is
            // one of these dialog, busy or recovery flags.
            if (HasPriorityContent && e.PropertyName is nameof(ShellViewModel.IsDetailsOpen)
                or nameof(ShellViewModel.IsGpuToolBusy)
                or nameof(ShellViewModel.IsAdamWarningDialogOpen)
                or nameof(ShellViewModel.IsExecutionOverlayOpen)
                or nameof(ShellViewModel.IsBenchmarkConsentOpen)
                or nameof(ShellViewModel.IsGpuDriverWarningOpen)
                or nameof(ShellViewModel.IsLiveBenchmarkRunning)
                or nameof(ShellViewModel.IsGeneralActionConfirmationOpen)
                or nameof(ShellViewModel.IsGameModeProcessSessionRunning)
                or nameof(ShellViewModel.IsGameModePresetBenchmarkActive)
                or nameof(ShellViewModel.IsGameModeFrameTelemetryRunning)
                or nameof(ShellViewModel.IsGeneralRestoreConfirmationOpen)
                or nameof(ShellViewModel.HasGeneralActionRecoveryRequired)
                or nameof(ShellViewModel.ShowNvidiaProfileRecoveryWarning)
                or nameof(ShellViewModel.IsApplicationOptimizationLevelSelectorOpen)
                or nameof(ShellViewModel.IsGpuDduWarningOpen)
                or nameof(ShellViewModel.IsGeneralActionBusy)
                or nameof(ShellViewModel.IsGameModeSetupBusy)
                or nameof(ShellViewModel.IsNvidiaProfileActionConfirmationOpen)
                or nameof(ShellViewModel.IsGpuOptimizationConfirmationOpen)
                or nameof(ShellViewModel.IsGpuOptimizationDetailsOpen)
                or nameof(ShellViewModel.IsNvidiaProfileOperationBusy)
                or nameof(ShellViewModel.IsUserMenuOpen)
                or nameof(ShellViewModel.IsExecutionRunning)
                or nameof(ShellViewModel.IsGpuOptimizationOperationBusy)
                or nameof(ShellViewModel.IsExplorerRefreshRunning)
                or nameof(ShellViewModel.IsGameModeCompatibilityCheckRunning)
                or nameof(ShellViewModel.IsExecutionRecoveryRequired)
                or nameof(ShellViewModel.HasPendingGameModeRecovery))
                FinishIdentityIntro();
        }

        /// <summary>
        /// Safe to call when no intro is running. It unhooks the view model, frame and size
        /// handlers, stops the render thread, and restores all intro visuals to their final values.
        /// Because warm-up can start here, ending the intro is one of its triggers.
        /// </summary>
        private void FinishIdentityIntro()
        {
            if (_identityIntroViewModel is not null)
            {
                _identityIntroViewModel.PropertyChanged -= OnIdentityPriorityChanged;
                _identityIntroViewModel = null;
            }
            if (_introFrameSubscribed)
            {
                CompositionTarget.Rendering -= OnIntroFrame;
                _introFrameSubscribed = false;
            }
            SizeChanged -= OnIntroSizeChanged;
            StopIntroThread();
            SetWindowStage(true);
            _introStart = 0;
            _introHandoffStart = double.PositiveInfinity;
            IdentityIntro.Visibility = Visibility.Collapsed;
            IdentityIntroMark.Progress = 1;
            IdentityIntroMark.IdleTime = 0;
            IdentityIntroMark.Ambient = 0;
            IdentityIntroGlow.Progress = 1;
            IdentityIntroGlow.Ambient = 0;
            IntroBackdrop.Opacity = 1;
            IntroGrain.Opacity = 0.04;
            PageHostTranslate.Y = 0;
            TitleBrand.Opacity = 1;
            SetTitleChromeOpacity(1);
            TryStartCardPageWarmup();
        }

        internal async Task CloseForRuntimeProtectionAsync(string message, CancellationToken cancellationToken)
        {
            if (_shellClosed)
                return;

            (DataContext as ShellViewModel)?.BeginRuntimeProtectionClose();
            // The window is disabled and hidden before the message box, so no further input
            // reaches it while the notice shows.
            IsEnabled = false;
            Visibility = Visibility.Hidden;
            MessageBox.Show(
                HasWorkPreventingProtectionClose()
                    ? message + "\n\nMOLDS will close when the current work and any required recovery can safely end."
                    : message,
                "MOLDS Runtime Protection", MessageBoxButton.OK, MessageBoxImage.Warning);

            // Timing starts after the message box is dismissed. Polling every 250 ms closes the
            // window once no work blocks it, exits the process with code 1 after 5 seconds, and
            // stops if the window closed or cancellation was requested.
            var waitStart = Stopwatch.GetTimestamp();
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
            while (!_shellClosed && !cancellationToken.IsCancellationRequested)
            {
                if (!HasWorkPreventingProtectionClose())
                {
                    Close();
                    return;
                }
                if (Stopwatch.GetElapsedTime(waitStart) >= TimeSpan.FromSeconds(5))
                {
                    Environment.Exit(1);
                    return;
                }
                if (!await timer.WaitForNextTickAsync(cancellationToken))
                    return;
            }
        }

        /// <summary>
        /// Work blocks this close when ShouldDeferClosing holds or the view model reports work that
        /// needs the deferral.
        /// </summary>
        private bool HasWorkPreventingProtectionClose() => DataContext is ShellViewModel viewModel
            && (ShouldDeferClosing(
                    viewModel.CanCloseApplication, viewModel.IsNvidiaProfileOperationBusy,
                    viewModel.IsGpuOptimizationOperationBusy, viewModel.IsGpuToolBusy)
                || viewModel.HasWorkRequiringProtectionCloseDeferral);

        internal MoldsTaskbarIdentity.WindowIcons? TaskbarIcons => _taskbarIcons;

        internal int TaskbarIconRefreshes => _taskbarIconRefreshes;

        /// <summary>
        /// Runs once the window handle exists. It applies taskbar icons now and again on each DPI
        /// change, schedules the delayed refreshes after the first render, and releases the icons
        /// on close.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyTaskbarIcons();
            DpiChanged += (_, _) => ApplyTaskbarIcons();
            ContentRendered += (_, _) => ScheduleTaskbarIconRefresh();
            Closed += (_, _) =>
            {
                _taskbarIcons?.Dispose();
                _taskbarIcons = null;
            };
            var executable = Environment.ProcessPath;
            // The one-time shell icon refresh runs only when the process executable is
            // Molds.Desktop.exe, compared without case.
            if (executable is not null
                && string.Equals(Path.GetFileName(executable), "Molds.Desktop.exe",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Queued behind first render: the delay budget starts when the window can paint.
                _ = Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
                    MoldsTaskbarIdentity.RefreshShellIconOnce(executable,
                        MoldsTaskbarIdentity.DefaultMarkerPath()));
            }
        }

        internal void ScheduleTaskbarIconRefresh()
        {
            // Only the first call schedules; later ContentRendered events do nothing.
            if (_taskbarIconRefreshScheduled)
                return;
            _taskbarIconRefreshScheduled = true;
            foreach (var delay in TaskbarIconRefreshDelays)
            {
                var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = delay };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    // Each timer stops after one tick and does nothing once the shell is closed or
                    // unloaded; only successful applies are counted.
                    if (_shellClosed || !IsLoaded)
                        return;
                    if (ApplyTaskbarIcons())
                        ++_taskbarIconRefreshes;
                };
                timer.Start();
            }
        }

        internal bool ApplyTaskbarIcons()
        {
            try
            {
                // The icons returned by Apply are kept and the ones kept before are disposed. A
                // null result leaves the current icons in place and reports failure.
                var previous = MoldsTaskbarIdentity.Apply(this);
                if (previous is null)
                    return false;
                var obsolete = _taskbarIcons;
                _taskbarIcons = previous;
                obsolete?.Dispose();
                return true;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Uses the same rule as the runtime-protection close; the close is cancelled and a
            // warning shown instead.
            if (DataContext is ShellViewModel viewModel && ShouldDeferClosing(
                viewModel.CanCloseApplication, viewModel.IsNvidiaProfileOperationBusy,
                viewModel.IsGpuOptimizationOperationBusy, viewModel.IsGpuToolBusy))
            {
                e.Cancel = true;
                MessageBox.Show(this,
                    "A General transaction, temporary benchmark, Game Mode policy, frame telemetry capture, or compatibility pre-flight may still be active, or an NVIDIA profile, GPU or tool operation is running. MOLDS must finish verification and any required restoration, or cancel the active read-only operation, before this window can close.",
                    "Restoration in progress", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            base.OnClosing(e);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles maximise. Otherwise DragMove runs only while the button is
            // still pressed, since it needs a pressed left button.
            if (e.ClickCount == 2)
                ToggleMaximize();
            else if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) => ToggleMaximize();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void WorkspaceMenu_Closed(object sender, EventArgs e)
        {
            // Closing the menu popup also closes the menu in the view model, when it is open and
            // the command can run.
            if (DataContext is ShellViewModel viewModel && viewModel.IsUserMenuOpen
                && viewModel.CloseUserMenuCommand.CanExecute(null))
                viewModel.CloseUserMenuCommand.Execute(null);
        }

        private void UserMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ShellViewModel viewModel && viewModel.IsUserMenuOpen
                && viewModel.CloseUserMenuCommand.CanExecute(null))
                viewModel.CloseUserMenuCommand.Execute(null);
        }

        private void GlobalSearch_Closed(object? sender, EventArgs e)
        {
            if (DataContext is ShellViewModel viewModel)
                viewModel.DismissGlobalSearch();
        }

        private void GlobalSearchBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (DataContext is ShellViewModel viewModel)
                viewModel.ReopenGlobalSearch();
        }

        private void GlobalSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is not ShellViewModel viewModel)
                return;
            switch (e.Key)
            {
                // Escape clears only a non-empty query, Enter opens the first result, and Down
                // reopens the results and then focuses the first one.
                case Key.Escape when viewModel.HasGlobalSearchQuery:
                    e.Handled = true;
                    viewModel.ClearGlobalSearchCommand.Execute(null);
                    break;
                case Key.Enter when viewModel.HasGlobalSearchResults:
                    e.Handled = true;
                    viewModel.OpenGlobalSearchResultCommand.Execute(viewModel.GlobalSearchResults[0]);
                    break;
                case Key.Down when viewModel.HasGlobalSearchResults:
                    e.Handled = true;
                    viewModel.ReopenGlobalSearch();
                    // Posted at Input priority so the reopened list can create its containers
                    // before focus is moved.
                    _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, FocusFirstGlobalSearchResult);
                    break;
            }
        }

        private void GlobalSearchResults_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            e.Handled = true;
            // Focus is released before the search is dismissed.
            FocusHygiene.Release(this, WindowLayerRoot);
            if (DataContext is ShellViewModel viewModel)
                viewModel.DismissGlobalSearch();
        }

        private void FocusFirstGlobalSearchResult()
        {
            // Nothing happens when the first container has not been generated or has no button.
            if (GlobalSearchResultsList.ItemContainerGenerator.ContainerFromIndex(0) is DependencyObject container
                && FindDescendant<Button>(container) is { } button)
                button.Focus();
        }

        /// <summary>
        /// Pre-order, depth-first search in child order; returns the first match or null.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                var child = VisualTreeHelper.GetChild(root, index);
                if (child is T match)
                    return match;
                if (FindDescendant<T>(child) is { } descendant)
                    return descendant;
            }
            return null;
        }

        /// <summary>Shows this PC's licence in its own window, on the same account as the Account page.</summary>
        private void OpenLicenseWindow_Click(object sender, RoutedEventArgs e)
        {
            // Opens modally, owned by this window.
            if (DataContext is ShellViewModel viewModel)
                new MoldsLicenseWindow(viewModel.Account) { Owner = this }.ShowDialog();
        }

        private void ToggleMaximize() => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;
    }
}
