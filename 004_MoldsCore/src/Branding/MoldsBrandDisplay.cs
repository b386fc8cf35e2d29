using System.Text.RegularExpressions;

namespace Molds.Core.Branding;

/// <summary>
/// Normalizes how the product name appears in text shown to the user: every standalone
/// "Molds" word, in any casing, is written as "MOLDS". Identifiers such as "molds.power.x" or
/// "molds-app" are part of a longer token and stay unchanged.
/// </summary>
public static class MoldsBrandDisplay
{
    public const string ProductBrand = "MOLDS";

    private static readonly Regex BrandWord = new(
        @"(?<![\w.\-/\\])molds(?![\w.\-/\\])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Returns null for null, empty or whitespace-only text, so callers can fall back to their own
    /// placeholder; any other text is returned with the brand word normalized.
    /// </summary>
    public static string? Sanitize(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : BrandWord.Replace(text, ProductBrand);

    /// <summary>
    /// A power plan name is trimmed and brand-normalized; a blank name is returned unchanged.
    /// </summary>
    public static string SanitizePowerPlanName(string name) =>
        Sanitize(name?.Trim()) ?? name ?? string.Empty;
}
