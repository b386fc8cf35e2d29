/*
 * Records one attempt to read a service's base configuration: its timing, the stage reached, the
 * snapshot if one was read, and any error code or reason it stopped.
 */
using Molds.Platform.Windows.Services;

namespace Molds.Platform.Windows.Interop;

internal sealed record ServiceBaseConfigurationObservation(
    string ServiceName,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    ServiceConfigurationReadStage Stage,
    ServiceBaseConfigurationSnapshot? Configuration,
    int? ErrorCode,
    string? IncompleteReason)
{
    public bool ReadSucceeded => Stage == ServiceConfigurationReadStage.Complete;

    /// <summary>
    /// True only when the read stopped at opening the service with error code 1060 and no
    /// incomplete reason; a set reason rules absence out.
    /// </summary>
    public bool ServiceAbsent =>
        Stage == ServiceConfigurationReadStage.OpenService &&
        ErrorCode == 1060 &&
        IncompleteReason is null;
}
