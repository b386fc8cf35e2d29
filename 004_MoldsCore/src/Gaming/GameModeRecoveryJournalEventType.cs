namespace Molds.Core.Gaming;

/// <summary>
/// Durable service lifecycle evidence stored beside the latest authoritative snapshot.
/// </summary>
public enum GameModeRecoveryJournalEventType
{
    /// <summary>
    /// Events are appended to the journal; RecoveryCompleted closes a recovery that began with
    /// InterruptionDetected.
    /// </summary>
    JournalCreated,
    WaitingCheckpointSaved,
    ExactProcessCheckpointSaved,
    CompletionObserved,
    CancellationObserved,
    FailureObserved,
    InterruptionDetected,
    RestoreVerified,
    RecoveryCompleted
}
