namespace Molds.Contracts.Presentation;

/// <summary>
/// Settings card category shown in the interface; carried on every card as a required value.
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
    Apps = 34,
    Performance = 35,
    VisualQuality = 36,
    InputAccuracy = 37,
    BackgroundActivity = 38,
    Maintenance = 39,
    StartupBehavior = 40,
    Overview = 41,
    Visibility = 42,
    DisplayGraphics = 43,
    HardwareSafety = 44,
    Workspaces = 45,
    MoldsPlus = 46,
    DiagnosticPack = 47,
    QualityGuardrails = 48,
    Deliverables = 49,
    NetworkQuality = 50,
    Volume = 51,
    HighPriority = 52,
    VisualSmoothness = 53
}

/// <summary>
/// Risk level a card displays; a required value on every card.
/// Values rise with severity, so comparisons such as at least High rely on this order; the card
/// levels from Safe onward follow after Critical and rise among themselves.
/// </summary>
public enum UiRiskLevel
{
    Low = 0,
    Moderate = 1,
    High = 2,
    Critical = 3,
    Safe = 4,
    Advanced = 5,
    HighImpact = 6,
    System = 7
}

/// <summary>
/// Recommendation level of a card; cards default to Optional.
/// Recommended is zero, and higher values mean less routine advice.
/// </summary>
public enum UiRecommendationLevel
{
    Recommended = 0,
    Optional = 1,
    Advanced = 2,
    Experimental = 3,
    HighImpact = 4,
    ManagedExternally = 5
}

/// <summary>
/// Performance tier of a card; cards default to Performance.
/// Safe is zero, and tiers rise toward Extreme; Recommended and Advanced follow after it.
/// </summary>
public enum UiPerformanceTier
{
    Safe = 0,
    Privacy = 1,
    Performance = 2,
    Experimental = 3,
    Extreme = 4,
    Recommended = 5,
    Advanced = 6
}
