/*
 * Holds one raw driver INF property read: its native type, bytes, native error and optional
 * failure code.
 */
namespace Molds.Platform.Windows.Interop;

internal sealed record StoragePortDriverInfRawProperty(
    uint? NativeType,
    byte[]? Bytes,
    int? NativeError,
    string? FailureCode = null);
