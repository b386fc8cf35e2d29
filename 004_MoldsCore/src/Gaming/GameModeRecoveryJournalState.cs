namespace Molds.Core.Gaming;

/// <summary>
/// Lifecycle evidence stored beside an existing session snapshot. It is not user intent.
/// </summary>
public enum GameModeRecoveryJournalState
{
    /// <summary>
    /// RecoveryRequired marks a journal that has to be recovered before any new session starts.
    /// </summary>
    Armed,
    WaitingForProcess,
    Monitoring,
    RecoveryRequired,
    Completed,
    Cancelled,
    Failed,
    Recovered
}
