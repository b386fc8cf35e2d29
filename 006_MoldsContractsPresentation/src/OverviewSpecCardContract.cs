namespace Molds.Contracts.Presentation;

/// <summary>
/// One Overview card with a headline and optional detail lines.
/// </summary>
public sealed record OverviewSpecCardContract
{
    public required string Key { get; init; }

    public required string Title { get; init; }

    public required string IconGlyph { get; init; }

    public required string Headline { get; init; }

    /// <summary>
    /// Optional; the empty default means an unset Detail hides its line instead of failing
    /// Validate.
    /// </summary>
    public string Detail { get; init; } = string.Empty;

    public string Secondary { get; init; } = string.Empty;

    /// <summary>Whether a second detail line should render at all.</summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    /// <summary>
    /// Whitespace-only text counts as absent, so a line of spaces never renders.
    /// </summary>
    public bool HasSecondary => !string.IsNullOrWhiteSpace(Secondary);

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Key);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(IconGlyph);
        ArgumentException.ThrowIfNullOrWhiteSpace(Headline);
    }
}
