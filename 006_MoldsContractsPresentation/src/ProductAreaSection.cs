namespace Molds.Contracts.Presentation;

/// <summary>
/// Product area a card is grouped under, supplied by the host.
/// </summary>
public enum ProductAreaSection
{
    WindowsHome,
    UpdatesAndSecurity,
    WebcamAndPrivacy,
    IntelWifiProductivity,
    CpuPerformance,
    MemoryPerformance,
    StorageAndCleanup,
    HyperV,
    Battery,
    DisplayGraphics
}
