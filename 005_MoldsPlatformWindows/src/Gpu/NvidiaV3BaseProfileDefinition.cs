using Molds.Core.Domain;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Chooses the MOLDS v3 Base Profile recipe for the detected machine: an NVIDIA adapter must be
/// identified by its PCI vendor, and a portable chassis or a battery selects the laptop variant.
/// </summary>
internal static class NvidiaV3BaseProfileDefinition
{
    /// <summary>True when at least one adapter resolves unambiguously to the NVIDIA vendor.</summary>
    public static bool HasNvidiaAdapter(SystemProfile system)
    {
        ArgumentNullException.ThrowIfNull(system);
        return system.GraphicsAdapters.Any(static adapter =>
            GpuVendorIdentityResolver.Resolve(adapter) is { Family: GpuVendorIdentityFamily.Nvidia, IsAmbiguous: false });
    }

    /// <summary>A portable chassis or a battery counts as a laptop.</summary>
    public static bool IsLaptop(SystemProfile system)
    {
        ArgumentNullException.ThrowIfNull(system);
        return system.ComputerIdentity?.IsPortable == true || system.PowerSource?.HasBattery == true;
    }

    public static NvidiaV3ProfileDefinition Resolve(bool gsync, SystemProfile system) =>
        NvidiaV3ProfileDefinitions.For(IsLaptop(system)
            ? gsync ? NvidiaV3ProfileVariant.LaptopGsync : NvidiaV3ProfileVariant.LaptopCompetitive
            : gsync ? NvidiaV3ProfileVariant.DesktopGsync : NvidiaV3ProfileVariant.DesktopCompetitive);
}
