/*
 * Describes one Overview spec row that may hold several values. Validate checks the key, title and
 * glyph, then rejects any blank value. An empty Values list passes, and Text renders it as "Not
 * reported".
 */
using System.Linq;

namespace Molds.Contracts.Presentation;

/// <summary>
/// One Overview spec row; it may carry several values.
/// </summary>
public sealed record OverviewSpecRowContract
{
    public required string Key { get; init; }

    public required string Title { get; init; }

    public required string IconGlyph { get; init; }

    public IReadOnlyList<string> Values { get; init; } = [];

    /// <summary>Values joined for plain-text consumers.</summary>
    public string Text => Values.Count == 0 ? "Not reported" : string.Join(" | ", Values);

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Key);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(IconGlyph);

        // Whitespace-only entries count as blank, so ["16 GB", " "] throws.
        if (Values.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException(
                "An Overview spec row value is empty.",
                nameof(Values));
        }
    }
}
