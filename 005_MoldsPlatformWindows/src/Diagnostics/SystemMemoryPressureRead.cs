/*
 * Holds one system memory read: raw page counts, the byte counts chosen from them, timing and
 * failure details, plus a check that these agree.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using Molds.Application;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record SystemMemoryPageCounts(
    uint StructureBytes,
    ulong PageSizeBytes,
    ulong CommitTotalPages,
    ulong CommitLimitPages,
    ulong CommitPeakPages,
    ulong PhysicalTotalPages,
    ulong PhysicalAvailablePages,
    ulong SystemCachePages);

public sealed record SystemMemoryByteCounts(
    ulong CommitTotal,
    ulong CommitLimit,
    ulong CommitPeak,
    ulong PhysicalTotal,
    ulong PhysicalAvailable,
    ulong SystemCache);

public sealed record SystemMemoryPressureRead(
    string ProbeStatus,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    SystemMemoryPageCounts RawPages,
    SystemMemoryByteCounts SelectedBytes,
    int? NativeError,
    string? FailureCode)
{
    /// <summary>
    /// True only when the status matches exactly, no error is set, the start time is set and not
    /// after completion, and projecting RawPages again yields a value equal to SelectedBytes field
    /// by field under record equality.
    /// </summary>
    public bool HasCompleteSelectedData =>
        ProbeStatus == "Succeeded" &&
        NativeError is null &&
        FailureCode is null &&
        StartedAtUtc != default &&
        StartedAtUtc <= CompletedAtUtc &&
        WindowsPerformanceEngineAuditor.TryProjectMemoryPages(RawPages, out var expectedBytes) &&
        expectedBytes == SelectedBytes;

    /// <summary>
    /// These three flags are constant false whatever the read holds.
    /// </summary>
    public bool MutationAuthorized => false;
    public bool StandbyListSizeKnown => false;
    public bool NativeQualified => false;
}
