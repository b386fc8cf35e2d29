/*
 * Maps a configured Delivery Optimization mode number to a fixed meaning record, with a note on
 * what the setting shows and what it does not prove.
 */
namespace Molds.Core.Devices;

public static class DeliveryOptimizationModeSemantics
{
    /// <summary>
    /// Only 0, 1, 2, 3, 99 and 100 produce a record whose first flag is true. Any other value, for
    /// example 7, takes the default arm, which writes the raw number into its text.
    /// </summary>
    public static DeliveryOptimizationModeMeaning Describe(uint mode) => mode switch
    {
        0 => new(true, false, false, "HTTP-only configuration: peer sharing disabled; HTTP/Microsoft Connected Cache downloads and DO cloud metadata remain separate."),
        1 => new(true, true, false, "LAN peer-sharing configuration; actual peer use and downloads are not verified."),
        2 => new(true, true, false, "Group peer-sharing configuration; group membership is not an authentication guarantee."),
        3 => new(true, true, false, "Internet peer-sharing configuration; actual transfer behavior is not verified."),
        99 => new(true, false, false, "Simple configuration: no peer sharing or DO cloud metadata; Microsoft recommends this for offline devices, not as a universal optimization."),
        100 => new(true, null, true, "Legacy bypass configuration: deprecated on Windows 11 and may break content downloads; this does not prove that the DO service is disabled."),
        _ => new(false, null, false, $"Unrecognized configured DWORD {mode}; no mode or default is inferred.")
    };
}
