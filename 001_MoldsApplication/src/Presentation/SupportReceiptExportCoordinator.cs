/*
 * Builds and saves a support receipt for one persisted transaction. ExportAsync loads all
 * transaction and restore reports concurrently and requires exactly one transaction report with
 * the given id. It then derives a recent safe-action history from both scans, creates the receipt
 * and passes it to the exporter, returning the same receipt.
 */
using Molds.Contracts.Presentation;
using Molds.Core.Contracts;

namespace Molds.Application.Presentation;

public sealed class SupportReceiptExportCoordinator
{
    private readonly ITransactionReportStore _transactions;
    private readonly IRestoreReportStore _restores;
    private readonly ISupportReceiptExporter _exporter;

    public SupportReceiptExportCoordinator(
        ITransactionReportStore transactions,
        IRestoreReportStore restores,
        ISupportReceiptExporter exporter)
    {
        _transactions = transactions ?? throw new ArgumentNullException(nameof(transactions));
        _restores = restores ?? throw new ArgumentNullException(nameof(restores));
        _exporter = exporter ?? throw new ArgumentNullException(nameof(exporter));
    }

    public async ValueTask<SupportReceiptContract> ExportAsync(
        Guid sourceTransactionId,
        Guid receiptId,
        string destinationPath,
        IReadOnlyDictionary<string, string> knownStaticActions,
        CancellationToken cancellationToken)
    {
        if (sourceTransactionId == Guid.Empty)
        {
            throw new ArgumentException("A persisted transaction identity is required.", nameof(sourceTransactionId));
        }

        cancellationToken.ThrowIfCancellationRequested();
        var started = DateTimeOffset.UtcNow;
        // Both loads start before either is awaited, so they run concurrently; WhenAll waits for
        // both and rethrows a failure from either.
        var transactionTask = _transactions.LoadAllAsync(cancellationToken).AsTask();
        var restoreTask = _restores.LoadAllAsync(cancellationToken).AsTask();
        await Task.WhenAll(transactionTask, restoreTask);
        cancellationToken.ThrowIfCancellationRequested();

        // Both tasks have already completed here, so these awaits just return their results.
        var transactionScan = await transactionTask;
        var restoreScan = await restoreTask;
        var matches = transactionScan.Reports.Where(report => report.TransactionId == sourceTransactionId).ToArray();
        // Zero or duplicate matches both stop the export before anything is saved; for example,
        // two reports sharing the id throw.
        if (matches.Length != 1)
        {
            throw new InvalidDataException("The selected persisted transaction is missing or ambiguous; no receipt was exported.");
        }

        // The history is built from both full scans, not just the matched transaction, using the
        // planner's default presented recent count.
        var history = new Molds.Core.Recovery.GeneralSafeActionHistoryPlanner().CreateSnapshot(
            transactionScan,
            restoreScan,
            Molds.Core.Recovery.GeneralSafeActionHistoryPlanner.DefaultPresentedRecentCount);
        // started was taken before the loads, and the completion time is read after the history is
        // built but before the save.
        var receipt = new SupportReceiptFactory().Create(
            receiptId,
            matches[0],
            history,
            knownStaticActions,
            started,
            DateTimeOffset.UtcNow);
        // The receipt is returned only after SaveAsync completes; if the save fails, the exception
        // propagates and no receipt is returned.
        await _exporter.SaveAsync(destinationPath, receipt, cancellationToken);
        return receipt;
    }
}
