/*
 * Exposes the shared stored-registry-configuration workflow for the SMB client cache family and
 * converts its outcomes into SMB-specific records. The constructor builds one workflow from the
 * engines, report stores, operation gate and catalog. This workflow is the class's only state.
 * ApplyAsync and RestoreAsync await it, then copy each field into the matching SMB record and
 * translate the entry state. ConfirmRestoreReportAsync forwards the call unchanged.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;

namespace Molds.Application.Networking;

/// <summary>
/// Mirrors the workflow's apply outcome field for field, so callers of this class only handle
/// SMB-specific types.
/// </summary>
public sealed record SmbClientStoredCacheApplyOutcome(
    TransactionReport? Transaction,
    bool TransactionPersisted,
    TweakRestoreReport? ImmediateRestore,
    bool ImmediateRestorePersisted,
    string? BlockReason)
{
    /// <summary>
    /// This default applies only when a caller builds the record directly: no transaction report
    /// gives NotEntered, otherwise OutcomeAcquired. ApplyAsync always sets it explicitly.
    /// </summary>
    public SmbClientStoredCacheEntryState EntryState { get; init; } = Transaction is null
        ? SmbClientStoredCacheEntryState.NotEntered
        : SmbClientStoredCacheEntryState.OutcomeAcquired;

    /// <summary>
    /// Copied from the workflow outcome and false unless set.
    /// </summary>
    public bool PriorRecoveryReviewRequired { get; init; }

    /// <summary>
    /// True only when nothing blocked the run, the report was stored, the status is Succeeded and no
    /// immediate rollback was produced; any immediate restore counts as not applied.
    /// </summary>
    public bool AppliedAndRecorded => BlockReason is null
        && TransactionPersisted
        && Transaction?.Status == TransactionStatus.Succeeded
        && ImmediateRestore is null;
}

public sealed record SmbClientStoredCacheRestoreOutcome(
    TweakRestoreReport? Restore,
    bool ReportPersisted,
    string? BlockReason)
{
    /// <summary>
    /// Uses the same default rule as the apply record, based on whether Restore is null.
    /// </summary>
    public SmbClientStoredCacheEntryState EntryState { get; init; } = Restore is null
        ? SmbClientStoredCacheEntryState.NotEntered
        : SmbClientStoredCacheEntryState.OutcomeAcquired;

    /// <summary>
    /// A restore only counts when it was unblocked, its report was persisted and the status is
    /// Succeeded.
    /// </summary>
    public bool RestoredAndRecorded => BlockReason is null
        && ReportPersisted
        && Restore?.Status == RestoreStatus.Succeeded;
}

public sealed class SmbClientStoredCacheTransactions : ISmbClientStoredCacheTransactions
{
    private readonly StoredRegistryConfigurationTransactions _workflow;

    public SmbClientStoredCacheTransactions(
        TweakTransactionEngine transactions,
        TweakRestoreEngine restores,
        ITransactionReportStore transactionReports,
        IRestoreReportStore restoreReports,
        IGeneralSafeActionOperationGate operationGate,
        IReadOnlyCollection<ITweak> catalog)
    {
        // The family is fixed here, so every apply, restore and confirmation runs through this
        // single SMB client cache workflow.
        _workflow = new StoredRegistryConfigurationTransactions(
            StoredRegistryConfigurationFamily.SmbClientCache,
            transactions,
            restores,
            transactionReports,
            restoreReports,
            operationGate,
            catalog);
    }

    public async ValueTask<SmbClientStoredCacheApplyOutcome> ApplyAsync(
        ISmbClientStoredCacheConfigurationParticipant participant,
        SystemProfile system,
        ExecutionOptions options,
        CancellationToken token)
    {
        StoredRegistryConfigurationApplyOutcome outcome = await _workflow
            .ApplyAsync(participant, system, options, token)
            .ConfigureAwait(false);
        // The initializers are needed. Without them, EntryState would fall back to the
        // Transaction-null default, which would lose a state such as CompletionUnknown, and the
        // review flag would stay false.
        return new(
            outcome.Transaction,
            outcome.TransactionPersisted,
            outcome.ImmediateRestore,
            outcome.ImmediateRestorePersisted,
            outcome.BlockReason)
        {
            EntryState = Entry(outcome.EntryState),
            PriorRecoveryReviewRequired = outcome.PriorRecoveryReviewRequired
        };
    }

    public async ValueTask<SmbClientStoredCacheRestoreOutcome> RestoreAsync(
        ISmbClientStoredCacheConfigurationParticipant participant,
        SystemProfile system,
        BackupReference? original,
        CancellationToken token)
    {
        StoredRegistryConfigurationRestoreOutcome outcome = await _workflow
            .RestoreAsync(participant, system, original, token)
            .ConfigureAwait(false);
        // Sets EntryState explicitly for the same reason as in ApplyAsync.
        return new(outcome.Restore, outcome.ReportPersisted, outcome.BlockReason)
        {
            EntryState = Entry(outcome.EntryState)
        };
    }

    public ValueTask<bool> ConfirmRestoreReportAsync(TweakRestoreReport report, CancellationToken token)
        => _workflow.ConfirmRestoreReportAsync(report, token);

    /// <summary>
    /// Any workflow state other than the two named ones maps to CompletionUnknown. An unrecognized
    /// state is therefore never reported as NotEntered or OutcomeAcquired.
    /// </summary>
    private static SmbClientStoredCacheEntryState Entry(StoredRegistryConfigurationEntryState state)
        => state switch
        {
            StoredRegistryConfigurationEntryState.NotEntered => SmbClientStoredCacheEntryState.NotEntered,
            StoredRegistryConfigurationEntryState.OutcomeAcquired => SmbClientStoredCacheEntryState.OutcomeAcquired,
            _ => SmbClientStoredCacheEntryState.CompletionUnknown
        };
}
