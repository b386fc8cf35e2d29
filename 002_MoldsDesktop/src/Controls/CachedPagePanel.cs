using System;
using System.Windows;
using System.Windows.Controls;

namespace Molds.Desktop.Controls;

/// <summary>
/// Keeps every card page parented by this panel while showing only the selected
/// page. A page may hold far more live controls and bindings than the first row
/// it displays, so returning to it must not rebuild that UI or parse card
/// thumbnails again. Every page receives the parent's width but only the
/// selected page's height is reported, so a hidden page cannot push the shared
/// card actions away.
/// </summary>
public sealed class CachedPagePanel : Panel
{
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.RegisterAttached(
            "IsSelected", typeof(bool), typeof(CachedPagePanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure,
                OnPageStateChanged));

    public static readonly DependencyProperty IsRealizedProperty =
        DependencyProperty.RegisterAttached(
            "IsRealized", typeof(bool), typeof(CachedPagePanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure,
                OnPageStateChanged));

    /// <summary>
    /// Last width a child was measured at. Unselected children are arranged
    /// at this width, and are measured again only when still unmeasured or
    /// when their measure is invalid at the same width.
    /// </summary>
    private static readonly DependencyProperty MeasuredWidthProperty =
        DependencyProperty.RegisterAttached(
            "MeasuredWidth", typeof(double), typeof(CachedPagePanel),
            new PropertyMetadata(double.NaN));

    public static bool GetIsSelected(DependencyObject element)
        => (bool)element.GetValue(IsSelectedProperty);

    public static void SetIsSelected(DependencyObject element, bool value)
        => element.SetValue(IsSelectedProperty, value);

    public static bool GetIsRealized(DependencyObject element)
        => (bool)element.GetValue(IsRealizedProperty);

    public static void SetIsRealized(DependencyObject element, bool value)
        => element.SetValue(IsRealizedProperty, value);

    /// <summary>
    /// Realized pages are Hidden, so they keep their layout and live UI; unrealized pages are
    /// Collapsed and cost no layout.
    /// </summary>
    public static Visibility PageVisibility(bool selected, bool realized)
        => selected ? Visibility.Visible
            : realized ? Visibility.Hidden : Visibility.Collapsed;

    private static void OnPageStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Visibility always follows from the two attached flags, so setting Visibility directly is
        // overwritten on the next flag change.
        if (d is UIElement element) ShowState(element);
    }

    private static void ShowState(UIElement page)
        => page.Visibility = PageVisibility(GetIsSelected(page), GetIsRealized(page));

    protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
    {
        base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        // Newly added pages get their visibility at once, before their first measure.
        if (visualAdded is UIElement element) ShowState(element);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var selectedSize = default(Size);
        foreach (UIElement child in InternalChildren)
        {
            // Collapsed pages are skipped and keep their stored width for when they come back.
            if (child.Visibility == Visibility.Collapsed) continue;
            double measuredWidth = (double)child.GetValue(MeasuredWidthProperty);
            // Hidden pages are remeasured only when never measured or when invalid at the same
            // width; after a width change they keep the old layout until selected.
            if (GetIsSelected(child)
                || double.IsNaN(measuredWidth)
                || !child.IsMeasureValid && SameWidth(measuredWidth, availableSize.Width))
            {
                child.Measure(availableSize);
                child.SetValue(MeasuredWidthProperty, availableSize.Width);
            }
            if (GetIsSelected(child))
                selectedSize = new Size(Math.Max(selectedSize.Width, child.DesiredSize.Width),
                    Math.Max(selectedSize.Height, child.DesiredSize.Height));
        }
        // Only the selected page sets the reported size; with none selected the panel asks for 0 ×
        // 0.
        return selectedSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Only width is propagated to unselected pages. Their vertical
        // arrangement could otherwise replace the selected page's measured
        // height with a larger cached one.
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            if (GetIsSelected(child))
                child.Arrange(new Rect(0, 0, finalSize.Width, Math.Max(finalSize.Height, child.DesiredSize.Height)));
            else
            {
                double measuredWidth = (double)child.GetValue(MeasuredWidthProperty);
                if (!double.IsNaN(measuredWidth))
                    child.Arrange(new Rect(0, 0,
                        double.IsInfinity(measuredWidth) ? child.DesiredSize.Width : measuredWidth,
                        child.DesiredSize.Height));
            }
        }
        return finalSize;
    }

    private static bool SameWidth(double first, double second)
        => double.IsInfinity(first) && double.IsInfinity(second)
            || Math.Abs(first - second) < 0.5;
}
