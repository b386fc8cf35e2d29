/*
 * Describes one section within a product-area page as an immutable record; Validate first checks
 * the owning page category, then the text members, then the sort position, throwing on the first
 * failure.
 */
namespace Molds.Contracts.Presentation;

public sealed record ProductAreaSectionContract
{
    public required UiCategory PageCategory { get; init; }
    public required ProductAreaSection Section { get; init; }
    public required string Title { get; init; }
    public required string ShortTitle { get; init; }
    public required string Description { get; init; }
    public required string IconGlyph { get; init; }
    public required int SortOrder { get; init; }

    public void Validate()
    {
        // Only four page categories may own product-area sections; for example a contract whose
        // PageCategory is Network passes, while any other category throws before the text checks
        // run.
        if (PageCategory is not
            (
                UiCategory.Hardware or
                UiCategory.Debloat or
                UiCategory.Network or
                UiCategory.Advanced
            ))
        {
            throw new ArgumentException(
                "Product-area sections are limited to Hardware, Debloat, Network, and Advanced.",
                nameof(PageCategory)
            );
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(ShortTitle);
        ArgumentException.ThrowIfNullOrWhiteSpace(Description);
        ArgumentException.ThrowIfNullOrWhiteSpace(IconGlyph);

        if (SortOrder < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(SortOrder));
        }
    }
}
