using System;
using System.Globalization;
using System.Windows.Data;

namespace Molds.Desktop.Converters;

/// <summary>
/// Splits a compact metadata line at its middle dot for the companion perimeter's
/// caption and value. A line without the separator is one word: the first segment
/// then carries it and the second stays empty, avoiding a dangling separator.
/// </summary>
public sealed class TextSegmentConverter : IValueConverter
{
    private const string Separator = " · ";

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var text = value as string ?? string.Empty;
        // Only the first separator splits the line. For example, "A · B · C" gives "A" and "B ·
        // C".
        var index = text.IndexOf(Separator, StringComparison.Ordinal);
        var wantsRest = string.Equals(parameter as string, "rest", StringComparison.Ordinal);

        if (index >= 0)
        {
            return wantsRest ? text[(index + Separator.Length)..] : text[..index];
        }

        // Without a separator, "rest" returns empty text, so no dangling second segment is shown.
        return wantsRest ? string.Empty : text;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
