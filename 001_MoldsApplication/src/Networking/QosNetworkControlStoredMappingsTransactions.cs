/*
 * Adapts a shared stored-registry-configuration workflow to the QoS Network Control family. The
 * class builds one workflow for that family and forwards apply, restore and report confirmation to
 * it. Each workflow outcome is copied into a QoS-specific record, and its entry state is
 * translated. From status, persistence and block fields, the records derive whether an apply or
 * restore both took effect and was recorded.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;

namespace Molds.Application.Networking;
/// <summary>
/// AppliedAndRecorded requires no block, a persisted transaction with Succeeded status, and no
/// immediate restore; an immediate restore means the apply was undone even if its status reads
/// Succeeded.
/// </summary>
public sealed record QosNetworkControlStoredMappingsApplyOutcome(
    TransactionReport? Transaction,
    bool TransactionPersisted,
    TweakRestoreReport? ImmediateRestore,
    bool ImmediateRestorePersisted,
    string? BlockReason)
{
    /// <summary>
    /// By default this depends on Transaction alone: null gives CompletionUnknown, anything else
    /// gives OutcomeAcquired. ApplyAsync replaces it through init with the translated workflow
    /// state, so NotEntered can only arrive that way.
    /// </summary>
    public QosNetworkControlStoredMappingsEntryState EntryState { get; init; } = Transaction is null
        ? QosNetworkControlStoredMappingsEntryState.CompletionUnknown
        : QosNetworkControlStoredMappingsEntryState.OutcomeAcquired;

    /// <summary>
    /// ApplyAsync copies this from the workflow outcome; it stays false when a caller builds the
    /// record without setting it.
    /// </summary>
    public bool PriorRecoveryReviewRequired { get; init; }

    public bool AppliedAndRecorded
        => BlockReason is null && TransactionPersisted && Transaction?.Status == TransactionStatus.Succeeded
            && ImmediateRestore is null;
}

public sealed record QosNetworkControlStoredMappingsRestoreOutcome(
    TweakRestoreReport? Restore,
    bool ReportPersisted,
    string? BlockReason)
{
    /// <summary>
    /// Follows the same default rule as the apply outcome, keyed on Restore. RestoreAsync overrides
    /// it with the translated workflow state.
    /// </summary>
    public QosNetworkControlStoredMappingsEntryState EntryState { get; init; } = Restore is null
        ? QosNetworkControlStoredMappingsEntryState.CompletionUnknown
        : QosNetworkControlStoredMappingsEntryState.OutcomeAcquired;

    /// <summary>
    /// Succeeded status alone is not enough; the report must also be persisted and nothing blocked.
    /// </summary>
    public bool RestoredAndRecorded
        => BlockReason is null && ReportPersisted
            && Restore?.Status == RestoreStatus.Succeeded;
}

public sealed class QosNetworkControlStoredMappingsTransactions
    : IQosNetworkControlStoredMappingsTransactions
{
    /// <summary>
    /// The one workflow, fixed to the NetworkControlQos family, that does all the actual work; this
    /// class only forwards calls and translates results.
    /// </summary>
    private readonly StoredRegistryConfigurationTransactions _workflow;

    public QosNetworkControlStoredMappingsTransactions(
        TweakTransactionEngine transactions,
        TweakRestoreEngine restores,
        ITransactionReportStore transactionReports,
        IRestoreReportStore restoreReports,
        IGeneralSafeActionOperationGate operationGate,
        IReadOnlyCollection<ITweak> catalog)
    {
        _workflow = new(
            StoredRegistryConfigurationFamily.NetworkControlQos,
            transactions,
            restores,
            transactionReports,
            restoreReports,
            operationGate,
            catalog);
    }

    public async ValueTask<QosNetworkControlStoredMappingsApplyOutcome> ApplyAsync(
        IQosNetworkControlStoredMappingsParticipant participant, SystemProfile system,
        ExecutionOptions options, CancellationToken token)
    {
        StoredRegistryConfigurationApplyOutcome outcome = await _workflow
            .ApplyAsync(participant, system, options, token)
            .ConfigureAwait(false);
        // Copies the fields one to one. The initializer overwrites the EntryState default with the
        // translated workflow state, so a null transaction does not decide that state on its own.
        return new(outcome.Transaction, outcome.TransactionPersisted,
            outcome.ImmediateRestore, outcome.ImmediateRestorePersisted, outcome.BlockReason)
        { EntryState = Entry(outcome.EntryState),
            PriorRecoveryReviewRequired = outcome.PriorRecoveryReviewRequired };
    }

    public async ValueTask<QosNetworkControlStoredMappingsRestoreOutcome> RestoreAsync(
        IQosNetworkControlStoredMappingsParticipant participant, SystemProfile system,
        BackupReference original, CancellationToken token)
    {
        StoredRegistryConfigurationRestoreOutcome outcome = await _workflow
            .RestoreAsync(participant, system, original, token)
            .ConfigureAwait(false);
        return new(outcome.Restore, outcome.ReportPersisted, outcome.BlockReason)
        { EntryState = Entry(outcome.EntryState) };
    }

    public ValueTask<bool> ConfirmRestoreReportAsync(
        TweakRestoreReport report,
        CancellationToken token)
        => _workflow.ConfirmRestoreReportAsync(report, token);

    /// <summary>
    /// NotEntered and OutcomeAcquired map by name. Any other workflow value falls to
    /// CompletionUnknown, the state that claims the least.
    /// </summary>
    private static QosNetworkControlStoredMappingsEntryState Entry(
        StoredRegistryConfigurationEntryState state) => state switch
    {
        StoredRegistryConfigurationEntryState.NotEntered => QosNetworkControlStoredMappingsEntryState.NotEntered,
        StoredRegistryConfigurationEntryState.OutcomeAcquired => QosNetworkControlStoredMappingsEntryState.OutcomeAcquired,
        _ => QosNetworkControlStoredMappingsEntryState.CompletionUnknown
    };
}
