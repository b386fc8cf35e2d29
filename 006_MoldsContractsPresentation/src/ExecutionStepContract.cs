/*
 * Describes one execution step for display, with a Validate check on its text fields.
 */
namespace Molds.Contracts.Presentation;

public sealed record ExecutionStepContract
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required ExecutionStepState State { get; init; }
    public bool IsMutationStage { get; init; }

    /// <summary>
    /// Only the three strings are checked; State and IsMutationStage, which defaults to false, are
    /// accepted as given.
    /// </summary>
    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(Description);
    }
}
