namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Immutable DEVPKEY_Device_DriverInfPath property type, byte length, hash, and published INF name.
/// </summary>
public sealed record StoragePortDriverInfBinding(
    uint? NativePropertyType,
    int? ByteCount,
    string? BytesSha256,
    string? PublishedInfName,
    int? NativeError,
    string ReadStatus,
    string? FailureCode);
