/*
 * Defines immutable records for an application optimization plan: INI preference and quarantine
 * targets, each applying from a minimum optimization level, plus a per-application, per-level
 * backup of registry, service, task, INI and quarantine snapshots.
 */
namespace Molds.Platform.Windows.Apps;

internal sealed record ApplicationIniPreferenceTarget(
    string PathPattern,
    string Section,
    string Key,
    string DesiredValue,
    ApplicationOptimizationLevel MinimumLevel);

internal sealed record ApplicationQuarantineTarget(
    string PathPattern,
    ApplicationOptimizationLevel MinimumLevel,
    bool PreserveEnglishLocale = false);

/// <summary>
/// Members marked required must be set in the object initializer or construction fails to compile;
/// the rest fall back to their defaults.
/// </summary>
internal sealed record ApplicationOptimizationBackup
{
    public required string ApplicationId { get; init; }
    public required ApplicationOptimizationLevel Level { get; init; }
    public required IReadOnlyList<ApplicationRegistrySnapshot> Registry { get; init; }
    public ApplicationBrowserPolicyFileOriginal BrowserPolicyOriginal { get; init; } = default;
    public required IReadOnlyList<ApplicationServiceSnapshot> Services { get; init; }
    public required IReadOnlyList<ApplicationTaskSnapshot> Tasks { get; init; }
    /// <summary>
    /// Present only for Edge; null for every other application.
    /// </summary>
    public IReadOnlyList<ApplicationBinaryVersion>? EdgeBrowserVersions { get; init; }
    public ObsStandardProfileObservation ObsStandardProfile { get; init; }
    public ObsConfiguredLocaleEvidence ObsLocaleEvidence { get; init; }
    public bool? EdgeAdDomainJoined { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a backup built without task or INI data still enumerates
    /// safely.
    /// </summary>
    public IReadOnlyList<string> UnreadableTaskPaths { get; init; } = [];
    public IReadOnlyList<ApplicationIniFileSnapshot> IniFiles { get; init; } = [];
    public required IReadOnlyList<ApplicationQuarantineSnapshot> Quarantine { get; init; }
}
