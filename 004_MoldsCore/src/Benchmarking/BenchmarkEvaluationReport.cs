namespace Molds.Core.Benchmarking;

/// <summary>
/// Represents the deterministic comparison of the baseline and candidate evidence in a session.
/// </summary>
public sealed record BenchmarkEvaluationReport
{
    public required Guid SessionId { get; init; }

    public required string ExperimentId { get; init; }

    public required BenchmarkEvaluationStatus Status { get; init; }

    public required BenchmarkOverallOutcome OverallOutcome { get; init; }

    public required string Summary { get; init; }

    public required IReadOnlyList<BenchmarkMetricComparison> Metrics { get; init; }

    /// <summary>
    /// Defaults to an empty list so readers can enumerate it without a null check when validation
    /// found nothing.
    /// </summary>
    public IReadOnlyList<string> ValidationErrors { get; init; } =
        Array.Empty<string>();
}
