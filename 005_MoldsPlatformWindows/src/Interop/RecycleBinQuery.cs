/*
 * Records hold a recycle-bin query's raw native result, and a timed observation whose fields may
 * be missing, with a reason.
 */
using System;

namespace Molds.Platform.Windows.Interop;

internal sealed record RecycleBinQueryResult(
    int HResult,
    long SizeBytes,
    long ItemCount);

internal sealed record RecycleBinQueryObservation(
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    int? HResult,
    long? SizeBytes,
    long? ItemCount,
    string? UnavailableReason);
