using System;
using System.Globalization;
using System.Windows.Data;

namespace Molds.Desktop.Converters;

/// <summary>
/// Shares the load card's width between its two headline figures: (row width +
/// allowance) / 2. The allowance arrives as the converter parameter, resolved by
/// each element style.
/// </summary>
public sealed class HalfWidthConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // If parsing fails, the allowance stays 0. The invariant culture keeps "-8.5" parsing the
        // same under any locale.
        _ = double.TryParse(
            parameter as string,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var allowance);

        // For example, width 301 with allowance -8 gives floor(293 / 2) = 146. Zero, negative,
        // infinite or non-double widths return NaN, which leaves the width unset. The result is
        // clamped so it is never negative.
        return value is double width && width > 0 && !double.IsInfinity(width)
            ? Math.Max(0d, Math.Floor((width + allowance) / 2d))
            : double.NaN;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
