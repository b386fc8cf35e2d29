/*
 * Immutable, init-only record of raw graphics adapter properties; every member is nullable, so any
 * may be absent.
 */
namespace Molds.Platform.Windows.Detection;

internal sealed record WindowsGraphicsAdapterData
{
    public string? PnpDeviceId { get; init; }

    public string? Name { get; init; }

    public string? Vendor { get; init; }

    public string? DriverVersion { get; init; }

    /// <summary>
    /// The driver date stays a string here and is not parsed into a date type.
    /// </summary>
    public string? DriverDate { get; init; }

    public string? InfFilename { get; init; }

    public string? VideoProcessor { get; init; }

    public string? InstalledDisplayDrivers { get; init; }

    public string? Status { get; init; }

    public ulong? AdapterMemoryBytes { get; init; }
}
