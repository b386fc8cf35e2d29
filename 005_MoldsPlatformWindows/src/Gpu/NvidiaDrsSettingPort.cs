
namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// A setting as the fast path describes it: its id, value type and value, both as text.
/// </summary>
internal sealed record NvidiaDrsFastSetting(uint SettingId, string ValueType, string Value);

/// <summary>
/// Named setting state from one read: the raw value is present only when one was read.
/// </summary>
internal sealed record NvidiaDrsSettingState(uint SettingId, NvidiaDrsSettingClass Class, uint? Value)
{
    /// <summary>
    /// A value read from the user layer, so Value is never null here.
    /// </summary>
    internal static NvidiaDrsSettingState UserValue(uint id, uint value) =>
        new(id, NvidiaDrsSettingClass.User, value);
}

internal interface INvidiaDrsSettingPort
{
    string ReadContext();
    IReadOnlyList<NvidiaDrsSettingState> ReadBase(IReadOnlyList<uint> settingIds);
    void WriteBase(IReadOnlyList<(uint Id, uint Value)> values);
    void RestoreBase(IReadOnlyList<NvidiaDrsSettingState> originals);
    /// <summary>
    /// Writes the driver refuses, with their NVAPI status. Empty by default.
    /// </summary>
    IReadOnlyList<(uint Id, int Status)> RefusedWrites(IReadOnlyList<(uint Id, uint Value)> values)
    {
        // Default implementation: ports that cannot detect refusals report none, so Refused
        // returns null.
        _ = values;
        return [];
    }
    /// <summary>
    /// The driver's mirrored value of a setting, or null when none is known.
    /// </summary>
    uint? ReadDriverMirror(uint settingId)
    {
        // Default implementation: without a mirror, capture yields null and restore verification
        // passes trivially.
        _ = settingId;
        return null;
    }
}

/// <summary>
/// A setting's value as captured from the driver mirror.
/// </summary>
internal sealed record NvidiaDrsDriverMirror(uint SettingId, uint Value);

/// <summary>
/// A recipe setting the driver refused to write, with the NVAPI status of that refusal; it is left
/// as it is and saved with the backup.
/// </summary>
internal sealed record NvidiaDrsSkippedSetting(uint SettingId, int Status);
