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
    ServiceStatusObservation? NativeObservation = null);
