/*
 * Restores one tweak by running its rollback against a backup that the backup store loads and
 * verifies, then reports the outcome as a TweakRestoreReport. Each call gets a fresh restore
 * transaction ID and takes its start and finish times from the injected clock. When an evidence
 * coordinator is supplied and the tweak supports resource-mutation evidence, the rollback context
 * carries a ResourceMutationExecutionScope. Outcomes other than an identity mismatch or requested
 * cancellation write one Rollback step record to the journal, and a failed journal write is
 * ignored.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Execution;

/// <summary>
/// Restores one tweak only after its pre-state backup has been loaded
/// and verified by the backup store.
/// </summary>
public sealed class TweakRestoreEngine
{
    private readonly IBackupStore _backupStore;
    private readonly IExecutionJournal _journal;
    private readonly IClock _clock;
    /// <summary>
    /// When null, no mutation scope is attached to the rollback context.
    /// </summary>
    private readonly ResourceMutationEvidenceCoordinator? _resourceEvidence;

    /// <summary>
    /// Only the backup store is mandatory. The journal and clock fall back to
    /// NullExecutionJournal.Instance and SystemClock.Instance.
    /// </summary>
    public TweakRestoreEngine(
        IBackupStore backupStore,
        IExecutionJournal? journal = null,
        IClock? clock = null,
        ResourceMutationEvidenceCoordinator? resourceEvidence = null)
    {
        _backupStore = backupStore ?? throw new ArgumentNullException(nameof(backupStore));
        _journal = journal ?? NullExecutionJournal.Instance;
        _clock = clock ?? SystemClock.Instance;
        _resourceEvidence = resourceEvidence;
    }

    public async ValueTask<TweakRestoreReport> RestoreAsync(
        ITweak tweak,
        SystemProfile system,
        BackupReference reference,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string>? properties = null)
    {
        ArgumentNullException.ThrowIfNull(tweak);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(reference);

        // This ID is separate from the backup's source transaction, and the report carries both.
        var restoreTransactionId = Guid.NewGuid();
        var startedAt = _clock.UtcNow;

        // The IDs are compared ordinally. A mismatch returns Rejected without loading the backup
        // or writing to the journal.
        if (!string.Equals(tweak.Metadata.Id, reference.TweakId, StringComparison.Ordinal))
        {
            return BuildReport(
                restoreTransactionId,
                reference.TransactionId,
                tweak.Metadata.Id,
                startedAt,
                RestoreStatus.Rejected,
                "The selected tweak does not match the backup identity.");
        }

        try
        {
            // The token is honoured only up to loading and verifying the backup. The rollback
            // itself receives CancellationToken.None, so once it starts it cannot be cancelled
            // through this token.
            cancellationToken.ThrowIfCancellationRequested();
            // The same snapshot object goes to the mutation scope and to RollbackAsync.
            var backup = ResourceMutationExecutionScope.Snapshot(
                await _backupStore.LoadAndVerifyAsync(reference, cancellationToken));
            // Missing properties become an empty dictionary that compares keys ordinally.
            var context = new TweakExecutionContext(
                restoreTransactionId,
                startedAt,
                system,
                properties ?? new Dictionary<string, string>(StringComparer.Ordinal));
            if (_resourceEvidence is not null &&
                tweak is IResourceMutationEvidenceParticipant
                {
                    SupportsResourceMutationEvidence: true
                })
            {
                context = context with
                {
                    ResourceMutations = new ResourceMutationExecutionScope(
                        _resourceEvidence,
                        tweak,
                        reference,
                        backup,
                        _clock)
                };
            }

            var result = await tweak.RollbackAsync(
                context,
                backup,
                CancellationToken.None).ConfigureAwait(false);
            // A null result, or one claiming both success and blocked-before-mutation, is treated
            // as a failure.
            if (result is null ||
                result is { Success: true, BlockedBeforeMutation: true })
            {
                result = OperationResult.Fail(
                    "Restore returned an invalid outcome; recovery is not confirmed.");
            }
            // Success maps to Succeeded. A non-success result blocked before mutation maps to
            // Skipped in the journal and Rejected in the report. Anything else is Failed.
            var outcome = result.Success
                ? StepOutcome.Succeeded
                : result.BlockedBeforeMutation
                    ? StepOutcome.Skipped
                    : StepOutcome.Failed;
            var status = result.Success
                ? RestoreStatus.Succeeded
                : result.BlockedBeforeMutation
                    ? RestoreStatus.Rejected
                    : RestoreStatus.Failed;
            await TryRecordAsync(restoreTransactionId, tweak.Metadata.Id, outcome, result.Message)
                .ConfigureAwait(false);
            return BuildReport(
                restoreTransactionId,
                reference.TransactionId,
                tweak.Metadata.Id,
                startedAt,
                status,
                result.Message);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is surfaced in the report without writing to the recovery journal.
            return BuildReport(
                restoreTransactionId,
                reference.TransactionId,
                tweak.Metadata.Id,
                startedAt,
                RestoreStatus.Failed,
                "The restore operation was cancelled.");
        }
        catch (Exception exception)
        {
            // Never publish raw exception messages: store paths stay project-agnostic.
            var publicMessage = $"Restore failed ({exception.GetType().Name}).";
            // An OperationCanceledException that this token did not request also lands here and is
            // journaled as a failure.
            await TryRecordAsync(
                restoreTransactionId,
                tweak.Metadata.Id,
                StepOutcome.Failed,
                publicMessage).ConfigureAwait(false);
            return BuildReport(
                restoreTransactionId,
                reference.TransactionId,
                tweak.Metadata.Id,
                startedAt,
                RestoreStatus.Failed,
                publicMessage);
        }
    }

    /// <summary>
    /// Writes a Rollback StepRecord stamped at write time with CancellationToken.None. Any
    /// exception is swallowed, so RestoreAsync continues and still builds its report when the
    /// journal write fails.
    /// </summary>
    private async ValueTask TryRecordAsync(
        Guid transactionId,
        string tweakId,
        StepOutcome outcome,
        string? message)
    {
        try
        {
            await _journal.WriteAsync(
                new StepRecord(transactionId, tweakId, StepStage.Rollback, outcome, message, _clock.UtcNow),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Recording recovery telemetry must never obscure the restore result.
        }
    }

    /// <summary>
    /// FinishedAtUtc is read from the clock when the report is built, so it comes after any journal
    /// write.
    /// </summary>
    private TweakRestoreReport BuildReport(
        Guid restoreTransactionId,
        Guid sourceTransactionId,
        string tweakId,
        DateTimeOffset startedAt,
        RestoreStatus status,
        string? message)
        => new()
        {
            RestoreTransactionId = restoreTransactionId,
            SourceTransactionId = sourceTransactionId,
            TweakId = tweakId,
            Status = status,
            StartedAtUtc = startedAt,
            FinishedAtUtc = _clock.UtcNow,
            Message = message
        };
}
