/*
 * Tracks the write and restore lifecycle of up to 64 declared resources for one writer, original
 * backup, context hash and selection hash, and records each step through the execution scope. Each
 * recorded step keeps the receipt reference as the acknowledged head. Most observation steps first
 * reload the history and refuse to continue if its checkpoint head has moved. The applying,
 * restoring and retired maps in memory decide which binding a later step is recorded against.
 * KnownAsync re-reads the stored rows and rejects any whose binding disagrees with the declared
 * spec.
 */
using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text;
namespace Molds.Core.Execution;
public sealed class BoundResourceMutationEvidence
{
 /// <summary>
 /// The writer, context and selection hashes are copied into every binding built by Binding, so all
 /// resources of one instance share them.
 /// </summary>
 readonly Molds.Core.Contracts.IResourceMutationExecutionScope _scope;readonly string _writer,_context,_selection;
 /// <summary>
 /// _acknowledgedHead stays null until the first recorded receipt; until then ConfirmHeadAsync
 /// throws and MarkUncertainAsync does nothing.
 /// </summary>
 readonly System.Collections.Generic.IReadOnlyDictionary<string,BoundResourceMutationSpec> _specs;Molds.Core.Domain.ResourceMutationReference _acknowledgedHead;
 /// <summary>
 /// _applying holds the binding of the write intent opened in this instance for each id. _restoring
 /// holds the binding a restore phase is recorded against, which may be a write binding read back
 /// from history rather than one created here.
 /// </summary>
 readonly System.Collections.Generic.Dictionary<string,Molds.Core.Domain.ResourceMutationBinding> _applying=new(System.StringComparer.Ordinal),_restoring=new(System.StringComparer.Ordinal);
 /// <summary>
 /// Ids in _retired are refused by the write and restore-begin steps and by the applied, object and
 /// incomplete observations. Only InvalidateLatestKnownOwnerAsync adds to it, and nothing removes
 /// entries.
 /// </summary>
 readonly System.Collections.Generic.HashSet<string> _retired=new(System.StringComparer.Ordinal);
 public BoundResourceMutationEvidence(Molds.Core.Contracts.IResourceMutationExecutionScope scope,string writer,string contextSha256,string selectionSha256,System.Collections.Generic.IReadOnlyList<BoundResourceMutationSpec> specs)
 {System.ArgumentNullException.ThrowIfNull(scope);System.ArgumentNullException.ThrowIfNull(specs);_scope=scope;_writer=writer;_context=contextSha256;_selection=selectionSha256;
  // Count is checked first, then the actual enumeration is capped at 64 separately. A list whose
  // enumeration yields more items than its Count reports therefore fails instead of growing.
  int expected=specs.Count;if(expected is < 1 or > 64)throw new InvalidDataException("Acquired resource descriptors are empty or exceed their bound.");
  var materialised=new System.Collections.Generic.List<BoundResourceMutationSpec>();foreach(var spec in specs){if(materialised.Count==64)throw new InvalidDataException("Actual acquired resource enumeration exceeds its bound.");materialised.Add(spec);}
  // Ids must be distinct ignoring case even though later lookups are ordinal, so "A" and "a"
  // cannot both be declared. Resource hashes must be distinct so that rows filtered by hash map
  // back to exactly one id.
  if(materialised.Count!=expected||materialised.Any(s=>s==null||string.IsNullOrWhiteSpace(s.Id))||materialised.Select(s=>s.Id).Distinct(System.StringComparer.OrdinalIgnoreCase).Count()!=materialised.Count||materialised.Select(s=>s.ResourceSha256).Distinct(System.StringComparer.Ordinal).Count()!=materialised.Count)throw new InvalidDataException("Acquired resource descriptors are incomplete,ambiguous or exceed their bound.");
  // Building a throwaway binding for every spec runs the policy validation up front, so a bad
  // descriptor fails at construction rather than at its first use.
  _specs=materialised.ToDictionary(s=>s.Id,System.StringComparer.Ordinal);foreach(var spec in materialised)Binding(spec.Id,System.Guid.NewGuid());}
 /// <summary>
 /// The selection hash is the SHA-256 of the artifact's payload JSON, so every binding is tied to
 /// the exact verified backup content.
 /// </summary>
 public static BoundResourceMutationEvidence ForVerifiedOriginal(Molds.Core.Contracts.IResourceMutationExecutionScope scope,Molds.Core.Domain.BackupArtifact artifact,string writer,System.Guid origin,int expectedSchema,string contextSha256,System.Collections.Generic.IReadOnlyList<BoundResourceMutationSpec> specs)
 {if(!MatchesVerifiedOriginal(scope,artifact,writer,origin,expectedSchema))throw new InvalidDataException("The acquired original does not match the complete verified parent backup.");return new(scope,writer,contextSha256,Hash(artifact.PayloadJson),specs);}
 /// <summary>
 /// All conditions must hold: the schema is at least 1 and equals the artifact's, and the writer
 /// matches both the artifact and the scope's original backup. The origin must be non-empty and
 /// equal that backup's transaction id, and the artifact must match the scope's original artifact.
 /// </summary>
 public static bool MatchesVerifiedOriginal(Molds.Core.Contracts.IResourceMutationExecutionScope scope,Molds.Core.Domain.BackupArtifact artifact,string writer,System.Guid origin,int expectedSchema)
 {System.ArgumentNullException.ThrowIfNull(scope);System.ArgumentNullException.ThrowIfNull(artifact);return expectedSchema>=1&&artifact.SchemaVersion==expectedSchema&&artifact.TweakId==writer&&origin!=System.Guid.Empty&&scope.OriginalBackup.TransactionId==origin&&scope.OriginalBackup.TweakId==writer&&ResourceMutationExecutionScope.SameArtifact(artifact,scope.OriginalArtifact);}
 /// <summary>
 /// Produces 64 uppercase hex characters, the same format ContradictsKnownOutputAsync demands of
 /// its state argument.
 /// </summary>
 public static string Hash(string material)=>System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)));
 /// <summary>
 /// Callers that only need the spec fields pass a fresh Guid. KnownAsync passes a stored mutation
 /// id so the rebuilt binding can be compared field by field with a persisted one. The request is
 /// validated as an Intent with a fixed timestamp instead of the scope clock.
 /// </summary>
 Molds.Core.Domain.ResourceMutationBinding Binding(string id,System.Guid mutation){if(!_specs.TryGetValue(id,out var spec))throw new InvalidDataException("Resource is outside the acquired descriptor set.");var binding=new Molds.Core.Domain.ResourceMutationBinding(mutation,_scope.OriginalBackup,_writer,spec.ResourceSha256,_context,_selection,spec.OriginalSha256,spec.AppliedSha256){AcquiredObjectKind=spec.AcquiredObjectKind};ResourceMutationEvidencePolicy.ValidateRequest(new Molds.Core.Domain.ResourceMutationRequest(binding,Molds.Core.Domain.ResourceMutationState.Intent,System.DateTimeOffset.UnixEpoch.AddSeconds(1)));return binding;}
 /// <summary>
 /// Original observations skip the retired check, so a retired id can still be resolved back to its
 /// original state. Applied observations compare against the applied hash instead.
 /// </summary>
 void RequireObservation(string id,string context,string selection,string state,bool original){var b=Binding(id,System.Guid.NewGuid());if(!original&&_retired.Contains(id))throw new InvalidDataException("The acquired resource owner was retired.");if(context!=b.ContextSha256||selection!=b.SelectionSha256||state!=(original?b.OriginalStateSha256:b.AppliedStateSha256))throw new InvalidDataException("Acquired resource context,selection or state differs from its binding.");}
 /// <summary>
 /// Each call draws a new mutation id. The id is registered in _applying before the intent is
 /// recorded, so if recording fails the same id cannot start another write on this instance.
 /// </summary>
 public async System.Threading.Tasks.ValueTask BeginWriteAsync(string id,System.Threading.CancellationToken token){if(_applying.ContainsKey(id)||_retired.Contains(id))throw new InvalidDataException("A consumed resource write intent cannot be repeated.");var b=Binding(id,System.Guid.NewGuid());_applying.Add(id,b);var r=await _scope.RecordIntentAsync(b,_scope.UtcNow,token).ConfigureAwait(false);_acknowledgedHead=r.Reference;}
 /// <summary>
 /// Called before recorded observations, so nothing is appended on top of history this instance has
 /// not seen. Any record appended by another party since the last receipt moves the checkpoint head
 /// and makes this throw.
 /// </summary>
 public async System.Threading.Tasks.ValueTask ConfirmHeadAsync(){var v=await _scope.LoadLatestAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);if(_acknowledgedHead==null||v.Checkpoint.Head!=_acknowledgedHead)throw new InvalidDataException("Resource history changed after the last acknowledged operation.");}
 /// <summary>
 /// The state must equal the declared applied hash. The observation is recorded against the intent
 /// binding opened by BeginWriteAsync, not a fresh one.
 /// </summary>
 public async System.Threading.Tasks.ValueTask ObserveAppliedAsync(string id,string context,string selection,string state){RequireObservation(id,context,selection,state,false);if(!_applying.TryGetValue(id,out var binding))throw new InvalidDataException("No acquired resource intent exists.");await ConfirmHeadAsync().ConfigureAwait(false);var r=await _scope.RecordObservedAppliedAsync(binding,context,selection,state,_scope.UtcNow,System.Threading.CancellationToken.None).ConfigureAwait(false);_acknowledgedHead=r.Reference;}
 /// <summary>
 /// Only resources declaring an acquired-object kind qualify. A completed observation must match
 /// the applied hash and needs an open write in _applying. An incomplete one falls back to the
 /// binding in _restoring when no write is open.
 /// </summary>
 public async System.Threading.Tasks.ValueTask ObserveObjectAsync(string id,string context,string selection,string state,Molds.Core.Domain.ResourceMutationAcquiredObject acquiredObject,bool completed)
 {if(_retired.Contains(id))throw new InvalidDataException("The acquired resource owner was retired.");if(Binding(id,System.Guid.NewGuid()).AcquiredObjectKind==null||context!=_context||selection!=_selection)throw new InvalidDataException("Object observation differs from its declared binding.");if(completed)RequireObservation(id,context,selection,state,false);if(!_applying.TryGetValue(id,out var appliedBinding)&&(completed||!_restoring.TryGetValue(id,out appliedBinding)))throw new InvalidDataException("No entered object phase exists.");await ConfirmHeadAsync().ConfigureAwait(false);var r=await _scope.RecordObservedObjectAsync(appliedBinding,context,selection,state,acquiredObject,completed,_scope.UtcNow,System.Threading.CancellationToken.None).ConfigureAwait(false);_acknowledgedHead=r.Reference;}
 /// <summary>
 /// With requireCurrentWriter, the object is returned only if this writer's last row is a verified
 /// or incomplete write and is also the newest row for the resource hash across the whole history.
 /// A later record by any other writer or backup yields null. Without the flag, the newest row
 /// carrying any object is returned, whatever its state.
 /// </summary>
 public async System.Threading.Tasks.ValueTask<Molds.Core.Domain.ResourceMutationAcquiredObject?> ReadAcquiredObjectAsync(string id,bool requireCurrentWriter=false)
 {if(Binding(id,System.Guid.NewGuid()).AcquiredObjectKind==null)throw new InvalidDataException("This resource has no acquired-object protocol.");var rows=await KnownAsync(id).ConfigureAwait(false);if(requireCurrentWriter&&_retired.Contains(id))return null;if(requireCurrentWriter){var last=rows.LastOrDefault();if(last?.State is not (Molds.Core.Domain.ResourceMutationState.WriteVerified or Molds.Core.Domain.ResourceMutationState.IncompleteWriteObserved))return null;var latest=(await _scope.LoadLatestAsync(System.Threading.CancellationToken.None).ConfigureAwait(false)).History.Records.LastOrDefault(r=>r.Binding.ResourceSha256==last.Binding.ResourceSha256);return latest==last?last.AcquiredObject:null;}return rows.LastOrDefault(r=>r.AcquiredObject!=null)?.AcquiredObject;}
 /// <summary>
 /// The restore intent references the most recent verified or incomplete write row, and the restore
 /// phase adopts that row's binding. Later object or incomplete observations are therefore recorded
 /// under that write's mutation id.
 /// </summary>
 public async System.Threading.Tasks.ValueTask BeginObjectRestoreAsync(string id,string context,string selection,string state,Molds.Core.Domain.ResourceMutationAcquiredObject currentObject)
 {if(_retired.Contains(id))throw new InvalidDataException("The acquired object owner was retired.");var rows=await KnownAsync(id).ConfigureAwait(false);var write=rows.LastOrDefault(r=>r.State is Molds.Core.Domain.ResourceMutationState.WriteVerified or Molds.Core.Domain.ResourceMutationState.IncompleteWriteObserved)??throw new InvalidDataException("No acquired object write is known.");var receipt=await _scope.RecordObjectRestoreIntentAsync(write.Binding,ResourceMutationEvidencePolicy.Reference(write),context,selection,state,currentObject,_scope.UtcNow,System.Threading.CancellationToken.None).ConfigureAwait(false);_restoring[id]=write.Binding;_acknowledgedHead=receipt.Reference;}
 /// <summary>
 /// Only context and selection are checked, since an incomplete output has no declared state hash.
 /// A restore phase takes precedence over an open write when both exist for the id.
 /// </summary>
 public async System.Threading.Tasks.ValueTask ObserveEnteredIncompleteAsync(string id,string context,string selection,string state)
 {if(_retired.Contains(id))throw new InvalidDataException("The acquired resource owner was retired.");var b=Binding(id,System.Guid.NewGuid());if(context!=b.ContextSha256||selection!=b.SelectionSha256)throw new InvalidDataException("Incomplete output context or selection differs.");if(!_restoring.TryGetValue(id,out var binding)&&!_applying.TryGetValue(id,out binding))throw new InvalidDataException("No entered resource phase exists for this observation.");await ConfirmHeadAsync().ConfigureAwait(false);var r=await _scope.RecordObservedIncompleteWriteAsync(binding,context,selection,state,_scope.UtcNow,System.Threading.CancellationToken.None).ConfigureAwait(false);_acknowledgedHead=r.Reference;}
 /// <summary>
 /// Returns false rather than throwing when the id is retired, when the last row is not an observed
 /// incomplete write, or when the scope does not assess incomplete-write evidence. Only otherwise
 /// is the intent recorded.
 /// </summary>
 public async System.Threading.Tasks.ValueTask<bool> TryBeginIncompleteRestoreAsync(string id,string context,string selection,string state)
 {if(_retired.Contains(id))return false;var rows=await KnownAsync(id).ConfigureAwait(false);var failed=rows.LastOrDefault();if(failed?.State!=Molds.Core.Domain.ResourceMutationState.IncompleteWriteObserved)return false;var reference=ResourceMutationEvidencePolicy.Reference(failed);var path=await _scope.AssessRestoreAsync(reference,failed.Binding,context,selection,state,System.Threading.CancellationToken.None).ConfigureAwait(false);if(path.Kind!=Molds.Core.Domain.ResourceRestoreEvidenceKind.ObservedIncompleteWriteEvidence)return false;var receipt=await _scope.RecordIncompleteRestoreIntentAsync(failed.Binding,reference,context,selection,state,_scope.UtcNow,System.Threading.CancellationToken.None).ConfigureAwait(false);_restoring[id]=failed.Binding;_acknowledgedHead=receipt.Reference;return true;}
 /// <summary>
 /// Filters the latest history to rows of this backup, writer and resource hash. It rebuilds the
 /// expected binding from the spec with each row's own mutation id and requires equality, so any
 /// drift in hashes or object kind throws. All matching rows must share one mutation id, so a
 /// second write attempt for the same resource makes every later call for the id throw.
 /// </summary>
 async System.Threading.Tasks.ValueTask<System.Collections.Generic.IReadOnlyList<Molds.Core.Domain.ResourceMutationRecord>> KnownAsync(string id)
 {var b=Binding(id,System.Guid.NewGuid());var latest=await _scope.LoadLatestAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);var rows=latest.History.Records.Where(r=>r.Binding.OriginalBackup==_scope.OriginalBackup&&r.Binding.WriterTweakId==_writer&&r.Binding.ResourceSha256==b.ResourceSha256).ToArray();if(rows.Any(r=>r.Binding!=Binding(id,r.Binding.MutationId))||rows.Select(r=>r.Binding.MutationId).Distinct().Count()>1)throw new InvalidDataException("Resource history does not match the immutable acquired descriptor.");return rows;}
 /// <summary>
 /// Only scalar resources are compared, and state must be exactly 64 uppercase hex characters.
 /// Returns false when the id is retired, has no rows, or a newer record for the same resource hash
 /// exists than this writer's last row.
 /// </summary>
 public async System.Threading.Tasks.ValueTask<bool> ContradictsKnownOutputAsync(string id,string context,string selection,string state)
 {if(Binding(id,System.Guid.NewGuid()).AcquiredObjectKind!=null||context!=_context||selection!=_selection||state==null||state.Length!=64||state.Any(static c=>c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))))throw new InvalidDataException("The acquired scalar comparison differs from its complete resource descriptor.");if(_retired.Contains(id))return false;var rows=await KnownAsync(id).ConfigureAwait(false);var last=rows.LastOrDefault();if(last==null)return false;var latest=(await _scope.LoadLatestAsync(System.Threading.CancellationToken.None).ConfigureAwait(false)).History.Records.LastOrDefault(row=>row.Binding.ResourceSha256==last.Binding.ResourceSha256);if(latest!=last)return false;var observed=last;
 // A trailing restore intent is looked through to the write row just before it, which must carry
 // the same binding. Over an incomplete write, the intent's observed hash must equal that write's
 // observed hash; over a verified write it must be null. Otherwise the result is false.
 if(last.State==Molds.Core.Domain.ResourceMutationState.RestoreIntent){if(rows.Count<2||rows[^2].Binding!=last.Binding)return false;observed=rows[^2];if(observed.State==Molds.Core.Domain.ResourceMutationState.IncompleteWriteObserved&&last.ObservedStateSha256!=observed.ObservedStateSha256)return false;if(observed.State==Molds.Core.Domain.ResourceMutationState.WriteVerified&&last.ObservedStateSha256!=null)return false;}
 // A verified write acknowledges its declared applied hash, an incomplete write its observed hash,
 // and any other state nothing. Example: last row WriteVerified with applied hash H and state G,
 // where G differs from H, gives true; state H gives false; a last row of Intent gives false.
 var acknowledged=observed.State switch{Molds.Core.Domain.ResourceMutationState.WriteVerified=>observed.Binding.AppliedStateSha256,Molds.Core.Domain.ResourceMutationState.IncompleteWriteObserved=>observed.ObservedStateSha256,_=>null};return acknowledged!=null&&state!=acknowledged;}
 /// <summary>
 /// True only when exactly one verified write exists and the scope assesses the restore as
 /// verified-write evidence.
 /// </summary>
 public async System.Threading.Tasks.ValueTask<bool> CanRestoreAsync(string id,string context,string selection,string state)
 {return await RestorableWriteAsync(id,context,selection,state).ConfigureAwait(false)!=null;}
 /// <summary>
 /// SingleOrDefault throws when more than one verified write row exists for the id.
 /// </summary>
 async System.Threading.Tasks.ValueTask<Molds.Core.Domain.ResourceMutationBinding?> RestorableWriteAsync(string id,string context,string selection,string state)
 {if(_retired.Contains(id))return null;var rows=await KnownAsync(id).ConfigureAwait(false);var write=rows.SingleOrDefault(r=>r.State==Molds.Core.Domain.ResourceMutationState.WriteVerified);if(write==null)return null;var path=await _scope.AssessRestoreAsync(ResourceMutationEvidencePolicy.Reference(write),write.Binding,context,selection,state,System.Threading.CancellationToken.None).ConfigureAwait(false);return path.Kind==Molds.Core.Domain.ResourceRestoreEvidenceKind.VerifiedWriteEvidence?write.Binding:null;}
 /// <summary>
 /// Throws where CanRestoreAsync would return false; otherwise it records the restore intent
 /// against the verified write's binding.
 /// </summary>
 public async System.Threading.Tasks.ValueTask BeginRestoreAsync(string id,string context,string selection,string state)
 {var binding=await RestorableWriteAsync(id,context,selection,state).ConfigureAwait(false)??throw new InvalidDataException("No current completed resource owner is available.");var r=await _scope.RecordRestoreIntentAsync(binding,_scope.UtcNow,System.Threading.CancellationToken.None).ConfigureAwait(false);_restoring[id]=binding;_acknowledgedHead=r.Reference;}
 /// <summary>
 /// Moves a write into the restore phase without recording anything, when its last row is still
 /// Intent or Uncertain and the live state already equals the applied hash. A state mismatch throws
 /// via RequireObservation, while the other failed checks return false. The latest head is adopted
 /// and then confirmed against a second load, which throws if history moved between the two reads.
 /// </summary>
 public async System.Threading.Tasks.ValueTask<bool> AcknowledgeLiveRestoreAsync(string id,string context,string selection,string state)
 {if(_retired.Contains(id))return false;RequireObservation(id,context,selection,state,false);if(Binding(id,System.Guid.NewGuid()).AcquiredObjectKind!=null)return false;if(!_applying.TryGetValue(id,out var live))return false;var rows=await KnownAsync(id).ConfigureAwait(false);if(rows.Count==0||rows[^1].Binding!=live||rows[^1].State is not (Molds.Core.Domain.ResourceMutationState.Intent or Molds.Core.Domain.ResourceMutationState.Uncertain))return false;var latest=await _scope.LoadLatestAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);if(latest.History.Records.LastOrDefault(r=>r.Binding.ResourceSha256==live.ResourceSha256)!=rows[^1])return false;_restoring[id]=live;_acknowledgedHead=latest.Checkpoint.Head;await ConfirmHeadAsync().ConfigureAwait(false);return true;}
 /// <summary>
 /// Requires the declared original hash and a restore phase entered through one of the begin or
 /// acknowledge methods.
 /// </summary>
 public async System.Threading.Tasks.ValueTask ObserveOriginalAsync(string id,string context,string selection,string state){RequireObservation(id,context,selection,state,true);if(!_restoring.TryGetValue(id,out var binding))throw new InvalidDataException("No acknowledged resource restore intent exists.");await ConfirmHeadAsync().ConfigureAwait(false);var r=await _scope.RecordObservedOriginalAsync(binding,context,selection,state,_scope.UtcNow,System.Threading.CancellationToken.None).ConfigureAwait(false);_acknowledgedHead=r.Reference;}
 /// <summary>
 /// Returns at once when this instance has recorded nothing yet. Each id resolves to its open
 /// write, else its restore binding. Uncertainty is recorded only when the last row is still Intent
 /// or RestoreIntent, so observed phases are left alone. A failure for one id does not stop the
 /// others; all failures are thrown together at the end.
 /// </summary>
 public async System.Threading.Tasks.ValueTask MarkUncertainAsync(System.Collections.Generic.IEnumerable<string> ids)
 {if(_acknowledgedHead==null)return;var failures=new System.Collections.Generic.List<System.Exception>();foreach(var id in ids){try{if(_retired.Contains(id))continue;Molds.Core.Domain.ResourceMutationBinding binding;if(!_applying.TryGetValue(id,out binding)&&!_restoring.TryGetValue(id,out binding))continue;var rows=await KnownAsync(id).ConfigureAwait(false);if(rows.Count>0&&rows[^1].State is Molds.Core.Domain.ResourceMutationState.Intent or Molds.Core.Domain.ResourceMutationState.RestoreIntent){var receipt=await _scope.RecordUncertainAsync(binding,_scope.UtcNow,System.Threading.CancellationToken.None).ConfigureAwait(false);_acknowledgedHead=receipt.Reference;}}catch(System.Exception ex){failures.Add(ex);}}if(failures.Count>0)throw new System.AggregateException("Resource uncertainty could not be fully recorded.",failures);}
 /// <summary>
 /// The id is retired and its restore phase dropped before any history is read, so this instance
 /// refuses further steps for it even if the rest throws. Throws if a newer binding owns the
 /// resource hash. Terminal states return without recording; otherwise the latest head is adopted
 /// and confirmed, and retirement is recorded on the last row's binding.
 /// </summary>
 public async System.Threading.Tasks.ValueTask InvalidateLatestKnownOwnerAsync(string id)
 {_retired.Add(id);_restoring.Remove(id);var rows=await KnownAsync(id).ConfigureAwait(false);if(rows.Count==0)throw new InvalidDataException("No acquired resource attempt exists to invalidate.");var last=rows[^1];var latest=await _scope.LoadLatestAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);if(latest.History.Records.Last(r=>r.Binding.ResourceSha256==last.Binding.ResourceSha256).Binding!=last.Binding)throw new InvalidDataException("An older observation cannot invalidate a newer resource owner.");if(last.State is Molds.Core.Domain.ResourceMutationState.RestoreVerified or Molds.Core.Domain.ResourceMutationState.OriginalVerified or Molds.Core.Domain.ResourceMutationState.OwnershipRetired)return;_acknowledgedHead=latest.Checkpoint.Head;await ConfirmHeadAsync().ConfigureAwait(false);var receipt=await _scope.RecordOwnershipRetiredAsync(last.Binding,_scope.UtcNow,System.Threading.CancellationToken.None).ConfigureAwait(false);_acknowledgedHead=receipt.Reference;}
 /// <summary>
 /// Unlike ObserveOriginalAsync, this needs no restore phase in this instance and accepts retired
 /// ids, recording against the last known binding. ifKnown turns an empty history into a no-op. A
 /// last row already OriginalVerified is left as is after the head check.
 /// </summary>
 public async System.Threading.Tasks.ValueTask ObserveCurrentOriginalAsync(string id,string context,string selection,string state,bool ifKnown=false){RequireObservation(id,context,selection,state,true);var rows=await KnownAsync(id).ConfigureAwait(false);if(rows.Count==0){if(ifKnown)return;throw new InvalidDataException("No acquired resource attempt exists to resolve.");}var last=rows[^1];var latest=await _scope.LoadLatestAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);if(latest.History.Records.Last(r=>r.Binding.ResourceSha256==last.Binding.ResourceSha256).Binding!=last.Binding)throw new InvalidDataException("A newer resource operation cannot be retired by an older original observation.");_acknowledgedHead=latest.Checkpoint.Head;await ConfirmHeadAsync().ConfigureAwait(false);if(last.State==Molds.Core.Domain.ResourceMutationState.OriginalVerified)return;var receipt=await _scope.RecordObservedOriginalAsync(last.Binding,context,selection,state,_scope.UtcNow,System.Threading.CancellationToken.None).ConfigureAwait(false);_acknowledgedHead=receipt.Reference;}
}
