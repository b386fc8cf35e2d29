/*
 * Lays out visible children left to right in a fixed number of equal-width columns, wrapping into
 * rows. Measure records per row the tallest child not flagged IsExpanded and the tallest child
 * overall; arrange reads that list, so it depends on measure having run first. Each row moves the
 * next one down by its full expanded height, while non-expanded children are sized to the shorter
 * collapsed height. Collapsed children take no slot.
 */
using System.Windows;
using System.Windows.Controls;

namespace Molds.Desktop.Controls;

public sealed class UniformRowsPanel : Panel
{
    /// <summary>
    /// The validation callback rejects zero and negative values, which keeps every division by
    /// Columns defined.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(
        nameof(Columns),
        typeof(int),
        typeof(UniformRowsPanel),
        new FrameworkPropertyMetadata(3, FrameworkPropertyMetadataOptions.AffectsMeasure),
        value => value is int columns && columns > 0);

    /// <summary>
    /// Attached per child; changing it re-measures and re-arranges the parent panel.
    /// </summary>
    public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.RegisterAttached(
        "IsExpanded",
        typeof(bool),
        typeof(UniformRowsPanel),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public static bool GetIsExpanded(DependencyObject element) => (bool)element.GetValue(IsExpandedProperty);
    public static void SetIsExpanded(DependencyObject element, bool value) => element.SetValue(IsExpandedProperty, value);

    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    /// <summary>
    /// Per row, Collapsed is the tallest child not flagged as expanded and Expanded the tallest
    /// child of all; rebuilt by each measure pass.
    /// </summary>
    private readonly List<(double Collapsed, double Expanded)> _rows = new();

    protected override Size MeasureOverride(Size availableSize)
    {
        int columns = Columns;
        double cellWidth = double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : availableSize.Width / columns;
        double maximumWidth = 0;
        _rows.Clear();
        int visible = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(cellWidth, double.PositiveInfinity));
            if (child.Visibility == Visibility.Collapsed) continue;
            int row = visible / columns;
            if (row == _rows.Count) _rows.Add((0, 0));
            double height = child.DesiredSize.Height;
            (double collapsed, double expanded) = _rows[row];
            // Example: a row with a 40-high normal child and a 90-high expanded child records (40,
            // 90).
            _rows[row] = (GetIsExpanded(child) ? collapsed : Math.Max(collapsed, height), Math.Max(expanded, height));
            maximumWidth = Math.Max(maximumWidth, child.DesiredSize.Width);
            visible++;
        }

        // With unbounded width the panel asks for the widest child times the columns in use; two
        // visible children at widest 100 in three columns give 200. Math.Max keeps the factor at 1
        // when nothing is visible.
        double width = double.IsInfinity(cellWidth) ? maximumWidth * Math.Min(columns, Math.Max(visible, 1)) : availableSize.Width;
        return new Size(width, _rows.Sum(row => row.Expanded));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int columns = Columns;
        double cellWidth = finalSize.Width / columns;
        double y = 0;
        int visible = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }
            int row = visible / columns;
            int column = visible % columns;
            // A new row starts below the previous row's full expanded height, so expanded children
            // never overlap the next row.
            if (column == 0 && row > 0) y += _rows[row - 1].Expanded;
            (double collapsed, double expanded) = row < _rows.Count ? _rows[row] : (child.DesiredSize.Height, child.DesiredSize.Height);
            // Expanded children get at least the row's collapsed height; others get the collapsed
            // height, or the expanded one when every child in the row is expanded and collapsed
            // stayed 0.
            double rowHeight = GetIsExpanded(child) ? Math.Max(child.DesiredSize.Height, collapsed) : collapsed > 0 ? collapsed : expanded;
            child.Arrange(new Rect(column * cellWidth, y, cellWidth, rowHeight));
            visible++;
        }

        return finalSize;
    }
}
