using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Molds.Contracts.Presentation;

namespace Molds.Desktop.Converters;

/// <summary>
/// Projects the GPU Scheduling card's four bound facts onto one of the shared accent tones for its
/// setting plate. Switch unavailable or off stays Neutral (switched-off must never read Applied on
/// this same screen); an active switch is Pending while the transition is busy, otherwise Owned
/// when MOLDS owns the conditional restore or Outside when the profile was changed externally.
/// </summary>
public sealed class GpuAccentToneColorConverter : IMultiValueConverter
{
    /// <summary>
    /// Busy is checked first, so it yields Pending even when the switch is missing or off; only an
    /// idle card reaches the Neutral, Owned and Outside branches.
    /// </summary>
    public static string ToneFor(bool busy, bool hasSwitch, bool isOn, bool ownedByMolds)
    {
        if (busy)
        {
            return "Pending";
        }

        if (!hasSwitch || !isOn)
        {
            return "Neutral";
        }

        return ownedByMolds ? "Owned" : "Outside";
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything other than exactly four bools, such as a binding not yet resolved, falls back
        // to Neutral rather than throwing on a cast.
        var tone = values.Length == 4 && values.All(value => value is bool)
            ? ToneFor((bool)values[0], (bool)values[1], (bool)values[2], (bool)values[3])
            : "Neutral";

        return AccentToneColorConverter.ForTone(tone);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => Array.Empty<object>();
}
