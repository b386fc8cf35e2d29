/*
 * Enums for a machine's BIOS capability, CPU vendor and form factor; vendor and form factor both
 * default to Unknown at zero.
 */
namespace Molds.Core.Bios;

public enum BiosCapabilityState
{
    ReadOnly = 0,
    GuideUefi = 1,
    OemSupported = 2,
    PendingValidation = 3,
    Unavailable = 4,
}

public enum BiosCpuVendor
{
    Unknown = 0,
    Intel = 1,
    Amd = 2,
    Other = 3,
}

public enum BiosFormFactor
{
    Unknown = 0,
    Desktop = 1,
    Laptop = 2,
    Tower = 3,
    SmallFormFactor = 4,
    Tablet = 5,
    Kiosk = 6,
}
