using System;
using Molds.Core.Domain;
using Molds.Core.Network;

namespace Molds.Application.Networking;

/// <summary>
/// Only the caller-supplied one-shot wired context captured immediately before
/// repair. Ambient runtime, adapter, raw, unix, path, and layer state are never
/// read by the mutator.
/// </summary>
public sealed record DnsCacheRepairScopeObservation(
    string ContextFingerprint,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset FinishedAtUtc);

/// <summary>
/// Platform-owned command observation. No command argument, local time zone
/// selection, output, raw exception, local unix timestamp, path, or layer state
/// is represented.
/// </summary>
public sealed record DnsCacheRepairCommandObservation(
    bool ProcessStarted,
    int? ExitCode);

/// <summary>Exact attempt captured from the complete sealed plan.</summary>
public sealed record DnsCacheRepairRequest(
    Guid AttemptId,
    Guid CompletionReportId,
    string ContextFingerprint,
    DateTimeOffset PreparedAtUtc)
{
    /// <summary>
    /// Defaults to the flush scope revision unless set on init; a consent carries its own
    /// ScopeRevision, so the two values can differ.
    /// </summary>
    public string ScopeRevision { get; init; } =
        "local-dns-client-cache-flush-v1";
}

/// <summary>Per-attempt consent from the wired CLI/UI or test caller.</summary>
public sealed record DnsCacheRepairConsent(
    Guid AttemptId,
    string ScopeRevision,
    string ConsentRevision,
    DateTimeOffset AcceptedAtUtc,
    bool TroubleshootingRequested,
    bool CacheLossAccepted,
    bool NoExactRestoreAccepted);

/// <summary>
/// Closed classification for actual dispatch and both durable-fact boundaries.
/// Named manager success is never included in any member.
/// </summary>
public sealed record DnsCacheRepairExecution(
    DnsCacheRepairOutcome Outcome,
    DnsCacheRepairFailureCode FailureCode,
    DnsCacheRepairCommandObservation? CommandObservation,
    bool DispatchAttempted,
    bool IntentPersistenceAttempted,
    bool IntentPersistenceConfirmed,
    bool ResultPersistenceConfirmed,
    bool ResultJournalAcknowledged,
    bool OperationLeaseReleased,
    TransactionReport? ResultReport)
{
    /// <summary>
    /// Both flags are fixed false on every execution, so callers can never offer restore or
    /// automatic retry, whatever the outcome.
    /// </summary>
    public bool CanRestore => false;
    public bool CanAutomaticallyRetry => false;

    /// <summary>
    /// Review is required for an unknown interrupted outcome, for unknown persistence or
    /// cancellation after dispatch, for intent persistence that was attempted without both result
    /// persistence and the result journal confirmed, and for an unreleased lease, even when the
    /// outcome otherwise succeeded.
    /// </summary>
    public bool RequiresReview =>
        Outcome == DnsCacheRepairOutcome.CompletionUnknown ||
        FailureCode is
            DnsCacheRepairFailureCode.FinalEvidenceUnconfirmed or
            DnsCacheRepairFailureCode.CancelledAfterDispatch ||
        (IntentPersistenceAttempted &&
            (!ResultPersistenceConfirmed || !ResultJournalAcknowledged)) ||
        !OperationLeaseReleased;
}
