namespace Molds.Core.Performance;

/// <summary>Definition of a curated native performance capability.</summary>
public sealed record PerformanceCapabilityDefinition
{
    /// <summary>Stable capability ID.</summary>
    public required string Id { get; init; }

    /// <summary>Human-readable title.</summary>
    public required string Title { get; init; }

    /// <summary>UI category.</summary>
    public required string Category { get; init; }

    /// <summary>Concise description.</summary>
    public required string Description { get; init; }

    /// <summary>Risk/intensity tier.</summary>
    public required PerformanceTier Tier { get; init; }

    /// <summary>Whether a clean restart is mandatory.</summary>
    public bool RequiresRestart { get; init; }

    /// <summary>Whether the capability benefits from benchmark validation.</summary>
    public bool BenchmarkRecommended { get; init; }

    /// <summary>Whether the capability has an explicit security trade-off.</summary>
    public bool SecurityTradeoff { get; init; }

    /// <summary>Whether the capability can change compatibility/functionality.</summary>
    public bool FunctionalityTradeoff { get; init; }

    /// <summary>Capabilities that cannot be selected together.</summary>
    public IReadOnlyList<string> ConflictsWith { get; init; } = Array.Empty<string>();

    /// <summary>Evidence and safety notes that support the definition.</summary>
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
}

/// <summary>Planner-resolved state for a capability.</summary>
public sealed record PerformanceCapabilitySnapshot
{
    /// <summary>Static capability definition.</summary>
    public required PerformanceCapabilityDefinition Definition { get; init; }

    /// <summary>Discovered capability state.</summary>
    public required PerformanceCapabilityState State { get; init; }

    /// <summary>Short current-state label.</summary>
    public required string CurrentState { get; init; }

    /// <summary>Planner recommendation label.</summary>
    public required string Recommendation { get; init; }
}

/// <summary>Requested selection for an optimization plan.</summary>
public sealed record PerformanceSelectionRequest
{
    /// <summary>Ordered capability IDs selected by the user or by a scenario.</summary>
    public IReadOnlyList<string> SelectedCapabilityIds { get; init; } = [];

    /// <summary>True only when enhanced-consent capabilities are explicitly selected.</summary>
    public bool ExplicitPerformanceConsent { get; init; }

    /// <summary>True only when extreme-risk capabilities are explicitly acknowledged.</summary>
    public bool ExtremeRiskAcknowledged { get; init; }

    /// <summary>True only when reviewed unmeasured workload choices may be selected.</summary>
    public bool AllowUnmeasuredBenchmarkSelection { get; init; }
}

/// <summary>A conflict between two selected capabilities.</summary>
public sealed record PerformanceSelectionConflict(string FirstCapabilityId, string SecondCapabilityId, string Reason);

/// <summary>Complete, side-effect-free performance preview.</summary>
public sealed record PerformanceSelectionPlan
{
    /// <summary>Overall status.</summary>
    public required string Status { get; init; }

    /// <summary>Selected capabilities with their definitions.</summary>
    public required IReadOnlyList<PerformanceCapabilityDefinition> SelectedCapabilities { get; init; }

    /// <summary>Conflicts between selected capabilities.</summary>
    public required IReadOnlyList<PerformanceSelectionConflict> Conflicts { get; init; }

    /// <summary>Blockers that prevent Apply.</summary>
    public required IReadOnlyList<string> Blockers { get; init; }

    /// <summary>Warnings.</summary>
    public required IReadOnlyList<string> Warnings { get; init; }

    /// <summary>Whether the plan requires a clean restart.</summary>
    public bool RequiresRestart { get; init; }

    /// <summary>True when Apply may proceed for this plan's selection.</summary>
    public bool CanProceed => Blockers.Count == 0 && Conflicts.Count == 0;
}
