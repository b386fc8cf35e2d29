namespace Molds.Core.Network;

/// <summary>
/// Independent Core-side proof posture. Intent records armed authority; Result records the
/// separate bounded supervisor outcome. These enum values are persisted wire facts.
/// </summary>
public enum DnsCacheRepairPhase
{
    /// <summary>
    /// Persisted values; do not reorder them.
    /// </summary>
    Intent,
    Result
}
