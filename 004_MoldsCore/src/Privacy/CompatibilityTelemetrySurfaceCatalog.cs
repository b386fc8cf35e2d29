namespace Molds.Core.Privacy;

public enum CompatibilityTelemetrySurfaceKind
{
    PolicyValue,
    AppCompatGuardClsid,
    AutoLogger,
    Service,
    InterruptDiagnostic,
    ScheduledTask
}

/// <summary>
/// The audit presentation counts surfaces per disposition, so adding a value changes
/// SeparateReviewCount.
/// </summary>
public enum CompatibilityTelemetrySurfaceDisposition
{
    ExistingMoldsAction,
    LockdownCandidate,
    UpdateReadinessGuard,
    ProtectedRejected
}

/// <summary>
/// Disposition decides which audit count a surface falls into.
/// </summary>
public sealed record CompatibilityTelemetrySurfaceDefinition(
    string Id,
    CompatibilityTelemetrySurfaceKind Kind,
    string DisplayName,
    string Path,
    string ValueName,
    CompatibilityTelemetrySurfaceDisposition Disposition,
    string Rationale);
