/*
 * Drives one benchmark experiment through a fixed sequence of stages and persists an immutable
 * state record after every step. StartAsync creates the record in CollectingBaseline. Baseline
 * samples lead to ReadyToApplyCandidate, applying the candidate leads to CollectingCandidate, and
 * candidate samples lead to ReadyToRestoreBaseline. From there, restoring the baseline leads to
 * ReadyToFinalize and then Completed. Every later call loads the current record from the store,
 * checks its stage, builds a changed copy with a `with` expression, then validates and saves it.
 * MarkRecoveryRequiredAsync moves a workflow whose candidate is applied but whose baseline is not
 * restored into RecoveryRequired, and baseline restoration can begin again from that stage.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Molds.Core.Contracts;

namespace Molds.Application.Experiments;

public sealed class ExperimentWorkflowCoordinator
{
    /// <summary>
    /// The store holds all workflow state; the coordinator keeps none between calls, so each
    /// operation starts by reloading.
    /// </summary>
    private readonly IExperimentWorkflowStateStore _store;
    private readonly IClock _clock;

    public ExperimentWorkflowCoordinator(IExperimentWorkflowStateStore store,
                                         IClock? clock = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Every timestamp comes from this clock, so a clock passed to the constructor decides all
        // CreatedAtUtc and UpdatedAtUtc values.
        _clock = clock ?? SystemClock.Instance;
    }

    public async ValueTask<ExperimentWorkflowState> StartAsync(System.Guid sessionId,
                                                               string experimentId,
                                                               string baselineVariantId,
                                                               string candidateVariantId,
                                                               int requiredSamplesPerVariant,
                                                               System.Threading.CancellationToken cancellationToken)
    {
        if (sessionId == System.Guid.Empty)
            throw new ArgumentException("The benchmark session ID is required.", nameof(sessionId));

        ArgumentException.ThrowIfNullOrWhiteSpace(experimentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(baselineVariantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidateVariantId);

        if (requiredSamplesPerVariant <= 0)
            throw new ArgumentOutOfRangeException(nameof(requiredSamplesPerVariant),
                                                  "At least one sample per variant is required.");

        // The clock is read once so that CreatedAtUtc and UpdatedAtUtc start out identical.
        var now = _clock.UtcNow;
        // BaselineRestored starts true because no candidate has been applied yet, and
        // MarkRecoveryRequiredAsync refuses to act while it is true.
        var state = new ExperimentWorkflowState
        {
            WorkflowId = System.Guid.NewGuid(),
            SessionId = sessionId,
            ExperimentId = experimentId,
            BaselineVariantId = baselineVariantId,
            CandidateVariantId = candidateVariantId,
            RequiredSamplesPerVariant = requiredSamplesPerVariant,
            BaselineSamples = 0,
            CandidateSamples = 0,
            Stage = ExperimentWorkflowStage.CollectingBaseline,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            BaselineRestored = true
        };

        // The record's own checks run before the first save, the same way PersistAsync does for
        // every later step.
        state.Validate();
        await _store.SaveAsync(state, cancellationToken);
        return state;
    }

    public async ValueTask<ExperimentWorkflowState> RecordSampleAsync(System.Guid workflowId,
                                                                       string variantId,
                                                                       System.Threading.CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(variantId);
        var state = await RequireAsync(workflowId, cancellationToken);
        ExperimentWorkflowState next;

        // Matching ignores case. If the baseline and candidate IDs differ only by case, this
        // branch always wins and the candidate branch is never reached.
        if (string.Equals(variantId, state.BaselineVariantId, StringComparison.OrdinalIgnoreCase))
        {
            if (state.Stage != ExperimentWorkflowStage.CollectingBaseline)
                throw InvalidTransition(state, "record another baseline sample");

            // For example, with 3 required and 2 recorded, this gives 3 and switches the stage to
            // ReadyToApplyCandidate. A fourth baseline sample is then rejected by the stage check
            // above, so the cap is only a guard.
            var samples = Math.Min(state.BaselineSamples + 1, state.RequiredSamplesPerVariant);
            next = state with
            {
                BaselineSamples = samples,
                Stage = samples == state.RequiredSamplesPerVariant
                    ? ExperimentWorkflowStage.ReadyToApplyCandidate
                    : ExperimentWorkflowStage.CollectingBaseline,
                UpdatedAtUtc = _clock.UtcNow
            };
        }
        else if (string.Equals(variantId, state.CandidateVariantId, StringComparison.OrdinalIgnoreCase))
        {
            // The transaction ID is set only by RecordCandidateAppliedAsync, so a candidate sample
            // is counted only after the candidate has been recorded as applied.
            if (state.Stage != ExperimentWorkflowStage.CollectingCandidate || state.CandidateTransactionId is null)
                throw InvalidTransition(state, "record a candidate sample");

            var samples = Math.Min(state.CandidateSamples + 1, state.RequiredSamplesPerVariant);
            next = state with
            {
                CandidateSamples = samples,
                Stage = samples == state.RequiredSamplesPerVariant
                    ? ExperimentWorkflowStage.ReadyToRestoreBaseline
                    : ExperimentWorkflowStage.CollectingCandidate,
                UpdatedAtUtc = _clock.UtcNow
            };
        }
        else
        {
            // Any ID that matches neither variant is rejected before anything is saved.
            throw new ArgumentException("The sample variant does not belong to this workflow.", nameof(variantId));
        }

        return await PersistAsync(next, cancellationToken);
    }

    public async ValueTask<ExperimentWorkflowState> RecordCandidateAppliedAsync(System.Guid workflowId,
                                                                                System.Guid transactionId,
                                                                                System.Threading.CancellationToken cancellationToken)
    {
        if (transactionId == System.Guid.Empty)
            throw new ArgumentException("The candidate transaction ID is required.", nameof(transactionId));

        var state = await RequireAsync(workflowId, cancellationToken);
        // Checking the count as well as the stage means a candidate cannot be applied until all
        // baseline samples have been counted.
        if (state.Stage != ExperimentWorkflowStage.ReadyToApplyCandidate ||
            state.BaselineSamples != state.RequiredSamplesPerVariant)
        {
            throw InvalidTransition(state, "mark the candidate as applied");
        }

        // Setting BaselineRestored to false records that the candidate is now in effect, and it is
        // what allows MarkRecoveryRequiredAsync to act.
        return await PersistAsync(state with
        {
            CandidateTransactionId = transactionId,
            BaselineRestored = false,
            Stage = ExperimentWorkflowStage.CollectingCandidate,
            UpdatedAtUtc = _clock.UtcNow
        }, cancellationToken);
    }

    public async ValueTask<ExperimentWorkflowState> BeginBaselineRestoreAsync(System.Guid workflowId,
                                                                               System.Threading.CancellationToken cancellationToken)
    {
        var state = await RequireAsync(workflowId, cancellationToken);
        // RecoveryRequired is accepted here so that a workflow that hit an error can retry
        // restoring the baseline.
        if (state.Stage is not (ExperimentWorkflowStage.ReadyToRestoreBaseline or ExperimentWorkflowStage.RecoveryRequired))
            throw InvalidTransition(state, "begin baseline restoration");

        return await PersistAsync(state with
        {
            Stage = ExperimentWorkflowStage.RestoringBaseline,
            UpdatedAtUtc = _clock.UtcNow
        }, cancellationToken);
    }

    public async ValueTask<ExperimentWorkflowState> RecordBaselineRestoredAsync(System.Guid workflowId,
                                                                                System.Threading.CancellationToken cancellationToken)
    {
        var state = await RequireAsync(workflowId, cancellationToken);
        if (state.Stage != ExperimentWorkflowStage.RestoringBaseline)
            throw InvalidTransition(state, "confirm baseline restoration");

        // A successful restore clears any error left by an earlier recovery.
        return await PersistAsync(state with
        {
            BaselineRestored = true,
            Stage = ExperimentWorkflowStage.ReadyToFinalize,
            LastError = null,
            UpdatedAtUtc = _clock.UtcNow
        }, cancellationToken);
    }

    public async ValueTask<ExperimentWorkflowState> CompleteAsync(System.Guid workflowId,
                                                                 string finalReportPath,
                                                                 string recommendation,
                                                                 System.Threading.CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(finalReportPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(recommendation);

        var state = await RequireAsync(workflowId, cancellationToken);
        // BaselineRestored is checked as well, so no workflow completes while the candidate is
        // still marked as in effect.
        if (state.Stage != ExperimentWorkflowStage.ReadyToFinalize || !state.BaselineRestored)
            throw InvalidTransition(state, "complete the workflow");

        // GetFullPath resolves a relative path against the process's current directory, so the
        // stored report path is absolute. It throws for paths the platform considers invalid.
        return await PersistAsync(state with
        {
            FinalReportPath = System.IO.Path.GetFullPath(finalReportPath),
            Recommendation = recommendation,
            Stage = ExperimentWorkflowStage.Completed,
            UpdatedAtUtc = _clock.UtcNow
        }, cancellationToken);
    }

    public async ValueTask<ExperimentWorkflowState> MarkRecoveryRequiredAsync(System.Guid workflowId,
                                                                               string error,
                                                                               System.Threading.CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(error);
        var state = await RequireAsync(workflowId, cancellationToken);
        // This works in any stage between applying the candidate and confirming the restore,
        // including RecoveryRequired itself, where it just replaces LastError. It is rejected once
        // RecordBaselineRestoredAsync has set BaselineRestored back to true.
        if (state.CandidateTransactionId is null || state.BaselineRestored)
            throw InvalidTransition(state, "mark recovery as required");

        return await PersistAsync(state with
        {
            Stage = ExperimentWorkflowStage.RecoveryRequired,
            LastError = error,
            UpdatedAtUtc = _clock.UtcNow
        }, cancellationToken);
    }

    /// <summary>
    /// Loads the workflow for every public operation. An empty ID is rejected before the store is
    /// called, and a null result from the store becomes KeyNotFoundException.
    /// </summary>
    private async ValueTask<ExperimentWorkflowState> RequireAsync(System.Guid workflowId,
                                                                  System.Threading.CancellationToken cancellationToken)
    {
        if (workflowId == System.Guid.Empty)
            throw new ArgumentException("The workflow ID is required.", nameof(workflowId));

        return await _store.LoadAsync(workflowId, cancellationToken) ??
               throw new KeyNotFoundException("The experiment workflow was not found.");
    }

    /// <summary>
    /// Returns the same instance it saved, so callers get exactly what was written to the store.
    /// </summary>
    private async ValueTask<ExperimentWorkflowState> PersistAsync(ExperimentWorkflowState state,
                                                                 System.Threading.CancellationToken cancellationToken)
    {
        state.Validate();
        await _store.SaveAsync(state, cancellationToken);
        return state;
    }

    /// <summary>
    /// Only builds the exception, and each caller throws it. The message names the attempted
    /// operation and the current stage.
    /// </summary>
    private static InvalidOperationException InvalidTransition(ExperimentWorkflowState state, string operation)
        => new($"Cannot {operation} while the workflow is in stage {state.Stage}.");
}
