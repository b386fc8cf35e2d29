/*
 * Turns an optional diagnostic snapshot into a short state label and an ordered list of report
 * lines, with no native calls or state other than the static reason table. Describe always opens
 * with two fixed disclaimers. Without a snapshot it adds only a prompt to inspect. With a snapshot
 * it adds the snapshot message and interval, then, for each observation, an interval line and one
 * line each for ECC status, stored ECC configuration and performance decrease. When a read has no
 * value, its line gives the Unavailable text, and a closing disclaimer follows the last
 * observation.
 */
namespace Molds.Core.Gpu;

/// <summary>
/// Core-owned, side-effect-free report formatting. Values reported by a driver
/// remain observations: this layer never turns them into root causes,
/// supportability, performance claims, restoration targets or recommendations.
/// </summary>
public static class NvidiaRuntimeDiagnosticPresentation
{
    public const string OptimizationId = "nvidia-runtime-diagnostics";

    /// <summary>
    /// A null snapshot makes the null-conditional yield null and matches the first arm; any status
    /// not named here, including out-of-range enum values, becomes "Read unavailable".
    /// </summary>
    public static string StateLabel(NvidiaRuntimeDiagnosticSnapshot? snapshot) => snapshot?.Status switch
    {
        null => "Not inspected",
        NvidiaDiagnosticSnapshotStatus.Complete => "Read complete",
        NvidiaDiagnosticSnapshotStatus.Partial => "Partial read",
        NvidiaDiagnosticSnapshotStatus.Canceled => "Read canceled",
        NvidiaDiagnosticSnapshotStatus.NoDevicesReported => "None enumerated",
        _ => "Read unavailable"
    };

    public static IReadOnlyList<string> Describe(NvidiaRuntimeDiagnosticSnapshot? snapshot)
    {
        var lines = new List<string>
        {
            "Read-only inspection; no ECC settings, counters or performance limits are changed.",
            "GPUs and queries are read sequentially. Observation numbers apply only to this inspection; they are not stable device identities or restore targets."
        };
        // This early return skips the message, the interval and the closing disclaimer, so a null
        // snapshot yields exactly three lines.
        if (snapshot is null)
        {
            lines.Add("Select Inspect to acquire current diagnostic data. No native read has been requested by this card yet.");
            return lines;
        }

        lines.Add(snapshot.Message);
        lines.Add($"Inspection interval: {snapshot.StartedUtc:O} — {snapshot.EndedUtc:O}.");
        foreach (var observation in snapshot.Observations)
        {
            var label = $"GPU observation {observation.EnumerationOrdinal + 1}";
            lines.Add($"{label} interval: {observation.StartedUtc:O} — {observation.EndedUtc:O}.");
            if (observation.EccStatus.HasValue)
            {
                var ecc = observation.EccStatus.Value;
                // Any value other than 0, 1 or 2 is printed as eight hex digits; for example, 5
                // becomes "unknown change mode 0x00000005".
                var mode = ecc.ConfigurationOptions switch
                {
                    0 => "configuration changes not supported",
                    1 => "changes require POST",
                    2 => "immediate changes may be supported",
                    _ => $"unknown change mode 0x{ecc.ConfigurationOptions:X8}"
                };
                lines.Add($"{label}: ECC support {(ecc.IsSupported ? "reported" : "not reported")}; reported active ECC {OnOff(ecc.IsActive)}; {mode}.");
            }
            else lines.Add($"{label}: ECC status {Unavailable(observation.EccStatus)}.");

            if (observation.EccConfiguration.HasValue)
            {
                var config = observation.EccConfiguration.Value;
                lines.Add($"{label}: stored ECC configuration {OnOff(config.IsStoredEnabled)}; factory default (static) {OnOff(config.IsFactoryDefaultEnabled)}. The factory default is not a saved original.");
            }
            else lines.Add($"{label}: stored/factory ECC configuration {Unavailable(observation.EccConfiguration)}.");

            // Gives one line per observation either way: the hex mask with decoded reasons, or the
            // reason the read has no value.
            lines.Add(observation.PerformanceDecrease.HasValue
                ? $"{label}: performance decrease mask 0x{observation.PerformanceDecrease.Value.RawReasons:X8}: {DescribeReasons(observation.PerformanceDecrease.Value)}."
                : $"{label}: performance decrease reasons {Unavailable(observation.PerformanceDecrease)}.");
        }
        lines.Add("Reported flags do not prove an exclusive cause, unlimited performance, a measured gain or permission to change the GPU.");
        return lines;
    }

    private static string OnOff(bool value) => value ? "On" : "Off";
    /// <summary>
    /// NativeError prints the native status when one exists and "read failed" otherwise;
    /// InvalidPayload always prints a status slot, using "unknown" when none was reported; every
    /// other status reads "not acquired".
    /// </summary>
    private static string Unavailable<T>(NvidiaDiagnosticRead<T> read) where T : class => read.Status switch
    {
        NvidiaDiagnosticReadStatus.ApiUnavailable => "API unavailable",
        NvidiaDiagnosticReadStatus.InvalidPayload => $"invalid payload (reported API status {read.NativeStatus?.ToString() ?? "unknown"})",
        NvidiaDiagnosticReadStatus.NativeError => read.NativeStatus is { } status ? $"API status {read.NativeStatus}" : "read failed",
        _ => "not acquired"
    };

    private static string DescribeReasons(NvidiaPerformanceDecreaseInfo value)
    {
        // A zero mask returns early, so the result is never an empty string.
        if (value.RawReasons == 0) return "no decrease reason reported by this read";
        var names = new List<string>();
        // Names follow the table order rather than the bit order of the value; for example,
        // 0x80000005 gives "thermal protection, AC/battery event, unknown reason reported".
        foreach (var (bit, name) in Known)
            if ((value.RawReasons & bit) != 0) names.Add(name);
        // For 0x00000022, bit 1 is named "power control" and 0x00000020 is left over, giving
        // "power control, unrecognized bits 0x00000020".
        if (value.UnrecognizedBits != 0) names.Add($"unrecognized bits 0x{value.UnrecognizedBits:X8}");
        return string.Join(", ", names);
    }

    /// <summary>
    /// Must stay in step with KnownMask: a bit listed here but not in the mask is both named and
    /// reported as unrecognized, and a bit in the mask but not listed here is dropped from the
    /// text.
    /// </summary>
    private static readonly (uint Bit, string Name)[] Known =
    [
        (0x00000001, "thermal protection"),
        (0x00000002, "power control"),
        (0x00000004, "AC/battery event"),
        (0x00000008, "API-triggered slowdown"),
        (0x00000010, "insufficient-power report"),
        (0x80000000, "unknown reason reported")
    ];
}
