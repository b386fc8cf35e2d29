/*
 * Gathers one audit's results into a single record: the status and six profiles are required at
 * construction, startup entries default to an empty list, and the clear-pagefile policy, pagefile
 * layout and memory pressure reads may be null.
 */
namespace Molds.Platform.Windows.Diagnostics;

public sealed record OptimizationAuditReport
{
    public required string Status { get; init; }
    public required ActivePowerSchemeProfile ActivePowerScheme { get; init; }
    public required PowerSourceProfile PowerSource { get; init; }
    public required MemoryConfigurationProfile Memory { get; init; }
    public required SystemDriveEncryptionProfile SystemDriveEncryption { get; init; }
    public required ScheduledOptimizationProfile ScheduledOptimization { get; init; }
    public required DiagnosticDataPolicyProfile DiagnosticDataPolicy { get; init; }
    public IReadOnlyList<StartupEntryProfile> StartupEntries { get; init; } = Array.Empty<StartupEntryProfile>();
    public ClearPagefilePolicyProfile? ClearPagefilePolicy { get; init; }
    public PagefileLayoutProfile? Pagefiles { get; init; }
    public SystemMemoryPressureRead? MemoryPressure { get; init; }
    /// <summary>
    /// Whoever builds the report sets this; it stays false if left unset.
    /// </summary>
    public bool WindowsConfigurationChangesMade { get; init; }
}
