/*
 * Immutable records describing a two-way benchmark: an experiment sets a baseline variant against
 * a candidate over a list of metrics, a session pairs one experiment with raw observations and
 * context, and a comparison reports per-metric sample counts, medians, improvement and an outcome.
 * They carry no logic of their own.
 */
namespace Molds.Core.Benchmarking;

public sealed record BenchmarkExperimentDefinition
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Description { get; init; }

    public required BenchmarkVariantDefinition Baseline { get; init; }

    public required BenchmarkVariantDefinition Candidate { get; init; }

    public required IReadOnlyList<BenchmarkMetricDefinition> Metrics { get; init; }

    public required int WarmupRuns { get; init; }

    public required int MinimumMeasuredRuns { get; init; }

    public bool RequiresRestartBetweenVariants { get; init; }

    public IReadOnlyList<string> Preconditions { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One measured value linked by plain string ids, so nothing here checks that they match the
/// experiment's variants or metrics.
/// </summary>
public sealed record BenchmarkObservation
{
    public required string VariantId { get; init; }

    public required string MetricId { get; init; }

    public required double Value { get; init; }
}

public sealed record BenchmarkSessionDocument
{
    public required Guid SessionId { get; init; }

    public required DateTimeOffset CreatedAtUtc { get; init; }

    public required BenchmarkExperimentDefinition Experiment { get; init; }

    /// <summary>
    /// Unless set, Observations is an empty array and Context an empty map with ordinal,
    /// case-sensitive keys.
    /// </summary>
    public IReadOnlyList<BenchmarkObservation> Observations { get; init; } = Array.Empty<BenchmarkObservation>();

    public IReadOnlyDictionary<string, string> Context { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
}

public sealed record BenchmarkMetricComparison
{
    public required string MetricId { get; init; }

    public required string Name { get; init; }

    public required string Unit { get; init; }

    public required int BaselineSampleCount { get; init; }

    public required int CandidateSampleCount { get; init; }

    /// <summary>
    /// The medians and improvement are nullable, so a comparison can still be built without them,
    /// while Outcome and Message stay required.
    /// </summary>
    public double? BaselineMedian { get; init; }

    public double? CandidateMedian { get; init; }

    public double? ImprovementPercent { get; init; }

    public required BenchmarkMetricOutcome Outcome { get; init; }

    public required string Message { get; init; }
}
