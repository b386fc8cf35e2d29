using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Opaque, transport-neutral result of one service-state read.
///
/// The runtime supplies the native observation when it has the transport. Callers
/// may construct the result without a native observation.
/// </summary>
internal sealed record ApplicationServiceReadPoint(
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    string Status,
    int? State,
    int? QueryExitCode,
    string? ErrorType,
    int? ErrorHResult,
    int? NativeError,
    ServiceStatusObservation? NativeObservation = null)
{
    /// <summary>
    /// Builds a point from one read route: the raw and transition states, the controls the state
    /// allows, and the HRESULT of a failed read kept as the extended error code.
    /// </summary>
    internal ApplicationServiceReadPoint(
        DateTimeOffset startedUtc,
        DateTimeOffset endedUtc,
        int? rawState,
        string status,
        int? queryExitCode,
        int? transitionState = null,
        bool canStart = false,
        bool canContinue = false,
        bool canPause = false,
        bool canStop = false,
        int? extendedErrorCode = null)
        : this(startedUtc, endedUtc, status, rawState, queryExitCode, null, extendedErrorCode, null)
    {
        TransitionState = transitionState;
        CanStart = canStart;
        CanContinue = canContinue;
        CanPause = canPause;
        CanStop = canStop;
    }

    internal int? RawState => State;
    internal int? TransitionState { get; init; }
    internal bool CanStart { get; init; }
    internal bool CanContinue { get; init; }
    internal bool CanPause { get; init; }
    internal bool CanStop { get; init; }
    internal int? ExtendedErrorCode => ErrorHResult;
}
