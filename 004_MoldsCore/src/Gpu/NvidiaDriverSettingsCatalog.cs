/*
 * Records holding NVIDIA base profile settings, each a setting ID and value, grouped under a
 * definition with user-facing text and flags.
 */
namespace Molds.Core.Gpu;

public sealed record NvidiaBaseProfileSetting(
    uint SettingId,
    string Name,
    uint Value,
    string ValueName);

public sealed record NvidiaBaseProfileSettingDefinition(
    string Id,
    string Name,
    string Description,
    string WarningTitle,
    string Warning,
    IReadOnlyList<NvidiaBaseProfileSetting> Settings,
    bool Experimental = false)
{
    /// <summary>
    /// Drops the first 11 characters, the "nvidia.drs." length, so "nvidia.drs.x" gives
    /// "nvidia-base-profile-setting-x-v1".
    /// </summary>
    public string Scope =>
        $"nvidia-base-profile-setting-{Id["nvidia.drs.".Length..]}-v1";

    public bool LaptopOnly { get; init; }
}
