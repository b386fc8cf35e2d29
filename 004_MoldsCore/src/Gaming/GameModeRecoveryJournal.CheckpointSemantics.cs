namespace Molds.Core.Gaming;

public sealed partial record GameModeRecoveryJournal
{
    /// <summary>
    /// Checks one checkpoint against the journal's event grammar: the journal opens with exactly
    /// one creation checkpoint, each event leaves the state it names, the waiting checkpoints carry
    /// no process while the exact-process checkpoint carries one, a closing event is followed by
    /// exactly its restore verification in the same state, and nothing follows that verification.
    /// </summary>
    private void ValidateCheckpointSemantics(GameModeRecoveryJournalEntry entry, int index)
    {
        GameModeRecoveryJournalState? expectedState = entry.EventType switch
        {
            GameModeRecoveryJournalEventType.JournalCreated => GameModeRecoveryJournalState.Armed,
            GameModeRecoveryJournalEventType.WaitingCheckpointSaved => GameModeRecoveryJournalState.WaitingForProcess,
            GameModeRecoveryJournalEventType.ExactProcessCheckpointSaved => GameModeRecoveryJournalState.Monitoring,
            GameModeRecoveryJournalEventType.CompletionObserved => GameModeRecoveryJournalState.Completed,
            GameModeRecoveryJournalEventType.CancellationObserved => GameModeRecoveryJournalState.Cancelled,
            GameModeRecoveryJournalEventType.FailureObserved => GameModeRecoveryJournalState.Failed,
            GameModeRecoveryJournalEventType.InterruptionDetected => GameModeRecoveryJournalState.RecoveryRequired,
            GameModeRecoveryJournalEventType.RecoveryCompleted => GameModeRecoveryJournalState.Recovered,
            GameModeRecoveryJournalEventType.RestoreVerified => null,
            _ => throw new InvalidDataException("The recovery-journal checkpoint event is unsupported.")
        };

        if ((index == 0) != (entry.EventType == GameModeRecoveryJournalEventType.JournalCreated))
            throw new InvalidDataException("A recovery journal must open with exactly one creation checkpoint.");
        if (expectedState is { } state && entry.StateAfter != state)
            throw new InvalidDataException("A recovery-journal checkpoint state does not match its event.");
        if (entry.EventType is GameModeRecoveryJournalEventType.JournalCreated
                or GameModeRecoveryJournalEventType.WaitingCheckpointSaved && entry.ProcessId is not null)
            throw new InvalidDataException("A waiting recovery-journal checkpoint cannot name a process.");
        if (entry.EventType == GameModeRecoveryJournalEventType.ExactProcessCheckpointSaved && entry.ProcessId is null)
            throw new InvalidDataException("An exact-process checkpoint requires the attached process.");
        // Entries copy the journal's mutation flag, which never goes back to false.
        if (entry.WindowsConfigurationChangesMade && !WindowsConfigurationChangesMade)
            throw new InvalidDataException("A checkpoint records a Windows configuration change the journal does not.");
        if (index == 0)
            return;

        var previous = Entries[index - 1];
        if (previous.EventType == GameModeRecoveryJournalEventType.RestoreVerified)
            throw new InvalidDataException("No checkpoint may follow restore verification.");
        var previousCloses = previous.EventType is GameModeRecoveryJournalEventType.CompletionObserved
            or GameModeRecoveryJournalEventType.CancellationObserved
            or GameModeRecoveryJournalEventType.FailureObserved
            or GameModeRecoveryJournalEventType.RecoveryCompleted;
        if (previousCloses != (entry.EventType == GameModeRecoveryJournalEventType.RestoreVerified) ||
            (previousCloses && entry.StateAfter != previous.StateAfter))
            throw new InvalidDataException("A closing checkpoint must be followed by exactly its restore verification.");
    }
}
