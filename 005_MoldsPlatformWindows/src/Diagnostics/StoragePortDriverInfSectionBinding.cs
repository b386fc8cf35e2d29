namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Immutable DEVPKEY_Device_DriverInfSection property type, byte length, hash, and observed token.
/// </summary>
public sealed record StoragePortDriverInfSectionBinding(
    uint? NativePropertyType,
    int? ByteCount,
    string? BytesSha256,
    string? ObservedToken,
    int? NativeError,
    string ReadStatus,
    string? FailureCode);
