namespace Molds.Core.Gpu;

/// <summary>
/// V3 planning vocabulary after hardware selection, while still gated.
/// These values are planning identities only; acceptance, topology and
/// deployment remain required before any authority-bearing planner or transaction exists.
/// </summary>
public enum NvidiaV3ProfileVariant
{
    /// <summary>
    /// Planning identities only; none of them allows a write.
    /// </summary>
    DesktopGsync,
    DesktopCompetitive,
    LaptopGsync,
    LaptopCompetitive
}
