/*
 * Manages one selected network adapter's persisted interrupt-moderation setting through an
 * injected configuration port, from detection through backup, a single guarded write, verification
 * and exact restoration. DetectAsync fingerprints the current state, and CaptureBackupAsync must
 * reproduce that fingerprint before it stores the plan as the backup payload. ApplyAsync runs once
 * per capture: it records intent in a resource-mutation evidence scope, writes, and confirms by an
 * independent read. VerifyAsync and RollbackAsync rely on the fields those calls leave behind.
 * Every observation is checked against a monotonic UTC clock and against context, resource and
 * state hashes. An instance from the public constructor is never qualified, so each operation
 * blocks or throws.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Devices;
using Molds.Core.Execution;
using Molds.Platform.Windows.Networking;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>Selected persisted-configuration change; speed and runtime claims are not verified.</summary>
public sealed class NetworkInterruptModerationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Serves as the tweak id, the backup's TweakId and the writer id that ResumeRestoreAsync
    /// matches in mutation history.
    /// </summary>
    public const string Id = "network.disable-interrupt-moderation";
    private const string ResourceId = "standard-interrupt-moderation-configuration"; // standard-interrupt-moderation-configuration
    /// <summary>
    /// Written into backup metadata as imResourceContract; Evidence refuses a backup carrying any
    /// other value, so such backups can be neither applied nor recovered.
    /// </summary>
    private const string Contract = "standard-reg-sz-v1";
    /// <summary>
    /// Case-sensitive names and disallowed unmapped members make a payload with unknown or
    /// differently cased fields fail to deserialize; ParseOriginal also relies on this instance
    /// serializing identically to detect non-canonical payloads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { PropertyNameCaseInsensitive = false, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    private readonly INetworkInterruptModerationConfigurationPort _port;
    private readonly IClock _clock;
    /// <summary>
    /// False for the public constructor, which keeps Qualified and SupportsResourceMutationEvidence
    /// false.
    /// </summary>
    private readonly bool _injected;
    /// <summary>
    /// Passed to every evidence instance built by Evidence and consulted by HasAcquiredDenial to
    /// refuse a recovery for which an acquired-conflict retirement is known.
    /// </summary>
    private readonly List<(BackupArtifact Original, HashSet<string> Ids)> _retirements = [];
    /// <summary>
    /// _original, _prepared, _origin and _fingerprint are set together at the end of
    /// CaptureBackupAsync and checked together by PreparedCaller; ClearResolvedAttempt clears them
    /// after a resolved recovery.
    /// </summary>
    private BackupArtifact? _original;
    private InterruptModerationConfigurationPlan? _prepared;
    private NetworkSnapshotResourceEvidence? _evidence;
    private Guid _origin;
    private string? _fingerprint;
    /// <summary>
    /// One-shot gate: ApplyAsync flips it from 0 to 1 atomically and only CaptureBackupAsync resets
    /// it, so each capture admits at most one apply.
    /// </summary>
    private int _consumed;
    /// <summary>
    /// _callAttempted is set before any setter call and blocks new captures until a recovery clears
    /// it; _dispatched records that the forward setter was actually entered; _completed that the
    /// applied state was verified and recorded.
    /// </summary>
    private bool _callAttempted, _dispatched, _completed;
    /// <summary>
    /// Set only when RollbackAsync adopts an earlier verified write through ResumeRestoreAsync;
    /// ConfirmRestoreHeadAsync then requires the scope's head to stay at _resumeHead.
    /// </summary>
    private IResourceMutationExecutionScope? _resumeScope;
    private ResourceMutationReference? _resumeHead;
    /// <summary>
    /// Last value returned by Now, used to reject a clock that moves backwards between
    /// observations.
    /// </summary>
    private DateTimeOffset? _clockFloor;

    public NetworkInterruptModerationTweak() : this(UnavailableInterruptModerationConfigurationPort.Instance, SystemClock.Instance, false) { }

    private NetworkInterruptModerationTweak(INetworkInterruptModerationConfigurationPort port, IClock clock, bool injected)
    {
        _port = port ?? throw new ArgumentNullException(nameof(port)); _clock = clock ?? throw new ArgumentNullException(nameof(clock)); _injected = injected;
    }

    public TweakMetadata Metadata { get; } = new()
    {
        Id = Id, Name = "Disable interrupt moderation",
        Description = "Requests only the standardized *InterruptModeration setting on one selected adapter. Configuration is separate from effective runtime moderation. Lower batching can increase CPU cost. Adapter restart may be needed; no restart is performed automatically. Changes remain unavailable until driver schema, identity and recovery are qualified.",
        Classification = TweakClassification.Experimental | TweakClassification.HardwareSpecific, Decision = ProductDecision.Advanced, Reversibility = Reversibility.Simple,
        RequiresRestart = false, Evidence = ["https://learn.microsoft.com/en-us/windows-hardware/drivers/network/enumeration-keywords", "https://learn.microsoft.com/en-us/windows-hardware/drivers/network/specifying-configuration-parameters-for-the-advanced-properties-page", "https://learn.microsoft.com/en-us/powershell/module/netadapter/set-netadapteradvancedproperty", "https://learn.microsoft.com/en-us/windows-hardware/drivers/network/oid-gen-interrupt-moderation"]
    };

    public bool SupportsResourceMutationEvidence => _injected;

    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Qualification is checked before the context, so an unqualified instance reports blocked
        // instead of throwing.
        if (!Qualified()) return TweakDetection.Blocked("Interrupt moderation changes are unavailable until adapter identity, driver schema and exact recovery are qualified.");
        try { RequireContext(context); var plan = await ReadAsync(token).ConfigureAwait(false);
            // The fingerprint combines the configuration context with the observed state hash;
            // CaptureBackupAsync recomputes it and must get the same value, so any change of
            // adapter, context or state in between fails the capture.
            return plan.OriginalStateSha256 == plan.DesiredStateSha256 ? TweakDetection.AlreadyCompliant("The acquired persisted configuration is already disabled; runtime state is unverified.", Fingerprint(context, plan)) : TweakDetection.Applicable("A selected configuration change can be studied with exact original material; native admission and runtime benefit are not established.", Fingerprint(context, plan)); }
        catch (OperationCanceledException) { throw; } catch (Exception error) when (Recoverable(error)) { return TweakDetection.Blocked("The selected interrupt-moderation configuration could not be acquired completely."); }
    }

    public async ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Once a setter has been attempted, the captured original is the only recovery source, so
        // a new capture is refused until ClearResolvedAttempt runs after a successful recovery.
        if (_callAttempted) throw new InvalidOperationException("An unresolved configuration attempt cannot be replaced by another original.");
        // Prior preparation is cleared before reading, so a failed capture leaves nothing usable;
        // _consumed returns to 0 so the new capture admits one apply.
        DemandQualified(); RequireContext(context); _original=null; _prepared=null; _evidence=null; _fingerprint=null; _completed=false; _origin=Guid.Empty; _consumed=0;
        var plan = await ReadAsync(token).ConfigureAwait(false);
        // Rejects already-compliant state and any detection whose fingerprint no longer matches
        // the fresh read, for example when the state changed between detect and capture.
        if (plan.OriginalStateSha256 == plan.DesiredStateSha256 || detection.Applicability != Applicability.Applicable || detection.StateFingerprint != Fingerprint(context, plan)) throw new InvalidDataException("The acquired interrupt-moderation original differs from detection.");
        var original = new BackupArtifact { TweakId=Id, SchemaVersion=2, CapturedAtUtc=Now(), PayloadJson=JsonSerializer.Serialize(plan,Json),
            Metadata=new Dictionary<string,string>(StringComparer.Ordinal){["imResourceContract"]=Contract,["imOriginTransaction"]=context.TransactionId.ToString("D"),["imConfigurationContext"]=ConfigurationContext(context!,plan)}};
        // Preparation fields are published only after cancellation is rechecked, so a cancelled
        // capture leaves them null and ApplyAsync blocked.
        token.ThrowIfCancellationRequested(); _original=NetworkSnapshotResourceEvidence.Freeze(original); _prepared=plan; _origin=context.TransactionId; _fingerprint=detection.StateFingerprint; return original;
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // The CompareExchange comes last, so a caller that fails the earlier checks does not
        // consume the preparation.
        if (!PreparedCaller(context, detection) || context.ResourceMutations is not { } scope || Interlocked.CompareExchange(ref _consumed,1,0)!=0) return OperationResult.Blocked("Apply requires this transaction's verified original and one unused preparation.");
        // Evidence validates the backup metadata against the current context; a mismatch blocks
        // before any intent is recorded.
        DemandQualified(); var plan=_prepared!; var original=_original!; try{ _evidence=Evidence(scope,original,plan,context);}catch(InvalidDataException){return OperationResult.Blocked("The complete verified original parent does not match.");}
        var current=await ReadAsync(token).ConfigureAwait(false); if(!Same(plan,current,true))return OperationResult.Blocked("The selected adapter, driver, schema or configuration changed before intent.");
        string? acquiredOutput=null;
        try{ await _evidence.IntentAsync(ResourceId,token).ConfigureAwait(false);
            // State is read again after intent is recorded because it may have changed since the
            // first check; on a contradiction the conflict is retired and no setter runs.
            current=await ReadAsync(token).ConfigureAwait(false); if(!Same(plan,current,true)){await _evidence.RetireAcquiredConflictAsync(ResourceId).ConfigureAwait(false);return OperationResult.Blocked("A complete acquired contradiction prevents this write; no setter was entered.");} await _evidence.ConfirmHeadAsync().ConfigureAwait(false);
            // Timestamps taken around the call let Acquired reject output whose observation
            // interval lies outside the call.
            token.ThrowIfCancellationRequested(); DemandQualified(); var before=Now(); var attempted=Acquired(await WriteEnteredAsync(current.Original,plan.Desired,true,token).ConfigureAwait(false),before,Now());
            // The setter's own output must already show the desired state;
            // RetireContradictionAsync retires only when the output is neither the original nor
            // the desired state.
            if(!Same(plan,attempted,false)){await RetireContradictionAsync(_evidence,plan,attempted).ConfigureAwait(false);throw new InvalidDataException("The entered configuration call did not return the requested scoped material.");}
            // Read without the caller's token so a cancellation after the write cannot skip
            // confirming the written state.
            var independent=await ReadAsync(CancellationToken.None).ConfigureAwait(false); if(!Same(plan,independent,false)){await RetireContradictionAsync(_evidence,plan,independent).ConfigureAwait(false);throw new InvalidDataException("The entered configuration output was not independently observed.");}
            // acquiredOutput is set before AppliedAsync, so a failure while recording selects
            // RecordFailedCompletionAsync instead of UncertainAsync; if that finalization fails
            // too, both exceptions are thrown together.
            acquiredOutput=independent.OriginalStateSha256;await _evidence.AppliedAsync(ResourceId,acquiredOutput).ConfigureAwait(false);_completed=true;return OperationResult.Ok("The requested persisted configuration was independently verified; runtime moderation and benefit remain unverified.");
        }catch(Exception operation) when (Recoverable(operation)){ try{if(acquiredOutput!=null) await _evidence.RecordFailedCompletionAsync(ResourceId,acquiredOutput).ConfigureAwait(false);else await _evidence.UncertainAsync(ResourceId).ConfigureAwait(false);}catch(Exception finalization) when (Recoverable(finalization)){throw new AggregateException("Configuration and evidence finalization failed.",operation,finalization);} throw; }
    }

    public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Fails unless the forward setter was entered and completed in this same preparation, the
        // caller matches it, and the evidence still binds the exact frozen original.
        if(!_completed||!_dispatched||!PreparedCaller(context,detection)||context.ResourceMutations is not { } scope||_evidence==null||_original==null||!_evidence.MatchesVerifiedParent(scope,_original)) return OperationResult.Fail("Verification requires the same completed attempt and exact verified original.");
        DemandQualified(); var current=await ReadAsync(token).ConfigureAwait(false);
        // The fresh read must show the desired state; anything else is retired as an acquired
        // conflict.
        if(!Same(_prepared!,current,false)){await _evidence.RetireAcquiredConflictAsync(ResourceId).ConfigureAwait(false);return OperationResult.Fail("The acquired configuration contradicts this attempt.");}
        // Even a matching state fails when the evidence reports that this completed record no
        // longer owns the resource.
        if(!await _evidence.CanVerifyCompletedAsync(ResourceId,current.OriginalStateSha256).ConfigureAwait(false)) return OperationResult.Fail("This completed configuration record is no longer the current owner.");
        return OperationResult.Ok("Only the persisted configuration is verified; driver runtime, restart and performance are not.");
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        // ParseOriginal accepts only a canonical payload; the clock check refuses recovery when
        // now is earlier than the capture time, for example captured at 10:00 but now reading
        // 09:59.
        DemandQualified(); RequireContext(context); var plan=ParseOriginal(backup); if(Now() < backup.CapturedAtUtc) return OperationResult.Blocked("The recovery clock precedes its captured original; no setter was entered."); if(context.ResourceMutations is not { } resourceScope) return OperationResult.Blocked("Exact recovery requires the verified original resource scope."); NetworkSnapshotResourceEvidence evidence;
        try{evidence=Evidence(resourceScope,backup,plan,context);}catch(InvalidDataException){return OperationResult.Blocked("Recovery cannot adopt a different original parent or configuration context.");}
        // Checked after Evidence, so known retirements for this backup block before any read.
        if(HasAcquiredDenial(backup))return OperationResult.Blocked("Known negative evidence forbids this saved recovery, including an unacknowledged retirement.");
        // An unreadable state blocks instead of throwing, and the caller's token is not passed, so
        // this read is not cancelled.
        InterruptModerationConfigurationPlan current;try{current=await ReadAsync(CancellationToken.None).ConfigureAwait(false);}catch(Exception error) when(Recoverable(error)){return OperationResult.Blocked("The current configuration is unreadable; no recovery intent or setter was entered.");}
        // If the state already equals the original, it is recorded as the observed original and
        // the attempt is cleared without a write.
        if(Same(plan,current,true)){await ObserveOriginalAsync(resourceScope,backup,plan,context,current.OriginalStateSha256).ConfigureAwait(false);ClearResolvedAttempt();return OperationResult.Ok("The exact selected configuration original was observed without a write; no runtime recovery is claimed.");}
        // The write runs only from the desired state; any third state is retired and left
        // untouched.
        if(!Same(plan,current,false)){await evidence.RetireAcquiredConflictAsync(ResourceId).ConfigureAwait(false);return OperationResult.Blocked("A complete acquired contradiction prevents recovery; no external state is overwritten.");}
        // Resuming applies only when this instance itself dispatched a forward write for a
        // byte-identical backup.
        bool resuming=_dispatched&&_original!=null&&SameArtifact(_original,backup); _resumeScope=null;_resumeHead=null;
        // If the evidence refuses to begin a restore, ResumeRestoreAsync may still adopt a history
        // whose latest record for the resource is this tweak's verified write; a known denial
        // prevents that fallback.
        if(!await evidence.BeginRestoreAsync(ResourceId,current.OriginalStateSha256,resuming).ConfigureAwait(false) && (HasAcquiredDenial(backup)||!await ResumeRestoreAsync(resourceScope,backup,plan,context).ConfigureAwait(false))) return OperationResult.Blocked("No current completed owner or matching entered recovery is available.");
        // The head is confirmed just before writing; the setter compares against the observed
        // current state and writes the captured original observation.
        await ConfirmRestoreHeadAsync(evidence).ConfigureAwait(false); DemandQualified(); var before=Now(); var attempted=Acquired(await WriteEnteredAsync(current.Original,plan.Original,false,CancellationToken.None).ConfigureAwait(false),before,Now());
        if(!Same(plan,attempted,true)){await RetireContradictionAsync(evidence,plan,attempted).ConfigureAwait(false);return OperationResult.Fail("The recovery call did not return the exact scoped original.");}
        var independentlyRead=await ReadAsync(CancellationToken.None).ConfigureAwait(false);
        // Both the setter's output and an independent read must equal the original; a state equal
        // to the desired value is not retired.
        if(!Same(plan,independentlyRead,true)){await RetireContradictionAsync(evidence,plan,independentlyRead).ConfigureAwait(false);return OperationResult.Fail("The exact configuration original was not independently observed.");}
        // The head is confirmed again after the write, so a concurrent change to the evidence
        // chain fails the recovery before the original is recorded as observed.
        await ConfirmRestoreHeadAsync(evidence).ConfigureAwait(false);await ObserveOriginalAsync(resourceScope,backup,plan,context,independentlyRead.OriginalStateSha256).ConfigureAwait(false);ClearResolvedAttempt();return OperationResult.Ok("The captured configuration type and bytes were restored and independently verified; runtime state is unverified.");
    }

    /// <summary>
    /// True when a recorded acquired-conflict retirement for this backup covers this resource.
    /// </summary>
    private bool HasAcquiredDenial(BackupArtifact original) => NetworkSnapshotResourceEvidence.SelectAcquiredConflictRetirements(_retirements,original).Contains(ResourceId);
    /// <summary>
    /// Leaves the evidence alone when the acquired state is one of the two expected states, and
    /// retires only a third state.
    /// </summary>
    private static async ValueTask RetireContradictionAsync(NetworkSnapshotResourceEvidence evidence,InterruptModerationConfigurationPlan original,InterruptModerationConfigurationPlan acquired){if(!Same(original,acquired,true)&&!Same(original,acquired,false))await evidence.RetireAcquiredConflictAsync(ResourceId).ConfigureAwait(false);}
    /// <summary>
    /// Rebuilds bound evidence from the backup's origin transaction and schema 2, then records the
    /// given state as the current original for this resource.
    /// </summary>
    private static async ValueTask ObserveOriginalAsync(IResourceMutationExecutionScope scope,BackupArtifact original,InterruptModerationConfigurationPlan plan,TweakExecutionContext context,string state){var origin=Guid.ParseExact(original.Metadata!["imOriginTransaction"],"D");await BoundResourceMutationEvidence.ForVerifiedOriginal(scope,original,Id,origin,2,NetworkSnapshotResourceEvidence.Hash(ConfigurationContext(context,plan)),[new BoundResourceMutationSpec(ResourceId,plan.ResourceSha256,plan.OriginalStateSha256,plan.DesiredStateSha256)]).ObserveCurrentOriginalAsync(ResourceId,NetworkSnapshotResourceEvidence.Hash(ConfigurationContext(context,plan)),NetworkSnapshotResourceEvidence.Hash(original.PayloadJson),state,true).ConfigureAwait(false);}

    private async ValueTask<InterruptModerationConfigurationObservation> WriteEnteredAsync(InterruptModerationConfigurationObservation expected,InterruptModerationConfigurationObservation desired,bool forward,CancellationToken token)
    { _callAttempted = true; int active=1, entered=0;
        try{var result=await _port.CompareWriteAsync(expected,desired,()=>{if(Volatile.Read(in active) != 1 || Interlocked.CompareExchange(ref entered,1,0)!=0)throw new InvalidDataException("The configuration setter entry is late or duplicated."); if(forward)_dispatched=true;},token).ConfigureAwait(false); if(Volatile.Read(in entered)==0)throw new InvalidDataException("A returned configuration does not prove entry into this setter."); return result;}finally{Volatile.Write(ref active,0);} }
    /// <summary>
    /// Adopts a prior forward write only if every history record for this backup, tweak and
    /// resource shares one mutation id, the latest is WriteVerified with matching context,
    /// selection and state hashes, and no later record exists for the resource; the checkpoint head
    /// is kept for ConfirmRestoreHeadAsync.
    /// </summary>
    private async ValueTask<bool> ResumeRestoreAsync(IResourceMutationExecutionScope scope,BackupArtifact original,InterruptModerationConfigurationPlan plan,TweakExecutionContext context){var view=await scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);var matches=view.History.Records.Where(r=>r.Binding.OriginalBackup==scope.OriginalBackup&&r.Binding.WriterTweakId==Id&&r.Binding.ResourceSha256==plan.ResourceSha256).ToArray();var latest=matches.LastOrDefault();if(latest==null||latest.State!=ResourceMutationState.WriteVerified||matches.Select(r=>r.Binding.MutationId).Distinct().Count()!=1||latest.Binding.ContextSha256!=NetworkSnapshotResourceEvidence.Hash(ConfigurationContext(context,plan))||latest.Binding.SelectionSha256!=NetworkSnapshotResourceEvidence.Hash(original.PayloadJson)||latest.Binding.OriginalStateSha256!=plan.OriginalStateSha256||latest.Binding.AppliedStateSha256!=plan.DesiredStateSha256||view.History.Records.LastOrDefault(r=>r.Binding.ResourceSha256==plan.ResourceSha256)!=latest)return false;_resumeScope=scope;_resumeHead=view.Checkpoint.Head;return true;}
    /// <summary>
    /// With an adopted history the head must not have moved since ResumeRestoreAsync; otherwise the
    /// evidence object confirms its own head.
    /// </summary>
    private async ValueTask ConfirmRestoreHeadAsync(NetworkSnapshotResourceEvidence evidence){if(_resumeScope!=null){var view=await _resumeScope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);if(_resumeHead==null||view.Checkpoint.Head!=_resumeHead)throw new InvalidDataException("The acquired recovery head changed before completion.");}else await evidence.ConfirmRestoreHeadAsync().ConfigureAwait(false);}

    /// <summary>
    /// Requires the contract, a non-empty origin transaction and a configuration context equal to
    /// the current one, so a backup from another OS version, architecture, elevation or hardware
    /// context is refused.
    /// </summary>
    private NetworkSnapshotResourceEvidence Evidence(IResourceMutationExecutionScope scope,BackupArtifact original,InterruptModerationConfigurationPlan plan,TweakExecutionContext context)
    { if(original.Metadata.GetValueOrDefault("imResourceContract")!=Contract||!Guid.TryParseExact(original.Metadata.GetValueOrDefault("imOriginTransaction"),"D",out var origin)||origin==Guid.Empty||original.Metadata.GetValueOrDefault("imConfigurationContext")!=ConfigurationContext(context,plan)) throw new InvalidDataException("The acquired original has no qualified scoped configuration binding."); return new(scope,original,Id,origin,ConfigurationContext(context,plan),[new BoundResourceMutationSpec(ResourceId,plan.ResourceSha256,plan.OriginalStateSha256,plan.DesiredStateSha256)],2,NetworkSnapshotResourceEvidence.SelectAcquiredConflictRetirements(_retirements,original)); }
    /// <summary>
    /// Payloads over 16384 characters are refused; the parsed observation is prepared again and
    /// re-serialized, and any difference from the stored text, such as extra whitespace or
    /// reordered fields, rejects the backup.
    /// </summary>
    private static InterruptModerationConfigurationPlan ParseOriginal(BackupArtifact original){if(original.TweakId!=Id || original.SchemaVersion!=2 || original.Metadata==null || original.CapturedAtUtc==default || original.CapturedAtUtc.Offset!=TimeSpan.Zero || original.PayloadJson is null || original.PayloadJson.Length>16384) throw new InvalidDataException("The selected configuration original schema is unsupported."); var prepared=InterruptModerationConfigurationPolicy.Prepare((JsonSerializer.Deserialize<InterruptModerationConfigurationPlan>(original.PayloadJson,Json) ?? throw new InvalidDataException("The configuration original is missing.")).Original,false); if(JsonSerializer.Serialize(prepared,Json)!=original.PayloadJson) throw new InvalidDataException("The configuration original is not its complete canonical typed plan."); return prepared; }
    /// <summary>
    /// Ties apply and verify to the transaction that captured, the fingerprint of its detection,
    /// and an unchanged configuration context.
    /// </summary>
    private bool PreparedCaller(TweakExecutionContext context,TweakDetection detection)=>_original!=null&&_prepared!=null&&_origin==context.TransactionId&&_fingerprint==detection.StateFingerprint&&_original.Metadata.GetValueOrDefault("imConfigurationContext")==ConfigurationContext(context,_prepared);
    /// <summary>
    /// Compares backups by their serialized form under this class's options.
    /// </summary>
    private static bool SameArtifact(BackupArtifact left,BackupArtifact right)=>JsonSerializer.Serialize(left,Json)==JsonSerializer.Serialize(right,Json);
    /// <summary>
    /// originalState selects which expected hash the current observed state must equal, while
    /// context and resource hashes must match in both cases; after a write the output is checked
    /// against DesiredStateSha256, during recovery against OriginalStateSha256.
    /// </summary>
    private static bool Same(InterruptModerationConfigurationPlan expected,InterruptModerationConfigurationPlan current,bool originalState)=>expected.ContextSha256==current.ContextSha256&&expected.ResourceSha256==current.ResourceSha256&&current.OriginalStateSha256==(originalState?expected.OriginalStateSha256:expected.DesiredStateSha256);
    /// <summary>
    /// Brackets the port read with clock readings and rechecks the token afterwards, so a read that
    /// finishes after cancellation is not returned.
    /// </summary>
    private async ValueTask<InterruptModerationConfigurationPlan> ReadAsync(CancellationToken token){DemandQualified();token.ThrowIfCancellationRequested();var started=Now();var observation=await _port.ReadAsync(token).ConfigureAwait(false);var finished=Now();token.ThrowIfCancellationRequested();return Acquired(observation,started,finished);}
    /// <summary>
    /// Requires StartedAtUtc at or after before and FinishedAtUtc at or before after; an
    /// observation started before the call is rejected as stale.
    /// </summary>
    private static InterruptModerationConfigurationPlan Acquired(InterruptModerationConfigurationObservation value,DateTimeOffset before,DateTimeOffset after){var result=InterruptModerationConfigurationPolicy.Prepare(value,false);if(after<before||result.Original.StartedAtUtc<before||result.Original.FinishedAtUtc>after)throw new InvalidDataException("The selected configuration observation is outside its acquisition interval.");return result;}
    /// <summary>
    /// Default serializer options are used, so the text follows this anonymous type's property
    /// order; reordering it changes every stored context and fingerprint.
    /// </summary>
    private static string ConfigurationContext(TweakExecutionContext context,InterruptModerationConfigurationPlan plan)=>JsonSerializer.Serialize(new{os=context.System.OperatingSystemVersion.ToString(),architecture=context.System.Architecture,elevated=context.System.IsElevated,hardware=plan.ContextSha256},(JsonSerializerOptions?)null);
    /// <summary>
    /// A newline separates the context from the state hash before hashing.
    /// </summary>
    private static string Fingerprint(TweakExecutionContext context,InterruptModerationConfigurationPlan plan)=>NetworkSnapshotResourceEvidence.Hash(ConfigurationContext(context,plan)+"\n"+plan.OriginalStateSha256);
    private static void RequireContext(TweakExecutionContext context){if(context.TransactionId==Guid.Empty||!context.System.IsElevated||string.IsNullOrWhiteSpace(context.System.Architecture))throw new InvalidDataException("A complete elevated logical execution context is required.");}
    /// <summary>
    /// Both injection and an empty qualification reason from the port are required.
    /// </summary>
    private bool Qualified()=>_injected&&_port.QualificationPendingReason == null;
    private void DemandQualified(){if(!Qualified())throw new InvalidOperationException("Interrupt moderation changes are unavailable until adapter identity, driver schema and exact recovery are qualified.");}
    /// <summary>
    /// Rejects default or non-UTC values and any value earlier than the last one returned, then
    /// advances the floor.
    /// </summary>
    private DateTimeOffset Now(){var value=_clock.UtcNow;if(value==default||value.Offset != TimeSpan.Zero)throw new InvalidDataException("Configuration observation requires a valid UTC clock."); if(_clockFloor is {} floor && value<floor)throw new InvalidDataException("The configuration observation clock regressed.");_clockFloor=value;return value;}
    /// <summary>
    /// _consumed and _retirements are kept, so a new capture is needed before another apply.
    /// </summary>
    private void ClearResolvedAttempt(){_callAttempted=_dispatched=_completed=false;_prepared=null;_original=null;_evidence=null;_fingerprint=null;_origin=Guid.Empty;_resumeHead=null;_resumeScope=null;}
    /// <summary>
    /// Every exception except out-of-memory and access violation counts as recoverable, including
    /// cancellation unless it is caught earlier.
    /// </summary>
    private static bool Recoverable(Exception error)=>error is not (OutOfMemoryException or AccessViolationException);
}
