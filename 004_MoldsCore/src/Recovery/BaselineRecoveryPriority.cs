namespace Molds.Core.Recovery;

/// <summary>
/// User-facing urgency. Informational observations must never be Recommended or
/// Urgent; the policy derives this from the disposition and critical-write status.
/// </summary>
public enum BaselineRecoveryPriority
{
    /// <summary>
    /// Listed by rising urgency.
    /// </summary>
    None,
    Observe,
    Recommended,
    Urgent,
    Critical
}
