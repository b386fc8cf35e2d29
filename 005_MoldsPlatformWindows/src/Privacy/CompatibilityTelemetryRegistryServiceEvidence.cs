/*
 * Keeps per-resource evidence for the compatibility-telemetry lockdown, covering registry values
 * and the start and runtime settings of services, and ties it to a ledger bound to the acquired
 * backup. The constructor checks that the scope's backup and artifact belong to this tweak and
 * hash the same as the acquired artifact, parses the originals, hashes the selected resources and
 * builds a mutation spec for each resource whose original material differs from its desired
 * material. Later calls must pass the acquired context string. Write, restore and
 * original-observation methods compare a hashed material of the live state with the original or
 * desired one before forwarding to the ledger. The phase methods do the same for a service's start
 * and runtime parts separately.
 */
using System.Text.Json; using Microsoft.Win32; using Molds.Core.Contracts; using Molds.Core.Domain; using Molds.Core.Execution;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Recipes;
using Molds.Platform.Windows.Registry;
namespace Molds.Platform.Windows.Privacy;
internal sealed class CompatibilityTelemetryRegistryServiceEvidence
{
    /// <summary>
    /// Parsed originals from the acquired artifact; every surface-id lookup goes through them, so
    /// ids outside this set are rejected.
    /// </summary>
    private readonly CompatibilityTelemetryLockdownState _original;
    /// <summary>
    /// Context taken from the artifact's execution evidence, or empty when it has none; a caller's
    /// context is compared against it only after HasAcquiredContext is checked.
    /// </summary>
    private readonly string _context;
    /// <summary>
    /// Selection hash sent with every ledger call, so ledger entries stay tied to this exact set of
    /// registry values and services.
    /// </summary>
    private readonly string _selection;
    /// <summary>
    /// Null when the context is not bound or nothing needs changing; then writes throw, restore
    /// checks return false and the uncertain markers do nothing.
    /// </summary>
    private readonly BoundResourceMutationEvidence? _ledger;
    /// <summary>
    /// Maps each surface id to the specs it really changes; an empty array means the resource
    /// already holds its desired state, so it cannot be written and never reports restorable.
    /// </summary>
    private readonly Dictionary<string,BoundResourceMutationSpec[]> _changed=new(StringComparer.Ordinal);
    /// <summary>
    /// True only for schema version 2 evidence whose origin transaction equals the scope's original
    /// backup transaction.
    /// </summary>
    internal bool HasAcquiredContext { get; }
    internal IReadOnlyDictionary<string,BoundResourceMutationSpec[]> ChangedResources=>_changed;
    internal CompatibilityTelemetryRegistryServiceEvidence(IResourceMutationExecutionScope scope,BackupArtifact acquired)
    {
        ArgumentNullException.ThrowIfNull(scope);ArgumentNullException.ThrowIfNull(acquired);
        // The tweak-id checks plus equal artifact hashes ensure the acquired artifact is the one
        // the scope already verified.
        if(scope.OriginalBackup.TweakId!="privacy.disable-compatibility-telemetry"||scope.OriginalArtifact.TweakId!="privacy.disable-compatibility-telemetry"||MoldsRegistryResourceEvidence.ArtifactHash(scope.OriginalArtifact)!=MoldsRegistryResourceEvidence.ArtifactHash(acquired))
            throw new InvalidDataException("Registry/service originals differ from the verified parent.");
        _original=CompatibilityTelemetryLockdownBackupValidator.Parse(acquired);
        var evidence=CompatibilityTelemetryExecutionContext.Read(acquired);_context=evidence?.Context??string.Empty;HasAcquiredContext=acquired.SchemaVersion==2&&evidence is {} bound&&bound.OriginTransactionId==scope.OriginalBackup.TransactionId;
        // Identities are sorted ordinally and service names upper-cased, so the order of the
        // originals and the case of service names do not change the hash.
        _selection=Hash(JsonSerializer.Serialize(new{RegistryValues=_original.RegistryValues.Select(r=>MutationTarget.RegistryValue("HKLM",r.KeyPath,r.ValueName).Identity).Order(StringComparer.Ordinal).ToArray(),Services=_original.Services.Select(s=>s.ServiceName.ToUpperInvariant()).Order(StringComparer.Ordinal).ToArray()}));
        var specs=new List<BoundResourceMutationSpec>();
        // For each registry value, original and desired material are compared; if the value
        // already exists as the desired DWORD, both match and an empty set is stored. Add throws
        // on a duplicate surface id.
        foreach(var item in _original.RegistryValues){var desired=Desired(item);var first=RegistryMaterial(item);var second=RegistryMaterial(desired);var set=first==second?[]:new[]{new BoundResourceMutationSpec(item.SurfaceId,RegistryIdentity(item.KeyPath,item.ValueName),first,second)};_changed.Add(item.SurfaceId,set);specs.AddRange(set);}
        // Only existing services get specs. Example: start type 2 and state code 4 give both
        // "/start" and "/runtime" specs, while start type 4 with state code 4 gives only
        // "/runtime". A missing service stores an empty set.
        foreach(var service in _original.Services){var desired=Desired(service);var set=new List<BoundResourceMutationSpec>();if(service.Exists){var key="SYSTEM\\CurrentControlSet\\Services\\"+service.ServiceName;var start=StartMaterial(service);var desiredStart=StartMaterial(desired);if(start!=desiredStart)set.Add(new(service.SurfaceId+"/start",RegistryIdentity(key,"Start"),start,desiredStart));var runtime=RuntimeMaterial(service);var desiredRuntime=RuntimeMaterial(desired);if(runtime!=desiredRuntime)set.Add(new(service.SurfaceId+"/runtime",Hash("SCM_RUNTIME:LOCAL:"+service.ServiceName.ToUpperInvariant()),runtime,desiredRuntime));}_changed.Add(service.SurfaceId,set.ToArray());specs.AddRange(set);}
        // The ledger is created only with a bound context and at least one changed spec.
        if(HasAcquiredContext&&specs.Count>0)_ledger=new BoundResourceMutationEvidence(scope,"privacy.disable-compatibility-telemetry",Hash(_context),_selection,specs);
    }
    private static string Hash(string value)=>BoundResourceMutationEvidence.Hash(value);
    private static RegistryValueSnapshot Dword(int value)=>new(true,RegistryValueKind.DWord,new(null,value,null,null,null));
    private static string KeyMaterial(string path,bool existed,string name,RegistryValueSnapshot value)=>MoldsRegistryResourceEvidence.Material(new(path,existed,[new(name,value)],null,null));
    /// <summary>
    /// Paths under SYSTEM\ get an identity from the upper-cased path and name, so service Start
    /// values match whatever the casing of the path; other paths use the MutationTarget identity.
    /// </summary>
    internal static string RegistryIdentity(string path,string name)=>path.StartsWith(@"SYSTEM\",StringComparison.OrdinalIgnoreCase)?Hash("REGISTRY:HKLM:SYSTEM_SHARED:"+path.ToUpperInvariant()+"\\"+name.ToUpperInvariant()):Hash(MutationTarget.RegistryValue("HKLM",path,name).Identity);
    /// <summary>
    /// SingleOrDefault also throws when two originals share the surface id.
    /// </summary>
    private CompatibilityTelemetryRegistryState RegistryOriginal(string id)=>_original.RegistryValues.SingleOrDefault(v=>v.SurfaceId==id)??throw new InvalidDataException("Registry resource is not selected.");
    private CompatibilityTelemetryServiceState ServiceOriginal(string id)=>_original.Services.SingleOrDefault(v=>v.SurfaceId==id)??throw new InvalidDataException("Service resource is not selected.");
    /// <summary>
    /// Guards every public entry point: without a bound context, or with a different context
    /// string, the call throws.
    /// </summary>
    private void Context(string context){if(!HasAcquiredContext||context!=_context)throw new InvalidDataException("Registry/service context differs from its acquired original.");}
    /// <summary>
    /// The two autologger listener surfaces keep their original state when their key was absent, so
    /// no key is created; every other value becomes an existing key holding DesiredDword as a
    /// DWORD.
    /// </summary>
    internal static CompatibilityTelemetryRegistryState Desired(CompatibilityTelemetryRegistryState original)=>!original.KeyExisted&&original.SurfaceId is "autologger.diagtrack-listener" or "autologger.diagtrack-autologger-listener"?original:original with{KeyExisted=true,Snapshot=Dword(original.DesiredDword)};
    /// <summary>
    /// An existing service is targeted at start type 4 and state code 1; a missing service stays as
    /// it was.
    /// </summary>
    internal static CompatibilityTelemetryServiceState Desired(CompatibilityTelemetryServiceState original)=>original.Exists?original with{StartType=4,StateCode=1}:original;
    /// <summary>
    /// The observation must keep the selected key path, value name and DesiredDword, carry a
    /// snapshot, and not report a value under a missing key. Material is built from the original
    /// path and name, so case differences in the observation don't change it.
    /// </summary>
    internal string RegistryMaterial(CompatibilityTelemetryRegistryState current)
    {var original=RegistryOriginal(current.SurfaceId);if(!string.Equals(current.KeyPath,original.KeyPath,StringComparison.OrdinalIgnoreCase)||!string.Equals(current.ValueName,original.ValueName,StringComparison.OrdinalIgnoreCase)||current.DesiredDword!=original.DesiredDword||current.Snapshot is null||(!current.KeyExisted&&current.Snapshot.Existed))throw new InvalidDataException("Registry observation identity/shape differs from its selection.");return KeyMaterial(original.KeyPath,current.KeyExisted,original.ValueName,current.Snapshot);}
    /// <summary>
    /// A missing service yields material for an absent Start value; an existing one must carry a
    /// start type.
    /// </summary>
    private static string StartMaterial(CompatibilityTelemetryServiceState service)=>KeyMaterial(@"SYSTEM\CurrentControlSet\Services\"+service.ServiceName,service.Exists,"Start",service.Exists?Dword(service.StartType??throw new InvalidDataException("Service start is missing.")):new(false,null,null));
    /// <summary>
    /// Runtime material covers only existence and state code, so start type and delayed start don't
    /// affect it.
    /// </summary>
    private static string RuntimeMaterial(CompatibilityTelemetryServiceState service)=>Hash(JsonSerializer.Serialize(new{service.Exists,service.StateCode}));
    internal string ServiceMaterial(CompatibilityTelemetryServiceState current)
    {
        // Existing services must show start type 2, 3 or 4 and state code 1 or 4; missing ones
        // must have no start type, state or existing delayed-start value. The hash includes
        // delayed start, so any change to it fails the whole-service comparisons.
        var original=ServiceOriginal(current.SurfaceId);if(!string.Equals(original.ServiceName,current.ServiceName,StringComparison.OrdinalIgnoreCase)||current.DelayedAutoStart is null||(current.Exists?(current.StartType is not(2 or 3 or 4)||current.StateCode is not(1 or 4)):(current.StartType is not null||current.StateCode is not null||current.DelayedAutoStart.Existed)))throw new InvalidDataException("Service observation identity/configuration is incomplete.");
        return Hash(JsonSerializer.Serialize(new{current.Exists,current.StartType,current.StateCode,current.DelayedAutoStart}));
    }
    /// <summary>
    /// Comparing against the original also validates the stored original through the same shape
    /// checks.
    /// </summary>
    internal bool RegistryOriginalMatches(CompatibilityTelemetryRegistryState value,string context){Context(context);return RegistryMaterial(value)==RegistryMaterial(RegistryOriginal(value.SurfaceId));}
    internal bool RegistryAppliedMatches(CompatibilityTelemetryRegistryState value,string context){Context(context);return RegistryMaterial(value)==RegistryMaterial(Desired(RegistryOriginal(value.SurfaceId)));}
    internal bool ServiceOriginalMatches(CompatibilityTelemetryServiceState value,string context){Context(context);return ServiceMaterial(value)==ServiceMaterial(ServiceOriginal(value.SurfaceId));}
    /// <summary>
    /// Desired() keeps the original delayed-start value, so an applied match also requires delayed
    /// start to be untouched.
    /// </summary>
    internal bool ServiceAppliedMatches(CompatibilityTelemetryServiceState value,string context){Context(context);return ServiceMaterial(value)==ServiceMaterial(Desired(ServiceOriginal(value.SurfaceId)));}
    /// <summary>
    /// An unknown component throws, while a known but unchanged one returns an empty set.
    /// </summary>
    private IReadOnlyList<BoundResourceMutationSpec> Changed(string component)=>_changed.TryGetValue(component,out var set)?set:throw new InvalidDataException("Component is outside the acquired cohort.");
    /// <summary>
    /// Opens a ledger write for each changed spec of the component, in spec order.
    /// </summary>
    internal async ValueTask BeforeWriteAsync(string component,string context,CancellationToken token)
    {Context(context);var set=Changed(component);if(_ledger is null||set.Count==0)throw new InvalidDataException("No changed acquired component can be written.");foreach(var r in set)await _ledger.BeginWriteAsync(r.Id,token).ConfigureAwait(false);}
    internal ValueTask ConfirmHeadAsync()=>(_ledger??throw new InvalidDataException("No acquired resource history exists.")).ConfirmHeadAsync();
    /// <summary>
    /// Records the applied registry material for each changed spec only after the live value
    /// matches the desired state.
    /// </summary>
    internal async ValueTask AfterWriteAsync(CompatibilityTelemetryRegistryState value,string context){if(!RegistryAppliedMatches(value,context)||_ledger is null)throw new InvalidDataException("Registry write is unverified.");foreach(var r in Changed(value.SurfaceId))await _ledger.ObserveAppliedAsync(r.Id,Hash(context),_selection,RegistryMaterial(value)).ConfigureAwait(false);}
    /// <summary>
    /// Each spec gets the material of its own part, chosen by the "/start" suffix, otherwise
    /// runtime.
    /// </summary>
    internal async ValueTask AfterWriteAsync(CompatibilityTelemetryServiceState value,string context){if(!ServiceAppliedMatches(value,context)||_ledger is null)throw new InvalidDataException("Service cohort write is unverified,including delayed-start preservation.");foreach(var r in Changed(value.SurfaceId))await _ledger.ObserveAppliedAsync(r.Id,Hash(context),_selection,r.Id.EndsWith("/start",StringComparison.Ordinal)?StartMaterial(value):RuntimeMaterial(value)).ConfigureAwait(false);}
    /// <summary>
    /// Every changed spec must be restorable, and an unchanged resource returns false even though
    /// the loop passes.
    /// </summary>
    internal async ValueTask<bool> CanRestoreAsync(CompatibilityTelemetryRegistryState value,string context)
    {if(!RegistryAppliedMatches(value,context)||_ledger is null)return false;foreach(var r in Changed(value.SurfaceId))if(!await _ledger.CanRestoreAsync(r.Id,Hash(context),_selection,RegistryMaterial(value)).ConfigureAwait(false))return false;return Changed(value.SurfaceId).Count>0;}
    internal async ValueTask<bool> CanRestoreAsync(CompatibilityTelemetryServiceState value,string context)
    {if(!ServiceAppliedMatches(value,context)||_ledger is null)return false;foreach(var r in Changed(value.SurfaceId))if(!await _ledger.CanRestoreAsync(r.Id,Hash(context),_selection,r.Id.EndsWith("/start",StringComparison.Ordinal)?StartMaterial(value):RuntimeMaterial(value)).ConfigureAwait(false))return false;return Changed(value.SurfaceId).Count>0;}
    /// <summary>
    /// CanRestoreAsync returning true proves the ledger is non-null.
    /// </summary>
    internal async ValueTask BeforeRestoreAsync(CompatibilityTelemetryRegistryState value,string context){if(!await CanRestoreAsync(value,context).ConfigureAwait(false))throw new InvalidDataException("Registry restore lacks current resource ownership.");foreach(var r in Changed(value.SurfaceId))await _ledger!.BeginRestoreAsync(r.Id,Hash(context),_selection,RegistryMaterial(value)).ConfigureAwait(false);}
    internal async ValueTask BeforeRestoreAsync(CompatibilityTelemetryServiceState value,string context){if(!await CanRestoreAsync(value,context).ConfigureAwait(false))throw new InvalidDataException("Service restore lacks current cohort ownership.");foreach(var r in Changed(value.SurfaceId))await _ledger!.BeginRestoreAsync(r.Id,Hash(context),_selection,r.Id.EndsWith("/start",StringComparison.Ordinal)?StartMaterial(value):RuntimeMaterial(value)).ConfigureAwait(false);}
    /// <summary>
    /// Records the original material after a restore, once the live value matches the acquired
    /// original.
    /// </summary>
    internal async ValueTask ObserveOriginalAsync(CompatibilityTelemetryRegistryState value,string context){if(!RegistryOriginalMatches(value,context)||_ledger is null)throw new InvalidDataException("Registry original is unverified.");foreach(var r in Changed(value.SurfaceId))await _ledger.ObserveOriginalAsync(r.Id,Hash(context),_selection,RegistryMaterial(value)).ConfigureAwait(false);}
    internal async ValueTask ObserveOriginalAsync(CompatibilityTelemetryServiceState value,string context){if(!ServiceOriginalMatches(value,context)||_ledger is null)throw new InvalidDataException("Service original is unverified.");foreach(var r in Changed(value.SurfaceId))await _ledger.ObserveOriginalAsync(r.Id,Hash(context),_selection,r.Id.EndsWith("/start",StringComparison.Ordinal)?StartMaterial(value):RuntimeMaterial(value)).ConfigureAwait(false);}
    /// <summary>
    /// With no ledger the whole call short-circuits, so even an unknown component is not checked.
    /// </summary>
    internal ValueTask MarkUncertainAsync(string component)=>_ledger?.MarkUncertainAsync(Changed(component).Select(r=>r.Id))??ValueTask.CompletedTask;
    /// <summary>
    /// Existence and delayed start must equal the original exactly, compared as JSON, while start
    /// type and state code may each be either the original or the target (4 and 1), which allows
    /// any point between phases.
    /// </summary>
    private CompatibilityTelemetryServiceState PhaseObservation(CompatibilityTelemetryServiceState value,string context)
    {Context(context);if(value is null)throw new InvalidDataException("Service phase acquisition is incomplete.");ServiceMaterial(value);var original=ServiceOriginal(value.SurfaceId);if(value.Exists!=original.Exists||JsonSerializer.Serialize(value.DelayedAutoStart)!=JsonSerializer.Serialize(original.DelayedAutoStart)||(value.StartType!=original.StartType&&value.StartType!=4)||(value.StateCode!=original.StateCode&&value.StateCode!=1))throw new InvalidDataException("Service phase observation differs from its acquired field cohort.");return original;}
    /// <summary>
    /// Selects the "/start" or "/runtime" spec; throws when that phase was already at its desired
    /// value.
    /// </summary>
    private BoundResourceMutationSpec PhaseSpec(string id,CompatibilityTelemetryServicePhase phase)
    =>Changed(id).SingleOrDefault(r=>r.Id==id+phase switch{CompatibilityTelemetryServicePhase.Startup=>"/start",CompatibilityTelemetryServicePhase.Runtime=>"/runtime",_=>throw new InvalidDataException("Unknown service phase.")})??throw new InvalidDataException("The selected phase has no acquired changed resource.");
    /// <summary>
    /// Startup material uses the original service name so the key path does not depend on the
    /// observed name.
    /// </summary>
    private string PhaseMaterial(CompatibilityTelemetryServiceState value,CompatibilityTelemetryServicePhase phase)
    =>phase switch{CompatibilityTelemetryServicePhase.Startup=>StartMaterial(value with{ServiceName=ServiceOriginal(value.SurfaceId).ServiceName}),CompatibilityTelemetryServicePhase.Runtime=>RuntimeMaterial(value),_=>throw new InvalidDataException("Unknown service phase.")};
    internal bool ServicePhaseOriginalMatches(CompatibilityTelemetryServiceState value,CompatibilityTelemetryServicePhase phase,string context)
    {var original=PhaseObservation(value,context);return phase switch{CompatibilityTelemetryServicePhase.Startup=>value.StartType==original.StartType,CompatibilityTelemetryServicePhase.Runtime=>value.StateCode==original.StateCode,_=>throw new InvalidDataException("Unknown service phase.")};}
    /// <summary>
    /// Expected values: Startup before has original start and state, Startup after has start 4 and
    /// original state, Runtime before has start 4 and original state, and Runtime after has start 4
    /// and state 1. So the runtime phase is written after the startup phase.
    /// </summary>
    internal void RequireServiceApplyPhase(CompatibilityTelemetryServiceState value,CompatibilityTelemetryServicePhase phase,string context,bool after=false)
    {if(phase is not(CompatibilityTelemetryServicePhase.Startup or CompatibilityTelemetryServicePhase.Runtime))throw new InvalidDataException("Unknown service phase.");var original=PhaseObservation(value,context);if(!original.Exists||!CompatibilityTelemetryServicePhases.HasSupportedRecoverySequence(original))throw new InvalidDataException("This acquired service needs another recovery sequence before a phased write.");var startOld=phase==CompatibilityTelemetryServicePhase.Startup&&!after?original.StartType:4;var stateOld=phase==CompatibilityTelemetryServicePhase.Runtime&&after?1:original.StateCode;if(value.StartType!=startOld||value.StateCode!=stateOld)throw new InvalidDataException("The service changed across its selected phase boundary.");}
    /// <summary>
    /// Opens a ledger write for the one spec of the chosen phase.
    /// </summary>
    internal async ValueTask BeforeServicePhaseWriteAsync(string id,CompatibilityTelemetryServicePhase phase,string context,CancellationToken token){Context(context);if(_ledger is null)throw new InvalidDataException("No acquired service phase ledger exists.");await _ledger.BeginWriteAsync(PhaseSpec(id,phase).Id,token).ConfigureAwait(false);}
    /// <summary>
    /// Verifies the post-phase state before recording the applied material of that phase only.
    /// </summary>
    internal async ValueTask AfterServicePhaseWriteAsync(CompatibilityTelemetryServiceState value,CompatibilityTelemetryServicePhase phase,string context){RequireServiceApplyPhase(value,phase,context,true);if(_ledger is null)throw new InvalidDataException("No acquired service phase ledger exists.");await _ledger.ObserveAppliedAsync(PhaseSpec(value.SurfaceId,phase).Id,Hash(context),_selection,PhaseMaterial(value,phase)).ConfigureAwait(false);}
    /// <summary>
    /// A runtime restore needs the start type already back at its original. A startup restore while
    /// the state is still applied also needs the runtime spec to match its applied hash and stay
    /// restorable, so startup is restored before runtime.
    /// </summary>
    internal async ValueTask<bool> CanRestoreServicePhaseAsync(CompatibilityTelemetryServiceState value,CompatibilityTelemetryServicePhase phase,string context)
    {var original=PhaseObservation(value,context);if(_ledger is null||!original.Exists||!CompatibilityTelemetryServicePhases.HasSupportedRecoverySequence(original))return false;if(phase==CompatibilityTelemetryServicePhase.Runtime&&value.StartType!=original.StartType)return false;if(phase==CompatibilityTelemetryServicePhase.Startup&&value.StateCode!=original.StateCode){var runtime=PhaseSpec(value.SurfaceId,CompatibilityTelemetryServicePhase.Runtime);var runtimeApplied=RuntimeMaterial(value);if(runtimeApplied!=runtime.AppliedSha256||!await _ledger.CanRestoreAsync(runtime.Id,Hash(context),_selection,runtimeApplied).ConfigureAwait(false))return false;}var applied=PhaseMaterial(value,phase);var spec=PhaseSpec(value.SurfaceId,phase);return applied==spec.AppliedSha256&&await _ledger.CanRestoreAsync(spec.Id,Hash(context),_selection,applied).ConfigureAwait(false);}
    /// <summary>
    /// Begins the restore of one phase only after the checks above pass.
    /// </summary>
    internal async ValueTask BeforeServicePhaseRestoreAsync(CompatibilityTelemetryServiceState value,CompatibilityTelemetryServicePhase phase,string context){if(!await CanRestoreServicePhaseAsync(value,phase,context).ConfigureAwait(false))throw new InvalidDataException("No current completed service-phase owner exists.");await _ledger!.BeginRestoreAsync(PhaseSpec(value.SurfaceId,phase).Id,Hash(context),_selection,PhaseMaterial(value,phase)).ConfigureAwait(false);}
    /// <summary>
    /// Records a phase's original material once that phase's field matches the acquired original.
    /// </summary>
    internal async ValueTask ObserveServicePhaseOriginalAsync(CompatibilityTelemetryServiceState value,CompatibilityTelemetryServicePhase phase,string context){if(!ServicePhaseOriginalMatches(value,phase,context)||_ledger is null)throw new InvalidDataException("The acquired service-phase original is unverified.");await _ledger.ObserveOriginalAsync(PhaseSpec(value.SurfaceId,phase).Id,Hash(context),_selection,PhaseMaterial(value,phase)).ConfigureAwait(false);}
    /// <summary>
    /// Marks only the chosen phase's spec as uncertain; this does nothing without a ledger.
    /// </summary>
    internal ValueTask MarkServicePhaseUncertainAsync(string id,CompatibilityTelemetryServicePhase phase)=>_ledger?.MarkUncertainAsync(new[]{PhaseSpec(id,phase).Id})??ValueTask.CompletedTask;
}
