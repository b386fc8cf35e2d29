using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Molds.Desktop.Converters;

/// <summary>
/// Projects the NVIDIA Global Profile card into plain language at the view layer only.
/// The projection is deliberately one-way and fail-closed: any string the mapping does not own is
/// returned byte-for-byte, so accepted/exact detail text and every raw value remain authoritative
/// and Narrator still announces the authoritative AutomationProperties.Name unchanged.
/// </summary>
public sealed class NvidiaCopyConverter : IValueConverter
{
    /// <summary>
    /// Ordinal keys make matching exact and case-sensitive, so only the precise source sentence is
    /// rewritten, including its middle dots and trailing periods.
    /// </summary>
    private static readonly Dictionary<string, string> Copy = new(StringComparer.Ordinal)
    {
        ["Changed externally"] = "Changed outside MOLDS",
        ["Recovery review required"] = "Review needed in History",
        ["Detection unavailable"] = "Couldn't read the profile",
        ["NVIDIA profile operation in progress"] = "NVIDIA profile change in progress",
        ["No MOLDS-owned NVIDIA profile is active."] =
            "MOLDS hasn't changed your NVIDIA profile, so there's nothing to restore.",
        ["The approved SMART value is already matched externally. MOLDS did not create ownership or a Restore Original point."] =
            "SMART's setting is already on, set outside MOLDS. MOLDS changed nothing here, so there's nothing to restore.",
        ["The exact MOLDS-owned SMART state is active and Restore Original is available."] =
            "SMART is on, applied by MOLDS. Restore Original puts back what was saved first.",
        ["Previous MOLDS NVIDIA profile · Restore Original required before SMART can be applied."] =
            "An older MOLDS NVIDIA profile is active. Use Restore Original first, then SMART can be applied.",
        ["The NVIDIA global profile no longer matches the state MOLDS applied. Automatic actions are blocked to protect the newer state."] =
            "The global profile was changed outside MOLDS after MOLDS applied it. To protect those newer settings, MOLDS won't change or restore it automatically.",
        ["Protected NVIDIA ownership is incomplete or inconsistent. Use Restore Center or the accepted recovery path before another profile action."] =
            "MOLDS's saved record for this profile is incomplete. Review it in History before any other profile change.",
        ["MOLDS could not verify the NVIDIA profile state read-only. No action is authorized."] =
            "MOLDS couldn't read the NVIDIA profile, so no change is offered. Try Check again.",
        ["Current · No MOLDS ownership"] = "Current · nothing to restore",
        ["Already matched externally"] = "Already on · set outside MOLDS",
        ["Current · MOLDS-owned"] = "Current · applied by MOLDS",
        ["Unavailable while state differs"] = "Unavailable · profile changed outside MOLDS",
        ["Already matched"] = "Already on",
    };

    /// <summary>
    /// Values that are not strings, including null, pass through untouched instead of becoming
    /// text.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string text ? Project(text) : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>
    /// Rewrites one exact, complete sentence copy. The lookup owns the whole needle, so nothing
    /// else reaches the replacement and a partial or paraphrased string - including every raw
    /// native value - is returned unchanged.
    /// </summary>
    public static string Project(string text)
        => Copy.TryGetValue(text, out var plain) ? plain : text;
}
