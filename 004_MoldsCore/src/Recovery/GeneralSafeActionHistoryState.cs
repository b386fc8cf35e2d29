namespace Molds.Core.Recovery;

/// <summary>
/// Stage A history-native states that do not overload foundation TransactionStatus.
/// Unknown future JSON values fail closed to RecoveryRequired.
/// Receipt-loss states (v0.38), complete-but-superseded receipts (v0.39), no-op
/// receipts (v0.40 verified, v0.41 expectation-violating), failed-and-rolled-back
/// mutation receipts (v0.42 verified, v0.43 earlier-step residual), and
/// blocked-before-mutation receipts (calibrated, v0.44) classify at most by adding new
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
