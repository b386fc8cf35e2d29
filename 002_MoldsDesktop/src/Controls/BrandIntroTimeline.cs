using System;

namespace Molds.Desktop.Controls;

/// <summary>
/// Pure timing math for the startup intro, kept off the view tree so the
/// frame-critical curves are unit-testable.
///
/// The intro runs a fixed core, then an optional hold clamped to
/// <see cref="MaxHold"/>, then the handoff to the real page.
/// </summary>
public static class BrandIntroTimeline
{
    public const double CoreSeconds = 2.6;
    public const double HandoffSeconds = 0.8;
    public const double MaxHoldSeconds = 6;
    public static readonly TimeSpan Core = TimeSpan.FromMilliseconds(2600);
    public static readonly TimeSpan Handoff = TimeSpan.FromMilliseconds(800);
    public static readonly TimeSpan MaxHold = TimeSpan.FromMilliseconds(6000);
    public const double PreviewHoldSeconds = 0.6;
    public const double StartupLoadHoldSeconds = 60;

    /// <summary>
    /// A negative hold counts as zero and a long one is capped: a 10 s hold gives 2.6 + 6 + 0.8 =
    /// 9.4 s.
    /// </summary>
    public static TimeSpan TotalFor(TimeSpan hold)
        => Core + TimeSpan.FromTicks(Math.Clamp(hold.Ticks, 0, MaxHold.Ticks)) + Handoff;

    /// <summary>The longest plan: core, the maximum hold and the handoff.</summary>
    public static TimeSpan LongestTotal => Core + MaxHold + Handoff;

    public const double PageRise = 16; // px from below
    public const double StrikeSeconds = 1.7;
    public const double TopPourStart = 0.95;
    public const double TopPourEnd = 1.5;
    public const double LowerPourStart = 1.08;
    public const double LowerPourEnd = 1.66;

    /// <summary>
    /// NaN maps to 1, so a broken input ends a curve at its finished state instead of spreading
    /// NaN.
    /// </summary>
    public static double Clamp01(double value) => double.IsNaN(value) ? 1 : Math.Clamp(value, 0, 1);

    public static double EaseOutCubic(double t)
    {
        t = Clamp01(t);
        return 1 - Math.Pow(1 - t, 3);
    }

    public static double EaseInOutCubic(double t)
    {
        t = Clamp01(t);
        return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
    }

    /// <summary>Cubic smoothstep in polynomial form.</summary>
    public static double SmoothStep(double t)
    {
        t = Clamp01(t);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// start must differ from end; otherwise the division yields infinity or NaN, which Clamp01
    /// turns into 0 or 1.
    /// </summary>
    public static double Window(double t, double start, double end)
        => Clamp01((t - start) / (end - start));

    /// <summary>Attack from zero at start, then decay.</summary>
    public static double Pulse(double t, double start, double attack, double decay)
    {
        // Before the start, and for NaN, the result is 0, and the decay branch goes back to 0 once
        // decay has elapsed.
        if (t <= start || double.IsNaN(t)) return 0;
        return t < start + attack
            ? SmoothStep((t - start) / attack)
            : 1 - SmoothStep((t - start - attack) / decay);
    }

    public static double IgnitePoint(double t) => Pulse(t, 0.02, 0.22, 0.45);

    public static double BladeReach(double t) => EaseOutCubic(Window(t, 0.12, 0.45));

    public static double BladeOpacity(double t)
        => Window(t, 0.10, 0.16) * (1 - SmoothStep(Window(t, 0.40, 0.58)));

    public static double ScanOpen(double t) => EaseInOutCubic(Window(t, 0.35, 0.85));

    /// <summary>
    /// The fade-out window reuses HandoffSeconds (0.8) as a point in the core timeline, so changing
    /// the handoff length shifts this curve as well.
    /// </summary>
    public static double ScanOpacity(double t)
        => Window(t, 0.33, 0.40) * (1 - SmoothStep(Window(t, HandoffSeconds, 0.98)));

    public static double GridOpacity(double t)
        => SmoothStep(Window(t, 0.40, 0.75)) * (1 - SmoothStep(Window(t, 1.75, 2.20)));

    /// <summary>
    /// The fade-in end also reuses HandoffSeconds.
    /// </summary>
    public static double BracketOpacity(double t)
        => SmoothStep(Window(t, 0.55, HandoffSeconds)) * (1 - SmoothStep(Window(t, 1.75, 2.15)));

    public static double OutlineDraw(double t) => EaseInOutCubic(Window(t, 0.50, 1.10));

    public static double OutlineOpacity(double t)
        => Window(t, 0.48, 0.56) * (1 - SmoothStep(Window(t, 1.45, 2.00)));

    public static double WordmarkGhost(double t) => EaseInOutCubic(Window(t, 0.75, 1.20));

    public static double PourTop(double t) => EaseInOutCubic(Window(t, TopPourStart, TopPourEnd));

    public static double PourLower(double t) => EaseInOutCubic(Window(t, LowerPourStart, LowerPourEnd));

    /// <summary>Heat behind a pour: full while it runs, then a cooling decay.</summary>
    public static double Heat(double t, double pourEnd)
        => t <= pourEnd ? 1 : 1 - SmoothStep((t - pourEnd) / 0.62);

    /// <summary>The flow's leading-edge intensity, which rides each pour.</summary>
    public static double FrontIntensity(double t, double pourStart, double pourEnd)
        => Window(t, pourStart, pourStart + 0.06) * (1 - SmoothStep(Window(t, pourEnd - 0.04, pourEnd + 0.08)));

    public static double SeamFlash(double t) => Pulse(t, StrikeSeconds, 0.05, 0.42);

    /// <summary>
    /// Peaks at 0.45, a weaker close pulse when the top pour finishes.
    /// </summary>
    public static double TopClose(double t) => Pulse(t, TopPourEnd, 0.04, 0.22) * 0.45;

    public static double Ring(double t)
        => t < StrikeSeconds ? 0 : EaseOutCubic(Window(t, StrikeSeconds, 2.45));

    public static double RingOpacity(double t)
        => t < StrikeSeconds ? 0 : 1 - SmoothStep(Window(t, StrikeSeconds, 2.45));

    /// <summary>
    /// Decay reuses PreviewHoldSeconds (0.6 s) as its length.
    /// </summary>
    public static double Flare(double t) => Pulse(t, StrikeSeconds, 0.04, PreviewHoldSeconds);

    /// <summary>A wider, longer pulse after the strike.</summary>
    public static double StageLight(double t) => Pulse(t, StrikeSeconds, 0.10, 1.10);

    public static double Impact(double t)
    {
        if (t <= StrikeSeconds) return 0;
        double u = (t - StrikeSeconds) / 0.42;
        // A small damped bump that lasts 0.42 s and ends at 0, so the displacement settles
        // exactly.
        return u >= 1 ? 0 : 0.018 * Math.Sin(Math.PI * u) * (1 - u);
    }

    public static double Specular(double t)
    {
        double u = (t - 1.95) / 0.55;
        // Returns -1 outside the 1.95 s to 2.5 s sweep so callers can hide the highlight.
        return u <= 0 || u >= 1 ? -1 : EaseInOutCubic(u);
    }

    public static double Engrave(double t) => EaseInOutCubic(Window(t, 1.85, 2.45));

    public static double EngraveHeat(double t)
        => Window(t, 1.83, 1.90) * (1 - SmoothStep(Window(t, 2.40, 2.58)));

    public static double Embers(double t) => SmoothStep(Window(t, StrikeSeconds, CoreSeconds));

    /// <summary>
    /// Not clamped inside, but EaseOutCubic clamps, so the scale goes from 0.965 to 1 over the core
    /// and then stays at 1.
    /// </summary>
    public static double Camera(double t) => 0.965 + 0.035 * EaseOutCubic(t / CoreSeconds);

    public static double BracketSnap(double t)
        => 1 + 0.08 * (1 - EaseOutCubic(Window(t, 0.55, 0.85)));

    /// <summary>
    /// The breath fades in over 0.6 s, then oscillates from 0 to 1 with a 2.8 s period.
    /// </summary>
    public static double Breath(double idle)
        => SmoothStep(Window(idle, 0, PreviewHoldSeconds)) * (0.5 - 0.5 * Math.Cos(2 * Math.PI * idle / 2.8));

    /// <summary>The loader's seam cycle, measured in <paramref name="idle"/>
    /// seconds: after a 0.5 second opening, one pour per 2.4 second period.
    /// Returns -1 outside the pour.</summary>
    public static double SeamPulse(double idle)
    {
        const double period = 2.4;
        const double reanimationAt = 0.5;
        if (idle < reanimationAt) return -1;
        double phase = (idle - reanimationAt) % period;
        // Only the first 0.95 s of each 2.4 s period pours; at idle 3.0 the phase is 0.1.
        return phase < TopPourStart ? EaseInOutCubic(phase / TopPourStart) : -1;
    }

    /// <summary>The loader lockup's own opacity as it fades in.</summary>
    public static double LoaderOpacity(double idle) => SmoothStep(Window(idle, 0.05, 0.40));

    /// <summary>The loader's fade-out at the start of the handoff.</summary>
    public static double HandoffLoaderFade(double handoff) => 1 - SmoothStep(Window(handoff, 0, 0.16));

    public static double HandoffTravel(double handoff) => EaseInOutCubic(Window(handoff, 0.05, 0.65));

    public static double HandoffAmbient(double handoff) => 1 - SmoothStep(Window(handoff, 0, 0.38));

    public static double HandoffReveal(double handoff) => EaseOutCubic(Window(handoff, 0.25, HandoffSeconds));

    public static double HandoffChrome(double handoff) => SmoothStep(Window(handoff, 0.45, HandoffSeconds));
}
