/*
 * Draws the startup intro animation into a window-owned HostVisual from a dedicated STA background
 * thread with its own dispatcher. The window thread pushes the load target, caption and readiness
 * through Publish and the size through Resize. On each throttled frame the entry thread eases the
 * shown progress toward the target and exposes it back through Load and TryGetStart. After the
 * core timeline, once handoff is allowed, it asks the window to take over. Fields shared across
 * threads are read and written under _gate; the fields from _dispatcher onward are used only on
 * the entry thread. Any failure stops the thread and is reported through the failed callback on
 * the window dispatcher.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Molds.Desktop.Controls;

namespace Molds.Desktop.Views;

/// <summary>
/// The entry runs on its own thread and paints the latest published state while the window
/// thread is busy. Only <see cref="Publish"/>, <see cref="Resize"/> and <see cref="Stop"/> cross
/// from the window thread; layout work returns through the entry thread's queue.
/// </summary>
internal sealed class IntroRenderThread
{
    internal sealed record Settings(
        IntroPose Pose,
        Size Size,
        Thickness StageMargin,
        Color Wordmark,
        bool UseGlow,
        bool UseFacets,
        double PixelsPerDip,
        bool Preview,
        bool AwaitsStartup = false);

    private readonly Dispatcher _window;
    private readonly Action<IntroRenderThread> _takeOver;
    private readonly Action<IntroRenderThread> _failed;
    private readonly object _gate = new();
    private readonly bool _preview;
    private readonly bool _awaitsStartup;

    private IntroPose _pose;
    private Size _size;
    /// <summary>
    /// Until the first Publish, progress eases toward 5% with the caption "Starting up".
    /// </summary>
    private double _loadTarget = 0.05;
    private string _loadCaption = "Starting up";
    private bool _ready;
    private bool _stopped;
    /// <summary>
    /// Stopwatch timestamp of the first rendered frame; zero means no frame has rendered yet, which
    /// TryGetStart reports as false.
    /// </summary>
    private long _start;
    /// <summary>
    /// Copy of the entry thread's eased progress and caption, kept under the lock so the window
    /// thread can read them through Load.
    /// </summary>
    private double _shown;
    private string _shownCaption = "Starting up";

    private Dispatcher? _dispatcher;
    private EntrySource? _source;
    private IntroScene? _scene;
    /// <summary>
    /// NaN until the first frame, which becomes the zero point for elapsed time.
    /// </summary>
    private double _frameOrigin = double.NaN;
    private double _nextFrame;
    private double _lastTime;
    private double _progress;
    /// <summary>
    /// NaN until the first takeover request. _askedUrgently records whether a request has already
    /// been sent at Normal priority.
    /// </summary>
    private double _askedAt = double.NaN;
    private bool _askedUrgently;

    private IntroRenderThread(
        Settings settings,
        Dispatcher window,
        Action<IntroRenderThread> takeOver,
        Action<IntroRenderThread> failed)
    {
        _pose = settings.Pose;
        _size = settings.Size;
        _preview = settings.Preview;
        _awaitsStartup = settings.AwaitsStartup;
        _window = window;
        _takeOver = takeOver;
        _failed = failed;
    }

    public static IntroRenderThread Start(
        HostVisual host,
        Settings settings,
        Dispatcher window,
        Action<IntroRenderThread> takeOver,
        Action<IntroRenderThread> failed)
    {
        var entry = new IntroRenderThread(settings, window, takeOver, failed);
        // STA is required to build WPF visuals on this thread. A background thread does not keep
        // the process alive. Start returns before the thread has created its dispatcher.
        var thread = new Thread(() => entry.Run(host, settings))
        {
            IsBackground = true,
            Name = "MOLDS entry",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return entry;
    }

    public void Publish(double target, string caption, bool ready)
    {
        lock (_gate)
        {
            _loadTarget = target;
            _loadCaption = caption;
            _ready = ready;
        }
    }

    public void Resize(Size size, IntroPose pose)
    {
        Dispatcher? dispatcher;
        lock (_gate)
        {
            _size = size;
            _pose = pose;
            dispatcher = _dispatcher;
        }

        // If Resize arrives before Run has stored the dispatcher, only the size is saved, and
        // Run's first Layout picks it up.
        dispatcher?.BeginInvoke(DispatcherPriority.Render, new Action(Layout));
    }

    public bool TryGetStart(out long start)
    {
        lock (_gate)
        {
            start = _start;
            return start != 0;
        }
    }

    public (double Fraction, string Caption) Load
    {
        get
        {
            lock (_gate)
            {
                return (_shown, _shownCaption);
            }
        }
    }

    public void Stop()
    {
        Dispatcher? dispatcher;
        lock (_gate)
        {
            // Repeated Stop calls do nothing after the first.
            if (_stopped)
            {
                return;
            }

            _stopped = true;
            dispatcher = _dispatcher;
        }

        // Send priority puts Shutdown ahead of any queued frame work. If the dispatcher is not set
        // yet, Run sees _stopped under the lock and returns before starting.
        dispatcher?.BeginInvoke(DispatcherPriority.Send, new Action(Shutdown));
    }

    private bool IsStopped
    {
        get
        {
            lock (_gate)
            {
                return _stopped;
            }
        }
    }

    private void Run(HostVisual host, Settings settings)
    {
        try
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            // Any exception on the entry dispatcher is marked handled and turned into Fail, so it
            // stops the intro rather than the process.
            dispatcher.UnhandledException += (_, e) =>
            {
                e.Handled = true;
                Fail();
            };

            lock (_gate)
            {
                if (_stopped)
                {
                    return;
                }

                _dispatcher = dispatcher;
            }

            _scene = new IntroScene(settings.StageMargin, settings.Pose.StageHeight, settings.Wordmark, settings.UseGlow, settings.UseFacets, settings.PixelsPerDip);
            // Geometry is built before the source connects the scene to the host.
            WarmUp(settings);
            _source = new EntrySource(host) { RootVisual = _scene };
            Layout();

            CompositionTarget.Rendering += OnFrame;
        }
        catch (Exception)
        {
            Fail();
            return;
        }

        // Blocks, pumping the entry thread, until Shutdown calls InvokeShutdown.
        Dispatcher.Run();
    }

    private void Layout()
    {
        if (_scene is null)
        {
            return;
        }

        Size size;
        lock (_gate)
        {
            size = _size;
        }

        // Layout only ever runs on the entry thread, either directly from Run or queued through
        // its dispatcher.
        _scene.Measure(size);
        _scene.Arrange(new Rect(size));
    }

    private void OnFrame(object? _, EventArgs e)
    {
        // This check also catches a Stop whose queued Shutdown has not run yet.
        if (IsStopped)
        {
            Shutdown();
            return;
        }

        if (e is not RenderingEventArgs frame || _scene is null)
        {
            return;
        }

        var time = frame.RenderingTime.TotalSeconds;
        // Limits drawing to about 60 frames per second; frames that come too early are skipped and
        // _nextFrame is advanced by the helper.
        if (!ShellWindow.TryScheduleIntroFrame(time, 1.0 / 60.0, ref _nextFrame))
        {
            return;
        }

        double targetFraction;
        string caption;
        bool ready;
        IntroPose pose;
        lock (_gate)
        {
            if (double.IsNaN(_frameOrigin))
            {
                _frameOrigin = time;
                _start = Stopwatch.GetTimestamp();
            }

            targetFraction = _loadTarget;
            caption = _loadCaption;
            ready = _ready;
            pose = _pose;
        }

        var elapsed = time - _frameOrigin;
        // In preview, progress stays at zero and the scene is given NaN in place of progress.
        if (!_preview)
        {
            // Eases using the time since the previous drawn frame, not since the start.
            _progress = ShellWindow.EaseIntroLoad(_progress, targetFraction, elapsed - _lastTime, ready);
        }

        _lastTime = elapsed;
        lock (_gate)
        {
            _shown = _progress;
            _shownCaption = caption;
        }

        _scene.Apply(
            elapsed,
            IntroFrameState.Compute(elapsed, double.PositiveInfinity, pose),
            _preview ? double.NaN : _progress,
            caption);

        // Handoff is only considered once the core timeline has played.
        var atHandoff = elapsed - BrandIntroTimeline.CoreSeconds;
        if (atHandoff < 0 || !ShellWindow.ShouldHandOff(atHandoff, _preview, ready, _progress, _awaitsStartup))
        {
            return;
        }

        if (double.IsNaN(_askedAt))
        {
            _askedAt = elapsed;
            // The urgent threshold is 60 seconds past the core timeline when startup is awaited
            // outside preview, and 6 seconds otherwise. For example, without awaiting startup, a
            // handoff first allowed 2 seconds past the core asks at ApplicationIdle. If the window
            // has not taken over 0.5 seconds later, it asks once more at Normal, so at most two
            // requests are sent.
            var urgent = atHandoff >= (_awaitsStartup && !_preview ? 60.0 : 6.0);
            _askedUrgently = urgent;
            Ask(urgent ? DispatcherPriority.Normal : DispatcherPriority.ApplicationIdle);
        }
        else if (!_askedUrgently && elapsed - _askedAt > 0.5)
        {
            _askedUrgently = true;
            Ask(DispatcherPriority.Normal);
        }
    }

    private void Ask(DispatcherPriority priority)
    {
        // The takeover callback runs on the window thread.
        _window.BeginInvoke(priority, new Action(() => _takeOver(this)));
    }

    private void Fail()
    {
        lock (_gate)
        {
            _stopped = true;
        }

        // Fail is raised on the entry thread, so Shutdown ends this thread's dispatcher before the
        // window is told.
        Shutdown();

        _window.BeginInvoke(DispatcherPriority.Normal, new Action(() => _failed(this)));
    }

    private void Shutdown()
    {
        CompositionTarget.Rendering -= OnFrame;
        if (_source is { } source)
        {
            _source = null;
            source.Dispose();
        }

        _scene = null;
        // Ends the Dispatcher.Run loop, which lets the thread exit.
        Dispatcher.CurrentDispatcher.InvokeShutdown();
    }

    /// <summary>
    /// The first frame builds every geometry the stage animates. On the entry thread that cost is
    /// paid off-window, so the handoff moment only has to upload it.
    /// </summary>
    private static void WarmUp(Settings settings)
    {
        var bounds = new Rect(settings.Size);
        using var context = new DrawingGroup().Open();
        // Renders every layer at sample points across the timeline into a throwaway drawing.
        foreach (var time in new[] { 0.05, 0.3, 0.7, 1.0, 1.3, 1.6, 1.75, 2.0, 2.3, 3.1 })
        {
            var frame = IntroFrameState.Compute(time, double.PositiveInfinity, settings.Pose);
            MoldsIntroStage.Draw(context, IntroStageLayer.Back, bounds, time, double.PositiveInfinity, frame.Centre, frame.Unit, double.NaN, null, settings.PixelsPerDip);
            MoldsIntroStage.Draw(context, IntroStageLayer.Front, bounds, time, double.PositiveInfinity, frame.Centre, frame.Unit, 0.5, "Starting up", settings.PixelsPerDip);
            MoldsIntroMark.Draw(context, frame.Progress, frame.Idle, 1.0, settings.UseFacets, Brushes.White, 0.30);
            MoldsIntroMark.DrawEmission(context, frame.Progress, frame.Idle, 1.0, 0.30);
        }
    }

    /// <summary>
    /// Presentation of the entry thread's root visual inside the window's host visual.
    /// </summary>
    private sealed class EntrySource : PresentationSource, IDisposable
    {
        private readonly VisualTarget _target;

        public EntrySource(HostVisual host)
        {
            _target = new VisualTarget(host);
        }

        public override Visual? RootVisual
        {
            get => _target.RootVisual;
            set
            {
                // RootChanged tells the PresentationSource base that the root changed from the
                // previous value to the new one.
                var previous = _target.RootVisual;
                _target.RootVisual = value;
                RootChanged(previous, value);
            }
        }

        /// <summary>
        /// Always reports not disposed, even after Dispose.
        /// </summary>
        public override bool IsDisposed => false;

        protected override CompositionTarget GetCompositionTargetCore() => _target;

        public void Dispose() => _target.Dispose();
    }
}
