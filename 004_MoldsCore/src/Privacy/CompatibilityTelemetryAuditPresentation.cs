/*
 * Turns the surface catalog's disposition counts into the fixed summary texts and count labels for
 * the read-only compatibility telemetry audit. Every property is recomputed from the catalog each
 * time it is read.
 */
namespace Molds.Core.Privacy;

public static class CompatibilityTelemetryAuditPresentation
{
    public static int SurfaceCount => CompatibilityTelemetrySurfaceCatalog.All.Count;
    public static int ExistingActionCount =>
        CompatibilityTelemetrySurfaceCatalog.Count(CompatibilityTelemetrySurfaceDisposition.ExistingMoldsAction);
    public static int LockdownCandidateCount =>
        CompatibilityTelemetrySurfaceCatalog.Count(CompatibilityTelemetrySurfaceDisposition.LockdownCandidate);
    public static int UpdateSensitiveCount =>
        CompatibilityTelemetrySurfaceCatalog.Count(CompatibilityTelemetrySurfaceDisposition.UpdateReadinessGuard);
    public static int ProtectedCount =>
        CompatibilityTelemetrySurfaceCatalog.Count(CompatibilityTelemetrySurfaceDisposition.ProtectedRejected);
    /// <summary>
    /// Everything that is neither already managed nor a lockdown candidate counts as kept separate.
    /// This figure therefore also includes the update-sensitive and protected surfaces, which have
    /// their own labels. With the current 31 surfaces, 5 managed and 12 candidates leave 31 − 5 −
    /// 12 = 14: 7 separate boundaries, 3 update guards, 3 protected and 1 observe-only.
    /// </summary>
    public static int SeparateReviewCount => SurfaceCount - ExistingActionCount - LockdownCandidateCount;
    public static string Overview => $"This read-only audit lists {SurfaceCount} configured Windows telemetry surfaces without changing anything.";
    public static string Scope =>
        "The audit maps privacy policies, background components, scheduled checks, and protected Windows diagnostics; individual readings can be unavailable.";
    public static string Recommendation =>
        "No action is required in this audit. Use Disable Compatibility Telemetry for the controlled lockdown and exact restore workflow.";
    public static string SurfaceCountLabel => $"{SurfaceCount} configured audit surfaces";
    public static string ExistingActionCountLabel => $"{ExistingActionCount} already managed";
    public static string LockdownCandidateCountLabel => $"{LockdownCandidateCount} can join the lockdown";
    public static string SeparateReviewCountLabel => $"{SeparateReviewCount} kept separate";
    public static string UpdateSensitiveCountLabel => $"{UpdateSensitiveCount} need update protection";
    public static string ProtectedCountLabel => $"{ProtectedCount} protected from automatic changes";
}
