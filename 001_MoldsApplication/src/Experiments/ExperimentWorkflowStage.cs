namespace Molds.Application.Experiments;

/// <summary>
/// Dependency-ordered stages for a compare-experiment session.
/// </summary>
public enum ExperimentWorkflowStage
{
    /// <summary>
    /// Order follows the session: baseline, then candidate, then restoring the baseline;
    /// RecoveryRequired marks a session that needs recovery.
    /// </summary>
    CollectingBaseline,
    ReadyToApplyCandidate,
    CollectingCandidate,
    ReadyToRestoreBaseline,
    RestoringBaseline,
    ReadyToFinalize,
    Completed,
    RecoveryRequired
}
