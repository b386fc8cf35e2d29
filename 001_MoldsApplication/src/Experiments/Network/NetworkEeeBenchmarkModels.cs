namespace Molds.Application.Experiments.Network;

/// <summary>
/// Terminal result of one measured-network experiment operation.
/// </summary>
public enum NetworkEeeBenchmarkRunStatus
{
    /// <summary>
    /// Every outcome except Succeeded and Blocked says whether the original setting was restored;
    /// RecoveryRequired means it was not confirmed.
    /// </summary>
    Succeeded,
    Blocked,
    FailedAndRestored,
    RecoveryRequired,
    CancelledAndRestored
}

/// <summary>Progress stages of one measured-network experiment operation.</summary>
public enum NetworkEeeBenchmarkStage
{
    Preflight,
    BaselineSampling,
    ApplyCandidate,
    CandidateSampling,
    /// <summary>
    /// Restore is followed by a separate verify stage before analysis.
    /// </summary>
    RestoreOriginal,
    VerifyRestore,
    Analyze,
    PersistReport
}
