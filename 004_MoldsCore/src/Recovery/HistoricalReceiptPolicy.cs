/*
 * Classifies saved backup receipts by schema version and capture time, and closes a failed restore
 * attempt with a new succeeded report. The closing message starts with "Restore skipped", which
 * GeneralSafeActionHistoryPlanner reads as RestoreRejected with ExternalChangePreserved.
 */
using Molds.Core.Domain;

namespace Molds.Core.Recovery;

/// <summary>
/// Versioned policy for receipts saved by earlier builds.
///
/// <para>A version-1 receipt without a registry-context binding predates exact-context Restore and is
/// treated as unbound.</para>
/// </summary>
public static class HistoricalReceiptPolicy
{
    /// <summary>
    /// Receipts captured before this instant count as coming from an earlier version.
    /// </summary>
    public static readonly DateTimeOffset CurrentVersionSinceUtc = new(2026, 10, 29, 0, 0, 0, TimeSpan.Zero);

    public static bool IsUnbound(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Only schema version 1 can be unbound. It is unbound when metadata is null or has no
        // "registry-context" key in any letter case.
        return backup.SchemaVersion == 1 &&
               (backup.Metadata is null ||
                !backup.Metadata.Keys.Any(key => string.Equals(key, "registry-context", StringComparison.OrdinalIgnoreCase)));
    }

    public static bool IsFromEarlierVersion(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        return backup.CapturedAtUtc < CurrentVersionSinceUtc;
    }

    public static TweakRestoreReport CreateClosure(TweakRestoreReport failed, bool earlierVersion = true,
        bool resetFollows = true)
    {
        ArgumentNullException.ThrowIfNull(failed);
        if (failed.Status != RestoreStatus.Failed)
            throw new ArgumentException("Only a failed restore attempt is closed.", nameof(failed));
        // A message longer than 160 characters is cut to 157 characters plus "...", so a
        // 200-character message becomes 160 characters.
        var detail = failed.Message.Length <= 160 ? failed.Message : failed.Message[..157] + "...";
        var now = DateTimeOffset.UtcNow;
        // The report gets a new restore id but keeps the source transaction and tweak id, so the
        // planner pairs it with the same record. Its Succeeded status makes it outrank the failed
        // attempt.
        return new TweakRestoreReport
        {
            RestoreTransactionId = Guid.NewGuid(),
            SourceTransactionId = failed.SourceTransactionId,
            TweakId = failed.TweakId,
            Status = RestoreStatus.Succeeded,
            StartedAtUtc = now,
            FinishedAtUtc = now,
            Message = (earlierVersion
                ? "Restore skipped: this receipt was saved by an earlier MOLDS version and this version cannot restore it exactly "
                : "Restore skipped: the saved original of this change could not be restored exactly ") +
                      $"({detail}). The receipt is closed and " +
                      (resetFollows
                          ? "the setting is reset to its documented Windows default"
                          : "the setting is applied again") +
                      "; values the attempt could not verify were left as they are and the saved " +
                      "original stays in the backup store."
        };
    }
}
