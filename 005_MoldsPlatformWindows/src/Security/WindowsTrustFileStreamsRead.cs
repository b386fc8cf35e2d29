/*
 * Records one enumeration of a file's streams between before and after file information reads,
 * with query steps, any failure and timestamps. Derived flags judge completeness; mutation and
 * atomicity stay false.
 */
namespace Molds.Platform.Windows.Security;
using System.Runtime.CompilerServices;

internal sealed record WindowsTrustFileStreamsRead(WindowsTrustFileInformationRead? Before, WindowsTrustFileInformationRead? After, IReadOnlyList<WindowsTrustFileStreamEntry> Streams, IReadOnlyList<WindowsTrustFileStreamQueryStep> Queries, string? FailureStage, string? ExceptionType, bool CancellationObserved, bool HandleClosedAtReturn, long StartedTimestamp, long EndedTimestamp) {
    /// <summary>
    /// Needs at least one stream, no failure, cancellation or closed handle, and unchanged state
    /// and creation time.
    /// </summary>
    internal bool CompleteFileStreamsObserved => FailureStage is null && !CancellationObserved && !HandleClosedAtReturn && Streams.Count > 0 && Before?.State is { } state && state == After?.State && Before.Basic?.CreationTime == After?.Basic?.CreationTime;
    /// <summary>
    /// Before is non-null here, since completeness already matched Before.State; true only for a
    /// single "::$DATA" stream whose size equals that length.
    /// </summary>
    internal bool DefaultDataStreamOnlyObserved => CompleteFileStreamsObserved && Streams.Count == 1 && Streams[0].Name == "::$DATA" && Streams[0].Size == Before!.State.Length;
    internal bool MutationAuthorized => false;
    internal bool Atomic => false;
    public override string ToString() => $"File stream observation: complete={CompleteFileStreamsObserved};count={Streams.Count};not mutation authority";
}
