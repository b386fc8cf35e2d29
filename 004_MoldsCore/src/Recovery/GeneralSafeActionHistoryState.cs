namespace Molds.Core.Recovery;

/// <summary>
/// History-native states that do not overload foundation TransactionStatus.
/// Unknown future JSON values fail closed to RecoveryRequired.
/// Receipt-loss states, complete-but-superseded receipts, no-op
/// receipts (verified or expectation-violating), failed-and-rolled-back
/// mutation receipts (verified or earlier-step residual), and
/// blocked-before-mutation receipts (calibrated) classify at most by adding new
/// values; no historical value is renumbered.
/// </summary>
public enum GeneralSafeActionHistoryState
{
    /// <summary>
    /// Persisted; add new values at the end and never renumber them, because stored histories rely
    /// on these values.
    /// </summary>
    Applied,
    Restored,
    ExternalChangePreserved,
    RestoreRejected,
    RecoveryRequired,
    Superseded,
    NoChangeRequired,
    FailedAndRolledBack,
    BlockedBeforeMutation,
    Reapplied
}
