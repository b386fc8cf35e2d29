namespace Molds.Core.Power;

/// <summary>
/// Read-only capability contract for Balanced Risky Core deployment evidence.
/// Implementations must not install, delete, activate, rename, import, fetch, or mutate power state.
/// </summary>
public interface IPowerPlanDeploymentInspector
{
    /// <summary>
    /// Returns a snapshot only and never changes power state.
    /// </summary>
    PowerPlanActivationSnapshot Inspect();
}
