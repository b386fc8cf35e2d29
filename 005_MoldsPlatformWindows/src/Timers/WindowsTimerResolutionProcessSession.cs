/*
 * Holds the records that report a timer lease held for one launched process and the observed
 * outcome of releasing it. The return codes, exit details and cancellation and timeout flags are
 * set through init properties. RequestScope and ExternalProcessEffectVerified are computed
 * properties, so no initializer can set them. The request therefore always reads as applying to
 * the calling process, and any effect on the launched process is never reported as verified.
 */
using Molds.Core;
using Molds.Core.Performance;

namespace Molds.Platform.Windows.Timers;

/// <summary>
/// Observable result of an exact timer lease scoped to one launched process.
/// It is not evidence that the process stopped using the Windows timer.
/// </summary>
public sealed record TimerResolutionProcessSessionResult
{
    public required TimerResolutionProcessSessionStatus Status { get; init; }
    public required int ProcessId { get; init; }
    public required string ExecutablePath { get; init; }
    public required DateTimeOffset ProcessStartTimeUtc { get; init; }
    public required TimerResolutionSessionPlan SessionPlan { get; init; }
    public TimerResolutionRequestPlan? TimerPlan { get; init; }
    public bool ExactTargetVerified { get; init; }
    public bool LeaseAcquired { get; init; }
    public bool LeaseReleased { get; init; }
    public TimerResolutionLease? PendingReleaseLease { get; init; }
    public bool ReleaseCompletionUnknown { get; init; }
    public string? ReleaseError { get; init; }
    /// <summary>
    /// Computed on every read rather than stored, so an object initializer cannot give it a
    /// different scope.
    /// </summary>
    public TimerResolutionRequestScope RequestScope =>
        TimerResolutionRequestScope.CallingProcess;
    /// <summary>
    /// Always false, whatever the other fields hold.
    /// </summary>
    public bool ExternalProcessEffectVerified => false;
    /// <summary>
    /// Null when no acquire call result was recorded, which is distinct from a zero success code.
    /// </summary>
    public uint? AcquireReturnCode { get; init; }
    public uint? ReleaseReturnCode { get; init; }
    public bool TargetExited { get; init; }
    public int? TargetExitCode { get; init; }
    public bool CancellationObserved { get; init; }
    public bool TimeoutObserved { get; init; }
    public int OutstandingMoldsRequests { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Positional record whose properties come from the constructor parameters. Equality compares all
/// five values, so two observations with the same flags, result, lease and error compare equal.
/// </summary>
internal sealed record TimerResolutionSessionReleaseObservation(
    bool Released,
    TimerResolutionReleaseResult? Result,
    TimerResolutionLease? PendingLease,
    bool CompletionUnknown,
    string? Error);
