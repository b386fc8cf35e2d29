namespace Molds.Core.Gpu;

/// <summary>
/// Represents a diagnostic NVAPI result without merging API, native and data-read failures.
/// Success is native status 0.
/// </summary>
/// <typeparam name="T">The type of value read on success.</typeparam>
public sealed record NvidiaDiagnosticRead<T> where T : class
{
    /// <summary>Gets a value indicating whether the diagnostic operation has a usable value.</summary>
    public bool HasValue =>
        Status == NvidiaDiagnosticReadStatus.Succeeded &&
        NativeStatus == 0 &&
        Value is not null;

    /// <summary>Gets the read status.</summary>
    public NvidiaDiagnosticReadStatus Status { get; init; }

    /// <summary>Gets the native NVAPI status when available.</summary>
    public int? NativeStatus { get; init; }

    /// <summary>Gets the successfully read value.</summary>
    public T? Value { get; init; }

    /// <summary>Gets the UTC start timestamp for the read operation.</summary>
    public DateTimeOffset? StartedUtc { get; init; }

    /// <summary>Gets the UTC end timestamp for the read operation.</summary>
    public DateTimeOffset? EndedUtc { get; init; }

    /// <summary>Creates an API-unavailable diagnostic result.</summary>
    public static NvidiaDiagnosticRead<T> MissingApi() =>
        new() { Status = NvidiaDiagnosticReadStatus.ApiUnavailable };

    /// <summary>Creates a diagnostic result from a native NVAPI status and optional value.</summary>
    /// <param name="status">The native NVAPI status.</param>
    /// <param name="value">The value read from NVAPI, if the status indicates success.</param>
    public static NvidiaDiagnosticRead<T> FromNative(
        int status,
        T? value) =>
        status == 0
            ? new NvidiaDiagnosticRead<T>
            {
                Status = NvidiaDiagnosticReadStatus.Succeeded,
                NativeStatus = status,
                Value = value
            }
            : new NvidiaDiagnosticRead<T>
            {
                Status = NvidiaDiagnosticReadStatus.NativeError,
                NativeStatus = status
            };
}

/// <summary>
/// Represents NVAPI ECC information and is read only.
/// </summary>
/// <param name="SupportFlags">Raw ECC support flags from NVIDIA.</param>
/// <param name="ConfigurationOptions">Raw ECC configuration option flags from NVIDIA.</param>
/// <param name="ActiveFlags">Raw currently active ECC flags from NVIDIA.</param>
public sealed record NvidiaEccStatus(
    uint SupportFlags,
    uint ConfigurationOptions,
    uint ActiveFlags)
{
    /// <summary>Gets whether ECC is supported according to raw flag bit 0.</summary>
    public bool IsSupported => (SupportFlags & 0x00000001) != 0;

    /// <summary>Gets whether ECC is currently reported active according to raw flag bit 0.</summary>
    public bool IsActive => (ActiveFlags & 0x00000001) != 0;
}

/// <summary>
/// Represents the stored and factory-default NVAPI ECC configuration and is read only.
/// </summary>
/// <param name="StoredFlags">Raw stored ECC configuration flags from NVIDIA.</param>
/// <param name="FactoryDefaultFlags">Raw factory-default ECC configuration flags from NVIDIA.</param>
public sealed record NvidiaEccConfiguration(
    uint StoredFlags,
    uint FactoryDefaultFlags)
{
    /// <summary>Gets whether stored ECC configuration is enabled according to raw flag bit 0.</summary>
    public bool IsStoredEnabled => (StoredFlags & 0x00000001) != 0;

    /// <summary>Gets whether factory-default ECC configuration is enabled according to raw flag bit 0.</summary>
    public bool IsFactoryDefaultEnabled => (FactoryDefaultFlags & 0x00000001) != 0;
}
