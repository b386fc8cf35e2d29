/*
 * Records the outcome of reading a PNP string through native copy calls. Each copy step holds its
 * offset, requested size, native return and error values, and timestamps. An observation groups
 * those steps with the bytes read, whether they ended in a terminator, and any validation or
 * managed error. A read pairs two observations and reports whether they match. The ToString
 * overrides and JsonIgnore attributes keep the reported bytes and text out of transcripts and
 * JSON.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Gpu;

// One native copy step of a PNP string read.
internal sealed record AdlxPnpCopyStep(
    int Offset,
    int RequestedBytes,
    int? NativeReturnValue,
    ulong? ReportedTransferredBytes,
    int? NativeErrorCode,
    string? ErrorKind,
    int? ManagedHResult,
    long StartedTimestamp,
    long EndedTimestamp) {
    /// <summary>
    /// True only when the native call returned 0, false for any other return, and null when no
    /// return value was recorded.
    /// </summary>
    internal bool? NativeErrorApplicable
        => NativeReturnValue is { } value ? value == 0 : null;
}

// One raw composition.
internal sealed record AdlxPnpStringObservation(
    int? Result,
    bool? NonzeroOutput,
    [property: JsonIgnore] IReadOnlyList<byte> ReportedBytes,
    bool Terminated,
    [property: JsonIgnore] string? AsciiText,
    IReadOnlyList<AdlxPnpCopyStep> Copies,
    string? ValidationError,
    string? ErrorKind,
    int? ManagedHResult,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    double ElapsedMilliseconds)
{
    /// <summary>
    /// All six conditions must hold, so a zero result with a validation error or unterminated bytes
    /// still counts as not acquired.
    /// </summary>
    internal bool Acquired => Result == 0
        && NonzeroOutput == true
        && Terminated
        && AsciiText is not null
        && ValidationError is null
        && ErrorKind is null;

    // The transcript deliberately excludes the reported value.
    public override string ToString()
        => $"ADLX PNP observation; result={Result}; bytes={ReportedBytes.Count}; acquired={Acquired}; identity omitted";
}

// Two observations compared into an aggregate verdict.
internal sealed record AdlxPnpStringRead(
    Guid SessionId,
    int MaximumBytes,
    AdlxPnpStringObservation First,
    AdlxPnpStringObservation Second,
    AdlxSessionInvalidation? ContextInvalidation,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    double ElapsedMilliseconds)
{
    /// <summary>
    /// Any session invalidation makes this false even when both byte sequences match, and the
    /// null-conditional yields false rather than throwing if Second is null.
    /// </summary>
    internal bool ObservedEqual => ContextInvalidation is null
        && First.Acquired
        && Second?.Acquired == true
        && First.ReportedBytes.SequenceEqual(Second.ReportedBytes);

    /// <summary>
    /// This flag and the three below are fixed at false, and nothing here sets them.
    /// </summary>
    internal bool AtomicSnapshot => false;

    internal bool WindowsInstanceMappingVerified => false;

    internal bool PersistentGpuBindingVerified => false;

    internal bool MutationAuthorized => false;

    public override string ToString()
        => $"ADLX PNP read; observedEqual={ObservedEqual}; identity omitted";
}
