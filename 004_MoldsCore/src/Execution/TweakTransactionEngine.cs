/*
 * Runs a batch of tweaks as one transaction. Every tweak is first admitted through the policy gate
 * and an optional authorizer; the tweaks are then detected, backed up, applied and verified one
 * after another. Any failure, exception or cancellation after the first apply has started restores
 * the started tweaks newest-first from backups that are verified again. Per-tweak progress is kept
 * in private RuntimeState objects that feed the final TransactionReport, and each step is written
 * both to the journal and to an in-memory timeline that the report returns. Journal writes during
 * normal progress honour cancellation and can abort the run, while writes during recovery ignore
 * their own failures.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Execution;

/// <summary>
/// Executes a deterministic three-phase tweak transaction.
///
/// Apply means this tweak's own mutation. Verify confirms that mutation. Rollback means this
/// tweak's verified restoration path. Journal entries are audit evidence only and are never
/// used as source files for restoration.
/// </summary>
public sealed class TweakTransactionEngine
{
    /// <summary>
    /// Journal and timeline id used for steps that belong to the whole transaction, namely the
    /// empty-selection refusal and the commit, in place of a tweak id.
    /// </summary>
    private const string TransactionEntryId = "transaction";

    /// <summary>
    /// The only required dependency. Each original is saved here before apply and loaded and
    /// verified again on every rollback.
    /// </summary>
    private readonly IBackupStore _backupStore;
    private readonly IExecutionJournal _journal;
    private readonly IClock _clock;
    /// <summary>
    /// Optional. When it is null, no tweak gets a scoped mutation context,
    /// LoadResourceEvidenceForReviewAsync throws, and TweakPolicy.Evaluate is told that durable
    /// evidence is unavailable.
    /// </summary>
    private readonly ResourceMutationEvidenceCoordinator? _resourceEvidence;
    /// <summary>
    /// Optional second gate consulted after the policy. When it is null, only TweakPolicy decides
    /// admission.
    /// </summary>
    private readonly ITweakExecutionAuthorizer? _authorizer;

    /// <summary>
    /// The journal and clock fall back to shared null and system instances, so a caller can pass
    /// just a backup store.
    /// </summary>
    public TweakTransactionEngine(
        IBackupStore backupStore,
        IExecutionJournal? journal = null,
        IClock? clock = null,
        ResourceMutationEvidenceCoordinator? resourceEvidence = null,
        ITweakExecutionAuthorizer? authorizer = null)
    {
        _backupStore = backupStore ?? throw new ArgumentNullException(nameof(backupStore));
        _journal = journal ?? NullExecutionJournal.Instance;
        _clock = clock ?? SystemClock.Instance;
        _resourceEvidence = resourceEvidence;
        _authorizer = authorizer;
    }

    /// <summary>
    /// Loads the latest durable local resource evidence for assisted review.
    ///
    /// If dispatch certainty is indeterminate before or after loading, the review remains blocked.
    /// </summary>
    public async ValueTask<ResourceMutationEvidenceView?> LoadResourceEvidenceForReviewAsync(
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var evidence = _resourceEvidence
            ?? throw new InvalidOperationException("Durable resource evidence is unavailable for review.");
        // The flag is read again after the await, so a dispatch that became uncertain while the
        // load ran still blocks the review and the loaded view is discarded.
        if (evidence.HasIndeterminateDispatch)
            throw new InvalidOperationException(
                "Resource evidence dispatch remains uncertain; review is required.");
        // The result is nullable and is handed back unchanged, so a caller must handle the case
        // where no evidence is stored.
        var view = await evidence.TryLoadLatestAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (evidence.HasIndeterminateDispatch)
            throw new InvalidOperationException(
                "Resource evidence dispatch remains uncertain; review is required.");
        return view;
    }

    /// <summary>
    /// Runs the selected tweaks as one transaction. Every tweak first passes the policy gate and,
    /// when an authorizer was given, its authorization; a refusal of any tweak rejects the whole
    /// transaction before anything is detected or changed. Each tweak is then detected; an
    /// applicable one has its backup captured, saved and re-verified before it is applied and
    /// verified. A failure, exception or cancellation after the first mutation restores every
    /// mutated tweak in reverse order from its verified backup. DryRun detects only.
    /// </summary>
    public async ValueTask<TransactionReport> ExecuteAsync(
        IReadOnlyCollection<ITweak> tweaks,
        SystemProfile system,
        ExecutionOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tweaks);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(options);

        // A fresh id for each call groups every journal entry, backup save and report of this run.
        var transactionId = Guid.NewGuid();
        var startedAt = _clock.UtcNow;
        // The properties are copied so a caller changing its dictionary later cannot alter what
        // the tweaks of this transaction read.
        var context = new TweakExecutionContext(
            transactionId,
            startedAt,
            system,
            new Dictionary<string, string>(options.Properties, StringComparer.Ordinal));
        // One state per selected tweak, kept in the caller's enumeration order. This runs before
        // the try block, so a null tweak makes RuntimeState throw straight to the caller before
        // anything is journalled.
        var states = tweaks.Select(tweak => new RuntimeState(tweak)).ToList();
        var timeline = new List<StepRecord>();
        // Holds only tweaks whose apply has started, in application order, so walking it backwards
        // undoes the latest change first.
        var rollbackStack = new List<RuntimeState>();

        try
        {
            // An empty selection is Rejected rather than NoChangesRequired, so a caller can tell
            // "nothing chosen" from "nothing to do".
            if (states.Count == 0)
            {
                await RecordAsync(transactionId, TransactionEntryId, StepStage.Policy, StepOutcome.Blocked,
                    "No tweak was selected.", timeline, cancellationToken);
                return BuildReport(transactionId, startedAt, TransactionStatus.Rejected,
                    "No tweak was selected. No changes were applied.", states, timeline);
            }

            // Policy and authorization are settled for every tweak before any of them is touched.
            var rejected = false;
            // The loop does not stop at the first refusal, so the journal and report list every
            // refusal at once. For example, with three tweaks where the second and third are
            // refused, there is one Succeeded and two Blocked policy entries, and the summary
            // joins both reasons.
            foreach (var state in states)
            {
                var refusal = Admit(state.Tweak, context, options);
                if (refusal is not null)
                {
                    rejected = true;
                    state.Block(refusal);
                    await RecordAsync(transactionId, state.Tweak.Metadata.Id, StepStage.Policy, StepOutcome.Blocked,
                        refusal, timeline, cancellationToken);
                    continue;
                }
                await RecordAsync(transactionId, state.Tweak.Metadata.Id, StepStage.Policy, StepOutcome.Succeeded,
                    "Policy approved.", timeline, cancellationToken);
            }
            if (rejected)
            {
                // Admitted tweaks keep their Pending outcomes, which ToResult reports as Skipped.
                // No backup exists yet, so no rollback is involved.
                return BuildReport(transactionId, startedAt, TransactionStatus.Rejected,
                    "The transaction was refused before any change: " +
                    string.Join(" ", states.Where(state => state.ApplyOutcome == StepOutcome.Blocked)
                        .Select(state => state.Message)) + " No changes were applied.",
                    states, timeline);
            }

            var applied = 0;
            foreach (var state in states)
            {
                // Cancellation is checked between tweaks. The exception is handled by the
                // cancellation catch, which rolls back whatever is already on the stack.
                cancellationToken.ThrowIfCancellationRequested();
                var tweak = state.Tweak;
                var id = tweak.Metadata.Id;

                // A null detection becomes Blocked instead of crashing, so a misbehaving tweak
                // stops the run through the normal rollback path.
                var detection = await tweak.DetectAsync(context, cancellationToken)
                    ?? TweakDetection.Blocked("Detection returned no result.");
                state.SetDetection(detection);
                // Only Blocked stops the transaction and rolls back earlier tweaks; any other
                // non-applicable result is merely skipped.
                if (detection.Applicability == Applicability.Blocked)
                {
                    await RecordAsync(transactionId, id, StepStage.Detection, StepOutcome.Blocked,
                        detection.Message, timeline, cancellationToken);
                    return await RollBackAndReportAsync(transactionId, startedAt, context, states, rollbackStack,
                        timeline, false, $"{tweak.Metadata.Name} is blocked: {detection.Message}");
                }
                await RecordAsync(transactionId, id, StepStage.Detection,
                    detection.Applicability == Applicability.Applicable ? StepOutcome.Succeeded : StepOutcome.Skipped,
                    detection.Message, timeline, cancellationToken);
                // Non-applicable tweaks were already marked Skipped by SetDetection and never
                // reach the rollback stack.
                if (detection.Applicability != Applicability.Applicable)
                {
                    continue;
                }

                // Any mode other than Apply behaves as a dry run: no backup is taken and nothing
                // is changed.
                if (options.Mode != ExecutionMode.Apply)
                {
                    state.SkipMutation("Dry run: " + detection.Message);
                    await RecordAsync(transactionId, id, StepStage.Apply, StepOutcome.Skipped,
                        "Dry run; no change was made.", timeline, cancellationToken);
                    continue;
                }

                // The backup is captured from the detection, saved, and read back through
                // verification; only the verified copy is kept as the original to restore.
                BackupReference reference;
                BackupArtifact original;
                try
                {
                    // A backup whose TweakId differs from this tweak's id is refused, so it is
                    // never stored or restored under the wrong tweak.
                    var captured = await tweak.CaptureBackupAsync(context, detection, cancellationToken)
                        ?? throw new InvalidDataException("The backup is missing.");
                    if (!string.Equals(captured.TweakId, id, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("The backup belongs to another tweak.");
                    }
                    // Both the captured copy and the reloaded copy pass through Snapshot before
                    // SameArtifact compares them.
                    var snapshot = ResourceMutationExecutionScope.Snapshot(captured);
                    reference = await _backupStore.SaveAsync(transactionId, snapshot, cancellationToken);
                    original = ResourceMutationExecutionScope.Snapshot(
                        await _backupStore.LoadAndVerifyAsync(reference, cancellationToken));
                    if (!ResourceMutationExecutionScope.SameArtifact(snapshot, original))
                    {
                        throw new InvalidDataException("The saved backup differs from the captured state.");
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Cancellation is excluded from this catch so that it reaches the outer
                    // cancellation handler. Any other error is reduced to its type name.
                    var message = SafeFailure("The backup could not be saved and verified", exception);
                    // This tweak never started apply and is not on the stack, so only the earlier
                    // tweaks are rolled back. The tolerant recorder is used so that a journal
                    // error cannot prevent that rollback.
                    state.FailBeforeApply(message);
                    await TryRecordDuringRecoveryAsync(transactionId, id, StepStage.Backup, StepOutcome.Failed,
                        message, timeline);
                    return await RollBackAndReportAsync(transactionId, startedAt, context, states, rollbackStack,
                        timeline, false, $"{tweak.Metadata.Name}: {message}");
                }
                // The verified reload is kept, not the captured object; rollback later checks
                // against this copy.
                state.SetBackup(reference, original);
                await RecordAsync(transactionId, id, StepStage.Backup, StepOutcome.Succeeded,
                    "Backup saved and verified.", timeline, cancellationToken);

                var tweakContext = context;
                // A scope is created only when a coordinator exists and the tweak opts in.
                // Otherwise the tweak receives the shared context unchanged.
                if (_resourceEvidence is not null &&
                    tweak is IResourceMutationEvidenceParticipant { SupportsResourceMutationEvidence: true })
                {
                    // The with expression copies the context for this tweak alone, so one tweak's
                    // scope never leaks into another tweak's context.
                    tweakContext = context with
                    {
                        ResourceMutations = new ResourceMutationExecutionScope(
                            _resourceEvidence, tweak, reference, original, _clock)
                    };
                }
                // Saved so that rollback calls the tweak with the same scoped context it was
                // applied with.
                state.ExecutionContext = tweakContext;

                cancellationToken.ThrowIfCancellationRequested();
                // From here the tweak may have changed state, so it is on the rollback stack even
                // when apply fails part way.
                state.MarkApplyStarted();
                rollbackStack.Add(state);
                OperationResult apply;
                try
                {
                    apply = await tweak.ApplyAsync(tweakContext, detection, cancellationToken);
                    // Success combined with BlockedBeforeMutation is contradictory. It is turned
                    // into a failure, which keeps the tweak on the stack and forces a rollback.
                    if (apply is null || (apply.Success && apply.BlockedBeforeMutation))
                    {
                        apply = OperationResult.Fail("Apply returned an invalid outcome.");
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Cancellation is not caught here. It propagates with this tweak already on
                    // the stack, so the tweak is still rolled back.
                    apply = OperationResult.Fail(SafeFailure("Apply threw an exception", exception));
                }

                // A refusal before mutation is trusted only while no resource evidence was
                // dispatched for this tweak; otherwise it is restored like any failed apply.
                if (apply.BlockedBeforeMutation &&
                    (tweakContext.ResourceMutations as ResourceMutationExecutionScope)?.HasDispatchedOrUncertainEvidence != true)
                {
                    // Nothing of this tweak needs restoring, though earlier tweaks still do. If
                    // the stack is now empty, the report becomes FailedBeforeMutation.
                    rollbackStack.Remove(state);
                    state.SetBlockedBeforeMutation(apply.Message);
                    await TryRecordDuringRecoveryAsync(transactionId, id, StepStage.Apply, StepOutcome.Blocked,
                        apply.Message, timeline);
                    return await RollBackAndReportAsync(transactionId, startedAt, context, states, rollbackStack,
                        timeline, false, $"{tweak.Metadata.Name} was blocked before any change: {apply.Message}");
                }

                // On failure the tweak stays on the stack, so its own partial change is restored
                // together with the earlier ones.
                state.SetApply(apply);
                if (!apply.Success)
                {
                    await TryRecordDuringRecoveryAsync(transactionId, id, StepStage.Apply, StepOutcome.Failed,
                        apply.Message, timeline);
                    return await RollBackAndReportAsync(transactionId, startedAt, context, states, rollbackStack,
                        timeline, false, $"{tweak.Metadata.Name} could not be applied: {apply.Message}");
                }
                // RecordAsync throws on journal errors. Such an error lands in the general catch,
                // which still rolls back this tweak and the ones before it.
                await RecordAsync(transactionId, id, StepStage.Apply, StepOutcome.Succeeded,
                    apply.Message, timeline, cancellationToken);

                OperationResult verification;
                try
                {
                    // A null verification counts as a failure, exactly like a failed check.
                    verification = await tweak.VerifyAsync(tweakContext, detection, cancellationToken)
                        ?? OperationResult.Fail("Verification returned no result.");
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    verification = OperationResult.Fail(SafeFailure("Verification threw an exception", exception));
                }
                state.SetVerification(verification);
                // A failed verification rolls back the tweak that just applied successfully, plus
                // every earlier one.
                if (!verification.Success)
                {
                    await TryRecordDuringRecoveryAsync(transactionId, id, StepStage.Verification, StepOutcome.Failed,
                        verification.Message, timeline);
                    return await RollBackAndReportAsync(transactionId, startedAt, context, states, rollbackStack,
                        timeline, false, $"{tweak.Metadata.Name} could not be verified: {verification.Message}");
                }
                await RecordAsync(transactionId, id, StepStage.Verification, StepOutcome.Succeeded,
                    verification.Message, timeline, cancellationToken);
                // Counts only tweaks that were both applied and verified, and the count chooses
                // the status. For example, with three selected tweaks of which two are already in
                // place and one is changed, the summary reads "1 tweak(s) applied and verified."
                applied++;
            }

            // The dry-run label takes precedence over the count, which stays 0 in that mode
            // anyway.
            var (status, summary) = options.Mode != ExecutionMode.Apply
                ? (TransactionStatus.DryRunSucceeded, "Dry run finished; no changes were made.")
                : applied == 0
                    ? (TransactionStatus.NoChangesRequired, "Every selected tweak was already in place or not applicable.")
                    : (TransactionStatus.Succeeded, $"{applied} tweak(s) applied and verified.");
            // If this commit write throws, for instance because of cancellation, the tweaks that
            // were already verified are rolled back.
            await RecordAsync(transactionId, TransactionEntryId, StepStage.Commit, StepOutcome.Succeeded,
                summary, timeline, cancellationToken);
            return BuildReport(transactionId, startedAt, status, summary, states, timeline);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Because of the when filter, an OperationCanceledException that this token did not
            // cause falls to the general catch and is reported as a stop, not as a cancellation.
            return await RollBackAndReportAsync(transactionId, startedAt, context, states, rollbackStack,
                timeline, true, "The transaction was cancelled.");
        }
        catch (Exception exception)
        {
            // Detection, journal or any other unexpected failure: whatever was mutated is restored.
            return await RollBackAndReportAsync(transactionId, startedAt, context, states, rollbackStack,
                timeline, false, SafeFailure("The transaction stopped", exception));
        }
    }

    /// <summary>
    /// Returns the reason a tweak may not run, or null when the policy gate and the authorizer
    /// (when one was given) both allow it. An authorizer that fails counts as a denial.
    /// </summary>
    private string? Admit(ITweak tweak, TweakExecutionContext context, ExecutionOptions options)
    {
        // The last argument tells the policy whether durable resource evidence is available for
        // this engine.
        var policy = TweakPolicy.Evaluate(tweak, context, options, _resourceEvidence is not null);
        if (!policy.Success)
        {
            return policy.Message;
        }
        if (_authorizer is null)
        {
            return null;
        }
        try
        {
            var authorization = _authorizer.Authorize(tweak.Metadata);
            // A null authorization, or one with IsAllowed false, is a denial. A denial with no
            // reason gets a generic text.
            return authorization is { IsAllowed: true }
                ? null
                : authorization?.Reason ?? "This control is not authorized on this PC.";
        }
        catch (Exception exception)
        {
            // A throwing authorizer denies only this tweak. Admission of the remaining tweaks
            // continues.
            return SafeFailure("Authorization could not be verified", exception);
        }
    }

    private async ValueTask<TransactionReport> RollBackAndReportAsync(
        Guid transactionId,
        DateTimeOffset startedAt,
        TweakExecutionContext context,
        List<RuntimeState> allStates,
        List<RuntimeState> rollbackStack,
        List<StepRecord> timeline,
        bool wasCancelled,
        string reason)
    {
        // Reached when no apply has started, for example after a backup failure on the first
        // tweak. The reason is suffixed and no restore runs.
        if (rollbackStack.Count == 0)
        {
            return BuildReport(
                transactionId,
                startedAt,
                TransactionStatus.FailedBeforeMutation,
                reason + " No changes were applied.",
                allStates,
                timeline);
        }

        var rollbackComplete = true;

        // Walks the stack in reverse. With A then B applied, B is restored before A, so a later
        // change is undone before the one it may build on.
        for (var index = rollbackStack.Count - 1; index >= 0; index--)
        {
            var state = rollbackStack[index];
            OperationResult rollback;
            try
            {
                // A missing backup fails only this tweak's rollback; the loop continues with the
                // rest.
                if (state.Backup is null)
                {
                    throw new InvalidDataException(
                        "The backup reference is missing.");
                }
                // Rollback always proves the recorded backup again and compares the acquired
                // original against the exact verified artifact it restores.
                var expectedOriginal = ResourceMutationExecutionScope.Snapshot(
                    await _backupStore.LoadAndVerifyAsync(state.Backup, CancellationToken.None));
                // A missing in-memory original or a mismatch stops the restore before the tweak is
                // called, which makes the whole result RollbackIncomplete.
                if (state.OriginalArtifact is null
                    || !ResourceMutationExecutionScope.SameArtifact(
                        state.OriginalArtifact, expectedOriginal))
                {
                    throw new InvalidDataException(
                        "Rollback reload differs from the acquired original.");
                }

                // A scope is tied to the exact artifact acquired before mutation; it must match
                // the verified backup as well.
                var originalResource = state.ExecutionContext?.ResourceMutations;
                if (originalResource is not null
                    && !ResourceMutationExecutionScope.SameArtifact(
                        originalResource.OriginalArtifact, expectedOriginal))
                {
                    throw new InvalidDataException(
                        "Rollback reload differs from the acquired scoped original.");
                }
                // CancellationToken.None lets restoration finish even after the transaction was
                // cancelled.
                rollback = await state.Tweak.RollbackAsync(
                    state.ExecutionContext ?? context,
                    expectedOriginal,
                    CancellationToken.None);
                // A null result, or Success combined with BlockedBeforeMutation, is counted as a
                // failed rollback.
                if (rollback is null || (rollback.Success && rollback.BlockedBeforeMutation))
                {
                    rollback = OperationResult.Fail(
                        "Rollback returned an invalid outcome; recovery is not confirmed.");
                }
            }
            catch (Exception exception)
            {
                // This catch covers every exception, including cancellation, so one failing
                // rollback never stops the rollbacks after it.
                rollback = OperationResult.Fail(SafeFailure("Rollback threw an exception", exception));
            }

            // This overwrites the tweak's message, so the report shows the rollback message for
            // every restored tweak.
            state.SetRollback(rollback);
            // One failed rollback is enough to turn the whole transaction into RollbackIncomplete.
            rollbackComplete &= rollback.Success;

            await TryRecordDuringRecoveryAsync(
                transactionId,
                state.Tweak.Metadata.Id,
                StepStage.Rollback,
                rollback.Success ? StepOutcome.Succeeded : StepOutcome.Failed,
                rollback.Message,
                timeline);
        }

        // Cancellation only changes the label of a complete rollback; an incomplete rollback is
        // RollbackIncomplete whether or not it was cancelled.
        var status = rollbackComplete
            ? wasCancelled
                ? TransactionStatus.CancelledAndRolledBack
                : TransactionStatus.FailedAndRolledBack
            : TransactionStatus.RollbackIncomplete;

        var summary = rollbackComplete
            ? reason + " The previous state was restored and verified."
            : reason + " At least one rollback failed; assisted recovery is required.";

        return BuildReport(transactionId, startedAt, status, summary, allStates, timeline);
    }

    /// <summary>
    /// The journal is written before the timeline is updated. A failed or cancelled write therefore
    /// leaves the entry out of the returned timeline and throws into ExecuteAsync's catch handlers.
    /// </summary>
    private async ValueTask RecordAsync(
        Guid transactionId,
        string tweakId,
        StepStage stage,
        StepOutcome outcome,
        string message,
        List<StepRecord> timeline,
        CancellationToken cancellationToken)
    {
        var entry = new StepRecord(transactionId, tweakId, stage, outcome, message, _clock.UtcNow);
        await _journal.WriteAsync(entry, cancellationToken);
        timeline.Add(entry);
    }

    /// <summary>
    /// The entry is added to the timeline first, then written with no token and with failures
    /// ignored, so recovery steps always appear in the report.
    /// </summary>
    private async ValueTask TryRecordDuringRecoveryAsync(
        Guid transactionId,
        string tweakId,
        StepStage stage,
        StepOutcome outcome,
        string message,
        List<StepRecord> timeline)
    {
        var entry = new StepRecord(transactionId, tweakId, stage, outcome, message, _clock.UtcNow);
        timeline.Add(entry);

        try
        {
            await _journal.WriteAsync(entry, CancellationToken.None);
        }
        catch
        {
            // The report already holds the in-memory recovery timeline. Journal I/O must not
            // prevent restoration or obscure the exact rollback outcome.
        }
    }

    /// <summary>
    /// FinishedAtUtc is read at build time. RestartRequired depends only on an apply outcome of
    /// Succeeded, and SetRollback leaves that outcome unchanged.
    /// </summary>
    private TransactionReport BuildReport(
        Guid transactionId,
        DateTimeOffset startedAt,
        TransactionStatus status,
        string summary,
        List<RuntimeState> states,
        List<StepRecord> timeline)
    {
        return new TransactionReport
        {
            TransactionId = transactionId,
            Status = status,
            StartedAtUtc = startedAt,
            FinishedAtUtc = _clock.UtcNow,
            RestartRequired = states.Any(state =>
                state.ApplyOutcome == StepOutcome.Succeeded && state.Tweak.Metadata.RequiresRestart),
            Summary = summary,
            Tweaks = states.Select(state => state.ToResult()).ToArray(),
            Timeline = timeline.ToArray()
        };
    }

    /// <summary>
    /// For example, an IOException during apply yields "Apply threw an exception (IOException)."
    /// </summary>
    private static string SafeFailure(string prefix, Exception exception)
    {
        // Avoid exposing arbitrary paths or registry data in exception text. Callers receive a
        // stable category.
        return prefix + " (" + exception.GetType().Name + ").";
    }

    /// <summary>
    /// Mutable per-tweak record. Its outcomes start Pending and move forward only through the
    /// setters below, and ToResult reports any outcome still Pending as Skipped.
    /// </summary>
    private sealed class RuntimeState
    {
        public RuntimeState(ITweak tweak)
        {
            Tweak = tweak ?? throw new ArgumentNullException(nameof(tweak));
        }

        public ITweak Tweak { get; }
        /// <summary>
        /// Stays null for a tweak that was never detected, such as one admitted in a refused batch
        /// or one after a failure; ToResult then reports Blocked applicability.
        /// </summary>
        public TweakDetection? Detection { get; private set; }
        public BackupReference? Backup { get; private set; }
        public BackupArtifact? OriginalArtifact { get; private set; }
        public TweakExecutionContext? ExecutionContext { get; set; }
        public StepOutcome ApplyOutcome { get; private set; } = StepOutcome.Pending;
        public StepOutcome VerificationOutcome { get; private set; } = StepOutcome.Pending;
        public StepOutcome RollbackOutcome { get; private set; } = StepOutcome.Pending;
        public string Message { get; private set; } = "Pending.";

        /// <summary>
        /// Also stores a Blocked detection, so a policy refusal shows Blocked applicability in the
        /// report.
        /// </summary>
        public void Block(string message)
        {
            Detection = TweakDetection.Blocked(message);
            ApplyOutcome = StepOutcome.Blocked;
            VerificationOutcome = StepOutcome.Skipped;
            RollbackOutcome = StepOutcome.Skipped;
            Message = message;
        }

        /// <summary>
        /// Throws on null, but ExecuteAsync always substitutes a Blocked detection before calling
        /// this.
        /// </summary>
        public void SetDetection(TweakDetection detection)
        {
            Detection = detection ?? throw new ArgumentNullException(nameof(detection));
            Message = detection.Message;

            // An applicable detection leaves all outcomes Pending for the backup, apply and verify
            // steps.
            if (detection.Applicability != Applicability.Applicable)
            {
                ApplyOutcome = StepOutcome.Skipped;
                VerificationOutcome = StepOutcome.Skipped;
                RollbackOutcome = StepOutcome.Skipped;
            }
        }

        public void SetBackup(BackupReference reference, BackupArtifact original)
        {
            Backup = reference;
            OriginalArtifact = original;
        }

        public void SkipMutation(string message)
        {
            ApplyOutcome = StepOutcome.Skipped;
            VerificationOutcome = StepOutcome.Skipped;
            RollbackOutcome = StepOutcome.Skipped;
            Message = message;
        }

        /// <summary>
        /// Produces the same outcomes as SkipMutation. A backup failure is therefore visible only
        /// through the message, not through the apply outcome.
        /// </summary>
        public void FailBeforeApply(string message)
        {
            ApplyOutcome = StepOutcome.Skipped;
            VerificationOutcome = StepOutcome.Skipped;
            RollbackOutcome = StepOutcome.Skipped;
            Message = message;
        }

        /// <summary>
        /// If apply then throws a cancellation, these stay Pending until SetRollback runs during
        /// recovery.
        /// </summary>
        public void MarkApplyStarted()
        {
            ApplyOutcome = StepOutcome.Pending;
            RollbackOutcome = StepOutcome.Pending;
            Message = "Apply started.";
        }

        /// <summary>
        /// Verification is left untouched, so after a failed apply it stays Pending and is reported
        /// as Skipped.
        /// </summary>
        public void SetApply(OperationResult result)
        {
            ApplyOutcome = result.Success ? StepOutcome.Succeeded : StepOutcome.Failed;
            Message = result.Message;
        }

        /// <summary>
        /// Used only when the tweak refused before mutating and no resource evidence was
        /// dispatched; the tweak then leaves the stack.
        /// </summary>
        public void SetBlockedBeforeMutation(string message)
        {
            ApplyOutcome = StepOutcome.Blocked;
            VerificationOutcome = StepOutcome.Skipped;
            RollbackOutcome = StepOutcome.Skipped;
            Message = message;
        }

        public void SetVerification(OperationResult result)
        {
            VerificationOutcome = result.Success ? StepOutcome.Succeeded : StepOutcome.Failed;
            Message = result.Message;
        }

        /// <summary>
        /// Apply and verification outcomes are kept as they were, so the report shows both the
        /// original failure and the restore.
        /// </summary>
        public void SetRollback(OperationResult result)
        {
            RollbackOutcome = result.Success ? StepOutcome.Succeeded : StepOutcome.Failed;
            Message = result.Message;
        }

        /// <summary>
        /// Pending is mapped to Skipped, so a finished report never contains a Pending outcome.
        /// </summary>
        public TweakExecutionResult ToResult()
        {
            return new TweakExecutionResult
            {
                TweakId = Tweak.Metadata.Id,
                Applicability = Detection?.Applicability ?? Applicability.Blocked,
                ApplyOutcome = ApplyOutcome == StepOutcome.Pending ? StepOutcome.Skipped : ApplyOutcome,
                VerificationOutcome = VerificationOutcome == StepOutcome.Pending
                    ? StepOutcome.Skipped
                    : VerificationOutcome,
                RollbackOutcome = RollbackOutcome == StepOutcome.Pending
                    ? StepOutcome.Skipped
                    : RollbackOutcome,
                Backup = Backup,
                Message = Message
            };
        }
    }
}
