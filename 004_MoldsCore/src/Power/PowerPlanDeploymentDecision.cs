/*
 * What to do with a power plan: keep it, activate it, import it, or review it.
 */
namespace Molds.Core.Power;

public enum PowerPlanDeploymentDecision
{
    AlreadyActiveEquivalent,
    ActiveValuesEquivalentDifferentName,
    ActivateInstalledEquivalent,
    ImportRequired,
    ReviewRequired
}
