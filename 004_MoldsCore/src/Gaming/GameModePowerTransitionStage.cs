namespace Molds.Core.Gaming;

/// <summary>
/// Durable proof posture. Dispatch-not-entered and readback-observed are exact cases;
/// uncertainty after entering a write window is recorded as unresolved. Read-only
/// selection safely normalizes legacy armed records to dispatch-not-entered.
/// </summary>
public enum GameModePowerTransitionStage
{
    /// <summary>
    /// Explicit persisted values; DispatchNotEntered and ReadbackObserved are exact,
    /// ReadbackUnresolved is not.
    /// </summary>
    DispatchArmed = 1,
    DispatchNotEntered = 2,
    ReadbackObserved = 3,
    ReadbackUnresolved = 4
}
