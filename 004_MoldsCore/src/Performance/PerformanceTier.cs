/*
 * Risk tiers for performance actions, from Safe up to Extreme.
 */
namespace Molds.Core.Performance;

public enum PerformanceTier
{
    Safe,
    Performance,
    Experimental,
    Extreme
}
