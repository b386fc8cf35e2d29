/*
 * Immutable record describing one GPU driver choice for display. Every string must be set when the
 * object is built, and Validate then checks that each one has content.
 */
namespace Molds.Contracts.Presentation;

public sealed record GpuDriverOptionContract
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string RecommendationLabel { get; init; }
    public required string BestFor { get; init; }
    public required string DecisionRule { get; init; }
    public bool IsDefault { get; init; }

    /// <summary>
    /// Throws on the first blank string, in declaration order. IsDefault is a bool and has no
    /// invalid value, so it is not checked.
    /// </summary>
    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(RecommendationLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(BestFor);
        ArgumentException.ThrowIfNullOrWhiteSpace(DecisionRule);
    }
}
