namespace Molds.Core.Gpu;

/// <summary>
/// Exhaustive four-way selection plan. Tier, behavior and device are orthogonal; do not
/// collapse this enum into a flat policy ladder.
/// </summary>
public enum NvidiaProfilePlanId
{
    /// <summary>
    /// One plan for each tier and device pair, so both dimensions are covered.
    /// </summary>
    SmartDesktop,
    SmartLaptop,
    MaximumDesktop,
    MaximumLaptop
}
