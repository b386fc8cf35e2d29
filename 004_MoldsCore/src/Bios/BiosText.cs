using System.Text;

namespace Molds.Core.Bios;

/// <summary>
/// Text normalization used by catalog validation and by search.
/// </summary>
public static class BiosText
{
    /// <summary>
    /// Lowercase, letter/digit-only form used as a search key, so punctuation, case, and typographic variants
    /// cannot change a match.
    /// </summary>
    public static string NormalizeAlias(string? text)
    {
        // Null and whitespace-only input both give an empty key, which validation treats as an
        // empty alias.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var builder = new StringBuilder(text.Length);
        // Compatibility normalization folds width and ligature variants, so fullwidth letters
        // match their plain forms before punctuation is dropped.
        string normalized = text.Normalize(NormalizationForm.FormKC);
        foreach (char c in normalized)
        {
            if (char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
        }
        return builder.ToString();
    }
}
