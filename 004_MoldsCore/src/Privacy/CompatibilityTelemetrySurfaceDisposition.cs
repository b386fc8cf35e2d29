namespace Molds.Core.Privacy;

/// <summary>
/// Stage-C-owned six-state vocabulary (schema 189).
/// The ProtectedRejected terminal is asymmetric: it is legal only for
/// ServiceIslandProtectedDmwappush in the complete one-daemon/seven-exception catalog. Under
/// the extended service/autologger denylist (Stage-D+C+U) GameInput, Ucpd and the adapted
/// Stage-D-refused scheduled tasks move to their measured protected-separate-owner surfaces
/// with this terminal unchanged. Collector, AI
/// Messaging, X1, environment variables, native boundaries and all other candidates remain
/// observe-only/separate until they are concretized as their own evidence-bound items.
/// Exact stable key sets live in CompatibilityTelemetryCatalog.StableTaskPaths/DmwappushStableKey;
/// do not infer stability from unlisted TaskPath.hash values.
/// Other Stage-D-refused task hashes also remain observe-only; including the rejected bare root
/// and unlisted application-compatibility hashes. No v0.61 action is activatable. De-adaptation
/// and destructive rollback of the v0.60 scanner adaptation are explicit seven-sample operations.
/// LockdownCandidate is schema-187 quarantine only: it is not activatable, is not schema
/// necessity, and cannot authorize future schedtasks, registry-lock, mutation, pack-removal
/// or broad source deletion.
/// The audit presentation counts surfaces per disposition, so adding a value changes
/// SeparateReviewCount.
/// </summary>
public enum CompatibilityTelemetrySurfaceDisposition
{
    /// <summary>
    /// Neither LockdownCandidate nor any other member allows activation in this vocabulary;
    /// ProtectedRejected is only for the dmwappush service island.
    /// </summary>
    ExistingMoldsAction,
    LockdownCandidate,
    UpdateReadinessGuard,
    ObserveOnly,
    SeparateBoundary,
    ProtectedRejected
}
