/*
 * Whether a performance capability is available, active, not applicable or blocked.
 */
namespace Molds.Core.Performance;

public enum PerformanceCapabilityState
{
    Available,
    Active,
    NotApplicable,
    Blocked
}
