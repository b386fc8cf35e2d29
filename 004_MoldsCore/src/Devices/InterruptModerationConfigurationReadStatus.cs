namespace Molds.Core.Devices;

/// <summary>
/// Succeeded is 0, so a default status claims a successful read.
/// </summary>
public enum InterruptModerationConfigurationReadStatus
{
    Succeeded = 0,
    ChangedDuringRead = 1,
    NotAcquired = 2,
    UnsupportedObservation = 3,
    Unavailable = 4,
    InvalidObservationInterval = 5,
    /// <summary>The native selected-adapter read awaits qualification, so nothing was read.</summary>
    NativeTruthQualificationPending = 6,
    /// <summary>Some of the selected settings were read and others failed.</summary>
    PartialFailure = 7,
}
