namespace Molds.Contracts.Presentation;

/// <summary>
/// Members are numbered explicitly and only ever added at the end, so existing values stay stable.
/// </summary>
public enum UiCategory
{
    Dashboard = 0,
    General = 1,
    Windows = 2,
    Gaming = 3,
    Gpu = 4,
    Cpu = 5,
    Memory = 6,
    Power = 7,
    Network = 8,
    InputAndUsb = 9,
    Privacy = 10,
    Startup = 11,
    Debloat = 12,
    Clean = 13,
    Security = 14,
    Advanced = 15,
    Benchmarks = 16,
    Restore = 17,
    Settings = 18,
    GameMode = 19,
    Hardware = 20,
    Home = 21,
    Basic = 22,
    Nvidia = 23,
    Radeon = 24,
    Mitigations = 25,
    Services = 26,
    Bios = 27,
    Cleanup = 28,
    UsefulPrograms = 29,
    Appearance = 30,
    Profiles = 31,
    Notifications = 32,
    Account = 33,
    Apps = 34
}

/// <summary>
/// Values rise with severity, so comparisons such as at least High rely on this order.
/// </summary>
public enum UiRiskLevel
{
    Low = 0,
    Moderate = 1,
    High = 2,
    Critical = 3
}

/// <summary>
/// Recommended is zero, and higher values mean less routine advice.
/// </summary>
public enum UiRecommendationLevel
{
    Recommended = 0,
    Optional = 1,
    Advanced = 2,
    Experimental = 3
}

/// <summary>
/// Safe is zero, and tiers rise toward Extreme.
/// </summary>
public enum UiPerformanceTier
{
    Safe = 0,
    Privacy = 1,
    Performance = 2,
    Experimental = 3,
    Extreme = 4
}
