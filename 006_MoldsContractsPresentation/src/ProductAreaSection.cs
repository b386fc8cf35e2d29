namespace Molds.Contracts.Presentation;

/// <summary>
/// Stable optimization-system identity for areas that belong to a consolidated category.
/// Product area a card is grouped under, supplied by the host.
/// </summary>
public enum ProductAreaSection
{
    /// <summary>
    /// Numbers run without gaps and are grouped by the prefix of the consolidated category; new
    /// areas need numbers after the last one so existing ones keep theirs.
    /// </summary>
    HardwareGpu = 0,
    HardwareCpu = 1,
    HardwareMemory = 2,
    HardwarePeripherals = 3,
    HardwareStorage = 4,
    DebloatSystemCleaner = 5,
    DebloatServices = 6,
    DebloatAutoruns = 7,
    DebloatUninstall = 8,
    NetworkTweaks = 9,
    NetworkAdapterTuner = 10,
    NetworkBufferbloat = 11,
    NetworkPriority = 12,
    AdvancedDevices = 13,
    AdvancedMsiMode = 14,
    AdvancedSecurity = 15,
    AdvancedTimersAndBcd = 16,
    AdvancedScheduler = 17,
    AdvancedExperimental = 18,
    WindowsHome = 19,
    UpdatesAndSecurity = 20,
    WebcamAndPrivacy = 21,
    IntelWifiProductivity = 22,
    CpuPerformance = 23,
    MemoryPerformance = 24,
    StorageAndCleanup = 25,
    HyperV = 26,
    Battery = 27,
    DisplayGraphics = 28,
    IntelGraphics = 29
}
