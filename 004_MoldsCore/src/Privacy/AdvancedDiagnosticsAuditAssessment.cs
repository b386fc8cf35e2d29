/*
 * Reads a line-based inventory report, finds its single "ASSESSMENT · " line of key=value tokens
 * and turns them into counts of audit surfaces, startup references and disabled services. Parse
 * builds the record with Read fallbacks. It marks the summary valid only when HasValidSummary
 * accepts the raw tokens. It fills the two reference-start counts only when they reconcile exactly
 * with the configured totals. Malformed structure yields Empty, whose flags are both false.
 */
using System.Globalization;
using System.Collections.ObjectModel;

namespace Molds.Core.Privacy;

/// <summary>
/// Reconstructs exact counts from the bounded read-only inventory summary.
/// Unknown or invalid tokens deliberately produce no reconciled summary.
/// </summary>
public sealed record AdvancedDiagnosticsAuditAssessment(
    int SurfaceCount,
    int DocumentedServiceBaselineCount,
    int MatchingDocumentedServiceBaselineCount,
    int DisabledDocumentedServiceCount,
    int ObservationOnlyCount,
    IReadOnlyList<string> DisabledDocumentedServices)
{
    /// <summary>
    /// Configured totals, zero matches and no disabled names; both Has flags stay false.
    /// </summary>
    public static AdvancedDiagnosticsAuditAssessment Empty { get; } = new(
        AdvancedDiagnosticsAuditPresentation.SurfaceCount,
        AdvancedDiagnosticsSurfaceCatalog.DocumentedServiceBaselineCount,
        0,
        0,
        AdvancedDiagnosticsAuditPresentation.SurfaceCount - AdvancedDiagnosticsSurfaceCatalog.DocumentedServiceBaselineCount,
        []);

    public bool HasRecordedAssessment { get; init; }
    public bool HasValidRecordedSummary { get; init; }
    /// <summary>
    /// Stays null unless Parse confirms that acquired plus unavailable equals the documented
    /// baseline count.
    /// </summary>
    public int? AcquiredReferenceStarts { get; init; }
    public int? UnavailableReferenceStarts { get; init; }

    public static AdvancedDiagnosticsAuditAssessment Parse(string inventory)
    {
        if (string.IsNullOrWhiteSpace(inventory))
        {
            return Empty;
        }

        // Both line endings are accepted. The prefix match is ordinal, so case and the middle dot
        // must match exactly.
        var assessments = inventory.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .Where(line => line.StartsWith("ASSESSMENT · ", StringComparison.Ordinal))
            .ToArray();
        if (assessments.Length != 1)
        {
            return Empty;
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var token in assessments[0]["ASSESSMENT · ".Length..].Split('·', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = token.Split('=', 2, StringSplitOptions.TrimEntries);
            // A token without '=' gets an empty value. A key repeated in any letter case rejects
            // the whole line instead of choosing one value.
            if (!values.TryAdd(parts[0], parts.Length == 2 ? parts[1] : string.Empty))
            {
                return Empty;
            }
        }

        // A missing, blank or "none" value gives an empty list. Its count is used only as the
        // fallback for disabledDocumentedServices, so a stated count can differ from the listed
        // names.
        IReadOnlyList<string> disabledServices = values.TryGetValue("disabledNames", out var disabledNames)
            && !string.IsNullOrWhiteSpace(disabledNames)
            && !disabledNames.Equals("none", StringComparison.OrdinalIgnoreCase)
                ? new ReadOnlyCollection<string>(disabledNames.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                : Array.Empty<string>();
        // Read lets negative or out-of-range numbers through; HasValidSummary alone decides
        // validity.
        var assessment = new AdvancedDiagnosticsAuditAssessment(
            Read(values, "surfaceCount", AdvancedDiagnosticsAuditPresentation.SurfaceCount),
            Read(values, "documentedBaselines", AdvancedDiagnosticsSurfaceCatalog.DocumentedServiceBaselineCount),
            Read(values, "matchingBaselines", 0),
            Read(values, "disabledDocumentedServices", disabledServices.Count),
            Read(values, "observationOnly", AdvancedDiagnosticsAuditPresentation.SurfaceCount - AdvancedDiagnosticsSurfaceCatalog.DocumentedServiceBaselineCount),
            disabledServices)
        {
            HasRecordedAssessment = true,
            HasValidRecordedSummary = HasValidSummary(values)
        };
        // Example: documented=6, matching=3, disabled=2, acquired=5 and unavailable=1 pass, since
        // 5+1=6 and 3+2≤5. With acquired=4 and unavailable=2 the check fails, because 5>4. A
        // failure keeps the counts and the validity flag but leaves both reference starts null.
        if (!assessment.HasValidRecordedSummary
            || assessment.SurfaceCount != AdvancedDiagnosticsAuditPresentation.SurfaceCount
            || assessment.DocumentedServiceBaselineCount != AdvancedDiagnosticsSurfaceCatalog.DocumentedServiceBaselineCount
            || assessment.ObservationOnlyCount != assessment.SurfaceCount - assessment.DocumentedServiceBaselineCount
            || !TryReadNonnegative(values, "acquiredReferenceStarts", out var acquired)
            || !TryReadNonnegative(values, "unavailableReferenceStarts", out var unavailable)
            || acquired > assessment.DocumentedServiceBaselineCount
            || unavailable > assessment.DocumentedServiceBaselineCount
            || acquired + unavailable != assessment.DocumentedServiceBaselineCount
            || assessment.MatchingDocumentedServiceBaselineCount + assessment.DisabledDocumentedServiceCount > acquired)
        {
            return assessment;
        }
        return assessment with { AcquiredReferenceStarts = acquired, UnavailableReferenceStarts = unavailable };
    }

    /// <summary>
    /// The long cast keeps matching plus disabled from overflowing int before the comparison.
    /// </summary>
    private static bool HasValidSummary(IReadOnlyDictionary<string, string> values) =>
        TryReadNonnegative(values, "surfaceCount", out var surfaces)
        && TryReadNonnegative(values, "documentedBaselines", out var documented)
        && documented <= surfaces
        && TryReadNonnegative(values, "matchingBaselines", out var matching)
        && matching <= documented
        && TryReadNonnegative(values, "disabledDocumentedServices", out var disabled)
        && disabled <= documented
        && matching + (long)disabled <= documented
        && TryReadNonnegative(values, "observationOnly", out var observationOnly)
        && observationOnly == surfaces - documented;

    /// <summary>
    /// Missing, unparsable or negative values return false with value zero.
    /// </summary>
    private static bool TryReadNonnegative(IReadOnlyDictionary<string, string> values, string key, out int value)
    {
        value = 0;
        return values.TryGetValue(key, out var raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            && value >= 0;
    }

    /// <summary>
    /// Negatives pass through; only missing or unparsable values fall back.
    /// </summary>
    private static int Read(IReadOnlyDictionary<string, string> values, string key, int fallback) =>
        values.TryGetValue(key, out var raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
}
