/*
 * Brings a group of current-user Registry preference values to a wanted state on Windows and can
 * put them back, working through a group store that reads the account context and captures,
 * applies and restores the values. Detection captures the state and fingerprints it as the values
 * plus a hash of the account context. Backup recaptures, requires the same fingerprint, returns a
 * schema-2 artifact and leaves its payload, fingerprint, transaction and context in private
 * fields. Apply consumes those fields once and writes only if a fresh capture still matches.
 * Rollback chooses a path by schema and metadata, and every path ends in one Restore routine that
 * keeps per-backup retired targets across calls.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Recovery;
using Molds.Platform.Windows.Registry;
namespace Molds.Platform.Windows.Tweaks;
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class CurrentUserRegistryPreferenceTweak : ITweak, IMutationTargetSource { private readonly CurrentUserRegistryPreferenceGroupStore _store; private readonly string _compliantMessage, _applicableMessage, _appliedMessage; private readonly Func<bool>? _isDesiredByExternalControl; private readonly Func<string?>? _unsupportedReasonProvider; private readonly Func<CurrentUserRegistryPreferenceState, OperationResult>? _manualRestorePreflight; private readonly Action<BackupArtifact>? _validateLegacyBackup; private readonly Func<BackupArtifact, (IReadOnlyCollection<CurrentUserRegistryPreferenceTarget> Targets,CurrentUserRegistryPreferenceState State)>? _legacyOriginal; private readonly Func<string?>? _qualificationUnavailableReasonProvider; private string? _preparedPayload,_preparedFingerprint; private Guid _preparedTransactionId; private CurrentUserRegistryPreferenceContext? _preparedRegistryContext; private readonly List<(BackupArtifact Exact, HashSet<string> Targets)> _restoreRetirements=[];
 /// <summary>
 /// Builds a store from the targets alone, with its other arguments null. It passes no legacy
 /// mapping, so a foreign schema-1 backup can at most be validated and then blocked.
 /// </summary>
 public CurrentUserRegistryPreferenceTweak(TweakMetadata metadata,IReadOnlyCollection<CurrentUserRegistryPreferenceTarget> targets,string compliantMessage,string applicableMessage,string appliedMessage,Func<bool>? isDesiredByExternalControl=null,Func<CurrentUserRegistryPreferenceState,OperationResult>? manualRestorePreflight=null,Func<string?>? unsupportedReasonProvider=null,Action<BackupArtifact>? validateLegacyBackup=null,Func<string?>? qualificationUnavailableReasonProvider=null):this(metadata,new(targets,null,null,null,null),compliantMessage,applicableMessage,appliedMessage,isDesiredByExternalControl,manualRestorePreflight,unsupportedReasonProvider,validateLegacyBackup,qualificationUnavailableReasonProvider,null) {}
 /// <summary>
 /// Only metadata and store are null-checked. The messages and hooks are stored as given.
 /// </summary>
 internal CurrentUserRegistryPreferenceTweak(TweakMetadata metadata,CurrentUserRegistryPreferenceGroupStore store,string compliantMessage,string applicableMessage,string appliedMessage,Func<bool>? isDesiredByExternalControl=null,Func<CurrentUserRegistryPreferenceState,OperationResult>? manualRestorePreflight=null,Func<string?>? unsupportedReasonProvider=null,Action<BackupArtifact>? validateLegacyBackup=null,Func<string?>? qualificationUnavailableReasonProvider=null,Func<BackupArtifact,(IReadOnlyCollection<CurrentUserRegistryPreferenceTarget>,CurrentUserRegistryPreferenceState)>? legacyOriginal=null) { Metadata=metadata??throw new ArgumentNullException(nameof(metadata)); _store=store??throw new ArgumentNullException(nameof(store));_compliantMessage=compliantMessage;_applicableMessage=applicableMessage;_appliedMessage=appliedMessage;_isDesiredByExternalControl=isDesiredByExternalControl;_manualRestorePreflight=manualRestorePreflight;_unsupportedReasonProvider=unsupportedReasonProvider;_validateLegacyBackup=validateLegacyBackup;_qualificationUnavailableReasonProvider=qualificationUnavailableReasonProvider;_legacyOriginal=legacyOriginal; }
 public TweakMetadata Metadata {get;}
 /// <summary>
 /// A null result means qualification is available. A non-null but blank result is replaced by a
 /// fixed blocking message, so a blank provider answer can never pass as "no reason".
 /// </summary>
 private string? QualificationUnavailableReason()=>_qualificationUnavailableReasonProvider?.Invoke() is var reason&&reason!=null&&string.IsNullOrWhiteSpace(reason)?"Current-user preference qualification is incomplete. No value will be changed.":reason;
 /// <summary>
 /// The context is ignored. The targets come from the store alone.
 /// </summary>
 public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context)=>_store.DescribeTargets();
 /// <summary>
 /// The fingerprint joins the captured values with the context hash. When external control already
 /// holds the wanted state, a force-deny suffix is added, which no backup fingerprint carries, so
 /// such a detection can never be backed up or applied.
 /// </summary>
 public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context,CancellationToken cancellationToken)
 {
     cancellationToken.ThrowIfCancellationRequested();
     // A blank reason counts as supported, matching the IsNullOrWhiteSpace checks in the other
     // entry points.
     if(GetUnsupportedReason(context) is { } unsupported&&!string.IsNullOrWhiteSpace(unsupported))return ValueTask.FromResult(TweakDetection.NotApplicable(unsupported));
     var registryContext=_store.ReadContext();
     var state=_store.Capture(registryContext);
     var externalControlDesired=_isDesiredByExternalControl?.Invoke()==true;
     var fingerprint=externalControlDesired?Fingerprint(state,registryContext)+";external-policy=force-deny":Fingerprint(state,registryContext);
     return ValueTask.FromResult(_store.IsDesired(state)||externalControlDesired
         ?TweakDetection.AlreadyCompliant(_compliantMessage,fingerprint)
         :TweakDetection.Applicable(_applicableMessage,fingerprint));
 }
 /// <summary>
 /// A receipt bound to its saved account/session/view restores its payload under that context.
 /// A schema-1 receipt of an earlier bundle form is validated and, when a legacy mapping exists,
 /// restored as a historical receipt; an unbound schema-1 receipt of this form is restored for the
 /// signed-in account of this session.
 /// </summary>
 public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context,BackupArtifact backup,CancellationToken cancellationToken)
 {
     ArgumentNullException.ThrowIfNull(backup);
     cancellationToken.ThrowIfCancellationRequested();
     // An ordinal id mismatch or any schema other than 1 or 2 throws rather than returning a
     // blocked result.
     if(!string.Equals(backup.TweakId,Metadata.Id,StringComparison.Ordinal)||backup.SchemaVersion is not(1 or 2))throw new InvalidDataException("The current-user preference backup identity or schema is unsupported.");
     // Unavailable qualification is reported as Blocked before any metadata is inspected.
     if(QualificationUnavailableReason() is { } unavailable)return ValueTask.FromResult(OperationResult.Blocked(unavailable));
     // This is true only when the metadata has exactly one entry, "scope" with this class's value.
     // The artifacts built in CaptureBackupAsync carry two entries, so this test matters only for
     // schema 1.
     var ownScope=backup.Metadata is {Count:1} single&&single.TryGetValue("scope",out var scope)&&scope=="CurrentUserRegistryPreferences";
     // A schema-1 backup of another form goes down the legacy path only when a validator or a
     // mapping exists. Otherwise it falls through to the unbound and bound checks below.
     if(backup.SchemaVersion==1&&!ownScope&&(_validateLegacyBackup is not null||_legacyOriginal is not null))
     {
         // The validator may throw, which stops the rollback before any store access.
         _validateLegacyBackup?.Invoke(backup);
         if(_legacyOriginal is null)return ValueTask.FromResult(OperationResult.Blocked("The historical preference original was validated and preserved, but its account context is unavailable. No restore write was authorized."));
         var (targets,legacyState)=_legacyOriginal(backup);
         var legacyStore=_store.WithTargets(targets);
         // The legacy store uses the live account context rather than a saved one, and the restore
         // is marked historical.
         return ValueTask.FromResult(Restore(context,backup,legacyStore,legacyStore.Validate(legacyState),legacyStore.ReadContext(),true));
     }
     // The current context serialization is handed to the bridge. The callback then parses the
     // "registry-context" entry of the artifact the bridge passes back and restores as historical.
     if(HistoricalReceiptBridge.IsUnbound(backup))
         return HistoricalReceiptBridge.RestoreWithAcquiredContext(backup,()=>_store.ReadContext().Serialize(),bound=>ValueTask.FromResult(Restore(context,bound,_store,_store.Parse(bound.PayloadJson),CurrentUserRegistryPreferenceContext.Parse(bound.Metadata["registry-context"]),true)));
     // A bound backup without a saved context throws rather than falling back to the live context.
     if(!backup.Metadata.TryGetValue("registry-context",out var savedContext))throw new InvalidDataException("The current-user preference backup has no saved account context.");
     return ValueTask.FromResult(Restore(context,backup,_store,_store.Parse(backup.PayloadJson),CurrentUserRegistryPreferenceContext.Parse(savedContext),false));
 }
 /// <summary>
 /// The prepared fields are cleared first, so any throw leaves nothing prepared. The fingerprint
 /// must equal the detection's exactly, which a force-deny detection can never do. Cancellation is
 /// checked again before the fields are filled, so a cancelled capture prepares nothing. The
 /// artifact stores the serialized state plus the scope and serialized context that RollbackAsync
 /// later looks for.
 /// </summary>
 public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken){ _preparedPayload=null;_preparedFingerprint=null;_preparedTransactionId=Guid.Empty;_preparedRegistryContext=null;cancellationToken.ThrowIfCancellationRequested(); if(context.TransactionId==Guid.Empty) throw new InvalidOperationException("A fresh transaction identity is required before preference backup."); if(detection.Applicability is not(Applicability.Applicable or Applicability.AlreadyCompliant)) throw new InvalidOperationException("An admissible detection is required before preference backup."); if(GetUnsupportedReason(context) is { } blocker&&!string.IsNullOrWhiteSpace(blocker)) throw new InvalidOperationException(blocker);var registryContext=_store.ReadContext();var state=_store.Capture(registryContext); var fingerprint=Fingerprint(state,registryContext);if(_isDesiredByExternalControl?.Invoke()==true||!string.Equals(detection.StateFingerprint,fingerprint,StringComparison.Ordinal)) throw new InvalidOperationException("The preference state or external control changed before backup."); var backup=new BackupArtifact{TweakId=Metadata.Id,SchemaVersion=2,CapturedAtUtc=DateTimeOffset.UtcNow,PayloadJson=System.Text.Json.JsonSerializer.Serialize(state),Metadata=new Dictionary<string,string>(StringComparer.Ordinal){["scope"]="CurrentUserRegistryPreferences",["registry-context"]=registryContext.Serialize()}}; cancellationToken.ThrowIfCancellationRequested(); _preparedPayload=backup.PayloadJson;_preparedFingerprint=fingerprint;_preparedTransactionId=context.TransactionId;_preparedRegistryContext=registryContext;return ValueTask.FromResult(backup);}
 /// <summary>
 /// Preparation is copied to locals and cleared before any check, so every return path consumes it
 /// and a second Apply is blocked. Exceptions from EnsureContext propagate here, unlike in Restore.
 /// The write goes ahead only if the transaction matches, the prepared fingerprint equals the
 /// detection's, and a fresh capture under the prepared context reproduces that fingerprint. The
 /// store receives the backed-up state parsed from the payload and the context the backup was bound
 /// to.
 /// </summary>
 public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken){var preparedPayload=_preparedPayload;var preparedFingerprint=_preparedFingerprint;var preparedTransactionId=_preparedTransactionId;var preparedRegistryContext=_preparedRegistryContext;_preparedPayload=null;_preparedFingerprint=null;_preparedTransactionId=Guid.Empty;_preparedRegistryContext=null;cancellationToken.ThrowIfCancellationRequested();if(detection.Applicability is not(Applicability.Applicable or Applicability.AlreadyCompliant))return ValueTask.FromResult(OperationResult.Blocked("Apply requires an admissible detection; preparation was consumed without reading or writing the preference."));if(GetUnsupportedReason(context) is { } blockedReason&&!string.IsNullOrWhiteSpace(blockedReason))return ValueTask.FromResult(OperationResult.Blocked($"Apply blocked before mutation. {blockedReason}")); if(preparedRegistryContext==null)return ValueTask.FromResult(OperationResult.Blocked("No acquired account context is bound to this preference transaction.")); _store.EnsureContext(preparedRegistryContext);var freshState=_store.Capture(preparedRegistryContext); if(preparedPayload==null||preparedTransactionId!=context.TransactionId||!string.Equals(preparedFingerprint,detection.StateFingerprint,StringComparison.Ordinal)||!string.Equals(detection.StateFingerprint,Fingerprint(freshState,preparedRegistryContext),StringComparison.Ordinal)||_isDesiredByExternalControl?.Invoke()==true)return ValueTask.FromResult(OperationResult.Blocked("The preference snapshot, backup, transaction or external control changed before Apply.")); cancellationToken.ThrowIfCancellationRequested(); _store.Apply(_store.Parse(preparedPayload),preparedRegistryContext); return ValueTask.FromResult(OperationResult.Ok(_appliedMessage));}
 /// <summary>
 /// An unsupported context fails rather than blocks. The suffix check also fails for a null
 /// fingerprint and for a force-deny detection, because that fingerprint ends with the policy
 /// marker instead of the context hash.
 /// </summary>
 public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();if(GetUnsupportedReason(context) is { } blockedReason&&!string.IsNullOrWhiteSpace(blockedReason))return ValueTask.FromResult(OperationResult.Fail(blockedReason));var registryContext=_store.ReadContext();if(detection.StateFingerprint?.EndsWith(ContextFingerprint(registryContext),StringComparison.Ordinal)!=true)return ValueTask.FromResult(OperationResult.Fail("The verified preference account/session/view differs from the detected context."));var state=_store.Capture(registryContext);return ValueTask.FromResult(_store.IsDesired(state)?OperationResult.Ok("The requested current-user preference state was verified."):OperationResult.Fail("The requested current-user preference state was not verified ("+_store.Format(state)+")."));}
 /// <summary>
 /// For example, kept=1 and nothing written gives "the value ... was ... was kept". kept=3 gives
 /// "all 3 values ... were ... were kept". If something was written, the count is reported as
 /// restored-with-kept.
 /// </summary>
 private static string KeptOutsideMoldsMessage(bool nothingWritten,int kept)=>nothingWritten?$"Restore skipped: {(kept==1?"the value":$"all {kept} values")} of this earlier MOLDS change {(kept==1?"was":"were")} changed outside MOLDS afterwards and {(kept==1?"was":"were")} kept; nothing was written.":$"The values MOLDS still owned were restored and verified; {kept} value(s) changed outside MOLDS afterwards were kept.";
 /// <summary>
 /// The _store parameter hides the field, so everything here works on the store passed in, which
 /// may be the legacy store. Only InvalidDataException and InvalidOperationException from
 /// EnsureContext become Blocked. The safety check calls WindowsCurrentUserRegistryExecutionSafety
 /// directly, skipping the optional provider. The retired set is passed to the store together with
 /// the captured states. If the current fingerprint already equals the saved one, nothing is
 /// written.
 /// </summary>
 private OperationResult Restore(TweakExecutionContext context,BackupArtifact backup,CurrentUserRegistryPreferenceGroupStore _store,CurrentUserRegistryPreferenceState previous,CurrentUserRegistryPreferenceContext registryContext,bool historical){try{_store.EnsureContext(registryContext);}catch(Exception ex)when(ex is InvalidDataException or InvalidOperationException){return OperationResult.Blocked("The saved preference account/session/view does not match the current transport. No restore write was authorized.");};var reason=WindowsCurrentUserRegistryExecutionSafety.GetUnsupportedReason(context);if(!string.IsNullOrWhiteSpace(reason))return OperationResult.Blocked(WindowsCurrentUserRegistryExecutionSafety.BuildRestoreBlockedMessage(reason));var retired=RetiredRestoreTargets(backup);var current=_store.Capture(registryContext);_store.RetireRestoreConflicts(previous,current,retired); if(string.Equals(_store.Fingerprint(current),_store.Fingerprint(previous),StringComparison.Ordinal))return OperationResult.Ok("The exact previous current-user Registry preference state is already present; no rollback write was required.");
 // With compare-before-restore active, any non-null preflight result is returned before writing.
 // Only AggregateException from the store's restore is absorbed, and the final snapshot is taken
 // either way. A partial failure is reported as success only for a historical restore that has
 // retired targets and where all other values match. "Nothing written" there means the final
 // fingerprint still equals the pre-restore one.
 if(GeneralSafeActionPolicy.ShouldCompareBeforeRestore(context)&&_manualRestorePreflight?.Invoke(previous) is{} preflight)return preflight; bool aggregateFailure=false;try{_store.Restore(previous,registryContext,retired);}catch(AggregateException){aggregateFailure=true;}CurrentUserRegistryPreferenceState final;try{final=_store.Capture(registryContext);}catch(Exception ex){return OperationResult.Fail("Preference restoration could not acquire an independent final snapshot ("+ex.GetType().Name+"); exact restoration remains unverified.");}_store.RetireRestoreConflicts(previous,final,retired);if(aggregateFailure&&historical&&retired.Count>0&&_store.TargetValuesMatchExcept(final,previous,retired))return OperationResult.Ok(KeptOutsideMoldsMessage(string.Equals(_store.Fingerprint(final),_store.Fingerprint(current),StringComparison.Ordinal),retired.Count));if(aggregateFailure)return OperationResult.Fail("Exact preference restoration remains incomplete; failed or externally changed targets were preserved, other targets were attempted in reverse order, and an independent final selected snapshot was acquired.");
 // A full fingerprint match is checked first. Otherwise, matching target values alone still count
 // as restored, with the message noting a retained key container.
 return string.Equals(_store.Fingerprint(final),_store.Fingerprint(previous),StringComparison.Ordinal)?OperationResult.Ok("The exact previous current-user Registry preference state was restored and verified."):_store.TargetValuesMatch(final,previous)?OperationResult.Ok("The exact saved target value state was restored and verified. A Registry key container was retained because its original absence could not be safely restored."):OperationResult.Fail("The exact previous current-user Registry preference target state could not be restored.");}
 /// <summary>
 /// Backups are matched on every field. CapturedAtUtc uses EqualsExact, so the same instant with a
 /// different offset is a new entry. The stored key copies the metadata into a read-only
 /// dictionary, so later edits to the caller's dictionary cannot change it. The target names are
 /// compared case-insensitively.
 /// </summary>
 private HashSet<string> RetiredRestoreTargets(BackupArtifact backup){foreach(var item in _restoreRetirements)if(item.Exact.TweakId==backup.TweakId&&item.Exact.SchemaVersion==backup.SchemaVersion&&item.Exact.CapturedAtUtc.EqualsExact(backup.CapturedAtUtc)&&item.Exact.PayloadJson==backup.PayloadJson&&item.Exact.Metadata.Count==backup.Metadata.Count&&item.Exact.Metadata.All(pair=>backup.Metadata.TryGetValue(pair.Key,out var value)&&value==pair.Value))return item.Targets;var exact=backup with{Metadata=new System.Collections.ObjectModel.ReadOnlyDictionary<string,string>(new Dictionary<string,string>(backup.Metadata,StringComparer.Ordinal))};var targets=new HashSet<string>(StringComparer.OrdinalIgnoreCase);_restoreRetirements.Add((exact,targets));return targets;}
 private string Fingerprint(CurrentUserRegistryPreferenceState state,CurrentUserRegistryPreferenceContext registryContext)=>_store.Fingerprint(state)+ContextFingerprint(registryContext);
 /// <summary>
 /// The result is ";context=" followed by 64 uppercase hex characters of the SHA-256 of the UTF-8
 /// serialized context, which VerifyAsync matches as a suffix.
 /// </summary>
 private static string ContextFingerprint(CurrentUserRegistryPreferenceContext registryContext)=>";context="+Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(registryContext.Serialize())));
 /// <summary>
 /// Qualification is checked first. The provider is consulted only when the safety check returns
 /// null, so a blank safety result is returned as is. For the two named ids, a blank reason throws,
 /// while other tweaks return it and callers treat it as supported.
 /// </summary>
 private string? GetUnsupportedReason(TweakExecutionContext context) { if(QualificationUnavailableReason() is{} unavailableReason)return unavailableReason; var reason=WindowsCurrentUserRegistryExecutionSafety.GetUnsupportedReason(context)??_unsupportedReasonProvider?.Invoke(); if(Metadata.Id is "qol.hide-start-recommended-section-policy"or"qol.exclude-remote-jump-list-items"&&reason is not null&&string.IsNullOrWhiteSpace(reason))throw new InvalidDataException("Selected user policy support observations are incomplete."); return reason; }
}
