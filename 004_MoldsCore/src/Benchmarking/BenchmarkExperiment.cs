/*
 * Immutable records describe one compared variant and one measured metric, giving each metric a
 * unit, a better direction and a meaningful-change percentage; Required defaults to true.
 */
using Molds.Core.Assessment;

namespace Molds.Core.Benchmarking;

public sealed record BenchmarkVariantDefinition(
    string Id,
    string Name,
    string Description);

public sealed record BenchmarkMetricDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Unit { get; init; }
    public required BenchmarkMetricDirection Direction { get; init; }
    public required double MeaningfulChangePercent { get; init; }
    public bool Required { get; init; } = true;
}
