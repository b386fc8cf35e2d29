/*
 * Clips an element to a rounded rectangle through two attached properties that share one change
 * handler. While either is active, the handler listens to SizeChanged and rebuilds a frozen clip
 * geometry at the element's current size; when both are off, it unsubscribes and clears the clip.
 * Radii come either from a Border's corners widened by its border legs or from the fixed Radius.
 * They are clamped to half the shorter side before the path is traced.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Molds.Desktop.Controls;

/// <summary>
/// Clips an element's rendered content to a rounded rectangle, since a Border's CornerRadius does
/// not clip its own content.
///
/// <see cref="FollowsBorderProperty"/> tracks a Border's CornerRadius and BorderThickness, so the
/// content is clipped to the border's outer curve. <see cref="RadiusProperty"/> clips any element
/// to a fixed radius.
/// </summary>
public static class MoldsCornerClip
{
    /// <summary>
    /// Takes effect only on a Border; on any other element, Update falls back to the Radius value.
    /// </summary>
    public static readonly DependencyProperty FollowsBorderProperty =
        DependencyProperty.RegisterAttached(
            "FollowsBorder",
            typeof(bool),
            typeof(MoldsCornerClip),
            new PropertyMetadata(false, OnChanged));

    /// <summary>
    /// Zero by default, which leaves the element unclipped unless FollowsBorder is set.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached(
            "Radius",
            typeof(double),
            typeof(MoldsCornerClip),
            new PropertyMetadata(0d, OnChanged));

    public static bool GetFollowsBorder(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(FollowsBorderProperty);
    }

    public static void SetFollowsBorder(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(FollowsBorderProperty, value);
    }

    public static double GetRadius(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (double)element.GetValue(RadiusProperty);
    }

    public static void SetRadius(DependencyObject element, double value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(RadiusProperty, value);
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only FrameworkElements have ActualWidth and SizeChanged, so other objects are ignored.
        if (d is not FrameworkElement element) return;
        // Unsubscribing first keeps repeated property changes from stacking handlers; removing a
        // handler that was never added does nothing.
        element.SizeChanged -= OnSizeChanged;
        if (GetFollowsBorder(element) || GetRadius(element) > 0)
        {
            element.SizeChanged += OnSizeChanged;
            // Applies the clip now rather than waiting for the next size change.
            Update(element);
        }
        else
        {
            // With neither property active, the local clip is removed so the element renders
            // unclipped.
            element.ClearValue(UIElement.ClipProperty);
        }
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        => Update((FrameworkElement)sender);

    internal static void Update(FrameworkElement element)
    {
        var width = element.ActualWidth;
        var height = element.ActualHeight;
        // Before the first layout the size is zero; the SizeChanged subscription applies the clip
        // once a size exists.
        if (width <= 0 || height <= 0) return;

        // A negative Radius is treated as 0.
        var radius = GetFollowsBorder(element) && element is Border border
            ? Outer(border.CornerRadius, border.BorderThickness)
            : new CornerRadius(Math.Max(0, GetRadius(element)));

        var geometry = Rounded(new Rect(0, 0, width, height), radius);
        // Frozen so the clip is immutable and cheap to render; a new geometry is built on each
        // size change.
        geometry.Freeze();
        element.Clip = geometry;
    }

    /// <summary>
    /// Widens each nonzero radius by half the thicker of its two adjoining border legs, so the
    /// clip follows the border's outer curve. Zero radii stay zero: a sharp corner has no curve
    /// for the stroke to extend.
    /// </summary>
    internal static CornerRadius Outer(CornerRadius radius, Thickness border)
        => new(
            radius.TopLeft <= 0 ? 0 : radius.TopLeft + Math.Max(border.Left, border.Top) / 2,
            radius.TopRight <= 0 ? 0 : radius.TopRight + Math.Max(border.Right, border.Top) / 2,
            radius.BottomRight <= 0 ? 0 : radius.BottomRight + Math.Max(border.Right, border.Bottom) / 2,
            radius.BottomLeft <= 0 ? 0 : radius.BottomLeft + Math.Max(border.Left, border.Bottom) / 2);

    internal static StreamGeometry Rounded(Rect rect, CornerRadius radii)
    {
        // No corner may exceed half the shorter side. For a 100×30 rect the limit is 15, so a
        // radius of 20 becomes 15 and the short ends become half circles.
        var limit = Math.Min(rect.Width, rect.Height) / 2;
        var topLeft = Clamp(radii.TopLeft, limit);
        var topRight = Clamp(radii.TopRight, limit);
        var bottomRight = Clamp(radii.BottomRight, limit);
        var bottomLeft = Clamp(radii.BottomLeft, limit);

        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        // The figure is filled and closed and is traced clockwise from the end of the top-left
        // curve. The segments are unstroked, since a clip only uses the filled area.
        context.BeginFigure(new Point(rect.Left + topLeft, rect.Top), true, true);
        context.LineTo(new Point(rect.Right - topRight, rect.Top), false, false);
        // A zero radius skips the arc, leaving a sharp corner where the two lines meet.
        if (topRight > 0)
        {
            context.ArcTo(new Point(rect.Right, rect.Top + topRight), new Size(topRight, topRight), 0, false, SweepDirection.Clockwise, false, false);
        }
        context.LineTo(new Point(rect.Right, rect.Bottom - bottomRight), false, false);
        if (bottomRight > 0)
        {
            context.ArcTo(new Point(rect.Right - bottomRight, rect.Bottom), new Size(bottomRight, bottomRight), 0, false, SweepDirection.Clockwise, false, false);
        }
        context.LineTo(new Point(rect.Left + bottomLeft, rect.Bottom), false, false);
        if (bottomLeft > 0)
        {
            context.ArcTo(new Point(rect.Left, rect.Bottom - bottomLeft), new Size(bottomLeft, bottomLeft), 0, false, SweepDirection.Clockwise, false, false);
        }
        context.LineTo(new Point(rect.Left, rect.Top + topLeft), false, false);
        if (topLeft > 0)
        {
            context.ArcTo(new Point(rect.Left + topLeft, rect.Top), new Size(topLeft, topLeft), 0, false, SweepDirection.Clockwise, false, false);
        }

        return geometry;
    }

    /// <summary>
    /// Also turns negative radii into 0.
    /// </summary>
    private static double Clamp(double value, double max)
        => Math.Clamp(value, 0, max);
}
