namespace Molds.Core.Gpu;

/// <summary>
/// Additive warnings for executable behavior, storage, detected AC/on-battery facts, power-system
/// uncertainty such as UPS or series charging, and host-owned driver-version context. Observations
/// never heal one another: known AC does not clear unknown UPS; unknown battery inventory does not
/// imply AC; a known on-battery observation remains host-bounded when system uncertainty also exists.
/// </summary>
[Flags]
public enum NvidiaProfilePlanWarning
{
    /// <summary>
    /// Flags combine; each observation sets its own bit, and bits are never cleared by other
    /// observations. SmartLaptopOnBattery | PortableBatteryStateUnknown = 0x22.
    /// </summary>
    None = 0,
    MultipleGpuVendorFamiliesDetected = 1 << 0,
    SmartLaptopOnBattery = 1 << 1,
    SmartLaptopPowerStateUnknown = 1 << 2,
    MaximumLaptopPowerThermalBatteryImpact = 1 << 3,
    PortableBatteryNotDetected = 1 << 4,
    PortableBatteryStateUnknown = 1 << 5,
    SystemDiskFreeSpaceUnknown = 1 << 6,
    /// <summary>
    /// The next warning takes 1 &lt;&lt; 8; reusing a bit would merge two persisted warnings.
    /// </summary>
    NvidiaDriverVersionUnknown = 1 << 7
}
