/*
 * Describes a tweak by ID, name, description, classification, product decision, reversibility,
 * restart need and evidence. Init-only properties run no checks; callers must invoke Validate,
 * which throws ArgumentException on the first failing rule.
 */
using System.Text.RegularExpressions;

namespace Molds.Core.Domain;

public sealed record TweakMetadata
{
    /// <summary>
    /// Letter or digit first, then 1-63 letters, digits, dots, underscores or hyphens: "a" fails,
    /// "a.b" passes.
    /// </summary>
    private static readonly Regex ValidId = new("^[A-Za-z0-9][A-Za-z0-9._-]{1,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Description { get; init; }

    public required TweakClassification Classification { get; init; }

    public required ProductDecision Decision { get; init; }

    public required Reversibility Reversibility { get; init; }

    public bool RequiresRestart { get; init; }

    /// <summary>
    /// Defaults to an empty list; Validate never inspects it.
    /// </summary>
    public IReadOnlyList<string> Evidence { get; init; } = [];

    public void Validate()
    {
        // Whitespace-only or padded IDs fail because spaces are outside the pattern.
        if (!ValidId.IsMatch(Id)) { throw new ArgumentException("The ID must contain 2-64 characters and use only letters, digits, dots, hyphens, or underscores.", nameof(Id)); }
        if (string.IsNullOrWhiteSpace(Name)) { throw new ArgumentException("The tweak name is required.", nameof(Name)); }
        if (string.IsNullOrWhiteSpace(Description)) { throw new ArgumentException("The tweak description is required.", nameof(Description)); }
        // Only None is rejected here; Decision and Reversibility are required but any
        // value passes.
        if (Classification == TweakClassification.None) { throw new ArgumentException("The tweak classification is required.", nameof(Classification)); }
    }
}
