namespace Molds.Core.Gaming;

/// <summary>
/// Release status relative to the session that originally increased the high-resolution request count.
/// A verified release may follow user end or process exit; it must not be projected after an explicit
/// free run is stopped unless that run itself verifies a zero request count.
/// </summary>
public enum GameModeTimerReleaseState
{
    /// <summary>
    /// NotRecorded is the default; only VerifiedReleased proves that the request count dropped
    /// back.
    /// </summary>
    NotRecorded,
    VerifiedReleased,
    KnownFailure,
    CompletionUnknown,
    EndedWithEarlierProcess
}
