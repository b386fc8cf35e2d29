/*
 * Pairs the action with the evaluation it came from. RecommendedVariantId names the baseline or
 * candidate variant, and is empty when the action is Invalid.
 */
namespace Molds.Core.Benchmarking;

/// <summary>
/// Represents the outcome-based rollback, retention, or continued-measurement decision.
/// </summary>
public sealed record BenchmarkRecommendationReport
{
    public required Guid SessionId { get; init; }

    public required string ExperimentId { get; init; }

    public required BenchmarkRecommendationAction Action { get; init; }

    public required string RecommendedVariantId { get; init; }

    public required string Summary { get; init; }

    public required BenchmarkEvaluationReport Evaluation { get; init; }
}
