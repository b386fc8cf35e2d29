
namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// A DRS failure carrying the NVAPI status that caused it.
/// </summary>
internal sealed class NvidiaDrsException(string message, int status) : IOException(message)
{
    internal int Status { get; } = status;
}

/// <summary>
/// Refusal identification and restore verification against the driver mirror,
/// separated from the port so both are testable with scripted ports.
/// </summary>
internal static class NvidiaDrsWriteSupport
{
    /// <summary>
    /// Writes the driver refuses, named by setting, or null when none were refused.
    /// </summary>
    internal static string? Refused(INvidiaDrsSettingPort port, IReadOnlyList<(uint Id, string Setting, uint Desired)> values)
    {
        if (values.Count is 0)
            return null;
        var refusals = port.RefusedWrites(values.Select(v => (v.Id, v.Desired)).ToArray());
        // First assumes every refused id appears in values; with duplicate ids the first setting
        // name wins.
        return refusals.Count is 0 ? null : string.Join(", ", refusals.Select(r =>
            $"{values.First(v => v.Id == r.Id).Setting} (0x{r.Id:X8}, NVAPI status {r.Status})"));
    }

    /// <summary>
    /// Restores the given originals. Absent settings whose captured driver mirror no longer
    /// holds are first written back and polled until the mirror matches (up to 20 tries).
    /// Returns true when every such mirror matches afterwards.
    /// </summary>
    internal static bool RestoreWithDriverMirror(INvidiaDrsSettingPort port, IReadOnlyList<NvidiaDrsSettingState> restore,
        IReadOnlyList<NvidiaDrsDriverMirror>? mirrors)
    {
        // Only Absent originals are checked, and only those with a captured mirror whose current
        // mirror differs; a null mirrors list leaves this empty.
        var driverMirrored = restore.Where(original => original.Class == NvidiaDrsSettingClass.Absent)
            .Select(original => mirrors?.FirstOrDefault(m => m.SettingId == original.SettingId))
            .OfType<NvidiaDrsDriverMirror>()
            .Where(mirror => port.ReadDriverMirror(mirror.SettingId) != mirror.Value)
            .ToArray();
        if (driverMirrored.Length is not 0)
        {
            // The mirrored values are written before RestoreBase, so the restore of the originals
            // runs after the driver copy has been put back.
            port.WriteBase(driverMirrored.Select(mirror => (mirror.SettingId, mirror.Value)).ToArray());
            // Polls at most 20 times with 100 ms between reads, about two seconds; leaving the
            // loop early or late does not throw, the result below reports it.
            for (var attempt = 0; attempt < 20 && driverMirrored.Any(mirror => port.ReadDriverMirror(mirror.SettingId) != mirror.Value); attempt++)
                Thread.Sleep(100);
        }
        if (restore.Count > 0)
            port.RestoreBase(restore);
        // True when nothing needed rewriting, since All over an empty array is true.
        return driverMirrored.All(mirror => port.ReadDriverMirror(mirror.SettingId) == mirror.Value);
    }

    /// <summary>
    /// Captures the driver mirror of every Absent original that has one, or null when none does.
    /// </summary>
    internal static NvidiaDrsDriverMirror[]? CaptureDriverMirror(INvidiaDrsSettingPort port, IEnumerable<NvidiaDrsSettingState> originals)
    {
        // Settings with no known mirror (null) are dropped, so only Absent originals with a value
        // are captured.
        var captured = originals.Where(state => state.Class == NvidiaDrsSettingClass.Absent)
            .Select(state => port.ReadDriverMirror(state.SettingId) is { } value
                ? new NvidiaDrsDriverMirror(state.SettingId, value)
                : null)
            .OfType<NvidiaDrsDriverMirror>()
            .ToArray();
        // Null rather than an empty array, so callers can pass it straight to
        // RestoreWithDriverMirror, which treats both the same.
        return captured.Length is not 0 ? captured : null;
    }
}
