/*
 * Records one timed attempt to read a service's configuration, the stage it reached, and either
 * its settings or its error.
 */
namespace Molds.Platform.Windows.Interop;

internal sealed record ServiceConfigurationObservation(
    string ServiceName,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    ServiceConfigurationReadStage Stage,
    ServiceConfigurationScalars? Configuration,
    int? ErrorCode,
    string? IncompleteReason)
{
    public bool ReadSucceeded => Stage == ServiceConfigurationReadStage.Complete;

    /// <summary>
    /// Absence needs failure at the open stage with the does-not-exist code and no incomplete
    /// reason.
    /// </summary>
    public bool ServiceAbsent =>
        Stage == ServiceConfigurationReadStage.OpenService &&
        ErrorCode == NativeMethodsAdvapi32.ErrorServiceDoesNotExist &&
        IncompleteReason is null;
}
