namespace Molds.Platform.Windows.Interop;

internal sealed record ServiceStatusObservation(
    string ServiceName,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    ServiceStatusReadStage Stage,
    ServiceStatusScalars? Status,
    int? ErrorCode)
{
    public bool ReadSucceeded => Stage == ServiceStatusReadStage.Complete;

    /// <summary>
    /// Unlike the configuration record, absence here depends only on the open stage and the
    /// does-not-exist code.
    /// </summary>
    public bool ServiceAbsent =>
        Stage == ServiceStatusReadStage.OpenService &&
        ErrorCode == NativeMethodsAdvapi32.ErrorServiceDoesNotExist;

    /// <summary>
    /// Known states are the values 1 through 7; anything else, or a missing status, counts as
    /// unknown.
    /// </summary>
    public bool HasKnownState => Status?.CurrentState is >= 1 and <= 7;

    /// <summary>The reported current state, or null when no status was read.</summary>
    public int? RawState => Status is { } status ? (int)status.CurrentState : null;

    /// <summary>
    /// Stopped, running and paused are Stable; the four pending states are Pending; anything else,
    /// or no status, is Unknown.
    /// </summary>
    public string EffectiveState => RawState switch
    {
        1 or 4 or 7 => "Stable",
        2 or 3 or 5 or 6 => "Pending",
        _ => "Unknown",
    };

    /// <summary>Only a stopped service can be started.</summary>
    public bool CanStart => RawState == 1;

    /// <summary>A running or paused service that accepts SERVICE_ACCEPT_STOP (0x1).</summary>
    public bool CanStop => RawState is 4 or 7 && (Status!.Value.ControlsAccepted & 0x1) != 0;

    /// <summary>A running service that accepts SERVICE_ACCEPT_PAUSE_CONTINUE (0x2).</summary>
    public bool CanPause => RawState == 4 && (Status!.Value.ControlsAccepted & 0x2) != 0;

    /// <summary>A paused service that accepts SERVICE_ACCEPT_PAUSE_CONTINUE (0x2).</summary>
    public bool CanContinue => RawState == 7 && (Status!.Value.ControlsAccepted & 0x2) != 0;

    /// <summary>
    /// Process id reported for a user-mode service process (own or shared,
    /// optionally per-user or interactive) whose state is running, continue
    /// pending, pause pending or paused; null otherwise or when the id is zero.
    /// </summary>
    public uint? ReportedProcessId
    {
        get
        {
            if (Status is not { } status)
            {
                return null;
            }

            // Only these service type values count as hosted in a user-mode process; any other
            // type yields no process id.
            var hostedService = status.ServiceType is
                0x10 or 0x20 or 0x50 or 0x60 or 0xD0 or 0xE0 or 0x110 or 0x120;
            // States 4 to 7 are the ones listed in the summary above.
            var allowedState = status.CurrentState is >= 4 and <= 7;

            return hostedService && allowedState && status.ProcessId != 0
                ? status.ProcessId
                : null;
        }
    }
}
