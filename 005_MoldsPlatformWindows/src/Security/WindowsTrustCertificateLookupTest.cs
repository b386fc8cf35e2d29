#pragma warning disable CA1416

using System.Buffers.Binary;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Security;

/// <summary>
/// Carries the exact fields of the authoritative native Windows certificate context.
/// </summary>
/// <param name="EncodingType">Native certificate encoding type.</param>
/// <param name="EncodedBytes">Pointer to native encoded certificate bytes.</param>
/// <param name="EncodedByteCount">Number of native encoded certificate bytes.</param>
/// <param name="CertificateInfo">Pointer to native certificate information.</param>
/// <param name="CertificateStore">Pointer to the native store handle.</param>
internal sealed record WindowsTrustCertificateContextFields(
    uint EncodingType,
    [property: System.Text.Json.Serialization.JsonIgnore] ulong EncodedBytes,
    uint EncodedByteCount,
    [property: System.Text.Json.Serialization.JsonIgnore] ulong CertificateInfo,
    [property: System.Text.Json.Serialization.JsonIgnore] ulong CertificateStore)
{
    /// <summary>
    /// Renders serialized native fields without exposing native pointer addresses.
    /// </summary>
    /// <returns>Serialized certificate context field values.</returns>
    public override string ToString() =>
        $"Certificate context; encoding={EncodingType}; bytes={EncodedByteCount}; pointers omitted";
}

/// <summary>
/// One lookup stage; NonzeroOutput is null when the stage produced no output to check, and the
/// exception fields are null on success.
/// </summary>
internal sealed record WindowsTrustCertificateLookupStep(
    string Stage,
    bool? NonzeroOutput,
    string? ExceptionType,
    int? ExceptionHResult,
    long StartedTimestamp,
    long EndedTimestamp);

/// <summary>
/// One borrowed native memory-read stage; the acquired bytes stay out of JSON, while requested and
/// returned counts are serialized for comparison.
/// </summary>
internal sealed record WindowsTrustBorrowedMemoryStep(
    string Stage,
    int RequestedBytes,
    int? ReturnedBytes,
    [property: System.Text.Json.Serialization.JsonIgnore] IReadOnlyList<byte> AcquiredBytes,
    string? ExceptionType,
    int? ExceptionHResult,
    long StartedTimestamp,
    long EndedTimestamp)
{
    public int? NativeReturnValue { get; init; }

    /// <summary>
    /// Byte count reported by the native call, kept apart from ReturnedBytes so the two can
    /// disagree in diagnostics.
    /// </summary>
    public ulong? NativeTransferredBytes { get; init; }

    public int? NativeErrorCode { get; init; }

    /// <summary>
    /// Null when applicability was not determined, so NativeErrorCode is only meaningful alongside
    /// this flag.
    /// </summary>
    public bool? NativeErrorApplicable { get; init; }

    /// <summary>
    /// Stores the complete upstream-reported native buffer region.
    /// The separate transfer count and error information are reported independently.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<byte> ReportedBufferBytes { get; init; } = [];
}

/// <summary>
/// Native call result as returned: return value, transferred byte count, and an error code that is
/// null when none was captured.
/// </summary>
internal readonly record struct WindowsTrustBorrowedMemoryResult(
    int ReturnValue,
    ulong BytesTransferred,
    int? ErrorCode);

#pragma warning restore CA1416
