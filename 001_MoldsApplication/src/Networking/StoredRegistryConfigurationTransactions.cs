using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;

namespace Molds.Application.Networking;

internal sealed record StoredRegistryConfigurationApplyOutcome(
    TransactionReport? Transaction,
    bool TransactionPersisted,
    TweakRestoreReport? ImmediateRestore,
    bool ImmediateRestorePersisted,
    string? BlockReason)
{
    /// <summary>
    /// Null Transaction defaults to NotEntered; callers override via init when the real state
    /// differs.
    /// </summary>
    public StoredRegistryConfigurationEntryState EntryState { get; init; } = Transaction is null
        ? StoredRegistryConfigurationEntryState.NotEntered
        : StoredRegistryConfigurationEntryState.OutcomeAcquired;

    public bool PriorRecoveryReviewRequired { get; init; }

    /// <summary>
    /// An immediate restore means the apply was rolled back, so it disqualifies the result even if
    /// the transaction status is Succeeded.
    /// </summary>
    public bool AppliedAndRecorded => BlockReason is null
        && TransactionPersisted
        && Transaction?.Status == TransactionStatus.Succeeded
        && ImmediateRestore is null;
}

internal sealed record StoredRegistryConfigurationRestoreOutcome(
    TweakRestoreReport? Restore,
    bool ReportPersisted,
    string? BlockReason)
{
    public StoredRegistryConfigurationEntryState EntryState { get; init; } = Restore is null
        ? StoredRegistryConfigurationEntryState.NotEntered
        : StoredRegistryConfigurationEntryState.OutcomeAcquired;

    /// <summary>
    /// Requires no block reason, a persisted report and a Succeeded status together.
    /// </summary>
    public bool RestoredAndRecorded => BlockReason is null && ReportPersisted && Restore?.Status == RestoreStatus.Succeeded;
}
