/*
 * Immutable record for one numbered step in a GPU workflow, with flags marking restart and
 * external-tool steps. Validate enforces a positive step number and non-blank text.
 */
namespace Molds.Contracts.Presentation;

public sealed record GpuWorkflowStepContract
{
    public required int Number { get; init; }
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required string StatusLabel { get; init; }
    public bool RequiresRestart { get; init; }
    public bool IsExternalToolStep { get; init; }

    public void Validate()
    {
        // Steps count from 1, so 0 or any negative number throws before any string is checked.
        if (Number <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Number));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(Description);
        ArgumentException.ThrowIfNullOrWhiteSpace(StatusLabel);
    }
}
