namespace Molds.Contracts.Presentation;

/// <summary>
/// Stable execution bucket for the visible optimization plan.
/// </summary>
public enum OptimizationPlanBucket
{
    /// <summary>
    /// Immediate is zero, so a default bucket means apply now.
    /// </summary>
    Immediate = 0,
    Benchmark = 1,
    Review = 2,
    Blocker = 3
}
