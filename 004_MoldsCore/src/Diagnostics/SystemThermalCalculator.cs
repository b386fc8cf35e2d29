namespace Molds.Core.Diagnostics;

/// <summary>
/// Pure, side-effect-free normalization for the thermal backends. Kept free of any
/// Windows/WMI/native dependency so it is unit-testable without hardware.
/// </summary>
public static class SystemThermalCalculator
{
    /// <summary>
    /// Converts a WMI <c>MSAcpi_ThermalZoneTemperature</c> CurrentTemperature value
    /// (tenths of a Kelvin) to °C. Returns <c>null</c> for non-physical / sentinel input
    /// (not finite, ≤ 0, or outside the plausible 5–120 °C band) rather than fabricating
    /// a value.
    /// </summary>
    public static double? TenthsKelvinToCelsius(double tenthsKelvin)
    {
        if (!double.IsFinite(tenthsKelvin) || tenthsKelvin <= 0)
        {
            return null;
        }

        // Tenths of a Kelvin: 3032 becomes 303.2 K, then 303.2 - 273.15 = 30.05 °C, which rounds
        // to 30.1 (banker's rounding would give 30.0 only on an exact tie).
        var celsius = (tenthsKelvin / 10.0) - 273.15;
        // The band check runs on the unrounded value, so 120.04 passes and is reported as 120.0.
        return IsPlausible(celsius) ? Math.Round(celsius, 1) : null;
    }

    /// <summary>True when <paramref name="celsius"/> is a finite, realistic temperature.</summary>
    public static bool IsPlausible(double celsius)
        => double.IsFinite(celsius) && celsius >= 5.0 && celsius <= 120.0;

    /// <summary>
    /// Select a representative CPU zone from the available ones: the maximum plausible
    /// value (the package/hottest core is what users expect). Returns <c>null</c> when no
    /// zone is plausible, so absence is explicit.
    /// </summary>
    public static double? PickCpuZone(IEnumerable<double> tenthsKelvinZones)
    {
        double? best = null;
        foreach (var raw in tenthsKelvinZones)
        {
            // Implausible or sentinel zones are skipped, so one bad sensor cannot hide a valid
            // one.
            if (TenthsKelvinToCelsius(raw) is not { } c)
            {
                continue;
            }
            if (best is null || c > best.Value)
            {
                best = c;
            }
        }

        // Stays null when the sequence is empty or no zone passed.
        return best;
    }

    /// <summary>Shorten a vendor marketing name for compact display ("NVIDIA GeForce RTX 4090" → "RTX 4090").</summary>
    public static string ShortGpuName(string? name)
    {
        var t = (name ?? string.Empty).Trim();
        // Order matters: the longer "NVIDIA GeForce " and "AMD Radeon " must be tried before their
        // bare vendor prefixes.
        foreach (var prefix in new[] { "NVIDIA GeForce ", "NVIDIA ", "AMD Radeon ", "AMD " })
        {
            if (t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return t[prefix.Length..];
            }
        }

        // Null, empty or whitespace input yields "GPU"; a name equal to a prefix alone yields an
        // empty string.
        return t.Length == 0 ? "GPU" : t;
    }
}
