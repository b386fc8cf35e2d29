using System;
using System.Linq;

namespace Molds.Core.Power;

public sealed record PowerSchemeSelectionContext(
    string ExecutionSidSha256,
    string AccountDomainSidSha256,
    string ResourceIdentitySha256);

/// <summary>
/// Active power scheme as observed, together with the hashed identity context it was read in.
/// </summary>
public sealed record PowerSchemeSelectionObservation(
    Guid ActiveSchemeGuid,
    PowerSchemeSelectionContext Context);

/// <summary>
/// Reads as consistent only when every rule in HasConsistentComparison holds; any other status, an
/// empty active GUID or a malformed hash fails it.
/// </summary>
public sealed record PowerPlanActivationSnapshot
{
    public required string AuditStatus { get; init; }
    public required string SourceSha256 { get; init; }
    public required Guid ActiveSchemeGuid { get; init; }
    public required PowerPlanDeploymentPlan DeploymentPlan { get; init; }

    /// <summary>
    /// Verifies that the whole snapshot is a coherent active-scheme differential observation,
    /// including its deployment comparison, rather than only naming an active scheme.
    /// </summary>
    public bool HasConsistentComparison =>
        AuditStatus == "Succeeded" &&
        ActiveSchemeGuid != Guid.Empty &&
        SourceSha256 is { Length: 64 } sha256 &&
        sha256.All(char.IsAsciiHexDigit) &&
        DeploymentPlan is { } plan &&
        plan.Decision switch
        {
            PowerPlanDeploymentDecision.AlreadyActiveEquivalent =>
                plan.TargetSchemeGuid == ActiveSchemeGuid &&
                !plan.RequiresMutation &&
                !plan.RequiresImport &&
                !plan.ExistingSameNameConflict,
            PowerPlanDeploymentDecision
                .ActiveValuesEquivalentDifferentName =>
                plan.TargetSchemeGuid == ActiveSchemeGuid &&
                !plan.RequiresMutation &&
                !plan.RequiresImport,
            PowerPlanDeploymentDecision.ActivateInstalledEquivalent =>
                plan.TargetSchemeGuid is { } target &&
                target != Guid.Empty &&
                target != ActiveSchemeGuid &&
                plan.RequiresMutation &&
                !plan.RequiresImport &&
                !plan.ExistingSameNameConflict,
            PowerPlanDeploymentDecision.ImportRequired =>
                plan.TargetSchemeGuid is null &&
                plan.RequiresMutation &&
                plan.RequiresImport,
            _ => false
        };
}

/// <summary>
/// Activation backup. The source hash ties it to the deployment plan it was made for.
/// </summary>
public sealed record InstalledPowerPlanActivationBackup(
    Guid PreviousActiveSchemeGuid,
    Guid TargetSchemeGuid,
    string SourceSha256);

public sealed record PowerPlanDeploymentCandidate(
    Guid SchemeGuid,
    bool IsActive,
    bool HasSourceName,
    PowerPlanExplicitComparison ExplicitComparison);

public sealed record PowerPlanDeploymentPlan
{
    public required PowerPlanDeploymentDecision Decision { get; init; }
    public required string Summary { get; init; }
    /// <summary>
    /// Null only when an import is needed, as enforced by HasConsistentComparison.
    /// </summary>
    public Guid? TargetSchemeGuid { get; init; }
    public bool RequiresMutation { get; init; }
    public bool RequiresImport { get; init; }
    public bool ExistingSameNameConflict { get; init; }
}
