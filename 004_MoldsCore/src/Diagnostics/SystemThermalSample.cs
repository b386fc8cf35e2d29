namespace Molds.Core.Diagnostics;

/// <summary>
/// One read-only thermal reading (CPU + best GPU).
/// Nothing is fabricated: an absent source is reported as such with a source label.
/// </summary>
public sealed record SystemThermalSample(
    double? CpuCelsius,
    string CpuSource,
    double? GpuCelsius,
    SystemGpuThermalStatus GpuStatus,
    string? GpuName,
    string GpuSource,
    DateTimeOffset CapturedAtUtc)
{
    /// <summary>A sample where nothing could be measured (both unavailable).</summary>
    public static SystemThermalSample Unavailable(DateTimeOffset at)
        => new(null, "none", null, SystemGpuThermalStatus.Unavailable, null, "none", at);
}
