/*
 * Holds two immutable records: an input snapshot of processor count, boot configuration, TDR,
 * scheduling, MMCSS and security settings, and a finding that pairs a detected value with a
 * status, confidence, classification, decision and reversibility. Required members must be set in
 * the object initializer, while the rest fall back to empty collections, null or default values.
 */
using Molds.Core.Domain;
using Molds.Core.Recovery;

namespace Molds.Core.Assessment;

public sealed record PerformanceAssessmentInput
{
    public required int LogicalProcessorCount { get; init; }

    public required bool RawAuditComplete { get; init; }

    /// <summary>
    /// Left unset, the map is empty and its lookups ignore key case; a dictionary supplied by the
    /// caller keeps its own comparer instead.
    /// </summary>
    public IReadOnlyDictionary<string, string> BootConfiguration { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public required string TdrPolicy { get; init; }

    public IReadOnlyDictionary<string, string> TdrValues { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Nullable so an absent value stays distinct from a real zero.
    /// </summary>
    public uint? Win32PrioritySeparation { get; init; }

    public uint? SystemResponsiveness { get; init; }

    public uint? NetworkThrottlingIndex { get; init; }

    public uint? GlobalTimerResolutionRequests { get; init; }

    public uint? HardwareAcceleratedGpuSchedulingMode { get; init; }

    public bool? AutoGameModeEnabled { get; init; }

    public uint? FullscreenOptimizationBehavior { get; init; }

    public IReadOnlyDictionary<string, string> MmcssGamesTaskValues { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public bool? EnableLua { get; init; }

    public bool? SmartScreenEnabled { get; init; }

    public uint? FeatureSettingsOverride { get; init; }

    /// <summary>
    /// Left unset, this takes the enum's default member, whether or not the paired value is null.
    /// </summary>
    public InputQueueReadStatus FeatureSettingsOverrideReadStatus { get; init; }

    public uint? FeatureSettingsOverrideMask { get; init; }

    public InputQueueReadStatus FeatureSettingsOverrideMaskReadStatus { get; init; }

    public bool? HvciEnabled { get; init; }

    public uint? VirtualizationBasedSecurityStatus { get; init; }

    /// <summary>
    /// Defaults to an empty list, so readers need no null check.
    /// </summary>
    public IReadOnlyList<uint> SecurityServicesRunning { get; init; } = [];
}

public sealed record PerformanceFinding
{
    public required string Id { get; init; }

    public required string Category { get; init; }

    public required string Title { get; init; }

    public required string DetectedValue { get; init; }

    public required TechnicalFindingStatus Status { get; init; }

    public required FindingConfidence Confidence { get; init; }

    public required string Assessment { get; init; }

    public required string RecommendedAction { get; init; }

    public required TweakClassification Classification { get; init; }

    public required ProductDecision Decision { get; init; }

    public required Reversibility Reversibility { get; init; }

    /// <summary>
    /// Defaults to false when the initializer omits it.
    /// </summary>
    public bool RequiresRestart { get; init; }

    public IReadOnlyList<string> Evidence { get; init; } = [];
}
