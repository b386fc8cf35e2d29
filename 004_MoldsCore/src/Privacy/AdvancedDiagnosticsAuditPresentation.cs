namespace Molds.Core.Privacy;

/// <summary>
/// Stable, non-assumptive user-facing copy for the configured audit surface.
/// </summary>
public static class AdvancedDiagnosticsAuditPresentation
{
    /// <summary>Total surfaces presented by the bounded read-only catalog.</summary>
    public static int SurfaceCount => AdvancedDiagnosticsSurfaceCatalog.All.Count;
    /// <summary>Surfaces protected for troubleshooting.</summary>
    public static int ProtectedTroubleshootingCount =>
        AdvancedDiagnosticsSurfaceCatalog.Count(AdvancedDiagnosticsSurfaceDisposition.ProtectedTroubleshooting);
    /// <summary>Surfaces retained as explicit dependencies.</summary>
    public static int DeveloperToolDependencyCount =>
        AdvancedDiagnosticsSurfaceCatalog.Count(AdvancedDiagnosticsSurfaceDisposition.DeveloperToolDependency);
    /// <summary>Surfaces underpinning storage health.</summary>
    public static int StorageHealthProtectionCount =>
        AdvancedDiagnosticsSurfaceCatalog.Count(AdvancedDiagnosticsSurfaceDisposition.StorageHealthProtection);
    /// <summary>Surfaces provided for Windows maintenance diagnostics.</summary>
    public static int MaintenanceDiagnosticCount =>
        AdvancedDiagnosticsSurfaceCatalog.Count(AdvancedDiagnosticsSurfaceDisposition.MaintenanceDiagnostic);
    /// <summary>Surfaces that remain advanced review-only targets.</summary>
    public static int AdvancedReviewCount =>
        AdvancedDiagnosticsSurfaceCatalog.Count(AdvancedDiagnosticsSurfaceDisposition.AdvancedReview);

    /// <summary>Initial product posture for the audit screen.</summary>
    public static string Overview =>
        $"This read-only audit lists {SurfaceCount} advanced Windows diagnostic targets without changing anything.";
    /// <summary>Explicit read-only status and non-default-status limitation.</summary>
    public static string Scope =>
        "This audit is read-only: it compares acquired startup values with retained historical references. " +
        "These are not verified Windows 11 defaults; matching them does not prove service health. " +
        "Tasks and ETW configuration remain observation-only.";
    /// <summary>Conservative remediation posture shown in the inventory.</summary>
    public static string Recommendation =>
        "Review acquired startup values and their reference limits before changing anything. This audit makes no system change and provides no repair or restore action; task and logger configuration remains read-only.";
    /// <summary>User-facing text from the existing bounded target count.</summary>
    public static string SurfaceCountLabel => $"{SurfaceCount} configured audit targets";

    /// <summary>Summarizes only a structurally reconciled read-only assessment; invalid tokens stay unverified.</summary>
    public static string GetDocumentedBaselineLabel(string inventory)
    {
        // Each label parses the inventory again on its own, so every label shows the same
        // reconciled view without shared state.
        var assessment = AdvancedDiagnosticsAuditAssessment.Parse(inventory);
        return assessment.HasValidRecordedSummary
            ? $"{assessment.MatchingDocumentedServiceBaselineCount} of {assessment.DocumentedServiceBaselineCount} recorded startup references match"
                + (assessment.AcquiredReferenceStarts is null
                    ? " · read coverage unqualified"
                    : $" · {assessment.AcquiredReferenceStarts.Value} acquired · {assessment.UnavailableReferenceStarts!.Value} unavailable")
            : "Startup reference summary unavailable";
    }

    /// <summary>Summarizes disabled state only from a valid read-only assessment; invalid tokens stay unverified.</summary>
    public static string GetDisabledDocumentedServicesLabel(string inventory)
    {
        var assessment = AdvancedDiagnosticsAuditAssessment.Parse(inventory);
        // Singular and plural wording is chosen by count; a count of zero never implies health,
        // only that none were recorded.
        return assessment.HasValidRecordedSummary
            ? (assessment.DisabledDocumentedServiceCount == 0
                ? "No disabled reference-listed services recorded"
                : assessment.DisabledDocumentedServiceCount == 1
                    ? "1 disabled reference-listed service recorded"
                    : $"{assessment.DisabledDocumentedServiceCount} disabled reference-listed services recorded")
                + (assessment.AcquiredReferenceStarts is null ? " · read coverage unqualified" : string.Empty)
            : "Disabled startup reference summary unavailable";
    }

    /// <summary>Summarizes non-service review targets only from a valid read-only assessment; invalid tokens stay unverified.</summary>
    public static string GetObservationOnlyLabel(string inventory)
    {
        var assessment = AdvancedDiagnosticsAuditAssessment.Parse(inventory);
        // On an invalid report this falls back to the configured catalog difference and says
        // "configured" rather than "recorded", so no report value is claimed.
        return assessment.HasValidRecordedSummary
            ? $"{assessment.ObservationOnlyCount} recorded targets without a startup reference"
            : $"{SurfaceCount - AdvancedDiagnosticsSurfaceCatalog.DocumentedServiceBaselineCount} configured targets without a startup reference";
    }

    /// <summary>Derives the user-facing posture from the already structured inventory.</summary>
    public static string GetRecommendation(string inventory)
    {
        var assessment = AdvancedDiagnosticsAuditAssessment.Parse(inventory);
        // Without a reconciled summary the advice refuses any health or repair claim and asks for
        // a valid report first.
        if (!assessment.HasValidRecordedSummary)
        {
            return "Startup reference readings are unavailable or incomplete. This read-only audit makes no repair or health claim; obtain a valid report before reviewing any change.";
        }

        var coverage = assessment.AcquiredReferenceStarts is null
            ? "Read coverage is unqualified in this recorded report."
            : $"{assessment.AcquiredReferenceStarts.Value} reference startup values acquired and {assessment.UnavailableReferenceStarts!.Value} unavailable.";
        // Even with zero disabled services, the text avoids stating that there is no deviation or
        // that services are healthy.
        if (assessment.DisabledDocumentedServiceCount == 0)
        {
            return $"No disabled reference-listed services were recorded. {coverage} This does not prove no deviation or service health. Tasks and logger configuration remain read-only.";
        }

        // Names may be absent while the count is positive, so a generic phrase stands in for the
        // list.
        var names = assessment.DisabledDocumentedServices.Count == 0
            ? "the recorded reference-listed services"
            : string.Join(", ", assessment.DisabledDocumentedServices);
        // The advice warns against bulk changes and requires a separate, dependency-checked repair
        // with backup and restore, because this audit never changes anything itself.
        return $"The report records disabled startup for {names}. {coverage} Retained references are not verified current Windows 11 defaults. MOLDS made no change. Do not bulk-enable or disable anything; any repair needs a separate dependency-checked action with exact backup and restore.";
    }
}
