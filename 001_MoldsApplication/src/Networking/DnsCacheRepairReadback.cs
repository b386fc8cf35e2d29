using System;
using Molds.Core.Network;

namespace Molds.Application.Networking;

/// <summary>
/// Current, read-only observation of a DNS-cache repair's governance envelope.
/// </summary>
/// <param name="AttemptId">The exact repair attempt being observed.</param>
/// <param name="Status">Whether the record was found.</param>
/// <param name="Outcome">The end-to-end result, when known.</param>
/// <param name="ResultJournalAcknowledged">
/// Whether a contiguous result recovery journal proves final acknowledgment.
/// </param>
/// <remarks>
/// This deliberately contains no mutation operation. A positive outcome means
/// Windows reported execution and can never be converted into proof of a flush
/// or a later request success.
/// </remarks>
public sealed record DnsCacheRepairReadback(
    Guid AttemptId,
    DnsCacheRepairReadbackStatus Status,
    DnsCacheRepairOutcome? Outcome = null,
    bool ResultJournalAcknowledged = false)
{
    /// <summary>
    /// Fixed true for every instance: this record only reports state and exposes no operation that
    /// changes the repair or the cache.
    /// </summary>
    public bool IsReadOnly => true;

    /// <summary>
    /// Always false, so a positive Outcome here never licenses undoing the repair.
    /// </summary>
    public bool CanRestore => false;

    public bool CanAutomaticallyRetry => false;

    public bool GrantsMutationAuthority => false;

    /// <summary>
    /// Always false: Status, Outcome and ResultJournalAcknowledged are not guaranteed to come from
    /// a single consistent read.
    /// </summary>
    public bool AtomicObservation => false;

    /// <summary>
    /// Always false: nothing here confirms what the cache currently holds, whatever Outcome says.
    /// </summary>
    public bool CurrentCacheStateVerified => false;
}
