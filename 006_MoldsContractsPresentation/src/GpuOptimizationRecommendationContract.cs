/*
 * Immutable record holding one GPU optimization recommendation as display text plus a benchmark
 * flag. Required init properties must be set at construction, and Validate checks their content.
 */
namespace Molds.Contracts.Presentation;

public sealed record GpuOptimizationRecommendationContract
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string ScopeLabel { get; init; }
    public required string Recommendation { get; init; }
    public required string Rationale { get; init; }
    public required string RiskLabel { get; init; }
    public bool RequiresBenchmark { get; init; }

    /// <summary>
    /// Throws on the first of the six strings, in declaration order, that is null, empty or only
    /// whitespace. RequiresBenchmark is left unchecked.
    /// </summary>
    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(ScopeLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(Recommendation);
        ArgumentException.ThrowIfNullOrWhiteSpace(Rationale);
        ArgumentException.ThrowIfNullOrWhiteSpace(RiskLabel);
    }
}
