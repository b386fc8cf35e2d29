using Molds.Core.Recovery;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Name, kind and value are all kept as strings, so a value is reported as read whatever its
/// registry type.
/// </summary>
public sealed record RegistryValueProfile(string Name, string Kind, string Value);

/// <summary>
/// Nullable settings stay null when absent or unreadable; ProbeStatus records how the probe went as
/// a whole.
/// </summary>
public sealed record SchedulerAndGamingProfile(
    string ProbeStatus,
    uint? Win32PrioritySeparation,
    uint? SystemResponsiveness,
    uint? NetworkThrottlingIndex,
    uint? GlobalTimerResolutionRequests,
    uint? HardwareAcceleratedGpuSchedulingMode,
    bool? AutoGameModeEnabled,
    uint? FullscreenOptimizationBehavior,
    IReadOnlyList<RegistryValueProfile> MmcssGamesTaskValues)
{
    /// <summary>
    /// Init-only extras carry the raw registry entries behind the parsed numbers above.
    /// </summary>
    public RegistryValueProfile? Win32PrioritySeparationValue { get; init; }

    public RegistryValueProfile? SystemResponsivenessValue { get; init; }

    public InputQueueReadStatus? SystemResponsivenessReadStatus { get; init; }

    public RegistryValueProfile? NetworkThrottlingIndexValue { get; init; }

    public MmcssServiceProfile? MmcssService { get; init; }
}
