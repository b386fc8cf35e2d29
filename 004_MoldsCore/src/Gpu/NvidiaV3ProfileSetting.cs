/*
 * Immutable record tying a numeric setting id and name to its value.
 */
namespace Molds.Core.Gpu;

public sealed record NvidiaV3ProfileSetting(
    uint SettingId,
    string Name,
    uint Value);
