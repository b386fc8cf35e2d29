namespace Molds.Core.Startup;

/// <summary>
/// Evidence-bound recommendation class produced entirely by Core. Active optimization decisions
/// are changed only by change proposals after native identity, legality, ownership, and backup
/// gates pass; display clients must never create an actionable class locally.
/// </summary>
public enum StartupOptimizationRecommendation
{
    /// <summary>
    /// Only Candidate is actionable, and only Core produces it.
    /// </summary>
    Protected,
    KeepForDeviceSupport,
    Candidate,
    ManualReview,
    AuditOnly
}
