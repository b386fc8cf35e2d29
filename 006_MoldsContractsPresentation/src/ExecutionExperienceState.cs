namespace Molds.Contracts.Presentation;

/// <summary>
/// Stable presentation state for a user-invoked backend action.
/// </summary>
public enum ExecutionExperienceState
{
    /// <summary>
    /// Idle is zero, so a default value reads as no action started.
    /// </summary>
    Idle = 0,
    Running = 1,
    Succeeded = 2,
    FailedAndRestored = 3,
    Blocked = 4,
    RecoveryRequired = 5
}
