/*
 * Describes one general section for display as an immutable record; required init members force
 * every value to be set, and Validate checks their content.
 */
namespace Molds.Contracts.Presentation;

public sealed record GeneralSectionContract
{
    public required GeneralSection Section { get; init; }
    public required string Title { get; init; }
    public required string ShortTitle { get; init; }
    public required string Description { get; init; }
    public required string IconGlyph { get; init; }
    public required int SortOrder { get; init; }

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(ShortTitle);
        ArgumentException.ThrowIfNullOrWhiteSpace(Description);
        ArgumentException.ThrowIfNullOrWhiteSpace(IconGlyph);

        // Zero is accepted as a sort position; only negative values are rejected.
        if (SortOrder < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(SortOrder));
        }
    }
}
