/*
 * Registry area that holds a driver setting, from the service key to device parameters.
 */
namespace Molds.Core.Gpu;

public enum GpuDriverRegistryLocation
{
    ServiceKey,
    DisplayClass,
    MessageSignaledInterrupts,
    InterruptAffinityPolicy,
    DeviceParameters
}
