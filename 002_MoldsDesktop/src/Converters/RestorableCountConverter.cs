using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Molds.Desktop.ViewModels;

namespace Molds.Desktop.Converters;

/// <summary>
/// Counts restorable general-feature actions for the Adam page's observed counter so the view
/// layer never parses a LINQ lambda.
/// </summary>
public sealed class RestorableCountConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing or non-enumerable first value counts as 0. Items of any other type are skipped
        // by OfType.
        var rows = values.Length > 0 ? values[0] as IEnumerable : null;
        var count = rows is null
            ? 0
            : rows.OfType<GeneralSafeActionHistoryItemViewModel>().Count(item => item.CanRestore);

        // Returns a string for text targets and an int otherwise, the same as CardStatsConverter.
        return targetType == typeof(string) ? count.ToString(culture) : count;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
