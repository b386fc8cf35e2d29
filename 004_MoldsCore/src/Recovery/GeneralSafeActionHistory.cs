/*
 * Builds a recent-action history from saved transaction and restore reports. CreateSnapshot calls
 * Create, which turns each tracked single-tweak transaction into one record, newest first, and
 * pairs it with the restore attempts whose source transaction and tweak id match it. CreateRecord
 * then picks a state and restore eligibility by checking, in a fixed order, for a successful
 * restore, a missing backup, a reapply, a newer superseding transaction, and finally the
 * transaction status. The snapshot trims the records to a recent window but keeps any that can
 * still restore or need recovery. It also counts reports and journal entries that match no
 * transaction, so IsAuthorityComplete is false whenever the saved evidence is unreadable,
 * unmatched or missing.
 */
using System.Collections.Generic;
using System.Linq;
using Molds.Core.Domain;
using Molds.Core.Execution;

namespace Molds.Core.Recovery;

public sealed record GeneralSafeActionHistorySnapshot
{
    /// <summary>
    /// Every tracked record, ordered newest finish first.
    /// </summary>
    public required IReadOnlyList<GeneralSafeActionHistoryRecord> Records { get; init; }
    /// <summary>
    /// A subset of Records in the same order: the recent window plus older records that must stay
    /// visible.
    /// </summary>
    public required IReadOnlyList<GeneralSafeActionHistoryRecord> PresentedRecords { get; init; }
    public required int UnreadableTransactionReportCount { get; init; }
    public required int UnreadableRestoreReportCount { get; init; }
    /// <summary>
    /// Restore reports for tracked tweaks whose source transaction id and tweak id match no
    /// transaction's tweak result.
    /// </summary>
    public int UnmatchedRestoreReportCount { get; init; }
    /// <summary>
    /// Backup journal entries for tracked tweaks with no matching transaction result; zero when no
    /// journal scan was given.
    /// </summary>
    public int UnpublishedBackupJournalEntryCount { get; init; }
    public string? BackupJournalReadFailure { get; init; }

    /// <summary>
    /// True only when all four counts are zero and no journal read failure text is set.
    /// </summary>
    public bool IsAuthorityComplete => UnreadableTransactionReportCount == 0 &&
                                       UnreadableRestoreReportCount == 0 &&
                                       UnmatchedRestoreReportCount == 0 &&
                                       UnpublishedBackupJournalEntryCount == 0 &&
                                       BackupJournalReadFailure is null;
}

public sealed class GeneralSafeActionHistoryPlanner
{
    public const int DefaultPresentedRecentCount = 100;

    public GeneralSafeActionHistorySnapshot CreateSnapshot(
        ReportStoreScan<TransactionReport> transactions,
        ReportStoreScan<TweakRestoreReport> restores,
        int presentedRecentCount = DefaultPresentedRecentCount,
        GeneralSafeActionJournalScan? backupJournal = null)
    {
        ArgumentNullException.ThrowIfNull(transactions);
        ArgumentNullException.ThrowIfNull(restores);
        // The window must hold at least one record; zero or a negative value throws.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(presentedRecentCount);
        var records = Create(transactions.Reports, restores.Reports);
        // The index is the position in the newest-first list. With a count of 100 and 150 records,
        // all of the first 100 are kept, plus those among the last 50 that can restore or need
        // recovery, in their original order.
        var presented = records
            .Where((record, index) => index < presentedRecentCount || RequiresContinuousVisibility(record))
            .ToArray();
        var journalReadFailure = backupJournal?.ReadFailure;
        // When a journal scan is given but the journal is absent while any saved report exists,
        // the absence is recorded as a read failure, which makes IsAuthorityComplete false. With
        // no reports, an absent journal is accepted. A failure the scan reported itself is kept
        // unchanged.
        if (backupJournal is not null && !backupJournal.IsPresent && backupJournal.ReadFailure is null &&
            transactions.Reports.Count + restores.Reports.Count > 0)
            journalReadFailure = "The backup journal is absent while saved transaction or Restore history exists.";
        // The matching counts compare the transaction id exactly and the tweak id
        // case-insensitively against any tweak result of the transaction, not only the first.
        return new GeneralSafeActionHistorySnapshot
        {
            Records = records,
            PresentedRecords = presented,
            UnreadableTransactionReportCount = transactions.UnreadableReportCount,
            UnreadableRestoreReportCount = restores.UnreadableReportCount,
            BackupJournalReadFailure = journalReadFailure,
            UnpublishedBackupJournalEntryCount = backupJournal?.Backups.Count(backup =>
                TracksHistory(backup.TweakId) &&
                !transactions.Reports.Any(transaction =>
                    transaction.TransactionId == backup.TransactionId &&
                    transaction.Tweaks.Any(result => string.Equals(result.TweakId, backup.TweakId, StringComparison.OrdinalIgnoreCase)))) ?? 0,
            UnmatchedRestoreReportCount = restores.Reports.Count(restore =>
                TracksHistory(restore.TweakId) &&
                !transactions.Reports.Any(transaction =>
                    transaction.TransactionId == restore.SourceTransactionId &&
                    transaction.Tweaks.Any(result => string.Equals(result.TweakId, restore.TweakId, StringComparison.OrdinalIgnoreCase))))
        };
    }

    /// <summary>
    /// Such records stay in PresentedRecords even when they fall outside the recent window.
    /// </summary>
    private static bool RequiresContinuousVisibility(GeneralSafeActionHistoryRecord record) =>
        record.CanRestore || record.State is GeneralSafeActionHistoryState.RecoveryRequired;

    /// <summary>
    /// This adds two fixed ids to the policy-allowed ones. These two are compared case-sensitively,
    /// while tweak ids are compared case-insensitively elsewhere.
    /// </summary>
    private static bool TracksHistory(string id) => GeneralSafeActionPolicy.IsAllowed(id) ||
                                                    string.Equals(id, "network.smb-client-stored-cache-capacity", StringComparison.Ordinal) ||
                                                    string.Equals(id, "network.qos-network-control-stored-mappings", StringComparison.Ordinal);

    public IReadOnlyList<GeneralSafeActionHistoryRecord> Create(
        IEnumerable<TransactionReport> transactions,
        IEnumerable<TweakRestoreReport> restores)
    {
        ArgumentNullException.ThrowIfNull(transactions);
        ArgumentNullException.ThrowIfNull(restores);
        // Only transactions with exactly one tweak result become records, so Tweaks[0] is safe in
        // the methods below. They are sorted by newest finish, with ties broken by descending
        // transaction id. This order decides the presented window and every First pick below.
        var safe = transactions.Where(transaction => transaction.Tweaks.Count == 1 &&
                                                     TracksHistory(transaction.Tweaks[0].TweakId))
            .OrderByDescending(transaction => transaction.FinishedAtUtc)
            .ThenByDescending(transaction => transaction.TransactionId)
            .ToArray();
        // Each source transaction's restores are sorted newest first, so the FirstOrDefault calls
        // below find the newest matching attempt.
        var restoresBySource = restores.Where(restore => TracksHistory(restore.TweakId))
            .GroupBy(static restore => restore.SourceTransactionId)
            .ToDictionary(static group => group.Key,
                          static group => group.OrderByDescending(static restore => restore.FinishedAtUtc)
                              .ThenByDescending(static restore => restore.RestoreTransactionId).ToArray());
        // For a duplicate transaction id, the first report in the sorted order, which is the
        // newest, wins.
        var transactionsById = safe.GroupBy(static transaction => transaction.TransactionId)
            .ToDictionary(static group => group.Key, static group => group.First());
        // Maps each resolved mutation owner id, case-insensitively, to its newest transaction that
        // applied with a backup and is not a reapply. CreateRecord marks any older owner
        // transaction for that id as Superseded.
        var latestMutationByTweak = safe
            .Where(transaction => IsMutationOwner(transaction) && !IsReapply(transaction, transactionsById))
            .GroupBy(static transaction => GeneralSafeActionPolicy.ResolveMutationOwnerId(
                transaction.Tweaks[0].TweakId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.First().TransactionId,
                          StringComparer.OrdinalIgnoreCase);
        return safe.Select(transaction =>
        {
            var result = transaction.Tweaks[0];
            // A missing group leaves candidates null, and the next line treats that as an empty
            // list.
            restoresBySource.TryGetValue(transaction.TransactionId, out var candidates);
            var attempts = (candidates ?? []).Where(restore =>
                string.Equals(restore.TweakId, result.TweakId, StringComparison.OrdinalIgnoreCase)).ToArray();
            // The newest successful restore outranks a newer failed one. When none succeeded, the
            // newest attempt of any status is used, and null when there are none.
            var latest = attempts.FirstOrDefault(static restore => restore.Status == RestoreStatus.Succeeded) ??
                         attempts.FirstOrDefault();
            return CreateRecord(transaction, latest, latestMutationByTweak, IsReapply(transaction, transactionsById));
        }).ToArray();
    }

    /// <summary>
    /// A reapply names a different owner transaction that is present among the tracked ones,
    /// applied with a backup, started no later than this one, and has the same tweak id. If the
    /// owner report is missing, the transaction is not treated as a reapply.
    /// </summary>
    private static bool IsReapply(TransactionReport transaction, IReadOnlyDictionary<Guid, TransactionReport> transactionsById) =>
        transaction.OriginalOwnerTransactionId is { } owner && owner != transaction.TransactionId &&
        transactionsById.TryGetValue(owner, out var original) && IsMutationOwner(original) &&
        original.StartedAtUtc <= transaction.StartedAtUtc &&
        string.Equals(original.Tweaks[0].TweakId, transaction.Tweaks[0].TweakId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The checks run in order and the first match returns, so a succeeded restore decides the
    /// state even when the transaction has no backup or is superseded.
    /// </summary>
    private static GeneralSafeActionHistoryRecord CreateRecord(
        TransactionReport transaction,
        TweakRestoreReport? latestRestore,
        IReadOnlyDictionary<string, Guid> latestMutationByTweak,
        bool isReapply = false)
    {
        var result = transaction.Tweaks[0];
        if (latestRestore?.Status == RestoreStatus.Succeeded)
        {
            // A succeeded report whose message starts with "Restore skipped", as
            // HistoricalReceiptPolicy.CreateClosure writes, counts as rejected rather than
            // restored.
            var rejected = latestRestore.Message.StartsWith("Restore skipped", StringComparison.Ordinal);
            return new GeneralSafeActionHistoryRecord
            {
                Transaction = transaction,
                Result = result,
                LatestRestore = latestRestore,
                State = rejected
                    ? GeneralSafeActionHistoryState.RestoreRejected
                    : GeneralSafeActionHistoryState.Restored,
                RestoreEligibility = rejected
                    ? GeneralSafeActionRestoreEligibility.ExternalChangePreserved
                    : GeneralSafeActionRestoreEligibility.AlreadyRestored
            };
        }
        // Without a backup, an applied or partly rolled-back transaction cannot be restored, so it
        // needs recovery. Any other status means nothing was applied.
        if (result.Backup is null)
        {
            var recoveryRequired = transaction.Status is TransactionStatus.Succeeded or
                TransactionStatus.RollbackIncomplete;
            return new GeneralSafeActionHistoryRecord
            {
                Transaction = transaction,
                Result = result,
                LatestRestore = latestRestore,
                State = recoveryRequired
                    ? GeneralSafeActionHistoryState.RecoveryRequired
                    : GetNonRestorableState(transaction.Status),
                RestoreEligibility = recoveryRequired
                    ? GeneralSafeActionRestoreEligibility.NoVerifiedBackup
                    : GeneralSafeActionRestoreEligibility.TransactionDidNotApply
            };
        }
        // A succeeded reapply is not eligible because an earlier transaction kept the original. A
        // reapply whose rollback was incomplete stays eligible.
        if (isReapply)
            return new GeneralSafeActionHistoryRecord
            {
                Transaction = transaction,
                Result = result,
                LatestRestore = latestRestore,
                State = transaction.Status switch
                {
                    TransactionStatus.Succeeded => GeneralSafeActionHistoryState.Reapplied,
                    TransactionStatus.RollbackIncomplete => GeneralSafeActionHistoryState.RecoveryRequired,
                    _ => GetNonRestorableState(transaction.Status)
                },
                RestoreEligibility = transaction.Status switch
                {
                    TransactionStatus.Succeeded => GeneralSafeActionRestoreEligibility.OriginalKeptByEarlierTransaction,
                    TransactionStatus.RollbackIncomplete => GeneralSafeActionRestoreEligibility.Eligible,
                    _ => GeneralSafeActionRestoreEligibility.TransactionDidNotApply
                }
            };
        var ownerId = GeneralSafeActionPolicy.ResolveMutationOwnerId(result.TweakId);
        // Only a mutation owner can be superseded, and only when the newest owner transaction for
        // its resolved id is a different one.
        if (IsMutationOwner(transaction) &&
            latestMutationByTweak.TryGetValue(ownerId, out var latestTransaction) &&
            latestTransaction != transaction.TransactionId)
            return new GeneralSafeActionHistoryRecord
            {
                Transaction = transaction,
                Result = result,
                LatestRestore = latestRestore,
                State = GeneralSafeActionHistoryState.Superseded,
                RestoreEligibility = GeneralSafeActionRestoreEligibility.SupersededByNewerTransaction
            };
        // The latest restore decides first. A retryable no-write block counts as rejected, and a
        // failed restore needs recovery. Otherwise an incomplete rollback needs recovery, and a
        // clean success is Applied. All of these stay eligible for restore.
        if (transaction.Status is TransactionStatus.Succeeded or TransactionStatus.RollbackIncomplete)
        {
            var state = GeneralSafeActionPolicy.IsRetryableNoWriteRestoreBlock(latestRestore)
                ? GeneralSafeActionHistoryState.RestoreRejected
                : latestRestore?.Status is RestoreStatus.Failed
                    ? GeneralSafeActionHistoryState.RecoveryRequired
                    : transaction.Status == TransactionStatus.RollbackIncomplete
                        ? GeneralSafeActionHistoryState.RecoveryRequired
                    : GeneralSafeActionHistoryState.Applied;
            return new GeneralSafeActionHistoryRecord
            {
                Transaction = transaction,
                Result = result,
                LatestRestore = latestRestore,
                State = state,
                RestoreEligibility = GeneralSafeActionRestoreEligibility.Eligible
            };
        }
        // Covers the remaining statuses: no change required, failed or cancelled and rolled back,
        // or blocked.
        return new GeneralSafeActionHistoryRecord
        {
            Transaction = transaction,
            Result = result,
            LatestRestore = latestRestore,
            State = GetNonRestorableState(transaction.Status),
            RestoreEligibility = GeneralSafeActionRestoreEligibility.TransactionDidNotApply
        };
    }

    /// <summary>
    /// The `or` pattern binds to Status alone, so the backup check applies to both statuses.
    /// </summary>
    private static bool IsMutationOwner(TransactionReport transaction) =>
        transaction.Tweaks[0].Backup is not null && transaction.Status is TransactionStatus.Succeeded or TransactionStatus.RollbackIncomplete;

    /// <summary>
    /// Any status not listed, including Succeeded, maps to BlockedBeforeMutation.
    /// </summary>
    private static GeneralSafeActionHistoryState GetNonRestorableState(TransactionStatus status) => status switch
    {
        TransactionStatus.NoChangesRequired => GeneralSafeActionHistoryState.NoChangeRequired,
        TransactionStatus.FailedAndRolledBack or TransactionStatus.CancelledAndRolledBack =>
            GeneralSafeActionHistoryState.FailedAndRolledBack,
        TransactionStatus.RollbackIncomplete => GeneralSafeActionHistoryState.RecoveryRequired,
        _ => GeneralSafeActionHistoryState.BlockedBeforeMutation
    };
}
