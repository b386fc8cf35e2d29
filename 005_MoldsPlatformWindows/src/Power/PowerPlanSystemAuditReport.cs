using Molds.Core.Power;

namespace Molds.Platform.Windows.Power;

/// <summary>
/// A .pow source scheme compared with the installed plans: the active plan and every plan with the
/// source name, the deployment decision drawn from them and the system's power capabilities. The
/// audit only reads; WindowsConfigurationChangesMade is always reported false.
/// </summary>
public sealed record PowerPlanSystemAuditReport
{
    public required string Status { get; init; }
    public required string FileName { get; init; }
    public required string Sha256 { get; init; }
    public required Guid SourceSchemeGuid { get; init; }
    public string? SourceFriendlyName { get; init; }
    public required int InstalledSchemeCount { get; init; }
    public required Guid ActiveSchemeGuid { get; init; }
    public IReadOnlyList<InstalledPowerSchemeProfile> InstalledSchemes { get; init; } = Array.Empty<InstalledPowerSchemeProfile>();
    public IReadOnlyList<PowerPlanInstalledComparison> Comparisons { get; init; } = Array.Empty<PowerPlanInstalledComparison>();
    public required PowerPlanDeploymentPlan DeploymentPlan { get; init; }
    public bool ActiveSchemeHasSourceName { get; init; }
    public bool ActiveSchemeMatchesAllExplicitSourceValues { get; init; }
    public bool WindowsConfigurationChangesMade { get; init; }
    public required PowerSystemCapabilityObservation SystemCapabilities { get; init; }
}
