namespace Molds.Core.Recovery;

/// <summary>
/// Recovery recommendation. The critical input-queue constant never resolves to a
/// removal: Windows 11 25H2's default is 100, and deleting it would leave
/// the stronger poll interval in force. AllowLocalInput is not a restore action unless
/// receipt-bound evidence of an explicit Molds-owned baseline or proven-default marker
/// exists; otherwise the recommendation is manual review.
/// </summary>
public enum BaselineRecoveryDisposition
{
    /// <summary>
    /// Only RemoveOverride and RestoreOsManagedState change state; ManualDependencyReview is the
    /// fallback when evidence is missing.
    /// </summary>
    NoAction,
    RemoveOverride,
    RestoreOsManagedState,
    BenchmarkAgainstOsManaged,
    ManualDependencyReview,
    Retain,
    RestoreBaseline
}
