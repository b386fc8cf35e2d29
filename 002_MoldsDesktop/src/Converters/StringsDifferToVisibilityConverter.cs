using System;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Molds.Desktop.Converters;

/// <summary>
/// Collapses a secondary line when it says the same thing as the one above it. Used by side-rail rows whose title
/// is already their status, so the enum never reads as a second sentence. An empty first line collapses, and
/// differing text stays visible - this only removes one exact duplicate, never a real detail line.
/// </summary>
public sealed class StringsDifferToVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing, non-string or blank first line collapses the row, so an empty secondary line
        // never leaves a gap.
        if (values.Length == 0 || values[0] is not string first || string.IsNullOrWhiteSpace(first))
        {
            return Visibility.Collapsed;
        }

        // Both sides are trimmed before an ordinal, case-sensitive compare, so "Ready " matches
        // "Ready" but "ready" does not. Non-string later values are ignored.
        var duplicates = values.Skip(1).Any(value =>
            value is string other && string.Equals(first.Trim(), other.Trim(), StringComparison.Ordinal));

        return duplicates ? Visibility.Collapsed : Visibility.Visible;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
