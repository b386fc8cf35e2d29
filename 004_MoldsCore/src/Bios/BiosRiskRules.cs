/*
 * Turns a setting change's six rated risk dimensions into a risk level. Assess walks the pairs
 * from Dimensions, maps each rating to a minimum level with Floor, and keeps the highest of these
 * as the computed floor. A higher research level on the change can override that floor, and each
 * raise adds a reason string. Find picks the change risk that applies to a given
 * current-to-proposed transition.
 */
namespace Molds.Core.Bios;

/// <summary>Derives the risk level of a setting change from its rated dimensions.</summary>
public static class BiosRiskRules
{
    /// <summary>
    /// Names must match those yielded by Dimensions exactly, since the comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    private static readonly HashSet<string> PlatformDimensions = new(StringComparer.Ordinal)
    {
        "BootControl", "Data", "Security",
    };

    /// <summary>
    /// Level is never below ComputedFloor, which reflects the ratings alone.
    /// </summary>
    public sealed record Assessment(BiosRiskLevel Level, BiosRiskLevel ComputedFloor, IReadOnlyList<string> Reasons);

    public static Assessment Assess(BiosChangeRisk change)
    {
        ArgumentNullException.ThrowIfNull(change);

        var reasons = new List<string>();
        var computedFloor = BiosRiskLevel.R1;
        foreach (var (dimension, rating) in Dimensions(change.Dimensions))
        {
            var dimensionFloor = Floor(dimension, rating);
            // Only ratings that raise the level get a reason, for example "Stability rated Medium
            // sets at least R2."
            if (dimensionFloor > BiosRiskLevel.R1)
            {
                reasons.Add($"{dimension} rated {rating} sets at least {dimensionFloor}.");
            }

            if (dimensionFloor > computedFloor)
            {
                computedFloor = dimensionFloor;
            }
        }

        // With a research level of R3 and a floor of R2, the result is R3 plus a reason. With R1
        // against a floor of R4, the result is R4 and no research reason is added.
        var level = change.Level > computedFloor ? change.Level : computedFloor;
        if (change.Level > computedFloor)
        {
            reasons.Add($"Research classification raises the level to {change.Level}.");
        }

        if (reasons.Count == 0)
        {
            reasons.Add("All dimensions rated none or low.");
        }

        return new Assessment(level, computedFloor, reasons);
    }

    /// <summary>
    /// Unknown counts like Medium. High gives R4 for Data and R3 for Stability.
    /// </summary>
    public static BiosRiskLevel Floor(string dimension, BiosDimensionRating rating) => rating switch
    {
        BiosDimensionRating.Critical => BiosRiskLevel.R4,
        BiosDimensionRating.High => PlatformDimensions.Contains(dimension) ? BiosRiskLevel.R4 : BiosRiskLevel.R3,
        BiosDimensionRating.Medium => BiosRiskLevel.R2,
        BiosDimensionRating.Unknown => BiosRiskLevel.R2,
        _ => BiosRiskLevel.R1,
    };

    public static IEnumerable<(string, BiosDimensionRating)> Dimensions(BiosRiskDimensions d)
    {
        yield return ("Stability", d.Stability);
        yield return ("Data", d.Data);
        yield return ("BootControl", d.BootControl);
        yield return ("Security", d.Security);
        yield return ("WearThermal", d.WearThermal);
        yield return ("RecoveryDifficulty", d.RecoveryDifficulty);
    }

    /// <summary>Finds the risk of changing from <paramref name="current"/> to <paramref name="proposed"/>;
    /// an exact match wins over the first wildcard ("*") source.</summary>
    public static BiosChangeRisk? Find(BiosSettingEntry entry, string? current, string? proposed)
    {
        ArgumentNullException.ThrowIfNull(entry);

        BiosChangeRisk? wildcard = null;
        foreach (var risk in entry.RiskByChange)
        {
            if (!string.Equals(risk.To, proposed, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // An exact From match returns at once, even after a wildcard has been seen. A null
            // current can only be matched by a wildcard.
            if (current is not null && string.Equals(risk.From, current, StringComparison.OrdinalIgnoreCase))
            {
                return risk;
            }

            if (risk.From == "*" && wildcard is null)
            {
                wildcard = risk;
            }
        }

        return wildcard;
    }

    /// <summary>
    /// Any level above R3 gets the R4 label.
    /// </summary>
    public static string Label(BiosRiskLevel level) => level switch
    {
        BiosRiskLevel.R1 => "R1 · Conservative",
        BiosRiskLevel.R2 => "R2 · Conditioned",
        BiosRiskLevel.R3 => "R3 · Advanced",
        _ => "R4 · Platform-critical",
    };
}
