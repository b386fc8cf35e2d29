/*
 * Holds the result of reading one selected adapter's interrupt moderation configuration by
 * interface id. The report carries the probe status, an optional observation, timing, a frame
 * count and error codes. Fixed flags mark it as diagnostic only.
 */
namespace Molds.Core.Devices;

public sealed record InterruptModerationConfigurationReadReport(
    InterruptModerationConfigurationReadStatus ProbeStatus,
    InterruptModerationConfigurationObservation? Observation,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? FinishedAtUtc,
    int CompleteFrameCount,
    string? ErrorType,
    int? HResult,
    int? NativeErrorCode)
{
    /// <summary>
    /// Every instance returns these constants. The flags deny mutation authority, native
    /// qualification, backup and atomic observation.
    /// </summary>
    public string Source => "SelectedConfiguredRegistryMaterialOnly";
    public bool IsDiagnostic => true;
    public bool IdentityLifetimeQualified => false;
    public bool MutationAuthority => false;
    public bool NativeQualified => false;
    public bool RuntimeStateVerified => false;
    public bool BackupQualified => false;
    public bool AtomicObservation => false;
}

public interface IInterruptModerationConfigurationObservationReader
{
    /// <summary>
    /// Default interface member: an implementation inherits this text unless it overrides it.
    /// </summary>
    string QualificationPendingReason =>
        "Native selected-adapter configuration inspection is awaiting qualification.";

    InterruptModerationConfigurationReadReport ReadSelected(
        Guid interfaceId,
        CancellationToken token = default);
}
