using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Molds.Desktop.Controls;

/// <summary>
/// DPI for the intro subtree. The component reads it; the embedder sets it from the presentation
/// that owns the window, which is the only place the real per-monitor factor exists.
/// </summary>
public static class IntroDpi
{
    /// <summary>
    /// Inherited rather than resolved from the visual ancestry: the embedder hosts the scene
    /// in a <c>HostVisual</c>, which belongs to no presentation source and answers every lookup
    /// with the system default.
    /// </summary>
    public static readonly DependencyProperty PixelsPerDipProperty =
        DependencyProperty.RegisterAttached(
            "PixelsPerDip",
            typeof(double),
            typeof(IntroDpi),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public static double GetPixelsPerDip(DependencyObject element) =>
        (double)element.GetValue(PixelsPerDipProperty);

    public static void SetPixelsPerDip(DependencyObject element, double value) =>
        element.SetValue(PixelsPerDipProperty, value);

    /// <summary>
    /// The inherited factor when one was set, otherwise the DPI the visual tree reports.
    /// </summary>
    public static double Of(Visual visual)
    {
        var dpi = GetPixelsPerDip(visual);
        return double.IsFinite(dpi) && dpi > 0
            ? dpi
            : VisualTreeHelper.GetDpi(visual).PixelsPerDip;
    }
}

/// <summary>
/// One pose of the shell across the travel.
/// </summary>
public readonly record struct IntroPose(
    Point StageOrigin,
    Point TargetOrigin,
    double TargetScale,
    Vector StageOffset,
    double StageHeight);

/// <summary>One frame, with the clocks separated.</summary>
public readonly record struct IntroFrameState(
    double Progress,
    double Idle,
    double Ambient,
    double Travel,
    double Reveal,
    double Chrome,
    double Scale,
    Point Origin,
    Point Centre,
    double Unit)
{
    /// <summary>
    /// Both clocks in one place.
    /// </summary>
    public static IntroFrameState Compute(double time, double handoffStart, IntroPose pose)
    {
        // With no handoff start (NaN or infinite) the seam stays negative, so the frame keeps the
        // pre-handoff values.
        var seam = double.IsFinite(handoffStart) ? time - handoffStart : double.NegativeInfinity;

        // Before the handoff, ambient holds at 1 while travel, reveal and chrome stay at 0; after
        // it, each follows its own curve of the same seam time.
        var ambient = seam < 0 ? 1 : BrandIntroTimeline.HandoffAmbient(seam);
        var travel = seam < 0 ? 0 : BrandIntroTimeline.HandoffTravel(seam);
        var reveal = seam < 0 ? 0 : BrandIntroTimeline.HandoffReveal(seam);
        var chrome = seam < 0 ? 0 : BrandIntroTimeline.HandoffChrome(seam);

        // Load progress saturates at 2.6 seconds; idle time counts only past that point, so at
        // time 3.1 progress is 1 and idle is 0.5.
        var progress = Math.Clamp(time, 0, BrandIntroTimeline.CoreSeconds) / BrandIntroTimeline.CoreSeconds;
        var idle = Math.Max(0, time - BrandIntroTimeline.CoreSeconds);

        // The whole resolve happens at 48 viewBox units. Everything downstream is derived from
        // that, so the arrival frame stays pixel-identical without per-element ratios.
        var unit = pose.StageHeight / BrandGeometry.SymbolExtent;
        // The seam centre in pixels, for example a stage height of 96 gives a unit of 2 and
        // doubles each viewBox coordinate.
        var centre = new Vector(MoldsIntroMark.SeamCentre.X * unit, MoldsIntroMark.SeamCentre.Y * unit);
        // Scale interpolated linearly from 1 to the target scale by travel; impact and camera then
        // multiply on top of it.
        var arrival = 1 + (pose.TargetScale - 1) * travel;
        var scale = arrival * (1 + BrandIntroTimeline.Impact(time)) * BrandIntroTimeline.Camera(time);
        // The last two terms shift the origin so that the extra impact and camera scaling grows
        // about the seam centre rather than the top-left corner.
        var origin = new Point(
            pose.StageOrigin.X + ((pose.TargetOrigin.X - pose.StageOrigin.X) * travel),
            pose.StageOrigin.Y + ((pose.TargetOrigin.Y - pose.StageOrigin.Y) * travel))
            + (centre * arrival) - (centre * scale);

        // Centre is the scaled seam centre in stage coordinates, less the stage offset; unit is
        // scaled too, so the stages track the mark's current size.
        return new IntroFrameState(
            progress, idle, ambient, travel, reveal, chrome, scale, origin,
            origin + (centre * scale) - pose.StageOffset, unit * scale);
    }
}

/// <summary>
/// The branded entry motion, drawn as retained geometry. Hit-testing and focus are off: the
/// component must never be able to intercept input.
/// </summary>
public sealed class IntroScene : Grid
{
    private readonly MoldsIntroStage _back;
    private readonly MoldsIntroStage _front;
    private readonly MoldsIntroMark _mark;
    private readonly MoldsIntroGlow _glow = new();
    private readonly ScaleTransform _scale = new();
    private readonly TranslateTransform _translate = new();

    public IntroScene(Thickness stageMargin, double stageHeight, Color wordmark, bool useGlow, bool useFacets, double pixelsPerDip)
    {
        // Hit-testing and focus are switched off here so the scene can never intercept input.
        IsHitTestVisible = false;
        Focusable = false;
        // Set on the scene root so every child inherits the factor through the attached property.
        IntroDpi.SetPixelsPerDip(this, pixelsPerDip);

        _back = new MoldsIntroStage { Layer = IntroStageLayer.Back, Margin = stageMargin };
        _front = new MoldsIntroStage { Layer = IntroStageLayer.Front, Margin = stageMargin };
        _mark = new MoldsIntroMark
        {
            Foreground = MoldsIntroMark.Fill(wordmark, 1),
            UseFacets = useFacets,
        };

        if (useGlow)
        {
            _glow.Effect = new BlurEffect { Radius = 14, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance };
        }
        else
        {
            _glow.Visibility = Visibility.Collapsed;
        }

        // Scale is applied before translate, so the translation is in unscaled stage pixels and
        // matches the origin computed by the frame state.
        var transform = new TransformGroup();
        transform.Children.Add(_scale);
        transform.Children.Add(_translate);

        // The transform origin at the top-left corner matches the frame state, which places the
        // origin of the content box itself.
        var content = new Grid
        {
            Width = stageHeight * MoldsIntroMark.AspectRatio,
            Height = stageHeight,
            RenderTransformOrigin = new Point(0, 0),
            RenderTransform = transform,
        };
        content.Children.Add(_glow);
        content.Children.Add(_mark);

        var canvas = new Canvas();
        canvas.Children.Add(content);

        // Draw order: back stage, then the mark, then the front stage on top.
        Children.Add(_back);
        Children.Add(canvas);
        Children.Add(_front);
    }

    /// <summary>
    /// Applies one frame.
    /// </summary>
    public void Apply(double time, IntroFrameState frame, double loadProgress, string? loadCaption)
    {
        _mark.Progress = frame.Progress;
        _mark.IdleTime = frame.Idle;
        _mark.Ambient = frame.Ambient;

        _glow.Progress = frame.Progress;
        _glow.IdleTime = frame.Idle;
        _glow.Ambient = frame.Ambient;
        // Glow opacity follows ambient, so the glow fades out together with the ambient clock
        // after the handoff.
        _glow.Opacity = frame.Ambient;

        _scale.ScaleX = frame.Scale;
        _scale.ScaleY = frame.Scale;
        _translate.X = frame.Origin.X;
        _translate.Y = frame.Origin.Y;

        foreach (var stage in new[] { _back, _front })
        {
            stage.Time = time;
            stage.Centre = frame.Centre;
            stage.Unit = frame.Unit;
        }

        // Only the front stage shows load progress and caption.
        _front.LoadProgress = loadProgress;
        _front.LoadCaption = loadCaption;
    }
}

/// <summary>
/// Hosts the intro's <see cref="HostVisual"/> in the layout without taking input or focus.
/// </summary>
public sealed class IntroSurface : FrameworkElement
{
    private HostVisual? _host;

    public IntroSurface()
    {
        IsHitTestVisible = false;
        Focusable = false;
    }

    public HostVisual Attach()
    {
        // Only one host exists at a time; attaching again drops the previous one first.
        Detach();
        _host = new HostVisual();
        AddVisualChild(_host);
        return _host;
    }

    public void Detach()
    {
        if (_host is null)
        {
            return;
        }

        RemoveVisualChild(_host);
        _host = null;
    }

    /// <summary>
    /// The visual child count and lookup must stay in step with the host field, or the tree would
    /// index a missing child.
    /// </summary>
    protected override int VisualChildrenCount => _host is null ? 0 : 1;

    protected override Visual GetVisualChild(int index) =>
        index == 0 && _host is not null
            ? _host
            : throw new ArgumentOutOfRangeException(nameof(index));
}
