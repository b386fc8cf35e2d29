namespace Molds.Contracts.Presentation;

/// <summary>
/// Stable logical state for one visible execution step.
/// </summary>
public enum ExecutionStepState
{
    /// <summary>
    /// Pending is zero, so a default step has not begun.
    /// </summary>
    Pending = 0,
    Active = 1,
    Completed = 2,
    Failed = 3,
    Restored = 4
}
