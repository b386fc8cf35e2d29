/*
 * Immutable records that hold adapter parameter definitions alongside a registry value snapshot,
 * and locate each adapter's settings by appending its class index to a fixed device class key.
 */
using Microsoft.Win32;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Networking;

internal sealed record NetworkAdapterParameter(
    string Keyword,
    string Type,
    IReadOnlyList<string> AllowedValues,
    string DefaultValue,
    string Minimum,
    string Maximum,
    string Base,
    RegistryValueSnapshot Current)
{
    /// <summary>
    /// An existing string value is used as is, an existing value of any other kind yields null, and
    /// an absent value falls back to DefaultValue. For example, a missing value with default "1"
    /// gives "1".
    /// </summary>
    public string? EffectiveValue => Current is { Existed: true, Kind: RegistryValueKind.String, Value.StringValue: { } value }
        ? value
        : (Current.Existed ? null : DefaultValue);
}

internal sealed record NetworkAdapterParameterSet(
    string ClassIndex,
    string InstanceId,
    string Description,
    IReadOnlyList<NetworkAdapterParameter> Parameters)
{
    /// <summary>
    /// The class index is appended as the final subkey, so "0007" gives a path ending in \0007.
    /// </summary>
    public string ClassKeyPath =>
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\" + ClassIndex;
}

internal sealed record NetworkAdapterKeywordObservation(
    string ClassIndex,
    string InstanceId,
    string Description,
    IReadOnlyList<string> AllowedValues,
    string DefaultValue,
    RegistryValueSnapshot Current)
{
    public string ClassKeyPath =>
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\" + ClassIndex;

    /// <summary>
    /// Applies the same rule as NetworkAdapterParameter.EffectiveValue: an existing string, then
    /// null for other existing kinds, then the default when the value is absent.
    /// </summary>
    public string? EffectiveValue => Current is { Existed: true, Kind: RegistryValueKind.String, Value.StringValue: { } value }
        ? value
        : (Current.Existed ? null : DefaultValue);
}
