namespace Molds.Platform.Windows.Security;

/// <summary>
/// One bounded read attempt; ReturnedBytes and the exception fields are nullable so a read that
/// threw can still be recorded with its offset, requested size and timing.
/// </summary>
internal sealed record WindowsTrustPeReadStep(
    long Offset,
    int RequestedBytes,
    int? ReturnedBytes,
    string? ExceptionType,
    int? ExceptionHResult,
    long StartedTimestamp,
    long EndedTimestamp);

/// <summary>
/// A non-executing PE-format observation of a bounded file prefix.
/// </summary>
internal sealed record WindowsTrustPeFileObservation(
    WindowsTrustFileInformationRead BeforeInformation,
    WindowsTrustFileInformationRead AfterInformation,
    WindowsTrustPeHeaderRead? Header,
    bool AcquisitionEntered,
    int RequestedPrefixBytes,
    int AcquiredPrefixBytes,
    string? AcquiredPrefixSha256,
    IReadOnlyList<WindowsTrustPeReadStep> Reads,
    string? FailureStage,
    string? ValidationError,
    string? ExceptionType,
    int? ExceptionHResult,
    bool CancellationObserved,
    bool HandleClosedAtReturn,
    string? HandleCleanupExceptionType,
    long StartedTimestamp,
    long EndedTimestamp)
{
    /// <summary>
    /// True only when acquisition was entered and every requested prefix byte was acquired.
    /// </summary>
    internal bool RequestedPrefixAcquired => AcquisitionEntered && AcquiredPrefixBytes == RequestedPrefixBytes;

    /// <summary>
    /// Null unless both metadata reads carry a file state; otherwise whether the file state
    /// before and after bounded acquisition agrees. This does not imply the prefix was
    /// completely read.
    /// </summary>
    internal bool? SameSelectedFileStateObserved
    {
        get
        {
            // The null-conditional operators tolerate a missing metadata read as well as a missing
            // state, so either case yields null instead of throwing.
            var before = BeforeInformation?.State;
            var after = AfterInformation?.State;
            // Record equality compares the two states by value, so any changed member counts as a
            // different file state.
            return before is not null && after is not null ? before == after : null;
        }
    }
}
