namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Result of restoring one captured service. Only Restored and AlreadyOriginal leave the service
/// at its captured state; the others are reported separately by the caller.
/// </summary>
internal enum ApplicationServiceRestoreOutcome
{
    AlreadyOriginal = 0,
    Restored = 1,
    ExternalStatePreserved = 2,
    VerificationFailed = 3,
    ConfigurationTransportUnavailable = 4,
}
