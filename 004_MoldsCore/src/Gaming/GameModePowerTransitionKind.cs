namespace Molds.Core.Gaming;

/// <summary>
/// Transition kind as a closed durable vocabulary, independent from
/// user/personality labels and Windows friendly-name semantics.
/// </summary>
public enum GameModePowerTransitionKind
{
    /// <summary>
    /// Explicit values are persisted; never reorder or reuse them.
    /// </summary>
    FriendlyName = 1,
    AcWrite = 2,
    AcRestore = 3
}
