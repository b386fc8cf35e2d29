/*
 * Builds and advances an immutable, append-only recovery journal for one Game Mode process
 * session. The planner keeps no state of its own: each call takes a journal, returns a new copy
 * made with `with` (or the same instance when nothing changes), and validates the result.
 * CreateArmedJournal starts a baseline journal while the session is still waiting, and
 * CreateImportedJournal rebuilds that baseline from a reset copy of a later session.
 * RecordProcessSession then merges the session's policy flags into the journal and, by session
 * state, appends a checkpoint, marks recovery as required, or closes the journal. The recovery
 * methods first run ValidateRecoverySession and then close the journal through
 * CloseRecoveredJournal and Close.
 */
namespace Molds.Core.Gaming;

/// <summary>
/// Creates and advances the durable recovery journal around one process session.
///
/// The planner never writes the journal and never performs process, timer, or
/// Windows mutations. The I/O coordinator owns atomic persistence and recovery
/// orchestration around the phase-specific mutators.
/// </summary>
public sealed class GameModeRecoveryJournalPlanner
{
    /// <summary>
    /// Initializes a baseline-only journal. The restore checkpoint is persisted
    /// before the monitor may attach or change any process priority.
    /// </summary>
    public GameModeRecoveryJournal CreateArmedJournal(
        GameModeProcessSession session,
        DateTimeOffset createdAtUtc,
        Guid? journalId = null)
    {
        // Null is rejected before Validate, so Validate never runs on a missing session.
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();

        // Arming is allowed only before attachment, so the baseline entry never carries a process
        // id. A session that is already monitoring has to go through CreateImportedJournal, which
        // resets it first.
        if (session.State != GameModeProcessSessionState.WaitingForProcess)
        {
            throw new InvalidOperationException(
                "A recovery journal must be armed before exact process attachment.");
        }

        // The path is normalized and the hash upper-cased when stored. ValidateIdentity later
        // normalizes both sides and compares them case-insensitively. The single entry gets
        // sequence 1. RestoreRequired starts true while every applied flag starts false.
        var journal = new GameModeRecoveryJournal
        {
            JournalId = journalId ?? Guid.NewGuid(),
            SessionId = session.SessionId,
            DraftSessionId = session.DraftSessionId,
            ProfileId = session.ProfileId,
            ExecutablePath = Path.GetFullPath(session.ExecutablePath),
            ExecutableSha256 = session.ExecutableSha256.ToUpperInvariant(),
            CreatedAtUtc = createdAtUtc,
            UpdatedAtUtc = createdAtUtc,
            State = GameModeRecoveryJournalState.Armed,
            Entries =
            [
                CreateEntry(
                    1,
                    GameModeRecoveryJournalEventType.JournalCreated,
                    GameModeRecoveryJournalState.Armed,
                    createdAtUtc,
                    "Baseline snapshot recorded and mandatory restore checkpoint armed.",
                    processId: null)
            ],
            RestoreRequired = true,
            BaselineSnapshotCaptured = true,
            RestoreCheckpointArmed = true,
            CpuPolicyApplied = false,
            TimerPolicyApplied = false,
            NetworkPolicyApplied = false,
            PowerPolicyApplied = false,
            WindowsConfigurationChangesMade = false,
            RestoreVerified = false
        };

        // The journal is only built and validated here; persisting it is left to the caller.
        journal.Validate();
        return journal;
    }

    /// <summary>
    /// Reconstructs a journal for an unfinished session, or for a failed session
    /// that still carries recorded recovery obligations.
    /// </summary>
    public GameModeRecoveryJournal CreateImportedJournal(
        GameModeProcessSession session,
        DateTimeOffset importedAtUtc,
        string message)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        session.Validate();

        // Accepted: WaitingForProcess, Monitoring, or Failed with HasUnrestoredLivePolicy.
        // Completed, Cancelled and a Failed session without unrestored policy all throw here.
        if (session.State is not (GameModeProcessSessionState.WaitingForProcess
                or GameModeProcessSessionState.Monitoring)
            && !(session.State == GameModeProcessSessionState.Failed
                 && session.HasUnrestoredLivePolicy))
        {
            throw new InvalidOperationException(
                "Only an unfinished session or a failed session with recorded recovery "
                + "obligations can be imported into the recovery journal.");
        }

        // The imported journal intentionally represents an interrupted monitor
        // session. Arm it from a reset waiting snapshot, then record the
        // session's own progress against that baseline.
        var importedSession = session.State == GameModeProcessSessionState.WaitingForProcess
            ? session
            : session with
            {
                State = GameModeProcessSessionState.WaitingForProcess,
                ProcessId = null,
                ProcessStartTimeUtc = null,
                AttachedAtUtc = null,
                FinishedAtUtc = null,
                ExitCode = null,
                FailureReason = null,
                ExactProcessIdentityVerified = false,
                CpuPolicyEnabled = false,
                TimerPolicyEnabled = false,
                TimerReleaseState = GameModeTimerReleaseState.NotRecorded,
                TimerReleaseReturnCode = null,
                CpuSetPolicyEnabled = false,
                CpuSetTopology = null,
                AppliedCpuSetPolicyMode = null,
                OriginalProcessDefaultCpuSetIds = [],
                AppliedProcessDefaultCpuSetIds = [],
                CpuSetPolicyRestoreRequired = false,
                CpuSetPolicyChanged = false,
                CpuSetPolicyRestored = false,
                CpuSetScopeEndReason = null,
                CpuSetAssignmentNotAttempted = false,
                CpuSetPolicyBackup = null,
                NetworkPolicyEnabled = false,
                AppliedNetworkPolicyMode = null,
                AppliedNetworkQosTarget = null,
                NetworkAttemptEvidence = null,
                NetworkPolicyRestoreRequired = false,
                NetworkPolicyChanged = false,
                NetworkPolicyRestored = false,
                TemporaryNetworkQosPolicyDeleted = false,
                PowerPolicyEnabled = false,
                AppliedPowerPolicyMode = null,
                OriginalActivePowerSchemeGuid = null,
                TemporaryPowerSchemeGuid = null,
                PowerCreationEvidence = null,
                PowerCreationBackup = null,
                PowerEditsBackup = null,
                PowerSelectionBackup = null,
                PowerRecipeRecovery = null,
                PowerRecipeLastEnteredStage = null,
                PowerPolicyAssignmentNotAttempted = false,
                PowerRecipePrepared = false,
                PowerTransitions = [],
                AppliedPowerSettingTargets = [],
                PreparedPowerSettingTargets = null,
                PowerPolicyRestoreRequired = false,
                PowerPolicyChanged = false,
                PowerPolicyRestored = false,
                TemporaryPowerSchemeDeleted = false,
                PowerPolicyExternalChangePreserved = false,
                WindowsConfigurationChangesMade = false,
                OriginalProcessPriorityClass = null,
                AppliedProcessPriorityClass = null,
                ProcessPriorityRestoreRequired = false,
                ProcessPriorityChanged = false,
                ProcessPriorityRestored = false,
                ProcessPriorityScopeEndReason = null,
                ProcessPriorityAssignmentNotAttempted = false,
                ProcessPriorityBackup = null
            };
        // The reset copy clears every process, policy and backup field but keeps SessionId,
        // DraftSessionId, ProfileId, path and hash. That lets it pass Validate as a waiting
        // session and meet the WaitingForProcess precondition of CreateArmedJournal.
        importedSession.Validate();

        // No journal id is passed, so the imported journal always receives a new Guid.
        var baseline = CreateArmedJournal(importedSession, importedAtUtc);
        // The original session, not the reset copy, is recorded against the baseline, so its real
        // policy flags are merged in. For example, a Monitoring session with CpuPolicyEnabled
        // yields CpuPolicyApplied true and an ExactProcessCheckpointSaved entry with sequence 2.
        // ValidateRecoverySession passes because the baseline has no recorded process id and no
        // applied flags.
        return RecordProcessSession(baseline, session, importedAtUtc, message);
    }

    /// <summary>
    /// Records process/session progress. A terminal session closes the journal;
    /// a failed session with unrestored policy marks it for recovery.
    /// </summary>
    public GameModeRecoveryJournal RecordProcessSession(
        GameModeRecoveryJournal journal,
        GameModeProcessSession session,
        DateTimeOffset recordedAtUtc,
        string message)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        // The check runs against the journal's flags from before this session is merged. So a
        // session must still carry the checkpoints for every policy that earlier entries recorded.
        ValidateRecoverySession(journal, session);

        // Each flag is ORed with the session's value. For example, if an earlier call set
        // CpuPolicyApplied and this session reports CpuPolicyEnabled false, the flag stays true.
        // ProcessPriorityRestoreRequired alone is also enough to set CpuPolicyApplied.
        var updatedJournal = journal with
        {
            // A journal is a recovery ledger. Once any entry recorded that
            // policy was applied, no later non-restoring retry may clear it.
            CpuPolicyApplied = journal.CpuPolicyApplied
                || session.CpuPolicyEnabled
                || session.ProcessPriorityRestoreRequired,
            ProcessPriorityActivationObserved = journal.ProcessPriorityActivationObserved
                || session.CpuPolicyEnabled,
            CpuSetActivationObserved = journal.CpuSetActivationObserved
                || session.CpuSetPolicyEnabled,
            TimerPolicyApplied = journal.TimerPolicyApplied || session.TimerPolicyEnabled,
            CpuSetPolicyApplied = journal.CpuSetPolicyApplied
                || session.CpuSetPolicyEnabled || session.CpuSetPolicyRestoreRequired,
            NetworkPolicyApplied = journal.NetworkPolicyApplied
                || session.NetworkPolicyEnabled || session.NetworkPolicyChanged,
            NetworkActivationObserved = journal.NetworkActivationObserved
                || session.NetworkPolicyEnabled,
            PowerPolicyApplied = journal.PowerPolicyApplied
                || session.PowerPolicyEnabled || session.PowerPolicyChanged,
            PowerActivationObserved = journal.PowerActivationObserved
                || session.PowerPolicyEnabled,
            WindowsConfigurationChangesMade = journal.WindowsConfigurationChangesMade
                || session.WindowsConfigurationChangesMade
        };
        // The merged flags are validated before an entry is appended, so an invalid combination
        // throws before any state change is built.
        updatedJournal.Validate();

        // Waiting and Monitoring append non-terminal checkpoints. Completed, Cancelled and a plain
        // Failed session close the journal after EnsureExactProcessCheckpoint. In the Failed
        // branch with unrestored live policy, the caller's message is not written: the failure
        // reason, or the fixed fallback text, becomes both the entry message and the recovery
        // reason. Any other state throws InvalidDataException.
        var result = session.State switch
        {
            GameModeProcessSessionState.WaitingForProcess =>
                AppendNonTerminal(
                    updatedJournal,
                    GameModeRecoveryJournalEventType.WaitingCheckpointSaved,
                    GameModeRecoveryJournalState.WaitingForProcess,
                    recordedAtUtc,
                    message,
                    processId: null),

            GameModeProcessSessionState.Monitoring =>
                AppendNonTerminal(
                    updatedJournal,
                    GameModeRecoveryJournalEventType.ExactProcessCheckpointSaved,
                    GameModeRecoveryJournalState.Monitoring,
                    recordedAtUtc,
                    message,
                    session.ProcessId),

            GameModeProcessSessionState.Completed =>
                Close(
                    EnsureExactProcessCheckpoint(updatedJournal, session, recordedAtUtc),
                    GameModeRecoveryJournalEventType.CompletionObserved,
                    GameModeRecoveryJournalState.Completed,
                    recordedAtUtc,
                    message,
                    session.ProcessId,
                    recoveryReason: null),

            GameModeProcessSessionState.Cancelled =>
                Close(
                    EnsureExactProcessCheckpoint(updatedJournal, session, recordedAtUtc),
                    GameModeRecoveryJournalEventType.CancellationObserved,
                    GameModeRecoveryJournalState.Cancelled,
                    recordedAtUtc,
                    message,
                    session.ProcessId,
                    recoveryReason: null),

            GameModeProcessSessionState.Failed when session.HasUnrestoredLivePolicy =>
                MarkInterrupted(
                    EnsureExactProcessCheckpoint(updatedJournal, session, recordedAtUtc),
                    recordedAtUtc,
                    session.FailureReason ?? "A temporary Game Mode policy requires verified recovery."),

            GameModeProcessSessionState.Failed =>
                Close(
                    EnsureExactProcessCheckpoint(updatedJournal, session, recordedAtUtc),
                    GameModeRecoveryJournalEventType.FailureObserved,
                    GameModeRecoveryJournalState.Failed,
                    recordedAtUtc,
                    message,
                    session.ProcessId,
                    session.FailureReason),

            _ => throw new InvalidDataException("The process-session state cannot be written to the recovery journal.")
        };

        return result;
    }

    /// <summary>
    /// Records that an unrestored journal cannot currently be monitored by its
    /// original control. This is intentionally not a terminal closure.
    /// </summary>
    public GameModeRecoveryJournal MarkInterrupted(
        GameModeRecoveryJournal journal,
        DateTimeOffset detectedAtUtc,
        string reason)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        journal.Validate();

        // When the journal does not require recovery, the same instance is returned and no entry
        // is added.
        if (!journal.RequiresRecovery)
        {
            return journal;
        }

        // Do not duplicate an already-active recovery timeline.
        if (journal.State == GameModeRecoveryJournalState.RecoveryRequired)
        {
            // A journal already in RecoveryRequired is returned as is, so repeated detection never
            // appends a second interruption entry.
            return journal;
        }

        // The process id comes from the latest entry that has one, and is null if the process was
        // never attached. The trimmed reason becomes RecoveryReason. AppendNonTerminal still
        // leaves terminal journals unchanged.
        return AppendNonTerminal(
            journal,
            GameModeRecoveryJournalEventType.InterruptionDetected,
            GameModeRecoveryJournalState.RecoveryRequired,
            detectedAtUtc,
            reason,
            journal.Entries.LastOrDefault(entry => entry.ProcessId is not null)?.ProcessId,
            reason.Trim());
    }

    /// <summary>
    /// Whether a journal or its still-matching process session contains recovery
    /// material that must not be force-swept. An unfinished session is also
    /// protected.
    /// </summary>
    public static bool RequiresMaterialPreservation(
        GameModeRecoveryJournal? journal,
        GameModeProcessSession? session)
    {
        // The `== true` comparisons make a null journal or null session count as false instead of
        // throwing.
        var result = journal?.RequiresRecovery == true
            || session?.HasUnrestoredLivePolicy == true;
        if (!result)
        {
            // Checked only when no recovery material was found. For example, a null journal with a
            // Monitoring session gives true, while a Completed session with no unrestored policy
            // and no journal gives false.
            result = session?.State is GameModeProcessSessionState.WaitingForProcess
                or GameModeProcessSessionState.Monitoring;
        }

        return result;
    }

    /// <summary>
    /// Checks that a process session is the one recorded by its journal and that
    /// it carries the recovery material for every policy the journal recorded.
    /// </summary>
    public void ValidateRecoverySession(
        GameModeRecoveryJournal journal,
        GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(session);

        journal.Validate();
        session.Validate();
        // Identity is checked after both records validate, so a mismatch is reported only for
        // otherwise well-formed data.
        ValidateIdentity(journal, session);

        // Before any process checkpoint this is null, and then a session with any ProcessId,
        // including null, passes the first test below.
        var recordedProcessId = journal.Entries
            .LastOrDefault(entry => entry.ProcessId is not null)?.ProcessId;
        // For example, if the journal last recorded process 4242 and the session has ProcessId
        // 5000 or null, this throws. Each applied policy needs its matching session checkpoint,
        // except timer policy, which needs TimerPolicyEnabled to still be set.
        if ((recordedProcessId is not null && recordedProcessId != session.ProcessId)
            || (journal.CpuPolicyApplied && !session.HasPriorityCheckpoint)
            || (journal.TimerPolicyApplied && !session.TimerPolicyEnabled)
            || (journal.CpuSetPolicyApplied && !session.HasCpuSetCheckpoint)
            || (journal.NetworkPolicyApplied && !session.HasNetworkCheckpoint)
            || (journal.PowerPolicyApplied && !session.HasPowerCheckpoint))
        {
            throw new InvalidOperationException(
                "The session lacks recovery material recorded by the Game Mode journal.");
        }
    }

    /// <summary>
    /// Records a progress/finding checkpoint while a journal that requires
    /// recovery is still open.
    /// </summary>
    public GameModeRecoveryJournal RecordRecoveryCheckpoint(
        GameModeRecoveryJournal journal,
        GameModeProcessSession session,
        DateTimeOffset recordedAtUtc,
        string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // ValidateRecoverySession also performs the null checks for journal and session.
        ValidateRecoverySession(journal, session);
        if (!journal.RequiresRecovery)
        {
            throw new InvalidOperationException(
                "A recovery checkpoint requires the matching open journal.");
        }

        // The checkpoint reuses the InterruptionDetected event type with RecoveryRequired state.
        // An identical repeat with the same process id and message is collapsed by
        // AppendNonTerminal. The reason prefers the session's FailureReason and otherwise keeps
        // the journal's existing reason.
        return AppendNonTerminal(
            journal,
            GameModeRecoveryJournalEventType.InterruptionDetected,
            GameModeRecoveryJournalState.RecoveryRequired,
            recordedAtUtc,
            message,
            session.ProcessId,
            session.FailureReason ?? journal.RecoveryReason);
    }

    /// <summary>
    /// Closes a journal only when its matching session has completed or been
    /// cancelled and every recorded restore obligation ended.
    /// </summary>
    public GameModeRecoveryJournal RecoverAfterVerifiedRestore(
        GameModeRecoveryJournal journal,
        GameModeProcessSession recoveredSession,
        DateTimeOffset recoveredAtUtc,
        string message)
    {
        ValidateRecoverySession(journal, recoveredSession);
        // A Failed session is rejected here even if its policy was restored. Only Completed or
        // Cancelled sessions with no unrestored live policy can close the journal.
        if (recoveredSession.State is not (GameModeProcessSessionState.Completed
                or GameModeProcessSessionState.Cancelled)
            || recoveredSession.HasUnrestoredLivePolicy)
        {
            throw new InvalidOperationException(
                "The matching Game Mode session must close all recorded recovery obligations before its journal can close.");
        }

        // The message check and the unchanged return for a journal that no longer requires
        // recovery both happen inside CloseRecoveredJournal.
        return CloseRecoveredJournal(journal, recoveredAtUtc, message);
    }

    /// <summary>
    /// Closes a journal that recorded no policy mutations. Policy-bearing
    /// journals require their matching recovered process session.
    /// </summary>
    public GameModeRecoveryJournal RecoverAfterVerifiedRestore(
        GameModeRecoveryJournal journal,
        DateTimeOffset recoveredAtUtc,
        string message)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        journal.Validate();

        // A journal alone is not enough to prove that a recorded policy change
        // was restored; that requires the matching process session.
        if (journal.CpuPolicyApplied
            || journal.TimerPolicyApplied
            || journal.CpuSetPolicyApplied
            || journal.NetworkPolicyApplied
            || journal.PowerPolicyApplied)
        {
            // Any recorded applied flag blocks this overload, including one set only by an earlier
            // restore-required session value.
            throw new InvalidOperationException(
                "A policy-bearing Game Mode journal requires its matching recovered process session.");
        }

        return CloseRecoveredJournal(journal, recoveredAtUtc, message);
    }

    /// <summary>
    /// This is the shared tail of both RecoverAfterVerifiedRestore overloads. Through Close, it
    /// appends a RecoveryCompleted entry followed by a RestoreVerified entry, both in the Recovered
    /// state.
    /// </summary>
    private static GameModeRecoveryJournal CloseRecoveredJournal(
        GameModeRecoveryJournal journal,
        DateTimeOffset recoveredAtUtc,
        string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // Idempotent: a journal that no longer requires recovery is returned as is.
        if (!journal.RequiresRecovery)
        {
            return journal;
        }

        // The process id is the last one recorded. The recovery reason keeps the journal's reason,
        // or uses the fixed text when none was stored.
        return Close(
            journal,
            GameModeRecoveryJournalEventType.RecoveryCompleted,
            GameModeRecoveryJournalState.Recovered,
            recoveredAtUtc,
            message,
            journal.Entries.LastOrDefault(entry => entry.ProcessId is not null)?.ProcessId,
            journal.RecoveryReason
                ?? "A previous MOLDS process-monitor session did not close normally.");
    }

    /// <summary>
    /// Closes a journal without recorded policy mutations. Policy-bearing
    /// journals are rejected inside RecoverAfterVerifiedRestore.
    /// </summary>
    public GameModeRecoveryJournal RecoverWithoutMutations(
        GameModeRecoveryJournal journal,
        DateTimeOffset recoveredAtUtc,
        string message)
    {
        // This delegates to the journal-only overload, so a journal with any applied policy flag
        // throws here as well.
        return RecoverAfterVerifiedRestore(journal, recoveredAtUtc, message);
    }

    /// <summary>
    /// Guarantees that a terminal close which names a process id is preceded by an
    /// ExactProcessCheckpointSaved entry.
    /// </summary>
    private static GameModeRecoveryJournal EnsureExactProcessCheckpoint(
        GameModeRecoveryJournal journal,
        GameModeProcessSession session,
        DateTimeOffset recordedAtUtc)
    {
        // Nothing is added when the session never attached or when any exact-process checkpoint
        // already exists. The existing check looks at the event type only, not at which process id
        // it carries.
        if (session.ProcessId is null
            || journal.Entries.Any(
                entry => entry.EventType == GameModeRecoveryJournalEventType.ExactProcessCheckpointSaved))
        {
            return journal;
        }

        // Add one append-only, non-restoring Monitoring checkpoint before Close
        // writes the terminal and RestoreVerified entries, so the recorded
        // process id always has a checkpoint.
        return AppendNonTerminal(
            journal,
            GameModeRecoveryJournalEventType.ExactProcessCheckpointSaved,
            GameModeRecoveryJournalState.Monitoring,
            recordedAtUtc,
            "Exact process identity preserved before terminal journal closure.",
            session.ProcessId.Value);
    }

    /// <summary>
    /// This is the only path that adds non-terminal entries. It returns the input unchanged for
    /// terminal journals and for exact repeats of the last entry.
    /// </summary>
    private static GameModeRecoveryJournal AppendNonTerminal(
        GameModeRecoveryJournal journal,
        GameModeRecoveryJournalEventType eventType,
        GameModeRecoveryJournalState state,
        DateTimeOffset recordedAtUtc,
        string message,
        int? processId,
        string? recoveryReason = null)
    {
        // A closed journal is never reopened. The call returns the same instance without throwing,
        // so the caller's message is dropped.
        if (journal.IsTerminal)
        {
            return journal;
        }

        // Avoid unbounded file-size growth from identical repeated controller
        // progress. A material change still receives a subsequent entry.
        if (journal.State == state
            && journal.Entries[^1].ProcessId == processId
            && journal.Entries[^1].EventType == eventType
            && journal.Entries[^1].Message.Equals(message.Trim(), StringComparison.Ordinal)
            && journal.Entries[^1].WindowsConfigurationChangesMade == journal.WindowsConfigurationChangesMade)
        {
            // A duplicate also leaves UpdatedAtUtc at its old value, so repeated identical
            // progress does not advance the timestamp.
            return journal;
        }

        // The sequence is the current count plus one; a journal with 3 entries gets entry 4. Each
        // entry copies the journal-level WindowsConfigurationChangesMade flag so the duplicate
        // check can compare it later.
        var entries = journal.Entries.Append(
                CreateEntry(
                    journal.Entries.Count + 1,
                    eventType,
                    state,
                    recordedAtUtc,
                    message,
                    processId,
                    journal.WindowsConfigurationChangesMade))
            .ToArray();

        var updated = journal with
        {
            UpdatedAtUtc = recordedAtUtc,
            State = state,
            Entries = entries,
            // Any non-restoring atomic update clears the readback proof.
            // Only Close records the terminal proof that restoration succeeded.
            RestoreVerified = false,
            ClosedAtUtc = null
        };
        // A null argument keeps the existing reason, so no non-terminal append can clear a
        // recorded recovery reason.
        updated = updated with
        {
            RecoveryReason = recoveryReason ?? journal.RecoveryReason
        };
        // Validation runs on the final copy, after both `with` steps.
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Writes two entries in one update: the terminal event, then a RestoreVerified entry with the
    /// same state, time and process id. It then sets RestoreVerified and ClosedAtUtc.
    /// </summary>
    private static GameModeRecoveryJournal Close(
        GameModeRecoveryJournal journal,
        GameModeRecoveryJournalEventType eventType,
        GameModeRecoveryJournalState terminalState,
        DateTimeOffset recordedAtUtc,
        string message,
        int? processId,
        string? recoveryReason)
    {
        // An already terminal journal is returned unchanged, so a second close adds no entries.
        if (journal.IsTerminal)
        {
            return journal;
        }

        // Sequences follow the current count. With 2 entries, the terminal entry gets 3 and the
        // RestoreVerified entry gets 4.
        var terminalEntry = CreateEntry(
            journal.Entries.Count + 1,
            eventType,
            terminalState,
            recordedAtUtc,
            message,
            processId,
            journal.WindowsConfigurationChangesMade);
        var restoreEntry = CreateEntry(
            journal.Entries.Count + 2,
            GameModeRecoveryJournalEventType.RestoreVerified,
            terminalState,
            recordedAtUtc,
            "Session recovery obligations closed. The timer lease is inactive; " +
            "original process priority is restored/ended, or positively disarmed before its setter without an original-restoration claim; " +
            "CPU Sets are restored/ended, or their prepared assignment was disarmed before any setter as recorded in the session (no original-restoration claim for that case). " +
            "Historical applied flags are not independent mutation ownership. The temporary Local Computer QoS policy is deleted; " +
            "the original power scheme is restored or an external selection was preserved; " +
            "the temporary MOLDS scheme is deleted.",
            processId,
            journal.WindowsConfigurationChangesMade);
        // Unlike AppendNonTerminal, this replaces RecoveryReason outright. Completed and Cancelled
        // pass null and so clear it, while Failed stores the session's FailureReason.
        var closed = journal with
        {
            UpdatedAtUtc = recordedAtUtc,
            State = terminalState,
            Entries = [.. journal.Entries, terminalEntry, restoreEntry],
            RestoreVerified = true,
            ClosedAtUtc = recordedAtUtc,
            RecoveryReason = recoveryReason
        };
        // Validation runs once both entries are attached, so a rejected close leaves the input
        // journal as it was.
        closed.Validate();
        return closed;
    }

    /// <summary>
    /// This builds one journal entry. The flag defaults to false, which is what the single entry
    /// from CreateArmedJournal relies on.
    /// </summary>
    private static GameModeRecoveryJournalEntry CreateEntry(
        int sequence,
        GameModeRecoveryJournalEventType eventType,
        GameModeRecoveryJournalState stateAfter,
        DateTimeOffset recordedAtUtc,
        string message,
        int? processId,
        bool windowsConfigurationChangesMade = false)
    {
        // The message is stored trimmed, which is why the duplicate check in AppendNonTerminal
        // compares against message.Trim().
        return new GameModeRecoveryJournalEntry
        {
            Sequence = sequence,
            EventType = eventType,
            StateAfter = stateAfter,
            RecordedAtUtc = recordedAtUtc,
            Message = message.Trim(),
            ProcessId = processId,
            WindowsConfigurationChangesMade = windowsConfigurationChangesMade
        };
    }

    /// <summary>
    /// This throws unless session id, draft session id, profile id, executable path and executable
    /// hash all match.
    /// </summary>
    private static void ValidateIdentity(
        GameModeRecoveryJournal journal,
        GameModeProcessSession session)
    {
        // Both paths go through GetFullPath and are compared case-insensitively, as are the
        // hashes. A relative session path therefore matches the stored full path when it resolves
        // to the same location.
        if (journal.SessionId != session.SessionId
            || journal.DraftSessionId != session.DraftSessionId
            || journal.ProfileId != session.ProfileId
            || !Path.GetFullPath(journal.ExecutablePath).Equals(
                Path.GetFullPath(session.ExecutablePath),
                StringComparison.OrdinalIgnoreCase)
            || !journal.ExecutableSha256.Equals(
                session.ExecutableSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The process session does not match the armed Game Mode recovery journal.");
        }
    }
}
