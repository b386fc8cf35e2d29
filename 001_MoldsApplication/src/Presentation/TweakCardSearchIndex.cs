/*
 * Builds a searchable text block for a tweak card and scores how well a search query matches that
 * card. Scoring checks the whole trimmed query against progressively weaker field groups: exact
 * title, title substring, description, the other primary fields, then secondary, tertiary and
 * evidence-tag text. If none of those contain the phrase, a multi-word query falls back to checks
 * that every word appears somewhere. Titles and descriptions come from
 * UnifiedCardPresentationPolicy, so a search matches both the displayed wording and the raw card
 * text. Matches turns a score into a yes/no hit, and ShouldIncludeAtBestScore lets a caller drop
 * weak fallback hits once a result set holds a strong one.
 */
using Molds.Contracts.Presentation;

namespace Molds.Application.Presentation;

/// <summary>
/// Search document for a tweak card that keeps user-facing title, state,
/// and action labels together. Match relevance is tiered so direct title
/// matches rank before identifier or implementation matches.
/// </summary>
public static class TweakCardSearchIndex
{
    /// <summary>
    /// Fields at or above this threshold are primary user-intent matches and
    /// suppress weaker fallback matches such as implementation-only hits.
    /// </summary>
    public const int PrimaryPhraseMatchThreshold = 800;

    /// <summary>
    /// Joins every field with '\n', keeping empty strings for missing values, so the result can
    /// contain blank lines. Boolean flags become word phrases so searches such as "restart" or
    /// "undo" can hit them.
    /// </summary>
    public static string Build(TweakCardContract card)
    {
        ArgumentNullException.ThrowIfNull(card);
        // Validation runs before any field is read, so the text is built only from cards that pass
        // Validate.
        card.Validate();
        return string.Join(
            '\n',
            card.Id,
            FormatCategory(card.Category),
            card.Title,
            card.ShortDescription,
            card.DetailedDescription,
            card.Tooltip,
            card.StateLabel,
            card.ActionLabel,
            card.RiskLevel.ToString(),
            card.PerformanceTier.ToString(),
            card.RecommendationLevel.ToString(),
            card.GeneralSection?.ToString() ?? string.Empty,
            card.ProductAreaSection?.ToString() ?? string.Empty,
            card.ImpactLabel,
            card.CurrentState ?? string.Empty,
            card.RecommendedState ?? string.Empty,
            card.RequiresRestart ? "restart required" : "no restart",
            card.IsReversible
                ? "reversible restore undo"
                : "no automatic restore",
            card.RequiresBenchmark ? "benchmark automatic test experiment" : string.Empty,
            string.Join('\n', card.EvidenceTags));
    }

    /// <summary>
    /// 1000 exact title, 950 title, 900 description, 850 primary fields,
    /// 650 secondary, 500 tertiary, 300 internal, 750/450/200 multi-word
    /// primary/secondary/any field, 0 none.
    /// </summary>
    public static int GetRelevanceScore(
        TweakCardContract card,
        string? query)
    {
        ArgumentNullException.ThrowIfNull(card);
        card.Validate();
        // A blank or null query returns int.MaxValue. That value is above every real tier, so the
        // card passes both Matches and ShouldIncludeAtBestScore.
        if (string.IsNullOrWhiteSpace(query))
        {
            return int.MaxValue;
        }

        // Only surrounding whitespace is removed here; letter case is handled by the
        // OrdinalIgnoreCase comparisons below.
        var normalized = query.Trim();
        var displayTitle = UnifiedCardPresentationPolicy.GetDisplayTitle(card);
        var displayDescription =
            UnifiedCardPresentationPolicy.GetDisplayDescription(card);
        // Both the display and the raw title and description are included, so a query using either
        // wording reaches the primary tier.
        var primary = JoinFields(
            card.Id,
            displayTitle,
            card.Title,
            displayDescription,
            card.ShortDescription);
        var secondary = JoinFields(
            FormatCategory(card.Category),
            card.StateLabel,
            card.ActionLabel,
            card.RiskLevel.ToString(),
            card.PerformanceTier.ToString(),
            card.RecommendationLevel.ToString(),
            card.GeneralSection?.ToString(),
            card.ProductAreaSection?.ToString(),
            card.ImpactLabel,
            card.CurrentState,
            card.RecommendedState,
            card.RequiresRestart ? "restart required" : "no restart",
            card.IsReversible
                ? "reversible restore undo"
                : "no automatic restore",
            card.RequiresBenchmark
                ? "benchmark automatic test experiment"
                : string.Empty);
        var tertiary = JoinFields(card.DetailedDescription, card.Tooltip);
        var internalText = string.Join(
            '\n',
            card.EvidenceTags);

        // The checks run from strongest to weakest and return at the first hit, so a card gets
        // only its highest tier. An exact match against either title scores 1000.
        if (displayTitle.Equals(normalized, StringComparison.OrdinalIgnoreCase)
            || card.Title.Equals(normalized, StringComparison.OrdinalIgnoreCase))
        {
            return 1000;
        }
        if (Contains(displayTitle, normalized) || Contains(card.Title, normalized))
        {
            return 950;
        }
        if (Contains(displayDescription, normalized) ||
            Contains(card.ShortDescription, normalized))
        {
            return 900;
        }
        // Titles and descriptions were already checked above, so a hit at this tier can only come
        // from card.Id.
        if (Contains(primary, normalized))
        {
            return 850;
        }
        if (Contains(secondary, normalized))
        {
            return 650;
        }
        if (Contains(tertiary, normalized))
        {
            return 500;
        }
        if (Contains(internalText, normalized))
        {
            return 300;
        }

        // Token fallback is reached only when the whole phrase was found in no group. Example: the
        // query "mode game" against the title "Enable Game Mode" fails every phrase check, but
        // both tokens are in the primary text, so the score is 750.
        var tokens = normalized.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries |
            StringSplitOptions.TrimEntries);
        // A single token is the same as the whole phrase, which already failed every group, so
        // there is nothing more to try.
        if (tokens.Length <= 1)
        {
            return 0;
        }
        if (ContainsAllTokens(primary, tokens))
        {
            return 750;
        }
        if (ContainsAllTokens(JoinFields(secondary, tertiary), tokens))
        {
            return 450;
        }
        // Build spans every field at once, so tokens found in different groups still add up to
        // 200. Build validates the card a second time.
        return ContainsAllTokens(Build(card), tokens) ? 200 : 0;
    }

    /// <summary>
    /// With a blank query the card is never inspected, so a null card does not throw on that path.
    /// </summary>
    public static bool Matches(TweakCardContract card, string? query)
    {
        return string.IsNullOrWhiteSpace(query) ||
               GetRelevanceScore(card, query) > 0;
    }

    /// <summary>
    /// Equal score always belongs in the current tier; the threshold blocks
    /// weaker fallback tiers once a primary intent match exists.
    /// </summary>
    public static bool ShouldIncludeAtBestScore(int score, int bestScore)
    {
        // With the threshold at 800: if bestScore is 950, a score of 850 is kept and 650 is
        // dropped; if bestScore is 650, every positive score is kept. A 750 token match counts as
        // a fallback.
        return score > 0 &&
               (bestScore < PrimaryPhraseMatchThreshold ||
                score >= PrimaryPhraseMatchThreshold);
    }

    /// <summary>
    /// Selected categories get display labels; any other value falls back to its enum name.
    /// </summary>
    public static string FormatCategory(UiCategory category)
    {
        return category switch
        {
            UiCategory.InputAndUsb => "Input & USB",
            UiCategory.Gaming => "Game Mode",
            UiCategory.Gpu => "GPU",
            UiCategory.Cpu => "CPU",
            UiCategory.Nvidia => "NVIDIA",
            UiCategory.Apps => "Useful Programs",
            UiCategory.Mitigations => "Mitigations",
            UiCategory.Bios => "BIOS",
            _ => category.ToString(),
        };
    }

    private static string JoinFields(params string?[] fields)
    {
        // Null and whitespace-only entries are dropped, so no blank lines appear, unlike in Build.
        return string.Join(
            '\n',
            fields.Where(field => !string.IsNullOrWhiteSpace(field)));
    }

    private static bool Contains(string source, string value)
    {
        return source.Contains(value, StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsAllTokens(
        string source,
        IReadOnlyList<string> tokens)
    {
        // Tokens may appear in any order and may sit inside longer words or across field
        // boundaries. For example, "port" is found inside "support".
        return tokens.All(token => Contains(source, token));
    }
}
