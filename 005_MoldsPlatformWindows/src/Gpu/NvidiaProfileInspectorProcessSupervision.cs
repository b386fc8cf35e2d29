/*
 * Holds the outcome of one supervised process run as an immutable record of status, step-by-step
 * flags, exit code and process counts. It also wraps that record in an exception so a failed run's
 * full details reach the caller. Success is computed from three of the fields rather than stored.
 */
namespace Molds.Platform.Windows.Gpu;

internal sealed record NvidiaProfileInspectorProcessLifetimeResult
{
    public required NvidiaProfileInspectorProcessLifetimeStatus Status { get; init; }

    /// <summary>
    /// Requires all three: an ExitedSuccessfully status alone is not enough if the root exited nonzero or the
    /// process tree was never confirmed empty, and a null exit code also counts as failure.
    /// </summary>
    public bool Succeeded
        => Status == NvidiaProfileInspectorProcessLifetimeStatus.ExitedSuccessfully
           && RootExitCode == 0
           && ProcessTreeQuiescenceVerified;

    public NvidiaProfileInspectorAutomatedCommandKind? CommandKind { get; init; }

    public bool JobWasEmptyBeforeCompletionPortAssociation { get; init; }

    public bool CompletionPortAssociatedWhileJobInactive { get; init; }

    public bool KillOnJobCloseEnabled { get; init; }

    public bool BreakawayAllowed { get; init; }

    public bool ProcessCreated { get; init; }

    public bool ProcessCreatedSuspended { get; init; }

    public bool ProcessAssignedToJob { get; init; }

    public bool JobAssignedBeforeResume { get; init; }

    public bool ProcessResumed { get; init; }

    public bool ProcessMayHaveExecuted { get; init; }

    public bool RootProcessExited { get; init; }

    public int? RootExitCode { get; init; }

    public bool TimeoutObserved { get; init; }

    public bool JobTerminationRequested { get; init; }

    /// <summary>
    /// Kept as a count beside the JobTerminationRequested flag, so repeated termination attempts
    /// can be recorded.
    /// </summary>
    public int JobTerminationRequestCount { get; init; }

    public bool JobTerminationSucceeded { get; init; }

    public bool ActiveProcessZeroObserved { get; init; }

    /// <summary>
    /// Nullable so a count that was never read stays distinct from a count read as zero.
    /// </summary>
    public uint? FinalActiveProcessCount { get; init; }

    public bool ProcessTreeQuiescenceVerified { get; init; }

    public bool PreResumeCleanupVerified { get; init; }

    public bool FollowUpNpiOperationSafe { get; init; }

    public bool RollbackPermitted { get; init; }

    /// <summary>
    /// Required alongside Status, so every instance carries a text explanation.
    /// </summary>
    public required string Detail { get; init; }
}

/// <summary>
/// Any handler for InvalidOperationException also catches this, and the message names only the
/// status; every other field is read through Result.
/// </summary>
internal sealed class NvidiaProfileInspectorProcessLifetimeException(
    NvidiaProfileInspectorProcessLifetimeResult result)
    : InvalidOperationException(
        $"Automated NVIDIA Profile Inspector lifetime ended with status {result.Status}.")
{
    /// <summary>
    /// A null result throws ArgumentNullException, so Result is never null.
    /// </summary>
    public NvidiaProfileInspectorProcessLifetimeResult Result { get; } =
        result ?? throw new ArgumentNullException(nameof(result));
}
