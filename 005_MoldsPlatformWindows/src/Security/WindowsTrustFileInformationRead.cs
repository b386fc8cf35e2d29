/*
 * Holds the result of reading a file's identity, standard and basic information, along with the
 * steps taken, any failure, cancellation and Stopwatch timestamps, and builds a combined file
 * state from it.
 */
using System.Diagnostics;

namespace Molds.Platform.Windows.Security;

internal sealed record WindowsTrustFileInformationRead(
    WindowsTrustFileIdentity? Identity,
    WindowsTrustStandardInformation? Standard,
    WindowsTrustBasicInformation? Basic,
    IReadOnlyList<WindowsTrustInformationStep> Steps,
    string? FailureStage,
    string? ValidationError,
    bool CancellationObserved,
    long StartedTimestamp,
    long EndedTimestamp)
{
    /// <summary>
    /// Null if a failure stage is set, cancellation was observed, or any of the three parts is
    /// missing; ValidationError plays no part in this check.
    /// </summary>
    internal WindowsTrustFileState? State =>
        FailureStage is null && !CancellationObserved && Identity is { } identity &&
        Standard is { } standard && Basic is { } basic
            ? new WindowsTrustFileState(
                identity,
                standard.EndOfFile,
                basic.LastWriteTime)
            {
                ChangeTimeFileTimeUtc = basic.ChangeTime,
                Attributes = basic.Attributes,
                AllocationSize = standard.AllocationSize,
                HardLinkCount = standard.NumberOfLinks
            }
            : null;

    /// <summary>
    /// Ticks per second, so dividing EndedTimestamp minus StartedTimestamp by this value gives
    /// elapsed seconds.
    /// </summary>
    internal static long TimestampFrequency => Stopwatch.Frequency;
}
