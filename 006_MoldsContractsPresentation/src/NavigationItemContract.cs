/*
 * Describes one navigation entry as an immutable record; Validate rejects null, empty or
 * whitespace text in its four string members.
 */
namespace Molds.Contracts.Presentation;

public sealed record NavigationItemContract
{
    public required string Id { get; init; }
    public required UiCategory Category { get; init; }
    public required string Title { get; init; }
    public required string IconGlyph { get; init; }
    public required string Description { get; init; }
    public bool IsImplemented { get; init; }
    /// <summary>
    /// Entries appear in the sidebar unless an initializer sets false; IsImplemented instead
    /// defaults to false.
    /// </summary>
    public bool ShowInSidebar { get; init; } = true;

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(IconGlyph);
        ArgumentException.ThrowIfNullOrWhiteSpace(Description);
    }
}
