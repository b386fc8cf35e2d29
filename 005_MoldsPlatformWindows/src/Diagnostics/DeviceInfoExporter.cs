/*
 * Immutable records carrying device diagnostic data. One holds power and system context: a
 * nullable battery flag and physical adapter counts. The other is a per-setting audit entry for
 * network adapter advanced settings.
 */
namespace Molds.Platform.Windows.Diagnostics;

public sealed record DevicePowerSystemContext
{
    /// <summary>
    /// Nullable, so a third state beyond present or absent can be recorded. BatteryQueryStatus
    /// starts as "Unknown" unless set.
    /// </summary>
    public required bool? BatteryPresent { get; init; }

    public string BatteryQueryStatus { get; init; } = "Unknown";

    public required int PhysicalAdapterCount { get; init; }

    public required int ActivePhysicalAdapterCount { get; init; }
}

public sealed record NetworkAdapterAdvancedSettingAuditItem
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Source { get; init; }

    /// <summary>
    /// Optional; may stay null.
    /// </summary>
    public string? RegistryKeyword { get; init; }

    public required string ProbeStatus { get; init; }

    public required string CurrentState { get; init; }

    public required Core.Devices.NetworkAdvancedSettingDecision Decision { get; init; }

    public required string Assessment { get; init; }

    /// <summary>
    /// This flag and the transactional-tweak flag are set independently.
    /// </summary>
    public required bool CandidateForFutureBenchmark { get; init; }

    public required bool CandidateForFutureTransactionalTweak { get; init; }
}
