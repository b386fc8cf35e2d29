/*
 * Defines the persisted journal for one Game Mode session and its rules: which session, profile
 * and executable it belongs to, its lifetime timestamps, its current state, an ordered list of
 * checkpoint entries, and flags recording which temporary policies were applied or observed.
 * RequiresRecovery and IsTerminal sort states into two groups that share no state, so a journal
 * can never be in both. Validate checks the whole record against its invariants and throws on the
 * first violation. For each entry it calls the entry's own Validate and then
 * ValidateCheckpointSemantics, before checking the list as a whole.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace Molds.Core.Gaming;

public sealed partial record GameModeRecoveryJournal
{
    /// <summary>
    /// Defaults to 1, and Validate rejects any other value, so a journal read with a different
    /// schema number fails validation instead of being interpreted.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public required Guid JournalId { get; init; }

    public required Guid SessionId { get; init; }

    public required Guid DraftSessionId { get; init; }

    public required Guid ProfileId { get; init; }

    public required string ExecutablePath { get; init; }

    public required string ExecutableSha256 { get; init; }

    public required DateTimeOffset CreatedAtUtc { get; init; }

    public required DateTimeOffset UpdatedAtUtc { get; init; }

    public required GameModeRecoveryJournalState State { get; init; }

    public IReadOnlyList<GameModeRecoveryJournalEntry> Entries { get; init; } = [];

    /// <summary>
    /// These three flags default to true and Validate requires all of them, so a journal that sets
    /// any of them to false cannot pass validation.
    /// </summary>
    public bool RestoreRequired { get; init; } = true;

    public bool BaselineSnapshotCaptured { get; init; } = true;

    public bool RestoreCheckpointArmed { get; init; } = true;

    public bool CpuPolicyApplied { get; init; }

    public bool ProcessPriorityActivationObserved { get; init; }

    public bool CpuSetActivationObserved { get; init; }

    public bool TimerPolicyApplied { get; init; }

    public bool CpuSetPolicyApplied { get; init; }

    public bool NetworkPolicyApplied { get; init; }

    public bool NetworkActivationObserved { get; init; }

    public bool PowerPolicyApplied { get; init; }

    public bool PowerActivationObserved { get; init; }

    public bool WindowsConfigurationChangesMade { get; init; }

    public bool RestoreVerified { get; init; }

    public DateTimeOffset? ClosedAtUtc { get; init; }

    public string? RecoveryReason { get; init; }

    public bool RequiresRecovery => State is
        GameModeRecoveryJournalState.Armed or
        GameModeRecoveryJournalState.WaitingForProcess or
        GameModeRecoveryJournalState.Monitoring or
        GameModeRecoveryJournalState.RecoveryRequired;

    public bool IsTerminal => State is
        GameModeRecoveryJournalState.Completed or
        GameModeRecoveryJournalState.Cancelled or
        GameModeRecoveryJournalState.Failed or
        GameModeRecoveryJournalState.Recovered;

    public void Validate()
    {
        if (SchemaVersion != 1)
        {
            throw new InvalidDataException("Unsupported Game Mode recovery-journal schema version.");
        }

        if (JournalId == Guid.Empty ||
            SessionId == Guid.Empty ||
            DraftSessionId == Guid.Empty ||
            ProfileId == Guid.Empty)
        {
            throw new ArgumentException(
                "The Game Mode recovery-journal identifiers are required.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutableSha256);

        if (!Path.IsPathFullyQualified(ExecutablePath))
        {
            throw new ArgumentException(
                "The recovery-journal executable path must be absolute.");
        }

        // A SHA-256 digest is 32 bytes, written as 64 hex characters; Uri.IsHexDigit accepts both
        // upper- and lower-case letters.
        if (ExecutableSha256.Length != 64 ||
            ExecutableSha256.Any(static character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException("The recovery-journal executable identity is invalid.");
        }

        if (UpdatedAtUtc < CreatedAtUtc)
        {
            throw new InvalidDataException(
                "The recovery journal cannot be updated before it was created.");
        }

        if (!RestoreRequired || !BaselineSnapshotCaptured || !RestoreCheckpointArmed)
        {
            throw new InvalidDataException(
                "Every Game Mode journal must capture a baseline and arm mandatory restore semantics.");
        }

        // This check and the next together make WindowsConfigurationChangesMade true exactly when
        // the network or power policy flag is set. For example, NetworkPolicyApplied=true with the
        // flag false fails here; the flag true with both policies false fails below.
        if ((NetworkPolicyApplied || PowerPolicyApplied) &&
            !WindowsConfigurationChangesMade)
        {
            throw new InvalidDataException(
                "A recovery journal cannot claim an applied temporary QoS or power " +
                "policy without recording the corresponding Windows configuration mutation.");
        }

        if (WindowsConfigurationChangesMade &&
            !NetworkPolicyApplied &&
            !PowerPolicyApplied)
        {
            throw new InvalidDataException(
                "A v0.61 recovery journal may record Windows configuration changes only " +
                "for its temporary Local Computer QoS or Game Mode power policy.");
        }

        // A null list throws ArgumentNullException before the count check, and an empty list is
        // rejected outright.
        ArgumentNullException.ThrowIfNull(Entries);
        if (Entries.Count == 0)
        {
            throw new InvalidDataException(
                "The Game Mode recovery journal must contain at least one checkpoint.");
        }

        // Sequence numbers must run 1..n in list order. For sequences 1, 2, 4, index 2 expects 3
        // and throws. Each timestamp must also fall within the CreatedAtUtc to UpdatedAtUtc range.
        for (var index = 0; index < Entries.Count; index++)
        {
            var entry = Entries[index];
            entry.Validate();

            if (entry.Sequence != index + 1)
            {
                throw new InvalidDataException(
                    "Game Mode recovery-journal checkpoints must be sequential.");
            }

            if (entry.RecordedAtUtc < CreatedAtUtc || entry.RecordedAtUtc > UpdatedAtUtc)
            {
                throw new InvalidDataException(
                    "A recovery-journal checkpoint timestamp is outside the journal lifetime.");
            }

            ValidateCheckpointSemantics(entry, index);
        }

        // The first checkpoint must land exactly on CreatedAtUtc and the last on UpdatedAtUtc.
        // With a single entry, the two journal timestamps must therefore be equal.
        if (Entries[0].RecordedAtUtc != CreatedAtUtc ||
            Entries[^1].RecordedAtUtc != UpdatedAtUtc)
        {
            throw new InvalidDataException(
                "The recovery-journal lifetime must match its first and final checkpoints.");
        }

        // State is a copy of the last checkpoint's StateAfter and must agree with it.
        if (Entries[^1].StateAfter != State)
        {
            throw new InvalidDataException(
                "The last recovery-journal checkpoint must match the current state.");
        }

        if (State == GameModeRecoveryJournalState.RecoveryRequired &&
            string.IsNullOrWhiteSpace(RecoveryReason))
        {
            throw new InvalidDataException(
                "A recovery-required journal must explain why recovery is required.");
        }

        // A terminal journal needs three things: RestoreVerified set, a RestoreVerified final
        // event, and ClosedAtUtc equal to UpdatedAtUtc. A non-terminal journal may set neither the
        // verified flag nor a close time. Reading ClosedAtUtc.Value below is reached only after
        // HasValue has been confirmed.
        if (IsTerminal)
        {
            if (!RestoreVerified || !ClosedAtUtc.HasValue)
            {
                throw new InvalidDataException(
                    "A terminal Game Mode recovery journal requires verified restore and a close time.");
            }

            if (Entries[^1].EventType != GameModeRecoveryJournalEventType.RestoreVerified)
            {
                throw new InvalidDataException(
                    "A terminal Game Mode recovery journal must end with restore verification.");
            }

            if (ClosedAtUtc.Value != UpdatedAtUtc)
            {
                throw new InvalidDataException(
                    "The recovery-journal close time must match its final checkpoint.");
            }
        }
        else if (RestoreVerified || ClosedAtUtc.HasValue)
        {
            throw new InvalidDataException(
                "A non-terminal Game Mode recovery journal cannot be marked restored or closed.");
        }
    }
}
