/*
 * Holds one catalog entry as an immutable record whose value equality covers both its positional
 * members and the optional text members below.
 */
namespace Molds.Platform.Windows.Gpu;

internal sealed record NvidiaDrsSettingCatalogEntry(
    uint SettingId,
    string KnownName,
    NvidiaDrsSettingValueType ValueType,
    NvidiaDrsSettingVisibility Visibility,
    NvidiaDrsSettingScope Scope,
    NvidiaDrsSettingClassification Classification,
    NvidiaDrsSettingCompatibility Compatibility,
    string Warning)
{
    /// <summary>
    /// Unset text members are empty, never null.
    /// </summary>
    public string Evidence { get; init; } = string.Empty;
    public string KnownOrAllowedValues { get; init; } = string.Empty;
    public string LegacyProfileMembership { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
}
