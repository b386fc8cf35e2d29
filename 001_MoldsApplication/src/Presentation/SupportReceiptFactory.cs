/*
 * Turns one persisted transaction report and a saved General history snapshot into a numbered,
 * display-only support receipt. Create first rejects inconsistent sources with
 * InvalidDataException. It then maps each tweak result to a change row, joining it with at most
 * one matching history record, and maps each timeline step to a step row. Every identifier passes
 * through Label, so only actions found in the known-static map keep a public id. RequireEnum runs
 * before every ToString, so receipts carry only defined enum names.
 */
using Molds.Contracts.Presentation;
using Molds.Core.Domain;
using Molds.Core.Recovery;

namespace Molds.Application.Presentation;

public sealed class SupportReceiptFactory
{
    public SupportReceiptContract Create(
        Guid receiptId,
        TransactionReport report,
        GeneralSafeActionHistorySnapshot history,
        IReadOnlyDictionary<string, string> knownStaticActions,
        DateTimeOffset readStartedAtUtc,
        DateTimeOffset readFinishedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(knownStaticActions);
        // Equal start and finish times pass these checks; only a finish earlier than its start is
        // rejected. Negative unreadable counts are treated as corrupt history.
        if (receiptId == Guid.Empty
            || report.TransactionId == Guid.Empty
            || report.FinishedAtUtc < report.StartedAtUtc
            || readFinishedAtUtc < readStartedAtUtc
            || report.Tweaks is null
            || report.Timeline is null
            || history.UnreadableTransactionReportCount < 0
            || history.UnreadableRestoreReportCount < 0)
        {
            throw new InvalidDataException("The support receipt source is incomplete or inconsistent.");
        }

        RequireEnum(report.Status);

        // The index is zero-based, so index + 1 numbers rows from 1: the third tweak becomes row
        // 3. ToArray forces every check to run inside Create, so a bad row throws before any
        // receipt is returned.
        var changes = report.Tweaks.Select((result, index) =>
        {
            ArgumentNullException.ThrowIfNull(result);
            RequireEnum(result.Applicability);
            RequireEnum(result.ApplyOutcome);
            RequireEnum(result.VerificationOutcome);
            RequireEnum(result.RollbackOutcome);
            // A backup reference must carry this report's transaction id and the same tweak id,
            // compared case-sensitively. A missing backup is allowed and is reported only as
            // false.
            if (result.Backup is { } backup
                && (
                    backup.TransactionId != report.TransactionId
                    || !string.Equals(
                        backup.TweakId,
                        result.TweakId,
                        StringComparison.Ordinal)))
            {
                throw new InvalidDataException(
                    "A support receipt backup reference belongs to a different action or transaction.");
            }

            var (publicId, label) = Label(result.TweakId, knownStaticActions);
            var matching = history.Records
                .Where(record =>
                    record.Transaction.TransactionId == report.TransactionId
                    && string.Equals(
                        record.Result.TweakId,
                        result.TweakId,
                        StringComparison.Ordinal))
                .ToArray();
            // History is joined only when the snapshot claims complete authority and exactly one
            // record matches. Zero matches or duplicates (for example, two records) leave this
            // null, and the row then shows "NotEstablished".
            var historyRecord = history.IsAuthorityComplete && matching.Length == 1
                ? matching[0]
                : null;
            if (historyRecord is not null)
            {
                RequireEnum(historyRecord.State);
                RequireEnum(historyRecord.RestoreEligibility);
                if (historyRecord.LatestRestore is { } historyRestore)
                {
                    RequireEnum(historyRestore.Status);
                    // The latest restore must have a non-empty id, point back to this transaction
                    // and tweak, and not finish before it starts.
                    if (historyRestore.RestoreTransactionId == Guid.Empty
                        || historyRestore.SourceTransactionId != report.TransactionId
                        || !string.Equals(
                            historyRestore.TweakId,
                            result.TweakId,
                            StringComparison.Ordinal)
                        || historyRestore.FinishedAtUtc < historyRestore.StartedAtUtc)
                    {
                        throw new InvalidDataException("The saved restore receipt does not match this transaction and action.");
                    }
                }
            }

            return new SupportReceiptChangeContract(
                index + 1,
                publicId,
                label,
                result.Applicability.ToString(),
                result.ApplyOutcome.ToString(),
                result.VerificationOutcome.ToString(),
                result.RollbackOutcome.ToString(),
                result.Backup is not null,
                historyRecord?.State.ToString() ?? "NotEstablished",
                historyRecord?.RestoreEligibility.ToString() ?? "NotEstablished",
                historyRecord?.LatestRestore?.RestoreTransactionId,
                historyRecord?.LatestRestore?.Status.ToString());
        }).ToArray();
        // Each step must belong to this report's transaction. Steps are numbered from 1 in their
        // stored order.
        var timeline = report.Timeline.Select((step, index) =>
        {
            ArgumentNullException.ThrowIfNull(step);
            if (step.TransactionId != report.TransactionId)
            {
                throw new InvalidDataException("A support receipt timeline belongs to another transaction.");
            }

            RequireEnum(step.Stage);
            RequireEnum(step.Outcome);
            return new SupportReceiptStepContract(
                index + 1,
                Label(step.TweakId, knownStaticActions).PublicId,
                step.Stage.ToString(),
                step.Outcome.ToString(),
                step.TimestampUtc);
        }).ToArray();
        // The disclaimer string is fixed text, so every receipt states the same limits regardless
        // of its content.
        return new(
            1,
            receiptId,
            report.TransactionId,
            readStartedAtUtc,
            readFinishedAtUtc,
            report.StartedAtUtc,
            report.FinishedAtUtc,
            report.Status.ToString(),
            report.RestartRequired,
            history.UnreadableTransactionReportCount,
            history.UnreadableRestoreReportCount,
            history.IsAuthorityComplete,
            "Persisted transaction outcomes and saved General history only. Reads are not atomic. No live state, backup integrity, functional effect or recovery is independently verified by this receipt. It does not authorize Apply or Restore. Free-text logs, original values and private resource identities are omitted.",
            changes,
            timeline);
    }

    /// <summary>
    /// A "startup.disable." prefix, matched without regard to case, hides the id:
    /// "Startup.Disable.x" gives (null, "Selected startup entry"). Otherwise the id is kept only
    /// when the map holds a non-blank label for it. A missing or blank label gives (null,
    /// "Unrecognized or external action").
    /// </summary>
    private static (string? PublicId, string Label) Label(
        string id,
        IReadOnlyDictionary<string, string> knownStaticActions)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        if (id.StartsWith("startup.disable.", StringComparison.OrdinalIgnoreCase))
        {
            return (null, "Selected startup entry");
        }

        return knownStaticActions.TryGetValue(id, out var label)
            && !string.IsNullOrWhiteSpace(label)
            ? (id, label)
            : (null, "Unrecognized or external action");
    }

    /// <summary>
    /// Enum.IsDefined rejects values that are not named members, such as an integer cast outside
    /// the declared range.
    /// </summary>
    private static void RequireEnum<T>(T value) where T : struct, Enum
    {
        if (!Enum.IsDefined(value))
        {
            throw new InvalidDataException("The support receipt source contains an unknown outcome.");
        }
    }
}
