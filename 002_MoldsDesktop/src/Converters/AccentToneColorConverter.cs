using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Molds.Desktop.Converters;

/// <summary>
/// Turns a card's accent tone (Owned, Outside, Pending, Restart, Recovery or Neutral) into the
/// brush of its setting plate. The brushes come from the application's theme resources, so a
/// theme change recolours Owned with the rest of the accent; unknown tones read as Neutral.
/// </summary>
public sealed class AccentToneColorConverter : IValueConverter
{
    public static Brush ForTone(string? tone)
    {
        var (key, fallback) = tone switch
        {
            "Owned" => ("StateOwnedBrush", Color.FromRgb(0x38, 0xBD, 0xF8)),
            "Outside" => ("TextSecondaryBrush", Color.FromRgb(0xAA, 0xB4, 0xC3)),
            "Pending" or "Restart" => ("WarningBrush", Color.FromRgb(0xF5, 0xC1, 0x5D)),
            "Recovery" => ("DangerBrush", Color.FromRgb(0xF2, 0x6D, 0x6D)),
            _ => ("BorderBrush", Color.FromRgb(0x27, 0x2D, 0x38)),
        };

        if (System.Windows.Application.Current?.TryFindResource(key) is Brush themed)
        {
            return themed;
        }

        var brush = new SolidColorBrush(fallback);
        brush.Freeze();
        return brush;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => ForTone(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => DependencyProperty.UnsetValue;
}
