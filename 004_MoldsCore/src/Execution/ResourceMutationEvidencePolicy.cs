/*
 * Validates an append-only journal of resource mutation records and decides whether a completed
 * write may still be restored. Each record is hashed into a reference, and each following record
 * carries the previous hash, so ValidateHistory checks the chain in sequence, replays per-mutation
 * state transitions, and finally compares the last reference with an externally supplied head.
 * ValidateRequest holds the single-record rules, and ValidateHistory applies them to every stored
 * record. AssessRestore then uses a validated snapshot plus the live context, selection and state
 * hashes to classify restore evidence, with OlderOwnerIsActive replaying later operations on the
 * same resource.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Core.Domain;

namespace Molds.Core.Execution;

public static class ResourceMutationEvidencePolicy
{
    /// <summary>
    /// Upper bound on the history length; ValidateHistory rejects longer lists before replaying
    /// them.
    /// </summary>
    public const int MaximumRecords = 16384;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The hash covers the whole record serialized with web JSON defaults, so any field change
    /// yields a different reference. Convert.ToHexString emits uppercase hex, which is the only
    /// form Hash accepts.
    /// </summary>
    public static ResourceMutationReference Reference(ResourceMutationRecord record) => new(record.JournalId,record.Sequence,Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(record,JsonOptions))));
    public static void ValidateRequest(ResourceMutationRequest request)
    {
        // A binding and its original backup reference are required for every state; the remaining
        // checks read them through these locals.
        ArgumentNullException.ThrowIfNull(request); var b=request.Binding??throw new InvalidDataException("Resource binding is missing."); var original=b.OriginalBackup??throw new InvalidDataException("Original backup reference is missing."); var observed=request.ObservedStateSha256; var acquired=request.AcquiredObject;
        // A binding without an acquired object kind is treated as legacy and may never carry an
        // acquired object. With a kind set, an object must be present exactly in RestoreIntent,
        // WriteVerified and IncompleteWriteObserved, and its kind must equal the binding's.
        if(b.AcquiredObjectKind is null){if(acquired is not null) throw new InvalidDataException("Legacy binding cannot acquire object identity.");}
        else{if(!ValidId(b.AcquiredObjectKind)) throw new InvalidDataException("Acquired object kind is invalid.");if((request.State is ResourceMutationState.RestoreIntent or ResourceMutationState.WriteVerified or ResourceMutationState.IncompleteWriteObserved)!=(acquired is not null)||(acquired is not null&&acquired.Kind!=b.AcquiredObjectKind)) throw new InvalidDataException("Required acquired object identity is missing,unexpected or has another kind.");
        if(acquired is not null) ValidateAcquiredObject(acquired);}
        // Because && binds tighter than ||, this throws when IncompleteWriteObserved lacks an
        // observed hash, or when an observed hash appears in a state other than RestoreIntent or
        // IncompleteWriteObserved, is malformed, or equals the original state.
        if(request.State==ResourceMutationState.IncompleteWriteObserved&&observed is null||observed is not null&&(request.State is not(ResourceMutationState.RestoreIntent or ResourceMutationState.IncompleteWriteObserved)||!Hash(observed)||observed==b.OriginalStateSha256)) throw new InvalidDataException("Incomplete-write observation is absent,unsupported or already original.");
        // The backup path must be rebuilt exactly from the transaction id in "N" form (32 hex
        // digits, no dashes) and the tweak id, for example "<32 hex>/tweak-a.json" with the
        // platform separator. Original and applied hashes must differ, and the timestamp must be
        // after the epoch with a zero offset.
        if(b.MutationId==Guid.Empty||original.TransactionId==Guid.Empty||!ValidId(b.WriterTweakId)||!ValidId(original.TweakId)||original.RelativePath!=Path.Combine(original.TransactionId.ToString("N"),$"{original.TweakId}.json")||!Hash(original.Sha256)||!Hash(b.ResourceSha256)||!Hash(b.ContextSha256)||!Hash(b.SelectionSha256)||!Hash(b.OriginalStateSha256)||!Hash(b.AppliedStateSha256)||b.OriginalStateSha256==b.AppliedStateSha256||!Enum.IsDefined(request.State)||request.RecordedAtUtc<=DateTimeOffset.UnixEpoch||request.RecordedAtUtc.Offset!=TimeSpan.Zero) throw new InvalidDataException("Resource evidence identity, material or time is invalid.");
    }
    /// <summary>
    /// Schema 4 is used for OwnershipRetired; otherwise a legacy binding gives 1, or 2 when it has
    /// an observed hash, and a binding with an object kind gives 3. For example, a legacy
    /// IncompleteWriteObserved record is schema 2.
    /// </summary>
    public static int SchemaForRequest(ResourceMutationRequest request)=>request.State==ResourceMutationState.OwnershipRetired?4:request.Binding.AcquiredObjectKind is null?request.ObservedStateSha256 is null?1:2:3;
    private static void ValidateAcquiredObject(ResourceMutationAcquiredObject acquired)
    {
        // The payload length is counted in UTF-16 characters, between 1 and 8192.
        if(!ValidId(acquired.Kind)||acquired.PayloadJson is not{Length:>0 and<=8192}) throw new InvalidDataException("Acquired object material is missing or exceeds its bound.");
        // Parsing is capped at depth 16 and the root must be an object. Only JsonException is
        // wrapped; the InvalidDataException from the checks passes through unchanged.
        try{using var document=JsonDocument.Parse(acquired.PayloadJson,new JsonDocumentOptions{MaxDepth=16});if(document.RootElement.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Acquired object material must be an object.");Reject(document.RootElement);}catch(JsonException error){throw new InvalidDataException("Acquired object material is malformed.",error);}
    }
    /// <summary>
    /// Walks objects and arrays recursively and rejects any object whose property names repeat when
    /// compared case-insensitively, such as "id" and "Id", so the payload cannot be read two ways.
    /// </summary>
    internal static void Reject(JsonElement element){if(element.ValueKind==JsonValueKind.Object){HashSet<string> names=new(StringComparer.OrdinalIgnoreCase);foreach(var item in element.EnumerateObject()){if(!names.Add(item.Name))throw new InvalidDataException("Acquired object fields are ambiguous.");Reject(item.Value);}}else if(element.ValueKind==JsonValueKind.Array){foreach(var item in element.EnumerateArray())Reject(item);}}
    public static ResourceMutationJournalSnapshot ValidateHistory(IReadOnlyList<ResourceMutationRecord> records,ResourceMutationReference expectedHead)
    {
        // Three maps track the latest record per mutation, the latest record per resource hash,
        // and the acquired object first bound to each mutation. previousReference carries the hash
        // chain forward.
        ArgumentNullException.ThrowIfNull(records);if(records.Count>MaximumRecords)throw new InvalidDataException("Resource history exceeds its bound.");Dictionary<Guid,ResourceMutationRecord> latestByMutation=[];Dictionary<string,ResourceMutationRecord> latestByResource=new(StringComparer.Ordinal);Dictionary<Guid,ResourceMutationAcquiredObject> acquiredByMutation=[];ResourceMutationRecord? previous=null;ResourceMutationReference? previousReference=null;
        foreach(var item in records)
        {
            // Each stored record is rebuilt as a request so it passes the same checks as a new
            // one. The sequence must start at 1 and increase by one, the first record's
            // PreviousSha256 must be null, and timestamps may repeat but not go back.
            if(item is null)throw new InvalidDataException("Resource record is missing.");var request=new ResourceMutationRequest(item.Binding,item.State,item.RecordedAtUtc){ObservedStateSha256=item.ObservedStateSha256,AcquiredObject=item.AcquiredObject};ValidateRequest(request);if(item.SchemaVersion!=SchemaForRequest(request)||item.JournalId==Guid.Empty||item.Sequence!=(previous?.Sequence??0)+1||item.PreviousSha256!=previousReference?.Sha256||previous is not null&&(item.JournalId!=previous.JournalId||item.RecordedAtUtc<previous.RecordedAtUtc))throw new InvalidDataException("Resource history identity, order or hash chain is invalid.");
            // A known mutation must keep an equal binding and follow Transition. An acquired
            // object may not change once recorded and may not first appear at RestoreIntent.
            // Recovery, OriginalVerified and OwnershipRetired records are accepted only while this
            // mutation still holds the latest record for its resource. A RestoreIntent after
            // IncompleteWriteObserved, or carrying an observed hash, must directly follow that
            // observation with the same hash.
            if(latestByMutation.TryGetValue(item.Binding.MutationId,out ResourceMutationRecord? current)){if(item.Binding!=current.Binding||!Transition(current.State,item.State))throw new InvalidDataException("Resource transition or immutable binding changed.");if(item.AcquiredObject is not null){acquiredByMutation.TryGetValue(item.Binding.MutationId,out ResourceMutationAcquiredObject? acquired);if(acquired is not null&&acquired!=item.AcquiredObject||item.State==ResourceMutationState.RestoreIntent&&acquired!=item.AcquiredObject)throw new InvalidDataException("Acquired object cannot change or appear first during recovery.");if(item.State==ResourceMutationState.RestoreIntent&&(!latestByResource.TryGetValue(item.Binding.ResourceSha256,out ResourceMutationRecord? latestForRecovery)||latestForRecovery!=current))throw new InvalidDataException("Object recovery cannot supersede a later resource operation.");} if(item.State is ResourceMutationState.OriginalVerified or ResourceMutationState.OwnershipRetired&&(!latestByResource.TryGetValue(item.Binding.ResourceSha256,out ResourceMutationRecord? latestForEvidence)||latestForEvidence!=current))throw new InvalidDataException("Acquired output or negative evidence cannot supersede a later resource operation.");if(item.State is ResourceMutationState.RestoreIntent&&(current.State is ResourceMutationState.IncompleteWriteObserved||item.ObservedStateSha256 is not null)&&(current.State!=ResourceMutationState.IncompleteWriteObserved||item.ObservedStateSha256!=current.ObservedStateSha256||!latestByResource.TryGetValue(item.Binding.ResourceSha256,out ResourceMutationRecord? latestForRestore)||latestForRestore!=current))throw new InvalidDataException("Incomplete restore must retain the latest exact acquired output.");}else if(item.State!=ResourceMutationState.Intent)throw new InvalidDataException("A resource mutation must begin with intent.");
            // The maps are updated only after all checks pass, so a rejected record leaves no
            // partial state.
            latestByMutation[item.Binding.MutationId]=item;if(item.AcquiredObject is not null)acquiredByMutation[item.Binding.MutationId]=item.AcquiredObject;latestByResource[item.Binding.ResourceSha256]=item;previous=item;previousReference=Reference(item);
        }
        // The replayed chain head must equal the anchor kept outside the journal, which detects
        // truncation or replacement of the list as a whole.
        if(previousReference!=expectedHead)throw new InvalidDataException("The external resource-history anchor is missing, stale or mismatched.");return new(records,previousReference);
    }
    public static ResourceRestoreEvidenceAssessment AssessRestore(ResourceMutationJournalSnapshot snapshot,ResourceMutationReference completedWrite,ResourceMutationBinding binding,string? currentContextSha256,string? currentSelectionSha256,string? currentStateSha256,ResourceMutationAcquiredObject? currentAcquiredObject=null)
    {
        // The binding is validated through a synthetic Intent request dated one second after the
        // epoch, which passes the time check and needs no acquired object. Context and selection
        // must match before state is compared, and a live state equal to the original
        // short-circuits as already restored.
        ArgumentNullException.ThrowIfNull(snapshot);ValidateRequest(new(binding,ResourceMutationState.Intent,DateTimeOffset.UnixEpoch.AddSeconds(1)));if(!Hash(currentContextSha256)||currentContextSha256!=binding.ContextSha256)return new(ResourceRestoreEvidenceKind.ContextMismatch);if(!Hash(currentSelectionSha256)||currentSelectionSha256!=binding.SelectionSha256)return new(ResourceRestoreEvidenceKind.SelectionMismatch);if(Hash(currentStateSha256)&&currentStateSha256==binding.OriginalStateSha256)return new(ResourceRestoreEvidenceKind.AlreadyOriginal);
        // If the reference names an IncompleteWriteObserved record, the live state must equal the
        // observed hash rather than the applied one. The evidence counts only when that record is
        // still the last one for the resource.
        ResourceMutationRecord? observed=snapshot.Records.SingleOrDefault(record=>Reference(record)==completedWrite&&record.State==ResourceMutationState.IncompleteWriteObserved);if(observed is not null){if(observed.Binding!=binding)return new(ResourceRestoreEvidenceKind.BindingMismatch);if(observed.AcquiredObject!=currentAcquiredObject)return new(ResourceRestoreEvidenceKind.AcquiredObjectMismatch);if(!Hash(currentStateSha256)||currentStateSha256!=observed.ObservedStateSha256)return new(ResourceRestoreEvidenceKind.ExternalDrift);return new(snapshot.Records.LastOrDefault(record=>record.Binding.ResourceSha256==binding.ResourceSha256)==observed?ResourceRestoreEvidenceKind.ObservedIncompleteWriteEvidence:ResourceRestoreEvidenceKind.LaterOrInFlightOperation);}if(!Hash(currentStateSha256)||currentStateSha256!=binding.AppliedStateSha256)return new(ResourceRestoreEvidenceKind.ExternalDrift);
        // Otherwise the live state must equal the applied hash, and the reference must name a
        // WriteVerified record with the same binding and acquired object.
        ResourceMutationRecord? written=snapshot.Records.SingleOrDefault(record=>Reference(record)==completedWrite);if(written?.State!=ResourceMutationState.WriteVerified)return new(ResourceRestoreEvidenceKind.MissingCompletedReceipt);if(written.Binding!=binding)return new(ResourceRestoreEvidenceKind.BindingMismatch);if(written.AcquiredObject!=currentAcquiredObject)return new(ResourceRestoreEvidenceKind.AcquiredObjectMismatch);return new(OlderOwnerIsActive(snapshot,written)?ResourceRestoreEvidenceKind.VerifiedWriteEvidence:ResourceRestoreEvidenceKind.LaterOrInFlightOperation);
    }
    private static bool OlderOwnerIsActive(ResourceMutationJournalSnapshot snapshot,ResourceMutationRecord written)
    {
        // visible acts as a stack of owners for the resource, starting with the written record,
        // and later records are replayed in journal order.
        List<ResourceMutationRecord> visible=[written];foreach(var record in snapshot.Records.Where(r=>r.Sequence>written.Sequence&&r.Binding.ResourceSha256==written.Binding.ResourceSha256)){
            // An Intent may stack on top only when the top is WriteVerified and the new mutation
            // starts from its applied state under the same context and selection. Any other record
            // must belong to the top owner: RestoreVerified or OriginalVerified pops it, and other
            // states replace it. For example, W, X Intent, X WriteVerified, X RestoreVerified
            // leaves only W.
            if(visible.Count==0)return false;var current=visible[^1];if(record.State==ResourceMutationState.Intent){if(current.State!=ResourceMutationState.WriteVerified||record.Binding.OriginalStateSha256!=current.Binding.AppliedStateSha256||record.Binding.ContextSha256!=current.Binding.ContextSha256||record.Binding.SelectionSha256!=current.Binding.SelectionSha256)return false;visible.Add(record);continue;}if(record.Binding!=current.Binding)return false;if(record.State is ResourceMutationState.RestoreVerified or ResourceMutationState.OriginalVerified)visible.RemoveAt(visible.Count-1);else visible[^1]=record;
        }
        // The write is still active only when the stack holds just its binding, unchanged at
        // WriteVerified. A later Uncertain on W, or W itself being popped, yields false.
        if(visible.Count==1&&visible[0].Binding==written.Binding)return visible[0].State==ResourceMutationState.WriteVerified;return false;
    }
    /// <summary>
    /// RestoreVerified, OriginalVerified and any unlisted state have no successor. OwnershipRetired
    /// can only move on to OriginalVerified.
    /// </summary>
    private static bool Transition(ResourceMutationState from,ResourceMutationState to)=>from switch{ResourceMutationState.Intent=>to is ResourceMutationState.WriteVerified or ResourceMutationState.IncompleteWriteObserved or ResourceMutationState.Uncertain or ResourceMutationState.OriginalVerified or ResourceMutationState.OwnershipRetired,ResourceMutationState.RestoreIntent=>to is ResourceMutationState.RestoreVerified or ResourceMutationState.IncompleteWriteObserved or ResourceMutationState.Uncertain or ResourceMutationState.OriginalVerified or ResourceMutationState.OwnershipRetired,ResourceMutationState.WriteVerified or ResourceMutationState.IncompleteWriteObserved=>to is ResourceMutationState.RestoreIntent or ResourceMutationState.Uncertain or ResourceMutationState.OriginalVerified or ResourceMutationState.OwnershipRetired,ResourceMutationState.Uncertain=>to is ResourceMutationState.OriginalVerified or ResourceMutationState.OwnershipRetired,ResourceMutationState.OwnershipRetired=>to==ResourceMutationState.OriginalVerified,_=>false};
    /// <summary>
    /// An id is 2 to 64 characters, starts with an ASCII letter or digit, and otherwise allows only
    /// those characters plus '-', '.' and '_'. A hash is exactly 64 uppercase hex digits; lowercase
    /// is rejected.
    /// </summary>
    private static bool ValidId(string? id)=>id is not null&&id.Length is>=2 and<=64&&char.IsAsciiLetterOrDigit(id[0])&&id.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-' or '.' or '_');private static bool Hash(string? value)=>value is not null&&value.Length==64&&value.All(c=>c is>='0'and<='9'or>='A'and<='F');
}
