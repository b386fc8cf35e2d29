namespace Molds.Core.Devices;

/// <summary>
/// Pure interpretation of a configured <c>SettingsPageVisibility</c> policy string
/// ("showonly:" or "hide:" followed by semicolon-separated ms-settings page identifiers). It
/// describes the configured list only, never the pages Windows actually shows.
/// </summary>
public static class SettingsPageVisibilityPolicySemantics
{
    /// <summary>Longest policy text this reader interprets; longer text is reported, not parsed.</summary>
    public const int MaximumPolicyLength = 10_000;

    /// <summary>Most identifiers this reader interprets in one list.</summary>
    public const int MaximumIdentifierCount = 512;

    /// <summary>
    /// Anything without a known prefix, with an empty or malformed identifier, or beyond the
    /// bounds above is marked not interpreted, and no mode or default is inferred.
    /// </summary>
    public static SettingsPageVisibilityMeaning Describe(string policyText)
    {
        ArgumentNullException.ThrowIfNull(policyText);
        if (policyText.Length > MaximumPolicyLength)
        {
            return new(false, null, null, null, true,
                $"The configured list exceeds {MaximumPolicyLength} characters; it is not interpreted.");
        }

        string text = policyText.Trim();
        string? mode = text.StartsWith("showonly:", StringComparison.OrdinalIgnoreCase) ? "ShowOnly"
            : text.StartsWith("hide:", StringComparison.OrdinalIgnoreCase) ? "Hide"
            : null;
        if (mode is null)
        {
            return new(false, null, null, null, false,
                "The configured text has no showonly: or hide: prefix; no page visibility is inferred.");
        }

        string[] identifiers = text[(text.IndexOf(':') + 1)..]
            .Split(';', StringSplitOptions.TrimEntries)
            .Where(static identifier => identifier.Length != 0)
            .ToArray();
        if (identifiers.Length > MaximumIdentifierCount)
        {
            return new(false, mode, identifiers.Length, null, true,
                $"The configured list names more than {MaximumIdentifierCount} pages; it is not interpreted.");
        }

        if (identifiers.Length == 0 || identifiers.Any(static identifier => !identifier.All(IsIdentifierCharacter)))
        {
            return new(false, mode, identifiers.Length, null, false,
                "The configured list is empty or holds a malformed page identifier; no page visibility is inferred.");
        }

        bool home = identifiers.Any(static identifier => identifier.Equals("home", StringComparison.OrdinalIgnoreCase));
        string verb = mode == "ShowOnly" ? "shows only" : "hides";
        return new(true, mode, identifiers.Length, home, false,
            $"Configured list {verb} {identifiers.Length} Settings page(s); the pages Windows actually shows are not verified.");
    }

    private static bool IsIdentifierCharacter(char value) =>
        char.IsAsciiLetterOrDigit(value) || value is '-' or '_' or '.';
}

/// <summary>Meaning of one configured list, without proving the visible Settings pages.</summary>
public sealed record SettingsPageVisibilityMeaning(
    bool SyntaxInterpreted,
    string? Mode,
    int? IdentifierCount,
    bool? HomeIdentifierPresent,
    bool LimitExceeded,
    string Summary);
