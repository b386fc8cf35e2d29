/*
 * Records that carry the options, HRESULT-bearing open and query replies, and per-stage call
 * results for a reserved storage read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Diagnostics;

internal sealed record ReservedStorageReadOptions(string LogFilePath, string ScratchDirectory);

internal readonly record struct ReservedStorageOpenReply(int HResult, uint Session);

internal readonly record struct ReservedStorageQueryReply(int HResult, uint Value);

/// <summary>
/// HResult is nullable, and the error fields default to null when not given.
/// </summary>
internal sealed record ReservedStorageReadCall(
    string Stage,
    int? HResult,
    string? ErrorKind = null,
    int? ExceptionHResult = null,
    int? Win32ErrorCode = null);
