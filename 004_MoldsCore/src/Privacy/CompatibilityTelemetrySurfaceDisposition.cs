namespace Molds.Core.Privacy;

/// <summary>
/// Six-state vocabulary.
/// The ProtectedRejected terminal is asymmetric: it is legal only for
/// ServiceIslandProtectedDmwappush in the complete one-daemon/seven-exception catalog. Under
/// the extended service/autologger denylist GameInput, Ucpd and the adapted
/// refused scheduled tasks move to their measured protected-separate-owner surfaces
/// with this terminal unchanged. Collector, AI
/// Messaging, X1, environment variables, native boundaries and all other candidates remain
/// observe-only/separate until they are concretized as their own evidence-bound items.
/// Exact stable key sets live in CompatibilityTelemetryCatalog.StableTaskPaths/DmwappushStableKey;
/// do not infer stability from unlisted TaskPath.hash values.
/// Other refused task hashes also remain observe-only; including the rejected bare root
/// and unlisted application-compatibility hashes. No action is activatable. De-adaptation
/// and destructive rollback of the scanner adaptation are explicit seven-sample operations.
/// LockdownCandidate is quarantine only: it is not activatable, is not schema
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
