/*
 * Holds one step of a session recovery journal: an event, the resulting state and a message.
 * Validate requires a positive sequence and a non-blank message.
 */
namespace Molds.Core.Gaming;

/// <summary>
/// One immutable entry in the session recovery journal.
/// </summary>
public sealed record GameModeRecoveryJournalEntry
{
    public required int Sequence { get; init; }

    public required GameModeRecoveryJournalEventType EventType { get; init; }

    public required GameModeRecoveryJournalState StateAfter { get; init; }

    public required DateTimeOffset RecordedAtUtc { get; init; }

    public required string Message { get; init; }

    public int? ProcessId { get; init; }

    public bool WindowsConfigurationChangesMade { get; init; }

    public void Validate()
    {
        if (Sequence <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Sequence));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(Message);
        // A null ProcessId passes validation, and only a present value of zero or below throws.
        if (ProcessId is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ProcessId));
        }
    }
}
