/*
 * Manages one current-user Windows preference, automatic window arrangement while dragging or
 * sizing, as a staged tweak: detect, back up, apply, verify and roll back. Every read goes through
 * injected delegates and rechecks that the acquired context matches transport, build and
 * architecture and did not change during the read. A fingerprint from detection must match at
 * backup and apply time. The backup stage stores a Prepared record that apply consumes once and
 * hands to verify through _attempt. Rollback relies only on the backup artifact and its own live
 * reads.
 */
using Molds.Core.Contracts; using Molds.Core.Domain; using Molds.Platform.Windows.Presentation; using Molds.Platform.Windows.Registry; using System.Collections.ObjectModel; using System.Diagnostics; using System.Security.Cryptography; using System.Text;
namespace Molds.Platform.Windows.QualityOfLife;
/// <summary>
/// The parameterless constructor wires the native store and context but passes an
/// unsupported-reason callback that returns a non-null string, so Unsupported reports a reason on
/// every call and detection yields NotApplicable. The second constructor rejects null delegates,
/// and its synthetic flag decides which context transport ReadContext accepts.
/// </summary>
internal sealed class WindowsWindowArrangementTweak:ITweak,IMutationTargetSource{private readonly Func<bool> _capture;private readonly Action<bool> _set;private readonly Func<CurrentUserRegistryPreferenceContext> _context;private readonly Func<string?> _unsupported;private readonly bool _synthetic;private Prepared? _prepared,_attempt;public TweakMetadata Metadata{get;}=new(){Id="qol.disable-drag-window-arrangement",Name="Disable automatic drag arrangement",Description="Turns off the documented automatic window arrangement preference for dragging and sizing. Other Snap features are separate. Restoring this preference does not restore window positions; no performance gain is claimed.",Classification=TweakClassification.SafeAndDocumented,Decision=ProductDecision.Core,Reversibility=Reversibility.Simple,RequiresRestart=false,Evidence=["https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow","SPI_GETWINARRANGING returns a BOOL through a pointer; SPI_SETWINARRANGING takes BOOL in pvParam with uiParam0. Uses existing SPI profile update/notification transport.","Selected logical API preference only, not underlying private Registry bytes or all Snap behavior. Current-user identity/context and existing Core durable ownership rechecked; default native activation remains gated."]};internal WindowsWindowArrangementTweak():this(WindowsAnimationStore.CaptureWindowArrangement,WindowsAnimationStore.SetWindowArrangement,CurrentUserRegistryPreferenceContext.AcquireNative,()=>"Window arrangement activation requires target-Windows qualification of the interactive context, SPI transport and owned restore.",false){}internal WindowsWindowArrangementTweak(Func<bool> capture,Action<bool> set,Func<CurrentUserRegistryPreferenceContext> context,Func<string?> unsupported,bool synthetic=true){_capture=capture??throw new ArgumentNullException(nameof(capture));_set=set??throw new ArgumentNullException(nameof(set));_context=context??throw new ArgumentNullException(nameof(context));_unsupported=unsupported??throw new ArgumentNullException(nameof(unsupported));_synthetic=synthetic;}
/// <summary>
/// Declares the single system-parameter target this tweak can change, for the current user.
/// </summary>
public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context)=>[MutationTarget.CurrentUserSystemParameter("WINARRANGING")];
/// <summary>
/// An injected reason takes priority; only when it is null does the build gate apply. For example,
/// build 18363 returns the fixed build message, while build 19041 or later defers to the shared
/// execution-safety check, whose null means supported.
/// </summary>
private string? Unsupported(TweakExecutionContext context){string?r=_unsupported();return r??(context.System.OperatingSystemVersion.Build>=19041?WindowsCurrentUserRegistryExecutionSafety.GetUnsupportedReason(context):"The current-user SPI backend requires Windows build19041 or later.");}
/// <summary>
/// Transport must be "Synthetic" when constructed as synthetic and "Native" otherwise. The build
/// must also match, and the architecture must match ignoring case, so a context acquired under
/// another transport or system is rejected.
/// </summary>
private CurrentUserRegistryPreferenceContext ReadContext(TweakExecutionContext execution){var c=_context();c.Validate();if(c.Transport!=(_synthetic?"Synthetic":"Native")||!c.MatchesBuild(execution.System.OperatingSystemVersion)||!string.Equals(c.Architecture,execution.System.Architecture,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The acquired SPI context does not match its execution transport.");return c;}
/// <summary>
/// Combines the value with a SHA-256 hash of the serialized context, for example
/// "arranging=True;context=" followed by 64 hex characters. A change to either the value or the
/// context changes the fingerprint.
/// </summary>
private static string Fingerprint(bool enabled,CurrentUserRegistryPreferenceContext c)=>$"arranging={enabled};context={Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(c.Serialize())))}";
/// <summary>
/// Reads the context before and after capturing the value and throws if they differ, so the
/// returned value is tied to one unchanged context.
/// </summary>
private(bool enabled,CurrentUserRegistryPreferenceContext context) Read(TweakExecutionContext execution){var before=ReadContext(execution);bool v=_capture();if(ReadContext(execution)!=before)throw new InvalidOperationException("The SPI context changed during acquisition.");return(v,before);}
/// <summary>
/// Enabled maps to Applicable and disabled to AlreadyCompliant. Both carry the fingerprint that
/// later stages compare against.
/// </summary>
public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();var r=Unsupported(context);if(r!=null)return ValueTask.FromResult(TweakDetection.NotApplicable(r));var state=Read(context);string fp=Fingerprint(state.enabled,state.context);return ValueTask.FromResult(state.enabled?TweakDetection.Applicable("Automatic drag arrangement preference is enabled.",fp):TweakDetection.AlreadyCompliant("Automatic drag arrangement preference is disabled; other Snap behavior is separate.",fp));}
/// <summary>
/// Clears both slots first, so a failed or cancelled backup leaves nothing for apply to use. The
/// payload is round-tripped through Parse before _prepared is set, so an artifact that rollback
/// could not read is never returned. A payload looks like {"Enabled":true}.
/// </summary>
public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken){_prepared=_attempt=null;cancellationToken.ThrowIfCancellationRequested();if(context.TransactionId==Guid.Empty||detection.Applicability is not(Applicability.Applicable or Applicability.AlreadyCompliant))throw new InvalidOperationException("An admissible detection and fresh transaction are required.");var r=Unsupported(context);if(r!=null)throw new InvalidOperationException(r);var state=Read(context);string fp=Fingerprint(state.enabled,state.context);if(detection.StateFingerprint!=fp)throw new InvalidOperationException("The SPI preference or context changed before backup.");string p=System.Text.Json.JsonSerializer.Serialize(new{Enabled=state.enabled});var b=new BackupArtifact{TweakId=Metadata.Id,SchemaVersion=1,CapturedAtUtc=DateTimeOffset.UtcNow,PayloadJson=p,Metadata=new Dictionary<string,string>(StringComparer.Ordinal){["scope"]="CurrentUserWindowArrangement",["spi-context"]=state.context.Serialize()}};Parse(b);cancellationToken.ThrowIfCancellationRequested();_prepared=new(context.TransactionId,fp,state.enabled,state.context,p);return ValueTask.FromResult(b);}
/// <summary>
/// Takes _prepared and clears it, so each backup allows at most one apply. Mismatches are returned
/// as Blocked rather than thrown. _attempt is set before the write, and the setter is called only
/// when the value is enabled; an already-disabled value returns Ok without writing.
/// </summary>
public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken){var prepared=_prepared;_prepared=_attempt=null;cancellationToken.ThrowIfCancellationRequested();if(prepared is null||context.TransactionId==Guid.Empty||prepared.TransactionId!=context.TransactionId||prepared.Fingerprint!=detection.StateFingerprint||detection.Applicability is not(Applicability.Applicable or Applicability.AlreadyCompliant))return ValueTask.FromResult(OperationResult.Blocked("Apply requires an unused backup from the same detection and transaction."));var r=Unsupported(context);if(r!=null)return ValueTask.FromResult(OperationResult.Blocked(r));var current=Read(context);if(current.context!=prepared.Context||current.enabled!=prepared.Enabled)return ValueTask.FromResult(OperationResult.Blocked("The SPI preference/context drifted; no setting was changed."));cancellationToken.ThrowIfCancellationRequested();_attempt=prepared;if(current.enabled)_set(false);return ValueTask.FromResult(OperationResult.Ok("Automatic drag arrangement preference configured disabled; window positions were not captured."));}
/// <summary>
/// Reads _attempt without clearing it. Success needs the same context as the backup and a disabled
/// value, checked with a fresh read.
/// </summary>
public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();var prepared=_attempt;if(prepared is null||prepared.TransactionId!=context.TransactionId||prepared.Fingerprint!=detection.StateFingerprint)return ValueTask.FromResult(OperationResult.Blocked("Verification requires the same attempted transaction."));var r=Unsupported(context);if(r!=null)return ValueTask.FromResult(OperationResult.Blocked(r));var c=Read(context);return ValueTask.FromResult(c.context==prepared.Context&&!c.enabled?OperationResult.Ok("The selected SPI preference was independently verified disabled."):OperationResult.Fail("The requested SPI preference/context was not verified."));}
/// <summary>
/// Keys are counted case-insensitively before the lookup, so a dictionary holding both "scope" and
/// "Scope" is rejected. The payload must be an object with exactly one Boolean property named
/// Enabled: {"Enabled":"true"} or {"Enabled":false,"x":1} both fail.
/// </summary>
private(bool,CurrentUserRegistryPreferenceContext) Parse(BackupArtifact b){if(b.TweakId!=Metadata.Id||b.SchemaVersion!=1||b.Metadata is null||b.Metadata.Keys.Count(k=>string.Equals(k,"scope",StringComparison.OrdinalIgnoreCase))!=1||!b.Metadata.TryGetValue("scope",out string? s)||s!="CurrentUserWindowArrangement"||b.Metadata.Keys.Count(k=>string.Equals(k,"spi-context",StringComparison.OrdinalIgnoreCase))!=1||!b.Metadata.TryGetValue("spi-context",out string? c))throw new InvalidDataException("The SPI backup identity/schema/context is unsupported.");using var d=System.Text.Json.JsonDocument.Parse(b.PayloadJson);var p=d.RootElement.ValueKind==System.Text.Json.JsonValueKind.Object?d.RootElement.EnumerateObject().ToArray():[];if(p.Length!=1||p[0].Name!="Enabled"||p[0].Value.ValueKind is not(System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))throw new InvalidDataException("The SPI backup requires exactly one acquired Boolean value.");return(p[0].Value.GetBoolean(),CurrentUserRegistryPreferenceContext.Parse(c));}
/// <summary>
/// Parse errors throw, but read errors before the write become Blocked. Of the four value
/// combinations, matching values need no write, and live enabled with saved disabled is blocked.
/// Only live disabled with saved enabled reaches the setter. Setter exceptions are recorded by type
/// name and followed by a re-read, so Ok requires that the setter returned and the value and
/// context now match the backup.
/// </summary>
public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context,BackupArtifact backup,CancellationToken cancellationToken){_prepared=_attempt=null;var(enabled,target)=Parse(backup);var r=Unsupported(context);if(r!=null)return ValueTask.FromResult(OperationResult.Blocked(r));try{var current=Read(context);if(current.context!=target)return ValueTask.FromResult(OperationResult.Blocked("The saved SPI account/session/context differs; no restore write."));if(current.enabled==enabled)return ValueTask.FromResult(OperationResult.Ok("The original SPI preference is already present; no restore write."));if(current.enabled)return ValueTask.FromResult(OperationResult.Blocked("The live SPI preference is not the owned disabled state; no restore write."));}catch(Exception acquisitionConflict){return ValueTask.FromResult(OperationResult.Blocked($"SPI comparison failed ({acquisitionConflict.GetType().Name}); no restore write."));}string? write=null;try{_set(enabled);}catch(Exception setterConflict){write=setterConflict.GetType().Name;}try{var outcome=Read(context);return ValueTask.FromResult(write is null&&outcome.context==target&&outcome.enabled==enabled?OperationResult.Ok("The exact logical SPI preference was restored; window positions and other Snap features remain outside scope."):OperationResult.Fail($"SPI restore verification incomplete; setter outcome: {write??"returned"}."));}catch(Exception acquisitionConflict){return ValueTask.FromResult(OperationResult.Fail($"Final SPI acquisition failed ({acquisitionConflict.GetType().Name}); setter outcome: {write??"returned"}."));}}
/// <summary>
/// Binds the transaction, fingerprint, value and context captured at backup, so apply and verify
/// can confirm they act on the same acquisition.
/// </summary>
private sealed record Prepared(Guid TransactionId,string Fingerprint,bool Enabled,CurrentUserRegistryPreferenceContext Context,string Payload);
}
