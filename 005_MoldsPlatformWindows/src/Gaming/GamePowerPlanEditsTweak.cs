/*
 * Edits a temporary, inactive power-plan clone made by the creation tweak: optionally its friendly
 * name, plus selected AC setting values. Each change is a separately recorded phase, and recovery
 * undoes the phases in reverse. Detection reads a snapshot and derives the phases. Backup capture
 * freezes that snapshot, the selection and the OS build and architecture into a payload. Apply,
 * Verify and Rollback each bind that payload to resource-mutation evidence, re-check the completed
 * creator record, then compare the recorded per-phase outcomes with the live clone. Capture must
 * precede apply, and each instance allows only one capture and one apply.
 */
using System.Buffers.Binary;
using System.Text;
using Molds.Core.Domain;
using Molds.Core.Contracts;
using Molds.Core.Execution;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Power;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Resource-mutation evidence is offered only when a transport was supplied, because every live
/// read and edit goes through it.
/// </summary>
internal sealed class GamePowerPlanEditsTweak:ITweak,IResourceMutationEvidenceParticipant,IGamePowerRecipeRuntimeParticipant{
 internal const string Id="game.power.temporary-plan-edits";
 /// <summary>
 /// This tag is written into the backup metadata "contract" entry, each acquired object's kind and
 /// each resource spec. ReadOriginal and ReadOutcome reject anything that carries a different tag.
 /// </summary>
 private const string Kind="game-power-owned-edit-v1";
 /// <summary>
 /// _source is the scheme that must be active while editing, _temporary is the clone being edited,
 /// and _creation locates the creation tweak's backup that this edit depends on.
 /// </summary>
 private readonly Guid _source,_temporary;private readonly BackupReference _creation;private readonly IClock _clock;
 private readonly IGamePowerPlanEditTransport? _transport;private readonly bool _name;
 /// <summary>
 /// When set, ApplyAsync passes the scope's OriginalBackup to _publishOriginal and then
 /// re-validates the creator.
 /// </summary>
 private readonly GameModePowerSettingTarget[] _targets;private readonly Func<BackupReference,ValueTask>? _publishOriginal;
 /// <summary>
 /// _prepared is set once by CaptureBackupAsync, and _applyStarted is set at the start of
 /// ApplyAsync and never cleared. Together they make capture and apply one-shot per instance.
 /// </summary>
 private BackupArtifact? _prepared;private bool _applyStarted;public bool SupportsResourceMutationEvidence=>_transport is not null;
 /// <summary>
 /// Set inside the forward dispatch callback, so it reports whether any edit reached the setter.
 /// Rollback dispatches never set it.
 /// </summary>
 internal bool ApplySetterEntered{get;private set;}
 bool IGamePowerRecipeRuntimeParticipant.ApplySetterEntered=>ApplySetterEntered;
 bool IGamePowerRecipeRuntimeParticipant.AcquiredCreationObserved=>false;
 public TweakMetadata Metadata{get;}=new(){Id=Id,Name="Owned temporary game power-plan edits",Description="Exact selected clone edits with preserved originals. Native qualification remains pending.",Classification=TweakClassification.Gaming,Decision=ProductDecision.Advanced,Reversibility=Reversibility.ComplexRecovery};

 internal GamePowerPlanEditsTweak(Guid source,Guid temporary,BackupReference creation,IClock clock,
  IReadOnlyList<GameModePowerSettingTarget> targets,bool name=true,IGamePowerPlanEditTransport? transport=null,Func<BackupReference,ValueTask>? publishOriginal=null){
  // The two identities must be non-empty and differ, so the clone can never be the source plan
  // itself.
  if(source==Guid.Empty||temporary==Guid.Empty||source==temporary)throw new ArgumentException("Distinct power identities are required.");
  ArgumentNullException.ThrowIfNull(creation);ArgumentNullException.ThrowIfNull(targets);
  // The creation locator must be that transaction's "N"-formatted folder joined with the creation
  // tweak id plus ".json", and its hash must pass Hash (64 uppercase hex characters).
  if(creation.TransactionId==Guid.Empty||creation.TweakId!=GamePowerPlanCreationTweak.Id
   ||creation.RelativePath!=Path.Combine(creation.TransactionId.ToString("N"),GamePowerPlanCreationTweak.Id+".json")
   ||!Hash(creation.Sha256))throw new InvalidDataException("An actual Core creation parent locator is required.");
  (_source,_temporary,_creation,_clock,_transport)=(source,temporary,creation,clock??throw new ArgumentNullException(nameof(clock)),transport);
  // The targets are copied into an array by FreezeTargets, so later changes to the caller's list
  // do not alter the selection.
  _targets=FreezeTargets(targets,name);_name=name;_publishOriginal=publishOriginal;
 }
 /// <summary>
 /// Accepts only targets that appear in the preset catalog, at most as many as the catalog holds,
 /// with no repeated subgroup/setting pair. An empty list is allowed only when the name edit is on.
 /// Example: with a 3-entry catalog, a fourth target throws before it is checked against the
 /// catalog.
 /// </summary>
 internal static GameModePowerSettingTarget[] FreezeTargets(
  IReadOnlyList<GameModePowerSettingTarget> targets,bool name){
  ArgumentNullException.ThrowIfNull(targets);var catalog=GameModePresetCatalog.CreatePowerTargets();
  var accepted=new List<GameModePowerSettingTarget>();
  foreach(var target in targets){
   if(accepted.Count==catalog.Count||target is null||!catalog.Contains(target))
    throw new InvalidDataException("The selected power edits are outside the reviewed bound/allowlist.");
   accepted.Add(target);
  }
  if(accepted.Count!=targets.Count||(!name&&accepted.Count==0)||accepted.Select(t=>(t.SubgroupGuid,t.SettingGuid)).Distinct().Count()!=accepted.Count)
   throw new InvalidDataException("The selected power edit enumeration is incomplete or ambiguous.");
  return accepted.ToArray();
 }
 /// <summary>
 /// Lowercase hex is rejected, so hashes must arrive in the exact uppercase form produced
 /// elsewhere.
 /// </summary>
 private static bool Hash(string? v)=>v is not null&&v.Length==64&&v.All(c=>c is>='0'and<='9'||c is>='A'and<='F');
 private GamePowerCreationObservation Read(CancellationToken token)=>GamePowerPlanCreationTweak.ReadSnapshot(_source,_temporary,_clock,_transport,token);
 private static string State(string publicHash)=>GamePowerPlanCreationTweak.H(publicHash);
 /// <summary>
 /// Compares the native type and the decoded bytes rather than the Base64 text, so the name value
 /// (type null) never equals an AC value (type 4).
 /// </summary>
 private static bool SameValue(PowerPolicyRawValue a,PowerPolicyRawValue b)=>a.NativeType==b.NativeType&&
  Convert.FromBase64String(a.BytesBase64).SequenceEqual(Convert.FromBase64String(b.BytesBase64));
 /// <summary>
 /// Derives the ordered edit phases from a captured snapshot. The clone must hash exactly to the
 /// expected content of a fresh duplicate. The name phase comes first, then one AC phase per target
 /// whose current value differs. Expected content advances through every target, even skipped ones,
 /// so each phase's BeforePublic/AfterPublic pair is chained. Example: for targets A and B with A
 /// already set, only B yields a phase, and its BeforePublic is the expected hash with A applied.
 /// </summary>
 private static List<Phase> Phases(Original b){
  var result=new List<Phase>();var state=WindowsGamePowerPolicyController.ExpectedPublicContent
   .ForDuplicate(b.Before.Source,b.Before.TemporaryGuid,b.Before.EndedUtc);
  var pre=b.Before.Temporary?.PublicContent??throw new InvalidDataException("The pre-edit clone is absent.");
  if(pre.ContentSha256!=state.ContentSha256)throw new InvalidDataException("The pre-edit clone is not the complete acquired copy.");
  // The target name is UTF-16 text with a trailing NUL and no native type. A name that already
  // matches yields no phase and leaves the expected state unchanged.
  if(b.Name){var target=new PowerPolicyRawValue(null,Convert.ToBase64String(Encoding.Unicode.GetBytes("MOLDS Game Session (Temporary)\0")));
   if(!SameValue(pre.FriendlyName,target)){var next=state.WithTemporaryName(b.Before.EndedUtc);
    result.Add(new("name",new(true,null,null),pre.FriendlyName,target,state.ContentSha256,next.ContentSha256));state=next;}}
  foreach(var target in b.Targets){var original=pre.Settings.SingleOrDefault(r=>r.Subgroup==target.SubgroupGuid&&r.Setting==target.SettingGuid)
    ??throw new InvalidDataException("The selected AC original was not acquired.");
   // Each AC target is four little-endian bytes with native type 4. Example: AcValue 1 becomes 01
   // 00 00 00.
   var bytes=new byte[4];BinaryPrimitives.WriteUInt32LittleEndian(bytes,target.AcValue);
   var targetValue=new PowerPolicyRawValue(4,Convert.ToBase64String(bytes));var next=state.WithAcTarget(target,b.Before.EndedUtc);
   if(!SameValue(original.Ac,targetValue))
    result.Add(new("ac-"+target.SettingGuid.ToString("N"),new(false,target.SubgroupGuid,target.SettingGuid),original.Ac,targetValue,state.ContentSha256,next.ContentSha256));
   state=next;
  }
  return result;
 }
 /// <summary>
 /// Checks that the clone is the same object: same source, same instance and security hashes as
 /// captured, and not the active scheme.
 /// </summary>
 private static void SameObject(Original b,GamePowerCreationObservation r){
  if(!GamePowerPlanCreationTweak.SameSource(b.Before,r)||r.Temporary is not{} after||b.Before.Temporary is not{} pre||
   after.InstanceSha256!=pre.InstanceSha256||after.SecuritySha256!=pre.SecuritySha256||r.ActiveSchemeGuid==r.TemporaryGuid)
   throw new InvalidDataException("The source, execution context or inactive clone identity/security changed.");
 }
 /// <summary>
 /// Adds an exact check of the clone's public content and backing hash. Forward callers pass true
 /// to also require the active scheme seen at capture. Rollback passes false, so any active scheme
 /// other than the clone is tolerated.
 /// </summary>
 private static void At(Original b,GamePowerCreationObservation r,string publicHash,string backingHash,bool forward){
  SameObject(b,r);if(r.Temporary.PublicContent.ContentSha256!=publicHash||r.Temporary.BackingStateSha256!=backingHash||
   (forward&&r.ActiveSchemeGuid!=b.Before.ActiveSchemeGuid))
   throw new InvalidDataException("The full acquired clone state or active selection changed.");
 }
 /// <summary>
 /// With no transport the edit is not applicable. Otherwise the clone must exist and the source
 /// must be active. Zero derived phases means compliant, and the snapshot fingerprint is handed on
 /// for capture to compare.
 /// </summary>
 public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context,CancellationToken token){
  token.ThrowIfCancellationRequested();
  if(_transport is null)return ValueTask.FromResult(TweakDetection.NotApplicable("Native clone edits remain unqualified."));
  var r=Read(token);if(r.Temporary is null||r.ActiveSchemeGuid!=_source)
   return ValueTask.FromResult(TweakDetection.Blocked("An inactive acquired clone and selected source are required."));
  // This Original is built only to derive phases, so the build and architecture are left empty.
  return ValueTask.FromResult(Phases(new(1,context.TransactionId,"","",_creation,r,_name,_targets)).Count==0?TweakDetection.AlreadyCompliant(
   "Selected values already present; no owner is adopted.",GamePowerPlanCreationTweak.Fingerprint(r)):
   TweakDetection.Applicable("A fresh edit snapshot is available; Core creation ancestry must still be verified.",GamePowerPlanCreationTweak.Fingerprint(r)));
 }
 /// <summary>
 /// The live snapshot must still have the fingerprint detection reported. Phases(b) is called only
 /// so that a clone which is not an exact fresh copy throws before any backup exists.
 /// </summary>
 public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken token){
  if(_prepared is not null||_applyStarted)throw new InvalidOperationException("An edit original cannot be reused.");
  var r=Read(token);if(r.Temporary is null||r.ActiveSchemeGuid!=_source||GamePowerPlanCreationTweak.Fingerprint(r)!=detection.StateFingerprint)
   throw new InvalidDataException("The selected edit snapshot changed.");
  var b=new Original(1,context.TransactionId,context.System.OperatingSystemVersion.ToString(),context.System.Architecture,_creation,r,_name,_targets);
  Phases(b);
  _prepared=new(){TweakId=Id,SchemaVersion=1,CapturedAtUtc=context.StartedAtUtc,
   PayloadJson=GamePowerPlanCreationTweak.Serialize(b),Metadata=new Dictionary<string,string>{["contract"]=Kind}};
  return ValueTask.FromResult(_prepared);
 }
 private static Original ReadOriginal(BackupArtifact artifact,SystemProfile system,Guid source,Guid temporary,BackupReference creation,
  bool name,IReadOnlyList<GameModePowerSettingTarget> targets){
  // The payload must be under the size limit, and the metadata must hold exactly the single
  // contract entry.
  if(artifact.TweakId!=Id||artifact.SchemaVersion!=1||artifact.PayloadJson.Length>8065536||artifact.Metadata.Count!=1||artifact.Metadata.GetValueOrDefault("contract")!=Kind)
   throw new InvalidDataException("The edit original contract differs.");
  var b=GamePowerPlanCreationTweak.Decode<Original>(artifact.PayloadJson);
  // The payload must carry the same creation locator, name flag, ordered targets, OS build and
  // architecture as this instance and system.
  if(b.Version!=1||b.Origin==Guid.Empty||b.Creation!=creation||b.Name!=name||b.Targets is null||!b.Targets.SequenceEqual(targets)||
   b.Build!=system.OperatingSystemVersion.ToString()||b.Architecture!=system.Architecture)
   throw new InvalidDataException("The edit original belongs to another selection/environment.");
  // FreezeSnapshot re-normalizes the stored snapshot against the expected source and clone
  // identities before use.
  b=b with{Before=GamePowerPlanCreationTweak.FreezeSnapshot(b.Before,source,temporary)};
  if(b.Before.Temporary is null||b.Before.ActiveSchemeGuid!=source)throw new InvalidDataException("The edit original is not an inactive clone.");
  return b;
 }
 /// <summary>
 /// Shared by Apply, Verify and Rollback. It needs an evidence scope, throws when no phase is
 /// noncompliant, and builds one mutation spec per phase. Each spec pairs the phase's resource id
 /// with the state hashes of its before and after public content.
 /// </summary>
 private (Original Original,List<Phase> Phases,BoundResourceMutationEvidence Evidence) Bind(TweakExecutionContext context,BackupArtifact artifact){
  var scope=context.ResourceMutations??throw new InvalidDataException("An actual verified edit parent is required.");
  var original=ReadOriginal(artifact,context.System,_source,_temporary,_creation,_name,_targets);var phases=Phases(original);
  if(phases.Count==0)throw new InvalidDataException("No noncompliant edit was acquired.");
  return(original,phases,BoundResourceMutationEvidence.ForVerifiedOriginal(scope,artifact,Id,original.Origin,1,
   GamePowerPlanCreationTweak.H(original.Before.Context),phases.Select(p=>new BoundResourceMutationSpec(p.Id,Resource(original,p),State(p.BeforePublic),State(p.AfterPublic)){AcquiredObjectKind=Kind}).ToArray()));
 }
 /// <summary>
 /// Proves that a recorded edit original is fully applied and still current. It re-derives the
 /// phases from the recorded payload and checks three things: each of this writer's records for
 /// that original maps to a derived resource with one distinct binding, each resource's newest
 /// record is a write-verified match, and the outcomes chain backing hashes ending at the live
 /// clone. It returns the pre-edit snapshot.
 /// </summary>
 internal static async ValueTask<GamePowerCreationObservation> ValidateCompletedDependencyAsync(
  IResourceMutationExecutionScope scope,BackupReference original,BackupReference creation,
  GamePowerCreationObservation current,SystemProfile system,bool name,IReadOnlyList<GameModePowerSettingTarget> targets){
  var latest=await scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
  var record=latest.History.Records.LastOrDefault(r=>r.Binding.OriginalBackup==original&&r.Binding.WriterTweakId==Id)
   ??throw new InvalidDataException("The actual selected edit parent is unavailable.");
  var recorded=await scope.ReadCurrentCompletedOriginalAsync(ResourceMutationEvidencePolicy.Reference(record),CancellationToken.None).ConfigureAwait(false);
  var parent=ReadOriginal(recorded.Original,system,current.SourceGuid,current.TemporaryGuid,creation,name,targets);
  if(parent.Origin!=original.TransactionId)throw new InvalidDataException("The edit original has another origin.");var phases=Phases(parent);
  if(phases.Count==0)throw new InvalidDataException("Compliant values have no acquired edit owner.");var resources=phases.Select(p=>Resource(parent,p)).ToHashSet(StringComparer.Ordinal);
  var matching=latest.History.Records.Where(r=>r.Binding.OriginalBackup==original&&r.Binding.WriterTweakId==Id).ToArray();
  if(matching.Any(r=>!resources.Contains(r.Binding.ResourceSha256))||matching.GroupBy(r=>r.Binding.ResourceSha256).Any(g=>g.Select(r=>r.Binding).Distinct().Count()!=1))
   throw new InvalidDataException("The edit dependency contains another phase or repeated binding.");
  // The chain starts at the pre-edit backing hash, and each phase's BeforeBacking must equal the
  // previous phase's AfterBacking.
  var before=parent.Before.Temporary!.BackingStateSha256;
  foreach(var phase in phases){
   // This picks the newest record for the resource from any writer, so a later write by another
   // writer fails the binding checks.
   var phaseRecord=latest.History.Records.LastOrDefault(r=>r.Binding.ResourceSha256==Resource(parent,phase));
   if(phaseRecord is null||phaseRecord.State!=ResourceMutationState.WriteVerified||phaseRecord.Binding.OriginalBackup!=original||phaseRecord.Binding.WriterTweakId!=Id||
    phaseRecord.Binding.AcquiredObjectKind!=Kind||phaseRecord.AcquiredObject is null||phaseRecord.Binding.ContextSha256!=GamePowerPlanCreationTweak.H(parent.Before.Context)||
    phaseRecord.Binding.SelectionSha256!=BoundResourceMutationEvidence.Hash(recorded.Original.PayloadJson)||
    phaseRecord.Binding.OriginalStateSha256!=State(phase.BeforePublic)||phaseRecord.Binding.AppliedStateSha256!=State(phase.AfterPublic))
    throw new InvalidDataException("A selected edit no longer has its exact current completed owner.");
   var output=ReadOutcome(phaseRecord.AcquiredObject,phase);
   if(output.Status!=0||output.ErrorType is not null||output.AfterPublic!=phase.AfterPublic||output.BeforeBacking!=before)
    throw new InvalidDataException("The acquired edit chain is incomplete.");
   before=output.AfterBacking;
  }
  if(!GamePowerPlanCreationTweak.SameSource(parent.Before,current)||current.Temporary is not{} final||
   final.InstanceSha256!=parent.Before.Temporary.InstanceSha256||final.SecuritySha256!=parent.Before.Temporary.SecuritySha256||
   final.BackingStateSha256!=before||final.PublicContent.ContentSha256!=phases[^1].AfterPublic)
   throw new InvalidDataException("The selected clone differs from its completed edit output.");
  // Comparing the head before and after validation rejects history that was appended while the
  // checks ran.
  if((await scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false)).Checkpoint.Head!=latest.Checkpoint.Head)
   throw new InvalidDataException("Edit dependency history changed during validation.");
  return parent.Before;
 }
 /// <summary>
 /// The resource id hashes machine, namespace, clone GUID and edit field but not the value, so
 /// every phase of one clone has a distinct, value-independent id.
 /// </summary>
 private static string Resource(Original b,Phase p)=>GamePowerPlanCreationTweak.H(
  new{b.Before.Context.MachineSha256,b.Before.Context.NamespaceSha256,b.Before.TemporaryGuid,p.Field});
 /// <summary>
 /// Requires exactly one write-verified creator record for the creation locator; SingleOrDefault
 /// throws if there are several. That record's completed original is then validated against the
 /// pre-edit snapshot.
 /// </summary>
 private async ValueTask Creator(TweakExecutionContext context,Original b){
  var scope=context.ResourceMutations! ;var latest=await scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
  var record=latest.History.Records.SingleOrDefault(r=>r.Binding.OriginalBackup==b.Creation&&r.Binding.WriterTweakId==GamePowerPlanCreationTweak.Id&&r.State==ResourceMutationState.WriteVerified)
   ??throw new InvalidDataException("The actual completed creator is unavailable.");
  GamePowerPlanCreationTweak.ValidateRecordedCreation(await scope.ReadCurrentCompletedOriginalAsync(ResourceMutationEvidencePolicy.Reference(record),CancellationToken.None).ConfigureAwait(false),b.Before,context.System);
 }
 /// <summary>
 /// Outcomes must match the phase id and BeforePublic and carry uppercase 64-character hashes. An
 /// error type, when present, must be 1 to 128 characters of ASCII letters, digits, underscore or
 /// backtick.
 /// </summary>
 private static Outcome ReadOutcome(ResourceMutationAcquiredObject value,Phase phase){
  var o=GamePowerPlanCreationTweak.Decode<Outcome>(value.PayloadJson);
  if(value.Kind!=Kind||o.Version!=1||o.Phase!=phase.Id||o.BeforePublic!=phase.BeforePublic||!Hash(o.AfterPublic)||!Hash(o.BeforeBacking)||
   !Hash(o.AfterBacking)||o.ErrorType is not null&&(o.ErrorType.Length is<1 or>128||o.ErrorType.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_'&&c!='`')))
   throw new InvalidDataException("The acquired edit output differs from its immutable phase.");
  return o;
 }
 /// <summary>
 /// Accepts a transport reply only if the setter ran exactly once on an existing clone and returned
 /// a status. The before snapshot must match the expected fingerprint, start after the expected
 /// read ended and finish before dispatch. The after snapshot must start at or after dispatch and
 /// end by the end time, with the same source, active scheme, instance and security as before.
 /// </summary>
 private GamePowerCreationReply Reply(GamePowerCreationReply reply,GamePowerCreationObservation expected,int entered,DateTimeOffset dispatch,DateTimeOffset end){
  if(reply is null||!reply.SetterEntered||entered!=1||reply.CreatedNew||reply.Status is null||dispatch==default||end<dispatch)
   throw new InvalidDataException("The edit API result was not acquired.");
  var before=GamePowerPlanCreationTweak.FreezeSnapshot(reply.Before,_source,_temporary);var after=GamePowerPlanCreationTweak.FreezeSnapshot(reply.After,_source,_temporary);
  if(GamePowerPlanCreationTweak.Fingerprint(before)!=GamePowerPlanCreationTweak.Fingerprint(expected)||before.StartedUtc<expected.EndedUtc||
   before.EndedUtc>dispatch||after.StartedUtc<dispatch||after.EndedUtc>end||!GamePowerPlanCreationTweak.SameSource(before,after)||
   before.ActiveSchemeGuid!=after.ActiveSchemeGuid||before.Temporary is null||after.Temporary is null||before.Temporary.InstanceSha256!=after.Temporary.InstanceSha256||
   before.Temporary.SecuritySha256!=after.Temporary.SecuritySha256)throw new InvalidDataException("The retained edit result has another object, state or interval.");
  return reply with{Before=before,After=after};
 }
 public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken token){
  // Apply is refused without a prepared original, a transport and an evidence scope, and also on a
  // second call.
  if(_applyStarted||_prepared is null||_transport is null||context.ResourceMutations is null)return OperationResult.Blocked("A fresh verified edit original and transport are required.");
  // _applyStarted is set before Bind, so an instance whose binding throws cannot be applied again.
  _applyStarted=true;var(original,phases,evidence)=Bind(context,_prepared);await Creator(context,original).ConfigureAwait(false);
  // The creator is checked again after publication so that it is confirmed against the history as
  // it stands afterwards.
  if(_publishOriginal is not null){await _publishOriginal(context.ResourceMutations.OriginalBackup).ConfigureAwait(false);
   await Creator(context,original).ConfigureAwait(false);}
  // Holds the expected backing hash; it starts at the pre-edit value and moves to each completed
  // phase's AfterBacking.
  var backing=original.Before.Temporary!.BackingStateSha256;
  // Exactly one edit is acquired and recorded before the next can be selected.
  foreach(var phase in phases){var recorded=false;ResourceMutationAcquiredObject? acquiredOutput=null;try{
   // The state is checked both before and after BeginWriteAsync, and the transport receives the
   // snapshot read after the write began.
   At(original,Read(token),phase.BeforePublic,backing,true);await evidence.BeginWriteAsync(phase.Id,token).ConfigureAwait(false);var before=Read(token);
   At(original,before,phase.BeforePublic,backing,true);int entered=0;DateTimeOffset dispatch=default;
   // The first callback synchronously confirms the evidence head and honours cancellation before
   // the setter. The second counts dispatches, throws on a repeat, records the dispatch time and
   // sets ApplySetterEntered.
   var reply=_transport.Edit(before,phase.Field,phase.Target,()=>{evidence.ConfirmHeadAsync().AsTask().GetAwaiter().GetResult();token.ThrowIfCancellationRequested();},
    ()=>{if(++entered!=1)throw new InvalidDataException("Edit dispatch repeated.");dispatch=_clock.UtcNow;ApplySetterEntered=true;},token);
   // The outcome's BeforeBacking comes from the expected chain, not from the reply, so any drift
   // fails the later At check.
   reply=Reply(reply,before,entered,dispatch,_clock.UtcNow);var after=reply.After;var outcome=new Outcome(1,phase.Id,phase.BeforePublic,
    after.Temporary!.PublicContent.ContentSha256,backing,after.Temporary.BackingStateSha256,reply.Status!.Value,reply.ErrorType);
   // The new outcome is passed through ReadOutcome before being kept, so it can be read back by
   // Verify and Rollback.
   var output=new ResourceMutationAcquiredObject(Kind,GamePowerPlanCreationTweak.Serialize(outcome));ReadOutcome(output,phase);acquiredOutput=output;
   // Completion requires status 0, no error type and the exact expected public hash. An incomplete
   // outcome is still recorded, then the exception below ends the loop.
   bool completed=reply.Status==0&&reply.ErrorType is null&&outcome.AfterPublic==phase.AfterPublic;
   await evidence.ObserveObjectAsync(phase.Id,GamePowerPlanCreationTweak.H(original.Before.Context),
    BoundResourceMutationEvidence.Hash(_prepared.PayloadJson),State(outcome.AfterPublic),output,completed).ConfigureAwait(false);recorded=true;
   // A non-cancellable read checks the live clone against the recorded output before cancellation
   // is honoured.
   At(original,Read(CancellationToken.None),outcome.AfterPublic,outcome.AfterBacking,true);
   token.ThrowIfCancellationRequested();if(!completed)throw new IOException("The acquired edit did not complete the exact requested phase.");
   // On failure before the outcome is recorded, history is assessed when no output exists or the
   // stored acquired object differs from it. The phase is marked uncertain if this original has no
   // records for the resource, or if this writer's newest record is still the resource's newest.
   // The original exception is rethrown, or wrapped with an assessment failure.
   backing=outcome.AfterBacking;}catch(Exception operation){
   if(!recorded){try{
     if(acquiredOutput is null||await evidence.ReadAcquiredObjectAsync(phase.Id,true).ConfigureAwait(false)!=acquiredOutput){
     var latest=await context.ResourceMutations.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);var resource=Resource(original,phase);
     var records=latest.History.Records.Where(r=>r.Binding.OriginalBackup==context.ResourceMutations.OriginalBackup&&r.Binding.WriterTweakId==Id&&
      r.Binding.ResourceSha256==resource).ToArray();if(records.Length==0||latest.History.Records.LastOrDefault(r=>r.Binding.ResourceSha256==resource)?.Binding==records[^1].Binding)
      await evidence.MarkUncertainAsync([phase.Id]).ConfigureAwait(false);}
    }catch(Exception assessment){throw new AggregateException("Power edit failed and its resource history could not be assessed.",operation,assessment);}
   }
   // Reached only after every phase completed; the active scheme is never changed here.
   throw;}}return OperationResult.Ok("Selected clone edits were acquired and recorded; active selection was unchanged.");
 }
 public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken token){
  // Each phase needs a stored completed outcome. The live clone must then equal the last phase's
  // public hash and the last outcome's backing hash.
  if(_prepared is null)return OperationResult.Fail("No edit original was acquired.");var(original,phases,evidence)=Bind(context,_prepared);await Creator(context,original).ConfigureAwait(false);Outcome? o=null;
  foreach(var phase in phases){o=ReadOutcome(await evidence.ReadAcquiredObjectAsync(phase.Id,true).ConfigureAwait(false)
   ??throw new InvalidDataException("A current completed edit owner is missing."),phase);if(o.Status!=0||o.ErrorType is not null||o.AfterPublic!=phase.AfterPublic)
    return OperationResult.Fail("An edit was reported incomplete.");}
  At(original,Read(token),phases[^1].AfterPublic,o!.AfterBacking,true);return OperationResult.Ok("All selected edit receipts and final full clone state were verified.");
 }
 /// <summary>
 /// Restores phases newest first. A phase is skipped when it has no records or its last record is
 /// already restore-verified. If the clone already shows the phase's before state, that is recorded
 /// without writing. Otherwise a known completed output must match exactly before the before value
 /// is written back. The whole clone must end at its pre-edit state.
 /// </summary>
 public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context,BackupArtifact artifact,CancellationToken token){
  var(original,phases,evidence)=Bind(context,artifact);await Creator(context,original).ConfigureAwait(false);var errors=new List<string>();
  string context0=GamePowerPlanCreationTweak.H(original.Before.Context);
  var selection=BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
  for(int index=phases.Count-1;index>=0;index--)
  {var phase=phases[index];var records=(await context.ResourceMutations!.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false)).History.Records.Where(r=>r.Binding.OriginalBackup==context.ResourceMutations.OriginalBackup&&r.Binding.WriterTweakId==Id&&r.Binding.ResourceSha256==Resource(original,phase)).ToArray();
   if(records.Length==0||records[^1].State==ResourceMutationState.RestoreVerified)continue;
   var current=Read(CancellationToken.None);SameObject(original,current);var acquired=await evidence.ReadAcquiredObjectAsync(phase.Id,false).ConfigureAwait(false);
   // The expected backing before this phase comes from its own outcome, otherwise from the
   // previous phase's AfterBacking, and for the first phase from the pre-edit snapshot.
   var output=acquired is null?null:ReadOutcome(acquired ,phase);var beforeBacking=output?.BeforeBacking
    ?? (index==0?original.Before.Temporary!.BackingStateSha256:ReadOutcome(await evidence.ReadAcquiredObjectAsync(phases[index-1].Id,false).ConfigureAwait(false)??throw new InvalidDataException("The preceding acquired edit frontier is missing."),phases[index-1]).AfterBacking);
   if(current.Temporary!.PublicContent.ContentSha256==phase.BeforePublic&&current.Temporary.BackingStateSha256==beforeBacking)
    await evidence.ObserveCurrentOriginalAsync(phase.Id,context0,selection,State(phase.BeforePublic),false).ConfigureAwait(false);
   else{if(output is null||output.AfterPublic!=phase.AfterPublic)throw new InvalidDataException("Unknown edit output cannot be adopted from current equality.");
    At(original,current,output.AfterPublic,output.AfterBacking,false);
    await evidence.BeginObjectRestoreAsync(phase.Id,context0,selection,State(output.AfterPublic),acquired!).ConfigureAwait(false);int entered=0;DateTimeOffset dispatch=default;
    // Recovery dispatches ignore the caller's token and do not set ApplySetterEntered.
    var r=_transport!.Edit(current,phase.Field,phase.BeforeValue,()=>{evidence.ConfirmHeadAsync().AsTask().GetAwaiter().GetResult();},
     ()=>{if(++entered!=1)throw new InvalidDataException("Edit recovery dispatch repeated.");dispatch=_clock.UtcNow;},CancellationToken.None);
    r=Reply(r,current,entered,dispatch,_clock.UtcNow);
    // If the write left the clone at the applied output, that is recorded and rollback fails
    // immediately, leaving earlier phases untouched.
    bool sameOutput=r.After.Temporary!.PublicContent.ContentSha256==output.AfterPublic&&r.After.Temporary.BackingStateSha256==output.AfterBacking;
    if(sameOutput){At(original,Read(CancellationToken.None),output.AfterPublic,output.AfterBacking,false);
     await evidence.ObserveObjectAsync(phase.Id,context0,selection,State(output.AfterPublic),acquired!,false).ConfigureAwait(false);
     return OperationResult.Fail("Recovery output was acquired unchanged; the selected phase still requires restoration.");}
    // Both the reply's after snapshot and a fresh read must show the phase's before state.
    At(original,r.After,phase.BeforePublic,beforeBacking,false);At(original,Read(CancellationToken.None),phase.BeforePublic,beforeBacking,false);
    await evidence.ObserveOriginalAsync(phase.Id,context0,selection,State(phase.BeforePublic)).ConfigureAwait(false);
    // Once the original state is observed, a failing status is kept as an error while the
    // remaining phases still roll back.
    if(r.Status!=0||r.ErrorType is not null)errors.Add("An edit recovery reported failure despite observed original state.");}
  }
  // After all phases, the clone must match the pre-edit public and backing hashes exactly.
  At(original,Read(CancellationToken.None),original.Before.Temporary!.PublicContent.ContentSha256,
   original.Before.Temporary.BackingStateSha256,false);
  return errors.Count==0?OperationResult.Ok("Owned edits were independently restored in reverse; no active selection or clone deletion was attempted."):OperationResult.Fail(string.Join(" ",errors));
 }
 /// <summary>
 /// The serialized backup payload: version, originating transaction, environment, creator locator,
 /// pre-edit snapshot and frozen selection.
 /// </summary>
 private sealed record Original(int Version,Guid Origin,string Build,string Architecture,BackupReference Creation,GamePowerCreationObservation Before,bool Name,GameModePowerSettingTarget[] Targets);
 /// <summary>
 /// One edit step: the field, its original and target raw values, and the chained expected public
 /// hashes before and after.
 /// </summary>
 private sealed record Phase(string Id,GamePowerEditField Field,PowerPolicyRawValue BeforeValue,PowerPolicyRawValue Target,string BeforePublic,string AfterPublic);
 /// <summary>
 /// The acquired outcome of one step: public and backing hashes on each side plus the setter's
 /// status and optional error type.
 /// </summary>
 private sealed record Outcome(int Version,string Phase,string BeforePublic,string AfterPublic,string BeforeBacking,string AfterBacking,uint Status,string? ErrorType);
}
