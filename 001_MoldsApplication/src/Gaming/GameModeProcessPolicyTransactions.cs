/*
 * Applies and restores one game-mode participant (a process priority or CPU-set policy, or
 * temporary power plan creation, edits or selection) through the transaction and restore engines
 * while holding a lease from the shared operation gate. Each public apply or restore method fixes
 * a Domain and forwards to one core method, which checks the participant both before and after
 * waiting for the lease. Every resulting report is round-tripped through JSON, saved, reloaded and
 * compared by its serialized text, and it counts as published only when the stored copy matches.
 * When a successful apply cannot be published, the change is restored from its backup, and that
 * restore report is persisted the same way.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Molds.Application.Gaming;

public sealed class GameModeProcessPolicyTransactions
    : IGameModeProcessPolicyTransactions, IGameModePowerPolicyTransactions,
        IGameModePowerCreationTransactions, IGameModePowerEditTransactions,
        IGameModePowerSelectionTransactions
{
    /// <summary>
    /// Selects which participant ids RequireParticipant accepts; each public entry point passes one
    /// fixed value.
    /// </summary>
    private enum Domain
    {
        Process,
        PowerCreation,
        PowerEdits,
        PowerSelection
    }

    private readonly TweakTransactionEngine _transactions;
    private readonly TweakRestoreEngine _restores;
    private readonly ITransactionReportStore _transactionReports;
    private readonly IRestoreReportStore _restoreReports;
    private readonly IGeneralSafeActionOperationGate _operationGate;

    public GameModeProcessPolicyTransactions(TweakTransactionEngine transactions,
        TweakRestoreEngine restores, ITransactionReportStore transactionReports,
        IRestoreReportStore restoreReports, IGeneralSafeActionOperationGate operationGate)
    {
        _transactions = transactions
            ?? throw new ArgumentNullException(nameof(transactions));
        _restores = restores ?? throw new ArgumentNullException(nameof(restores));
        _transactionReports = transactionReports
            ?? throw new ArgumentNullException(nameof(transactionReports));
        _restoreReports = restoreReports ?? throw new ArgumentNullException(nameof(restoreReports));
        _operationGate = operationGate
            ?? throw new ArgumentNullException(nameof(operationGate));
    }

    /// <summary>
    /// Returns true only when the store holds a report under the same restore transaction id whose
    /// JSON text equals this report's. Any failure other than OutOfMemoryException, cancellation
    /// included, yields false instead of throwing.
    /// </summary>
    public async ValueTask<bool> ConfirmRestoreReportAsync(
        TweakRestoreReport report, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Serialized before loading, so the comparison uses the caller's report as it stood when
        // the call began.
        var expected = JsonSerializer.Serialize(report);
        try
        {
            token.ThrowIfCancellationRequested();
            var durable = await _restoreReports.LoadAsync(
                report.RestoreTransactionId, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return durable is not null
                && JsonSerializer.Serialize(durable) == expected;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Process accepts either of two ids, and each power domain accepts exactly one. The
    /// participant must also implement IResourceMutationEvidenceParticipant and report support for
    /// it; otherwise InvalidOperationException is thrown.
    /// </summary>
    private static void RequireParticipant(ITweak participant, Domain domain)
    {
        ArgumentNullException.ThrowIfNull(participant);
        var matches = domain switch
        {
            Domain.PowerCreation =>
                participant.Metadata.Id == "game.power.temporary-plan-creation",
            Domain.PowerEdits =>
                participant.Metadata.Id == "game.power.temporary-plan-edits",
            Domain.PowerSelection =>
                participant.Metadata.Id == "game.power.temporary-plan-selection",
            Domain.Process => participant.Metadata.Id is
                "game.process.priority-policy" or "game.process.cpu-set-policy",
            _ => false
        };
        if (!matches || participant is not IResourceMutationEvidenceParticipant owned
            || !owned.SupportsResourceMutationEvidence)
            throw new InvalidOperationException(
                "An exact participant for the selected Game resource domain is required.");
    }

    public ValueTask<GameModeProcessPolicyApplyOutcome> ApplyAsync(
        ITweak participant, SystemProfile system, ExecutionOptions options,
        CancellationToken token) => ApplyCoreAsync(
            participant, system, options, token, Domain.Process);

    public ValueTask<GameModeProcessPolicyApplyOutcome> ApplyCreationAsync(
        ITweak participant, SystemProfile system, ExecutionOptions options,
        CancellationToken token) => ApplyCoreAsync(
            participant, system, options, token, Domain.PowerCreation);

    public ValueTask<GameModeProcessPolicyApplyOutcome> ApplyEditsAsync(
        ITweak participant, SystemProfile system, ExecutionOptions options,
        CancellationToken token) => ApplyCoreAsync(
            participant, system, options, token, Domain.PowerEdits);

    public ValueTask<GameModeProcessPolicyApplyOutcome> ApplySelectionAsync(
        ITweak participant, SystemProfile system, ExecutionOptions options,
        CancellationToken token) => ApplyCoreAsync(
            participant, system, options, token, Domain.PowerSelection);

    private async ValueTask<GameModeProcessPolicyApplyOutcome> ApplyCoreAsync(
        ITweak participant, SystemProfile system, ExecutionOptions options,
        CancellationToken token, Domain domain)
    {
        // Checked before waiting on the gate so wrong input fails without taking the lease.
        RequireParticipant(participant, domain);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(options);
        // The id is captured so the check after the lease can detect metadata that changed while
        // waiting.
        var tweakId = participant.Metadata.Id;
        token.ThrowIfCancellationRequested();
        var lease = await _operationGate.AcquireAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            // Repeated under the lease because the participant may have changed during the wait.
            RequireParticipant(participant, domain);
            if (participant.Metadata.Id != tweakId)
                throw new InvalidDataException(
                    "The selected process policy changed while waiting for its operation lease.");
            // The engine receives a one-element list, so the report covers only this participant.
            var report = await _transactions.ExecuteAsync(
                [participant], system, options, token).ConfigureAwait(false);
            var expected = JsonSerializer.Serialize(report);
            // finalReport and the saved object are separate deserialized copies of the same text,
            // so nothing the store does to its argument reaches the returned report.
            var finalReport = JsonSerializer.Deserialize<TransactionReport>(expected)
                ?? throw new InvalidDataException("The process transaction report is missing.");
            try
            {
                // CancellationToken.None is used from here on because the change has already been
                // made, and publication or rollback must finish even if the caller cancels.
                await _transactionReports.SaveAsync(
                    JsonSerializer.Deserialize<TransactionReport>(expected)!,
                    CancellationToken.None).ConfigureAwait(false);
                var durable = await _transactionReports.LoadAsync(
                    finalReport.TransactionId, CancellationToken.None).ConfigureAwait(false);
                // A missing stored report serializes as "null" and fails this comparison, which
                // sends control to the rollback path.
                if (JsonSerializer.Serialize(durable) != expected)
                    throw new InvalidDataException(
                        "The published process transaction report differs from its exact outcome.");
                // The outcome is marked published, with no restore attempted.
                return new GameModeProcessPolicyApplyOutcome(finalReport, true, null, false);
            }
            catch
            {
                // A change whose report cannot be published is rolled back below.
            }

            // More than one execution with this id makes SingleOrDefault throw, which propagates
            // after the lease is released.
            var backup = finalReport.Tweaks.SingleOrDefault(
                execution => execution.TweakId == participant.Metadata.Id)?.Backup;
            // A failed transaction or a missing backup leaves nothing to roll back, so the
            // unpublished report is returned without a restore.
            if (finalReport.Status is not TransactionStatus.Succeeded || backup is null)
                return new GameModeProcessPolicyApplyOutcome(
                    finalReport, false, null, false);

            // The rollback uses the compare-before-restore properties from
            // GeneralSafeActionPolicy, the same ones the explicit restore path uses.
            var restore = await _restores.RestoreAsync(
                participant, system, backup, CancellationToken.None,
                GeneralSafeActionPolicy.CreateCompareBeforeRestoreProperties()).ConfigureAwait(false);
            var result = await PersistRestoreAsync(restore).ConfigureAwait(false);
            return new GameModeProcessPolicyApplyOutcome(
                finalReport, false, result.Restore, result.ReportPersisted);
        }
        finally
        {
            // Releases the lease on every exit, including exceptions thrown by the engines.
            if (lease is not null) await lease.DisposeAsync();
        }
    }

    public ValueTask<GameModeProcessPolicyRestoreOutcome> RestoreAsync(
        ITweak participant, SystemProfile system, BackupReference original,
        CancellationToken token) => RestoreCoreAsync(
            participant, system, original, token, Domain.Process);

    public ValueTask<GameModeProcessPolicyRestoreOutcome> RestoreCreationAsync(
        ITweak participant, SystemProfile system, BackupReference original,
        CancellationToken token) => RestoreCoreAsync(
            participant, system, original, token, Domain.PowerCreation);

    public ValueTask<GameModeProcessPolicyRestoreOutcome> RestoreEditsAsync(
        ITweak participant, SystemProfile system, BackupReference original,
        CancellationToken token) => RestoreCoreAsync(
            participant, system, original, token, Domain.PowerEdits);

    public ValueTask<GameModeProcessPolicyRestoreOutcome> RestoreSelectionAsync(
        ITweak participant, SystemProfile system, BackupReference original,
        CancellationToken token) => RestoreCoreAsync(
            participant, system, original, token, Domain.PowerSelection);

    /// <summary>
    /// The backup's TweakId must equal the participant's id both before and after the lease is
    /// acquired.
    /// </summary>
    private async ValueTask<GameModeProcessPolicyRestoreOutcome> RestoreCoreAsync(
        ITweak participant, SystemProfile system, BackupReference original,
        CancellationToken token, Domain domain)
    {
        RequireParticipant(participant, domain);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(original);
        if (original.TweakId != participant.Metadata.Id)
            throw new InvalidDataException("The process original belongs to another policy.");
        token.ThrowIfCancellationRequested();
        // The lease stays held until the restore report has been persisted.
        await using var lease = await _operationGate.AcquireAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        RequireParticipant(participant, domain);
        if (participant.Metadata.Id != original.TweakId)
            throw new InvalidDataException(
                "The selected restore policy changed while waiting for its operation lease.");
        // Cancellation is not passed on, so a restore that has started is not abandoned partway.
        var report = await _restores.RestoreAsync(
            participant, system, original, CancellationToken.None,
            GeneralSafeActionPolicy.CreateCompareBeforeRestoreProperties())
            .ConfigureAwait(false);
        return await PersistRestoreAsync(report).ConfigureAwait(false);
    }

    /// <summary>
    /// Freezes the report as a deserialized copy and returns that copy whether or not publication
    /// worked. Any failure in saving, loading or comparing gives false instead of an exception.
    /// Only a null deserialization throws.
    /// </summary>
    private async ValueTask<GameModeProcessPolicyRestoreOutcome> PersistRestoreAsync(
        TweakRestoreReport report)
    {
        var expected = JsonSerializer.Serialize(report);
        var frozen = JsonSerializer.Deserialize<TweakRestoreReport>(expected)
            ?? throw new InvalidDataException("The process restore report is missing.");
        try
        {
            await _restoreReports.SaveAsync(frozen, CancellationToken.None).ConfigureAwait(false);
            var durable = await _restoreReports.LoadAsync(frozen.RestoreTransactionId,
                CancellationToken.None).ConfigureAwait(false);
            if (JsonSerializer.Serialize(durable) != expected)
                throw new InvalidDataException(
                    "The published process restore report differs from its exact outcome.");
            return new GameModeProcessPolicyRestoreOutcome(frozen, true);
        }
        catch
        {
            return new GameModeProcessPolicyRestoreOutcome(frozen, false);
        }
    }
}
