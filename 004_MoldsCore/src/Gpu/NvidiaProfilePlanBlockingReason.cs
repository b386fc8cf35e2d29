/*
 * Why a profile plan cannot proceed. None, the zero default, means nothing blocks it.
 */
namespace Molds.Core.Gpu;

public enum NvidiaProfilePlanBlockingReason
{
    None,
    NvidiaGpuNotPresent,
    UnsupportedRequestedTier,
    InvalidSystemDiskSpace,
    DeviceTopologyUnknown,
    DeviceTopologyContradictory,
    ExternalPowerRequired,
    ExternalPowerStateUnknown
}
