/*
 * Defines the port a DNS client cache repair flow uses to observe the local context and to flush
 * the local cache, both asynchronously with cancellation. It also exposes a nullable reason for
 * pending qualification. The enums give the failure codes and readback statuses for that flow.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Application.Networking;

public interface IDnsClientCacheRepairPort
{
    string? QualificationPendingReason { get; }
    ValueTask<DnsCacheRepairScopeObservation> ObserveLocalContextAsync(CancellationToken token);
    ValueTask<DnsCacheRepairCommandObservation> FlushLocalCacheAsync(CancellationToken token);
}

/// <summary>
/// None is the zero value, so a default-initialized code means no failure.
/// </summary>
public enum DnsCacheRepairFailureCode
{
    None,
    InvalidRequest,
    Unavailable,
    AlreadyAttempted,
    ExistingEvidence,
    PreparationExpired,
    ContextChanged,
    CancelledBeforeDispatch,
    PreflightFailed,
    IntentPersistenceUnconfirmed,
    JournalIntentUnconfirmed,
    ProviderInvalidResult,
    ProviderFailure,
    CancelledAfterDispatch,
    FinalEvidenceUnconfirmed,
    OperationLeaseReleaseUnconfirmed
}

public enum DnsCacheRepairReadbackStatus
{
    MissingIntent,
    IncompleteIntent,
    Completed,
    InvalidEvidence,
    Unreadable
}
