using Molds.Platform.Windows.Services;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Outcome of a base configuration read: how far it got, the configuration once complete, the
/// Win32 error of a failed stage, and the reason a returned buffer could not be trusted.
/// </summary>
internal readonly record struct ServiceBaseConfigurationAcquisition(
    ServiceConfigurationReadStage Stage,
    ServiceBaseConfigurationSnapshot? Configuration,
    int? ErrorCode,
    string? IncompleteReason = null);
