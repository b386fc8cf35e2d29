/*
 * Defines stable ids for game-mode policy backups, a check that a backup reference matches its
 * expected id, and a process target record that validates its own fields. Validate skips a null
 * reference. It throws InvalidDataException when a reference exists without an original, or when
 * its id, path or hash does not line up.
 */
using System.Text.Json.Serialization;
using Molds.Core.Domain;

namespace Molds.Core.Gaming;

/// <summary>Stable identifiers used in Transaction and Snapshot rows for game-mode policies.</summary>
public static class GameModeProcessPolicyBackups
{
    public const string PriorityId = "game.process.priority-policy";
    public const string CpuSetsId = "game.process.cpu-set-policy";
    public const string PowerCreationId = "game.power.temporary-plan-creation";
    public const string PowerEditsId = "game.power.temporary-plan-edits";
    public const string PowerSelectionId = "game.power.temporary-plan-selection";

    internal static void Validate(BackupReference? reference, bool hasOriginal, string expectedId) {
        if (reference is null) {
            return;
        }

        // The path must be the transaction id in 32-digit "N" form joined with expectedId +
        // ".json". The hash must be exactly 64 uppercase hex characters, so lowercase digits fail.
        if (!hasOriginal || reference.TransactionId == Guid.Empty || reference.TweakId != expectedId
            || reference.RelativePath != Path.Combine(reference.TransactionId.ToString("N"), expectedId + ".json")
            || reference.Sha256 is not { Length: 64 }
            || !reference.Sha256.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F')) {
            throw new InvalidDataException("The process policy original reference is incomplete or bound to another resource.");
        }
    }
}

/// <summary>Redacted mutable process target passed only to managed game-process policies.</summary>
public sealed record GameModeProcessObservation
{
    public required int ProcessId { get; init; }
    public required string ExecutablePath { get; init; }
    public required DateTimeOffset ProcessStartTimeUtc { get; init; }

    public void Validate() {
        if (ProcessId <= 0) {
            throw new ArgumentOutOfRangeException(nameof(ProcessId));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
        // Only a fully qualified path passes, so drive-relative or root-relative forms are
        // rejected even though they look rooted.
        if (!Path.IsPathFullyQualified(ExecutablePath)) {
            throw new ArgumentException("The observed game executable path must be absolute.", nameof(ExecutablePath));
        }
    }
}
