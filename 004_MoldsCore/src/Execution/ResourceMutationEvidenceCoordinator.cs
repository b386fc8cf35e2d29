/*
 * Records resource mutation evidence in an append-only journal whose latest record is anchored by
 * a separately stored checkpoint, and answers queries against that anchored history. Every public
 * Record method funnels into RecordAsync. It serializes appends with a one-slot semaphore,
 * verifies the original backup and confirms the stored checkpoint still matches the journal. It
 * then appends, checks the receipt field by field, advances the checkpoint by compare-exchange and
 * reads both back. Reads go through TryLoadLatestAsync, which accepts journal history only when it
 * ends exactly at the checkpoint head. After an append attempt fails midway, the instance refuses
 * every further append.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using System.Text.Json;

namespace Molds.Core.Execution;

public sealed class ResourceMutationEvidenceCoordinator(IBackupStore backups,
    IResourceMutationJournal journal, IResourceMutationCheckpointStore checkpoints,
    IClock? clock = null)
{
    private readonly IBackupStore _backups = backups ?? throw new ArgumentNullException(nameof(backups));
    private readonly IResourceMutationJournal _journal = journal ?? throw new ArgumentNullException(nameof(journal));
    private readonly IResourceMutationCheckpointStore _checkpoints = checkpoints ?? throw new ArgumentNullException(nameof(checkpoints));
    /// <summary>
    /// Without an injected clock, checkpoint timestamps come from SystemClock.Instance.
    /// </summary>
    private readonly IClock _clock = clock ?? SystemClock.Instance;
    /// <summary>
    /// Lets only one RecordAsync run at a time within this instance, so two appends cannot both
    /// build on the same previous checkpoint.
    /// </summary>
    private readonly SemaphoreSlim _sequence = new(1, 1);
    /// <summary>
    /// Only ever set to true, in RecordAsync's catch, so once an append ends uncertainly the
    /// instance stays blocked for its lifetime.
    /// </summary>
    private bool _indeterminate;
    public bool HasIndeterminateDispatch => Volatile.Read(in _indeterminate);
    /// <summary>
    /// These state-only wrappers carry no observation hashes; binding validation and backup
    /// verification still happen inside RecordAsync.
    /// </summary>
    public ValueTask<ResourceMutationReceipt> RecordIntentAsync(ResourceMutationBinding binding,
        DateTimeOffset utc, CancellationToken token) => RecordAsync(
        new ResourceMutationRequest(binding, ResourceMutationState.Intent, utc), token);
    public ValueTask<ResourceMutationReceipt> RecordRestoreIntentAsync(
        ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token) =>
        RecordAsync(new ResourceMutationRequest(binding,
            ResourceMutationState.RestoreIntent, utc), token);

    public ValueTask<ResourceMutationReceipt> RecordUncertainAsync(ResourceMutationBinding binding,
        DateTimeOffset utc, CancellationToken token) => RecordAsync(
        new ResourceMutationRequest(binding, ResourceMutationState.Uncertain, utc), token);

    public ValueTask<ResourceMutationReceipt> RecordOwnershipRetiredAsync(
        ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token) =>
        RecordAsync(new ResourceMutationRequest(binding,
            ResourceMutationState.OwnershipRetired, utc), token);

    public ValueTask<ResourceMutationReceipt> RecordObservedAppliedAsync(
        ResourceMutationBinding binding, string contextSha256, string selectionSha256,
        string observedStateSha256, DateTimeOffset utc, CancellationToken token)
    {
        // WriteVerified is recorded only when context, selection and the observed hash all equal
        // the binding's applied-state values.
        CheckObservation(binding, contextSha256, selectionSha256, observedStateSha256, false);
        return RecordAsync(new ResourceMutationRequest(binding,
            ResourceMutationState.WriteVerified, utc), token);
    }

    public ValueTask<ResourceMutationReceipt> RecordObservedOriginalAsync(
        ResourceMutationBinding binding, string contextSha256, string selectionSha256,
        string observedStateSha256, DateTimeOffset utc, CancellationToken token)
    {
        // Passing true compares the observed hash with OriginalStateSha256 instead of
        // AppliedStateSha256.
        CheckObservation(binding, contextSha256, selectionSha256, observedStateSha256, true);
        return RecordAsync(new ResourceMutationRequest(binding,
            ResourceMutationState.OriginalVerified, utc), token);
    }

    public ValueTask<ResourceMutationReceipt> RecordObservedIncompleteWriteAsync(
        ResourceMutationBinding binding, string contextSha256, string selectionSha256,
        string observedStateSha256, DateTimeOffset utc, CancellationToken token)
    {
        // Only context and selection must match here; the observed hash is not compared with the
        // binding but carried on the record.
        if (contextSha256 != binding.ContextSha256 || selectionSha256 != binding.SelectionSha256)
            throw new InvalidDataException("Incomplete output context/selection differs from its original.");
        return RecordAsync(new ResourceMutationRequest(binding,
            ResourceMutationState.IncompleteWriteObserved, utc)
        { ObservedStateSha256 = observedStateSha256 }, token);
    }

    public async ValueTask<ResourceMutationReceipt> RecordIncompleteRestoreIntentAsync(
        ResourceMutationBinding binding, ResourceMutationReference observedWrite,
        string contextSha256, string selectionSha256, string observedStateSha256,
        DateTimeOffset utc, CancellationToken token)
    {
        // The restore intent is accepted only if the policy classifies observedWrite as observed
        // incomplete-write evidence in the latest anchored history.
        var assessment = await AssessRestoreAsync(observedWrite, binding, contextSha256,
            selectionSha256, observedStateSha256, token).ConfigureAwait(false);
        if (assessment.Kind !=
            ResourceRestoreEvidenceKind.ObservedIncompleteWriteEvidence)
            throw new InvalidDataException("No latest acquired incomplete output matches this recovery.");
        return await RecordAsync(new ResourceMutationRequest(binding,
            ResourceMutationState.RestoreIntent, utc)
        { ObservedStateSha256 = observedStateSha256 }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike TryLoadLatestAsync, a missing checkpoint is an error here rather than null.
    /// </summary>
    public async ValueTask<ResourceMutationEvidenceView> LoadLatestAsync(CancellationToken token) =>
        await TryLoadLatestAsync(token).ConfigureAwait(false) ??
        throw new InvalidDataException("No trusted resource checkpoint is available.");

    public async ValueTask<ResourceMutationEvidenceView?> TryLoadLatestAsync(CancellationToken token)
    {
        // No checkpoint means no history has been anchored yet, so null is returned instead of
        // reading the journal.
        var checkpoint = await _checkpoints.LoadAsync(token).ConfigureAwait(false);
        if (checkpoint is null) return null;
        checkpoint.Validate();
        var history = await ReadAnchoredAsync(checkpoint.Head, token).ConfigureAwait(false);
        return new ResourceMutationEvidenceView(checkpoint, history);
    }

    public async ValueTask<ResourceMutationRecordedOriginal> ReadCurrentCompletedOriginalAsync(
        ResourceMutationReference write, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(write);
        token.ThrowIfCancellationRequested();
        var view = await LoadLatestAsync(token).ConfigureAwait(false);
        // SingleOrDefault also throws if the reference matches more than one record.
        var record = view.History.Records.SingleOrDefault(r =>
            ResourceMutationEvidencePolicy.Reference(r) == write) ??
            throw new InvalidDataException("The dependency record is not in the anchored resource history.");
        // The record must be WriteVerified and the last record for its ResourceSha256, so a later
        // restore or write for that resource makes it stale.
        if (record.State != ResourceMutationState.WriteVerified ||
            view.History.Records.Last(r => r.Binding.ResourceSha256 ==
            record.Binding.ResourceSha256) != record)
            throw new InvalidDataException("The dependency is not the current completed resource writer.");
        var current = await _backups.LoadAndVerifyAsync(record.Binding.OriginalBackup, token)
            .ConfigureAwait(false);
        if (current.TweakId != record.Binding.OriginalBackup.TweakId || current.SchemaVersion < 1)
            throw new InvalidDataException("The dependency original has another identity.");
        // The backup contents are snapshotted before the history is reloaded.
        var owned = ResourceMutationExecutionScope.Snapshot(current);
        // Reloading and comparing heads detects any append that landed while the backup was being
        // read; the returned pair is consistent only if the head is unchanged.
        var after = await LoadLatestAsync(token).ConfigureAwait(false);
        if (after.Checkpoint.Head != view.Checkpoint.Head)
            throw new InvalidDataException("Resource history changed while reading the dependency original.");
        token.ThrowIfCancellationRequested();
        return new(record, owned);
    }

    public ValueTask<ResourceMutationReceipt> RecordObservedObjectAsync(ResourceMutationBinding binding,
        string context, string selection, string observed, ResourceMutationAcquiredObject acquiredObject,
        bool completed, DateTimeOffset utc, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(acquiredObject);
        // Object evidence needs a declared AcquiredObjectKind and must match the binding's context
        // and selection, whether the write completed or not.
        if (binding.AcquiredObjectKind is null || context != binding.ContextSha256 ||
            selection != binding.SelectionSha256)
            throw new InvalidDataException("Object output has no declared kind or differs from its acquired context/selection.");
        if (completed) CheckObservation(binding, context, selection, observed, false);
        // A completed write becomes WriteVerified with no observed hash, because that hash already
        // equals the applied state; an incomplete one keeps the observed hash.
        return RecordAsync(new(binding, completed ? ResourceMutationState.WriteVerified :
            ResourceMutationState.IncompleteWriteObserved, utc)
        { AcquiredObject = acquiredObject, ObservedStateSha256 = completed ? null : observed }, token);
    }

    public async ValueTask<ResourceMutationReceipt> RecordObjectRestoreIntentAsync(
        ResourceMutationBinding binding, ResourceMutationReference write, string context,
        string selection, string observed, ResourceMutationAcquiredObject currentObject,
        DateTimeOffset utc, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(currentObject);
        // Bindings without an AcquiredObjectKind cannot record object restore intents.
        if (binding.AcquiredObjectKind is null)
            throw new InvalidDataException("Legacy recovery cannot acquire new object evidence.");
        var assessment = await AssessRestoreAsync(write, binding, context, selection,
            observed, token, currentObject).ConfigureAwait(false);
        // Both verified and incomplete owners are accepted; the observed hash is stored only for
        // the incomplete case.
        if (assessment.Kind is not (ResourceRestoreEvidenceKind.VerifiedWriteEvidence
            or ResourceRestoreEvidenceKind.ObservedIncompleteWriteEvidence))
            throw new InvalidDataException("No current acquired object owner matches this recovery.");
        return await RecordAsync(new(binding, ResourceMutationState.RestoreIntent, utc)
        {
            AcquiredObject = currentObject,
            ObservedStateSha256 = assessment.Kind ==
                ResourceRestoreEvidenceKind.ObservedIncompleteWriteEvidence ? observed : null
        }, token).ConfigureAwait(false);
    }

    public async ValueTask<ResourceRestoreEvidenceAssessment> AssessRestoreAsync(
        ResourceMutationReference write, ResourceMutationBinding binding,
        string contextSha256, string selectionSha256, string observedStateSha256,
        CancellationToken token, ResourceMutationAcquiredObject? currentObject = null)
    {
        // The backup is verified before history is loaded, so a broken backup fails the assessment
        // even when the history would match.
        await VerifyBackupAsync(binding, token).ConfigureAwait(false);
        return ResourceMutationEvidencePolicy.AssessRestore(
            (await LoadLatestAsync(token).ConfigureAwait(false)).History, write, binding,
            contextSha256, selectionSha256, observedStateSha256, currentObject);
    }

    private async ValueTask<ResourceMutationReceipt> RecordAsync(ResourceMutationRequest request,
        CancellationToken token)
    {
        // Request validation runs before waiting on the semaphore, so invalid requests never
        // queue.
        ResourceMutationEvidencePolicy.ValidateRequest(request);
        await _sequence.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Checked inside the semaphore, so an append already waiting when another fails still
            // sees the flag.
            if (_indeterminate)
                throw new InvalidOperationException("Resource evidence dispatch is uncertain; preserve it and review before another append.");
            await VerifyBackupAsync(request.Binding, token).ConfigureAwait(false);
            // A null previous checkpoint means the first append: sequence 1, no previous hash, and
            // a fresh checkpoint id.
            ResourceMutationCheckpoint? previous =
                await _checkpoints.LoadAsync(token).ConfigureAwait(false);
            if (previous is not null)
            {
                previous.Validate();
                // Ensure the last attempted journal append is externally reconstructible.
                await ReadAnchoredAsync(previous.Head, token).ConfigureAwait(false);
            }
            // Last cancellation point before the append; any cancellation after this marks the
            // instance indeterminate.
            token.ThrowIfCancellationRequested();
            try
            {
                var receipt = await _journal.AppendResourceAsync(request, previous?.Head,
                    token).ConfigureAwait(false);
                // A receipt missing its record or reference is treated as a failed append and
                // marks the instance indeterminate.
                if (receipt is null || receipt.Record is null || receipt.Reference is null)
                    throw new InvalidDataException("The journal returned no exact resource receipt.");
                var record = receipt.Record;
                // Every field must echo the request and chain onto the previous head. For example,
                // with a previous head at sequence 7, the record must have sequence 8, the head's
                // Sha256 as PreviousSha256 and the same JournalId; with no previous, sequence 1
                // and a null PreviousSha256.
                if (record.SchemaVersion != ResourceMutationEvidencePolicy.SchemaForRequest(request) ||
                    record.ObservedStateSha256 != request.ObservedStateSha256 ||
                    record.AcquiredObject != request.AcquiredObject ||
                    record.Binding != request.Binding || record.State != request.State ||
                    record.RecordedAtUtc != request.RecordedAtUtc ||
                    record.Sequence != (previous?.Head.Sequence ?? 0) + 1 ||
                    record.PreviousSha256 != previous?.Head.Sha256 ||
                    (previous is not null &&
                    record.JournalId != previous.Head.JournalId) ||
                    ResourceMutationEvidencePolicy.Reference(record) !=
                    receipt.Reference)
                {
                    throw new InvalidDataException("The journal receipt differs from the exact requested operation.");
                }
                // A timeout/cancellation cannot leave anchored history paired with a stale
                // external checkpoint. Checkpoint persistence must be non-cancellable.
                var next = new ResourceMutationCheckpoint(1,
                    previous?.CheckpointId ?? Guid.NewGuid(), (previous?.Revision ?? 0) + 1, receipt.Reference,
                    _clock.UtcNow.ToUniversalTime());
                next.ValidateSuccessor(previous);
                // The clock's UtcNow must not be earlier than the request time; a request stamped
                // one second after the clock's reading is rejected.
                if (next.PersistedAtUtc < request.RecordedAtUtc)
                    throw new InvalidDataException("Checkpoint clock precedes the acquired resource event.");
                // The update is conditioned on the checkpoint loaded before the append, not on a
                // fresh read.
                await _checkpoints.CompareExchangeAsync(previous, next,
                    CancellationToken.None).ConfigureAwait(false);
                // Readback confirms the stored checkpoint is exactly the one just built.
                if (await _checkpoints.LoadAsync(CancellationToken.None).ConfigureAwait(false) != next)
                    throw new InvalidDataException("Resource checkpoint readback differs from the committed reference.");
                var finalHistory = await ReadAnchoredAsync(next.Head,
                    CancellationToken.None).ConfigureAwait(false);
                // Rereading history from the new head proves the journal's last record is the
                // acknowledged one.
                if (finalHistory.Records[^1] != record)
                    throw new InvalidDataException("Final journal record differs from the acknowledged operation.");
                return receipt;
            }
            catch
            {
                // Any failure from the append through the readbacks, cancellation included, blocks
                // this instance; the original exception is rethrown unchanged.
                Volatile.Write(ref _indeterminate, true);
                throw;
            }
        }
        finally { _sequence.Release(); }
    }

    private async ValueTask<ResourceMutationJournalSnapshot> ReadAnchoredAsync(
        ResourceMutationReference expected, CancellationToken token)
    {
        var history = await _journal.ReadResourceHistoryAsync(expected, token).ConfigureAwait(false);
        // The history must be non-empty, report the expected head, and end with a record whose
        // reference equals it, so a journal that is longer or shorter than the anchor is rejected.
        if (history is null || history.Head != expected || history.Records.Count == 0 ||
            ResourceMutationEvidencePolicy.Reference(history.Records[^1]) != expected)
        {
            throw new InvalidDataException("The returned resource history does not match the required external anchor.");
        }
        return history;
    }

    private async ValueTask VerifyBackupAsync(ResourceMutationBinding binding, CancellationToken token)
    {
        // Reuses request validation for the binding by wrapping it in an Intent request with a
        // fixed timestamp one second after the Unix epoch.
        ResourceMutationEvidencePolicy.ValidateRequest(new(binding, ResourceMutationState.Intent,
            DateTimeOffset.UnixEpoch.AddSeconds(1)));
        var artifact = await _backups.LoadAndVerifyAsync(binding.OriginalBackup, token)
            .ConfigureAwait(false);
        // The loaded artifact must carry the binding's TweakId and a positive schema version.
        if (artifact.TweakId != binding.OriginalBackup.TweakId || artifact.SchemaVersion <= 0)
            throw new InvalidDataException("The verified original backup has a different identity.");
        // Parsing and disposing at once only checks that the payload is well-formed JSON;
        // malformed payload throws JsonException.
        using var _ = JsonDocument.Parse(artifact.PayloadJson);
    }

    private static void CheckObservation(ResourceMutationBinding binding, string context,
        string selection, string observed, bool original)
    {
        // Callers pass original true to check against the original-state hash and false to check
        // against the applied-state hash.
        ArgumentNullException.ThrowIfNull(binding);
        if (context != binding.ContextSha256 || selection != binding.SelectionSha256 ||
            observed != (original ? binding.OriginalStateSha256 : binding.AppliedStateSha256))
            throw new InvalidDataException("Observed resource context, selection or material differs from the exact binding.");
    }
}
