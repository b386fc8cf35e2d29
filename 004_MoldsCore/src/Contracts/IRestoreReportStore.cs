/*
 * Stores restore reports keyed by restore transaction id. It can save a report, load one by id,
 * load the most recent ones up to a count, or scan all of them through a ReportStoreScan.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface IRestoreReportStore
{
    ValueTask SaveAsync(TweakRestoreReport report, CancellationToken cancellationToken);

    ValueTask<TweakRestoreReport> LoadAsync(Guid restoreTransactionId, CancellationToken cancellationToken);

    /// <summary>
    /// maximumCount caps how many reports the returned list may hold.
    /// </summary>
    ValueTask<IReadOnlyList<TweakRestoreReport>> LoadRecentAsync(int maximumCount, CancellationToken cancellationToken);

    ValueTask<ReportStoreScan<TweakRestoreReport>> LoadAllAsync(CancellationToken cancellationToken);
}
