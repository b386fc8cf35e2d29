/*
 * Immutable records hold the results of Windows platform probes. Each pairs a ProbeStatus string
 * with nullable values, so a field the probe could not read stays null.
 */
namespace Molds.Platform.Windows.Diagnostics;

public sealed record ActivePowerSchemeProfile(
    string ProbeStatus,
    Guid? SchemeGuid,
    string? Name,
    string? KnownScheme)
{
    /// <summary>
    /// Init-only extras, outside the positional constructor, that record how the scheme was
    /// obtained and any native failure.
    /// </summary>
    public string? AcquisitionSource { get; init; }
    public string? NativeFailureCode { get; init; }
    public int? NativeErrorCode { get; init; }
}

public sealed record PowerSourceProfile(
    string ProbeStatus,
    string? AcLineStatus,
    bool BatteryPresent,
    byte? BatteryPercent,
    uint? BatteryLifeSeconds);

public sealed record MemoryConfigurationProfile(
    string ProbeStatus,
    bool? AutomaticManagedPagefile,
    bool? MemoryCompression)
{
    /// <summary>
    /// Per-sub-probe statuses that sit beside the overall ProbeStatus.
    /// </summary>
    public string? PagefileProbeStatus { get; init; }
    public string? MemoryCompressionProbeStatus { get; init; }
}

public sealed record SystemDriveEncryptionProfile(
    string ProbeStatus,
    string? MountPoint,
    string? ProtectionStatus,
    string? VolumeStatus,
    string? EncryptionMethod,
    string? LockStatus,
    IReadOnlyList<string> KeyProtectorTypes);

public sealed record ScheduledOptimizationProfile(
    string ProbeStatus,
    bool? Enabled,
    string? State);
