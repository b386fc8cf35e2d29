/*
 * Provides an easing curve defined like a CSS cubic-bezier: a curve from (0,0) to (1,1) with two
 * control points, where animation time is the curve's x and eased progress is its y. EaseInCore
 * hands WPF's normalized time to Evaluate, which solves x for the curve parameter and returns y at
 * that parameter.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace Molds.Desktop.Controls;

/// <summary>CSS-compatible cubic-bezier easing for WPF storyboards.</summary>
public sealed class CssEase : EasingFunctionBase
{
    public CssEase()
    {
        // In EaseIn mode WPF passes time straight to EaseInCore, so the curve applies as written
        // with no mirroring.
        EasingMode = EasingMode.EaseIn;
    }

    public static readonly DependencyProperty X1Property = DependencyProperty.Register(
        nameof(X1), typeof(double), typeof(CssEase), new PropertyMetadata(0.25));
    public static readonly DependencyProperty Y1Property = DependencyProperty.Register(
        nameof(Y1), typeof(double), typeof(CssEase), new PropertyMetadata(0.1));
    public static readonly DependencyProperty X2Property = DependencyProperty.Register(
        nameof(X2), typeof(double), typeof(CssEase), new PropertyMetadata(0.25));
    public static readonly DependencyProperty Y2Property = DependencyProperty.Register(
        nameof(Y2), typeof(double), typeof(CssEase), new PropertyMetadata(1.0));

    public double X1
    {
        get => (double)GetValue(X1Property);
        set => SetValue(X1Property, value);
    }

    public double Y1
    {
        get => (double)GetValue(Y1Property);
        set => SetValue(Y1Property, value);
    }

    public double X2
    {
        get => (double)GetValue(X2Property);
        set => SetValue(X2Property, value);
    }

    public double Y2
    {
        get => (double)GetValue(Y2Property);
        set => SetValue(Y2Property, value);
    }

    public static double Evaluate(double x1, double y1, double x2, double y2, double time)
    {
        // Endpoints are pinned, so times outside 0..1 map to 0 or 1.
        if (time <= 0) return 0;
        if (time >= 1) return 1;
        double parameter = time;
        // Newton's method starting from parameter = time. With the defaults and time 0.5, x(0.5) =
        // 0.3125 and the slope is 0.75, so the next guess is 0.5 + 0.1875 / 0.75 = 0.75.
        for (int i = 0; i < 8; i++)
        {
            double error = Bezier(x1, x2, parameter) - time;
            double slope = Slope(x1, x2, parameter);
            if (Math.Abs(error) < 0.0000001) return Bezier(y1, y2, parameter);
            if (Math.Abs(slope) < 0.000001) break;
            parameter -= error / slope;
        }
        // Reached when Newton stalls on a near-flat slope or does not converge in eight steps.
        // Bisection restarts over 0..1 and finds the root as long as x rises with the parameter,
        // as it does for x control values within 0..1.
        double lower = 0, upper = 1;
        parameter = time;
        for (int i = 0; i < 40; i++)
        {
            double x = Bezier(x1, x2, parameter);
            if (Math.Abs(x - time) < 0.0000001) break;
            if (x < time) lower = parameter;
            else upper = parameter;
            parameter = (lower + upper) / 2;
        }
        return Bezier(y1, y2, parameter);
    }

    protected override double EaseInCore(double normalizedTime) =>
        Evaluate(X1, Y1, X2, Y2, normalizedTime);

    protected override Freezable CreateInstanceCore() => new CssEase();

    /// <summary>
    /// One coordinate of the cubic with fixed end values 0 and 1; Slope is its derivative in t.
    /// </summary>
    private static double Bezier(double p1, double p2, double t)
    {
        double o = 1 - t;
        return 3 * o * o * t * p1 + 3 * o * t * t * p2 + t * t * t;
    }

    private static double Slope(double p1, double p2, double t)
    {
        double o = 1 - t;
        return 3 * o * o * p1 + 6 * o * t * (p2 - p1) + 3 * t * t * (1 - p2);
    }
}
