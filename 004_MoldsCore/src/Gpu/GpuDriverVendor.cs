/*
 * Device family that a driver row belongs to, covering GPUs, USB, audio and storage.
 */
namespace Molds.Core.Gpu;

public enum GpuDriverVendor
{
    Nvidia,
    Amd,
    Intel,
    UsbHostController,
    AudioDevice,
    UsbDevice,
    StorageDevice
}
