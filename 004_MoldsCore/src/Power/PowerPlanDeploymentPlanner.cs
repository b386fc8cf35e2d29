namespace Molds.Core.Power;

/// <summary>
/// Decides how a source power plan would be deployed from the comparison of the active plan and
/// every installed plan that carries the source name. It only plans; nothing is changed. Any
/// comparison that could not be made, or more than one installed match, leaves the decision to
/// review.
/// </summary>
public sealed class PowerPlanDeploymentPlanner
{
    public PowerPlanDeploymentPlan Plan(IReadOnlyCollection<PowerPlanDeploymentCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var active = candidates.Where(static candidate => candidate.IsActive).ToArray();
        if (active.Length != 1 || candidates.Any(static candidate => candidate.ExplicitComparison == PowerPlanExplicitComparison.Unavailable))
        {
            return Review("The active plan or a same-name plan could not be compared completely.");
        }

        var current = active[0];
        var sameNameInstalled = candidates.Where(static candidate => !candidate.IsActive && candidate.HasSourceName).ToArray();
        var differingSameName = sameNameInstalled.Any(static candidate => candidate.ExplicitComparison == PowerPlanExplicitComparison.Different);
        if (current.ExplicitComparison == PowerPlanExplicitComparison.Equivalent)
        {
            return current.HasSourceName
                ? new PowerPlanDeploymentPlan
                {
                    Decision = PowerPlanDeploymentDecision.AlreadyActiveEquivalent,
                    Summary = "The active plan has the source name and matches every explicit source value.",
                    TargetSchemeGuid = current.SchemeGuid,
                    ExistingSameNameConflict = differingSameName,
                }
                : new PowerPlanDeploymentPlan
                {
                    Decision = PowerPlanDeploymentDecision.ActiveValuesEquivalentDifferentName,
                    Summary = "The active plan matches every explicit source value under another name.",
                    TargetSchemeGuid = current.SchemeGuid,
                    ExistingSameNameConflict = differingSameName,
                };
        }

        var equivalent = sameNameInstalled.Where(static candidate => candidate.ExplicitComparison == PowerPlanExplicitComparison.Equivalent).ToArray();
        if (equivalent.Length > 1)
        {
            return Review("Several installed plans with the source name match it; the plan to activate is ambiguous.");
        }

        if (equivalent.Length == 1)
        {
            return new PowerPlanDeploymentPlan
            {
                Decision = PowerPlanDeploymentDecision.ActivateInstalledEquivalent,
                Summary = "An installed plan with the source name matches every explicit source value and can be activated.",
                TargetSchemeGuid = equivalent[0].SchemeGuid,
                RequiresMutation = true,
                ExistingSameNameConflict = differingSameName,
            };
        }

        return new PowerPlanDeploymentPlan
        {
            Decision = PowerPlanDeploymentDecision.ImportRequired,
            Summary = "No installed plan matches the explicit source values; the plan would have to be imported.",
            RequiresMutation = true,
            RequiresImport = true,
            ExistingSameNameConflict = current.HasSourceName || sameNameInstalled.Length > 0,
        };
    }

    private static PowerPlanDeploymentPlan Review(string summary) => new()
    {
        Decision = PowerPlanDeploymentDecision.ReviewRequired,
        Summary = summary,
    };
}
