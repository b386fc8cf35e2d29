using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Molds.Contracts.Presentation;
using Molds.Desktop.ViewModels;

namespace Molds.Desktop.Converters;

/// <summary>
/// Computes Adam's page facts from the card collection. CardsView's binding cannot parse a LINQ lambda or
/// a method call, so the observed counts live here.
/// </summary>
public sealed class CardStatsConverter : IMultiValueConverter
{
    private static readonly UiCategory[] PublicPages =
    [
        UiCategory.Volume,
        UiCategory.HighPriority,
        UiCategory.VisualSmoothness,
        UiCategory.Network,
    ];

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var cards = values.Length > 0 ? values[0] as IEnumerable : null;
        // The "summary" parameter returns a sentence instead of a number. A count of zero visible
        // cards gets placeholder text, which also avoids a "0 of 0" line.
        if (string.Equals(parameter as string, "summary", StringComparison.Ordinal))
        {
            var visible = Count(cards, "visible");
            return visible == 0
                ? "Settings appear here after the first check"
                : $"{Count(cards, "on")} of {visible} checked settings already in their optimized state";
        }

        var value = Count(cards, parameter as string);
        // Returns text for string targets and a raw int otherwise, so one converter serves both
        // TextBlock and numeric bindings.
        return targetType == typeof(string) ? value.ToString(culture) : value;
    }

    public static int Count(IEnumerable? cards, string? kind)
    {
        if (cards is null)
        {
            return 0;
        }

        // Every count uses this same filter. A card is counted only when it is visible,
        // benchmark-gated rows are allowed by policy, superseded stored rows have an owned restore
        // point, its page is one of the four public pages, and its detection is fresh.
        var candidates = cards
            .OfType<TweakCardViewModel>()
            .Where(card => card.IsVisibleInMoldsSurface
                && (!card.RequiresBenchmark
                    || MoldsPresentationPolicy.IsShownBenchmarkRow(card.Id))
                && (!MoldsPresentationPolicy.IsSupersededStoredConfigurationRow(card.Id)
                    || card.HasOwnedRestorePoint)
                && Array.IndexOf(PublicPages, card.AdamPageCategory) >= 0
                && card.IsDetectionFresh);

        // A null or unrecognized kind falls to the default and counts all candidates.
        return kind switch
        {
            // A switch that is on and whose saved restore point MOLDS owns.
            "owned" => candidates.Count(card => card.ToggleIsOn && card.HasOwnedRestorePoint),
            "on" => candidates.Count(card => card.ToggleIsOn),
            // Any other kind, such as "visible", counts every shown card.
            _ => candidates.Count(),
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
