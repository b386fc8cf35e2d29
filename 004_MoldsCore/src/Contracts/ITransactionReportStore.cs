/*
 * Stores transaction reports in the same shape as the restore report store. It can save a report,
 * load one by transaction id, load recent reports capped by a count, or scan all of them through a
 * ReportStoreScan.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface ITransactionReportStore
{
    ValueTask SaveAsync(TransactionReport report, CancellationToken cancellationToken);

    ValueTask<TransactionReport> LoadAsync(Guid transactionId, CancellationToken cancellationToken);

    /// <summary>
    /// maximumCount caps how many of the most recent reports come back in the list.
    /// </summary>
    ValueTask<IReadOnlyList<TransactionReport>> LoadRecentAsync(
        int maximumCount,
        CancellationToken cancellationToken);

    ValueTask<ReportStoreScan<TransactionReport>> LoadAllAsync(CancellationToken cancellationToken);
}
