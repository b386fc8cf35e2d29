namespace Molds.Core.Gaming;

/// <summary>
/// Durable proof lattice for reversible network work. Transport-success statuses are not
/// state guesses. Uncertainty after dispatch is classified as orphaned only on recovery.
/// </summary>
public enum GameModeNetworkAttemptStage
{
    /// <summary>
    /// Explicit numbering keeps the persisted stage values stable; never renumber. Stages rise in
    /// order of proof.
    /// </summary>
    DispatchArmed = 1,
    ResponseObserved = 2,
    ResponseUnconfirmed = 3
}
