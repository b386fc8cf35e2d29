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
}
