/*
 * Describes one detected system item with an optional status label and attached facts; Validate
 * checks its own text, then each fact.
 */
namespace Molds.Contracts.Presentation;

public sealed record SystemDetectionItemContract
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Value { get; init; }
    public required string IconGlyph { get; init; }
    public string? StatusLabel { get; init; }
    /// <summary>
    /// Defaults to an empty array, so Validate loops zero times when no facts are supplied.
    /// </summary>
    public IReadOnlyList<SystemDetectionFactContract> Facts { get; init; } =
        Array.Empty<SystemDetectionFactContract>();

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(Value);
        ArgumentException.ThrowIfNullOrWhiteSpace(IconGlyph);

        foreach (var fact in Facts)
        {
            fact.Validate();
        }
    }
}
