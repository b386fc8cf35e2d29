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
