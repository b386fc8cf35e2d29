/*
 * Models authored registry values and a per-tweak recipe grouping them; each value derives its
 * absence, hive label, upper-cased identity and display text, and Validate rejects malformed
 * entries.
 */
using System.Globalization;

namespace Molds.Core.Domain;

/// <summary>One exact authored Registry value, not an inferred live value.</summary>
public sealed record RecipeRegistryValue(
    RecipeRegistryHive Hive,
    string KeyPath,
    string ValueName,
    int? Dword = null,
    string? Text = null)
{
    /// <summary>
    /// With neither payload set, the authored default is the value's absence.
    /// </summary>
    public bool IsAbsent => Dword == null && Text == null;
    public string HiveLabel => Hive == RecipeRegistryHive.LocalMachine ? "HKLM" : "HKCU";
    /// <summary>
    /// Upper-casing makes identities compare case-insensitively, e.g. HKCU\Software\x\Y becomes
    /// HKCU\SOFTWARE\X\Y.
    /// </summary>
    public string Identity => $"{HiveLabel}\\{KeyPath}\\{ValueName}".ToUpperInvariant();

    /// <summary>
    /// Dword prints as unsigned, so -1 shows as 4294967295; Text is quoted.
    /// </summary>
    public string DisplayValue => Text is not null ? $"\"{Text}\""
        : Dword is { } value ? ((uint)value).ToString(CultureInfo.InvariantCulture)
        : "absent";

    public void Validate()
    {
        // Setting both payloads is ambiguous and rejected, while setting neither is allowed and
        // means absent.
        if (string.IsNullOrWhiteSpace(KeyPath) || string.IsNullOrWhiteSpace(ValueName)
            || KeyPath.StartsWith('\\') || KeyPath.EndsWith('\\')
            || Dword is not null && Text is not null)
            throw new InvalidDataException($"The recipe Registry value '{KeyPath}\\{ValueName}' is malformed.");
    }
}

/// <summary>A recipe restoring authored Windows default Registry values.</summary>
public sealed record WindowsDefaultResetRecipe(string TweakId,
    IReadOnlyList<RecipeRegistryValue> Defaults,
    string Evidence)
{
    public bool UsesCurrentUser => Defaults.Any(value => value.Hive == RecipeRegistryHive.CurrentUser);
    public bool UsesLocalMachine => Defaults.Any(value => value.Hive == RecipeRegistryHive.LocalMachine);
}
