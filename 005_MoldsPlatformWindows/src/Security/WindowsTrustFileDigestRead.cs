/*
 * Captures one hashed read of a file: information snapshots taken before and after, requested
 * versus acquired byte counts, the SHA-256 text, each read step, failure details and start and end
 * timestamps.
 */
using System.Collections.Generic;

namespace Molds.Platform.Windows.Security;

internal sealed record WindowsTrustFileDigestRead(
    WindowsTrustFileInformationRead Before,
    WindowsTrustFileInformationRead After,
    long RequestedBytes,
    long AcquiredBytes,
    string Sha256,
    IReadOnlyList<WindowsTrustPeReadStep> Reads,
    string FailureStage,
    string ExceptionType,
    bool CancellationObserved,
    bool HandleClosedAtReturn,
    long StartedTimestamp,
    long EndedTimestamp)
{
    /// <summary>
    /// True only when nothing failed or was cancelled, the handle was still open at return, a hash
    /// exists, and the before and after states match. For example, with 4096 bytes requested and
    /// 4000 acquired, it is false.
    /// </summary>
    internal bool CompleteFileObserved =>
        FailureStage is null
        && CancellationObserved is false
        && HandleClosedAtReturn is false
        && Sha256 is not null
        && Before?.State is not null
        && Before.State == After?.State
        && AcquiredBytes == RequestedBytes;

    internal bool MutationAuthorized => false;

    internal bool Atomic => false;
}
