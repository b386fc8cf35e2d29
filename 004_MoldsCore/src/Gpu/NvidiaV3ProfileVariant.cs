namespace Molds.Core.Gpu;

/// <summary>
/// V3 planning vocabulary after hardware selection, while still phase-gated in v0.48.
/// These values are planning identities only; R40 acceptance, R1-R29 topology and R9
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
