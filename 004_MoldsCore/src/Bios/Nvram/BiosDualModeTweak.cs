/*
 * Runs one BIOS option change through one of two firmware paths: a native NVRAM recipe that writes
 * variable bytes at known offsets, or a SCEWIN question script. The native path is chosen whenever
 * its detection is applicable or already compliant. DetectAsync fixes the binding mode,
 * CaptureBackupAsync stores the originals tagged with the transaction, ApplyAsync consumes that
 * stored original once, VerifyAsync checks whichever path was attempted, and RollbackAsync
 * restores from the serialized receipt. A lock registry remembers laptops whose firmware refused
 * runtime writes, so later applies on them are blocked before any write.
 */
using System.Globalization;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Bios.Nvram;
public sealed class BiosDualModeTweak:ITweak,IMutationTargetSource{
 public const string Scope="bios.nvram.dual.v1";
 public const string LaptopLockPrefix="Locked by motherboard UEFI firmware on this laptop";
 readonly ScewinQuestionTweak _script;
 readonly Func<NvramRecipeTweak> _nativeFactory;
 /// <summary>
 /// Created lazily by _nativeFactory during detection or rollback; stays null when no factory is
 /// given or creation throws one of the caught I/O or security exceptions.
 /// </summary>
 NvramRecipeTweak _native;
 TweakDetection _nativeDetection,_scriptDetection;
 /// <summary>
 /// Set by DetectAsync and read by CaptureBackupAsync and IsKnownRuntimeLocked, so detection has to
 /// run first for those to see the current path.
 /// </summary>
 BiosBindingMode _mode;
 /// <summary>
 /// _prepared is written by CaptureBackupAsync and taken once by ApplyAsync; _attempted keeps the
 /// applied original so VerifyAsync knows which path ran.
 /// </summary>
 Saved _prepared,_attempted;
 readonly bool _reset;
 readonly FirmwareRuntimeWriteLocks _locks;
 /// <summary>
 /// Without a locks argument the shared registry is used, so a refusal recorded through one
 /// instance also blocks the others.
 /// </summary>
 public BiosDualModeTweak(ScewinQuestionTweak script,Func<NvramRecipeTweak> nativeFactory=null,bool reset=false,FirmwareRuntimeWriteLocks locks=null){_script=script;_nativeFactory=nativeFactory;_reset=reset;_locks=locks??FirmwareRuntimeWriteLocks.Shared;}
 public TweakMetadata Metadata=>_script.Metadata; public bool IsReset=>_reset;
 public ITweak CreateHistoricalNativeDefaultReset()=>(_native??_nativeFactory?.Invoke()??throw new NotSupportedException("Historical native mapping unavailable.")).CreateDefaultReset();
 /// <summary>
 /// The returned tweak is in reset mode; its native factory reuses or builds the native mapping,
 /// then yields the default reset when legacyDefault is set, the turn-off otherwise, and null when
 /// no native mapping exists.
 /// </summary>
 public BiosDualModeTweak CreateTurnOff(bool legacyDefault=false)=>new(_script.CreateTurnOff(),()=>(_native??_nativeFactory?.Invoke()) is {} n?legacyDefault?n.CreateDefaultReset():n.CreateTurnOff():null,true,_locks);
 /// <summary>
 /// Each recipe field adds one firmware byte target per byte it spans, e.g. Offset 10 with Width 2
 /// gives bytes 10 and 11; overlaps with the script's targets are dropped by identity.
 /// </summary>
 public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context){var scriptTargets=_script.DescribeMutationTargets(context);var recipe=NvramRecipeDefinitions.Find(Metadata.Id);var nativeTargets=recipe?.Fields.SelectMany(f=>Enumerable.Range(f.Offset,f.Width).Select(i=>MutationTarget.FirmwareByte(f.VariableName,f.VendorGuid,i)))??[];return scriptTargets.Concat(nativeTargets).DistinctBy(t=>t.Identity).ToArray();}
 static bool Eligible(TweakDetection d)=>d?.Applicability is Applicability.Applicable or Applicability.AlreadyCompliant;
 public static bool IsPortable(TweakExecutionContext context)
    => context.System.ComputerIdentity?.IsPortable == true || context.System.PowerSource?.HasBattery == true;
 public static string LaptopLockMessage(TweakExecutionContext context)=>
    "Locked by motherboard UEFI firmware on this laptop · change this option directly in BIOS Setup ("+SetupKey(context.System.ComputerIdentity?.Manufacturer)+"). The runtime firmware write was refused (Win32 5); nothing was changed.";
 public static string RememberedLaptopLockMessage(TweakExecutionContext context)=>
    "Locked by motherboard UEFI firmware on this laptop · change this option directly in BIOS Setup ("+SetupKey(context.System.ComputerIdentity?.Manufacturer)+"). This firmware already refused the runtime write (Win32 5); MOLDS did not try again and nothing was changed.";
 public bool IsKnownRuntimeLocked(TweakExecutionContext context){
  if(!IsPortable(context)) return false;
  // Outside the native path the exact variables are not known, so any recorded lock for the script
  // export's context or an earlier native mapping's context counts as blocking.
  if(_mode!=BiosBindingMode.NativeOffsetBound) return _locks.HasAnyLock(_script.LastDetectedExport?.ContextIdentity) || (_native is {} oldNative && _locks.HasAnyLock(oldNative.ContextIdentity));
  return _native is {} native && _locks.IsLocked(native.ContextIdentity,native.Variables);
 }
 /// <summary>
 /// The HP check is case-sensitive while the others ignore case; e.g. "Hewlett-Packard" gives F10,
 /// "LENOVO" gives F1, and null or any other maker gives F2.
 /// </summary>
 static string SetupKey(string manufacturer)=>manufacturer switch{
    not null when manufacturer.Contains("HP",StringComparison.Ordinal)||manufacturer.Contains("Hewlett",StringComparison.OrdinalIgnoreCase)=>"F10",
    not null when manufacturer.Contains("Lenovo",StringComparison.OrdinalIgnoreCase)=>"F1",
    _=>"F2"};
 public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context,CancellationToken token){
  if(!_script.IsTransportQuiescent)return TweakDetection.Blocked("An OEM process is unresolved; no new firmware mutation.");
  // The native mapping is optional: the SCEWIN transport may still provide this same HII
  // question when its variable cannot be opened directly.
  try{_native??=_nativeFactory?.Invoke();}catch(Exception ex) when(ex is IOException or InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException){_native=null;}
  // Native detection runs first because its result decides whether the script is read at all.
  _nativeDetection=_native is null?null:await _native.DetectAsync(context,token).ConfigureAwait(false);
  // On a portable machine with an eligible native result the script is not read, leaving
  // _scriptDetection null, which later makes CanBindFallback return false.
  _scriptDetection=Eligible(_nativeDetection)&&IsPortable(context)
    ? null
    : await _script.DetectAsync(context,token).ConfigureAwait(false);
  if(Eligible(_nativeDetection)){_mode=BiosBindingMode.NativeOffsetBound;return _nativeDetection with{Message="NativeOffsetBound: "+_nativeDetection.Message,FirmwareBindingMode=BiosBindingMode.NativeOffsetBound};}
  // When native is not eligible the script detection was fetched, so the blocked result only
  // covers the script returning null.
  _mode=BiosBindingMode.ScewinScriptBound;return _scriptDetection??TweakDetection.Blocked("A fresh firmware read is required.");
 }
 /// <summary>
 /// Decides whether the SCEWIN path can stand in for the native write: the script's questions must
 /// map one-to-one onto the recipe fields and produce exactly the bytes the recipe would write.
 /// </summary>
 bool CanBindFallback(){
  if(!Eligible(_scriptDetection)||_script.LastDetectedExport is not {} export||NvramRecipeDefinitions.Find(Metadata.Id) is not {} recipe)return false;
  try{
   var binding=ScewinQuestionPolicy.Bind(export.Parse(),recipe.Definition);
   // The token sets must match exactly, so one extra or missing question rejects the fallback.
   if(!binding.Questions.Select(q=>q.Token).ToHashSet().SetEquals(recipe.Fields.Select(f=>ScewinQuestionPolicy.NormalizeToken(f.Token))))return false;
   return recipe.Fields.All(f=>{var q=binding.Questions.Single(q=>q.Token==ScewinQuestionPolicy.NormalizeToken(f.Token));var v=export.NativeVariables.SingleOrDefault(v=>v.Variable==f.Variable);if(v is not{IsComplete:true}||v.Bytes.Length!=f.VariableLength||!q.Question.Equals(f.Question,StringComparison.OrdinalIgnoreCase))return false;
    // Question values are hex strings; a reset takes the question's alternative value instead of
    // its target, and a missing value rejects the binding.
    var current=ulong.Parse(q.Current,NumberStyles.HexNumber,CultureInfo.InvariantCulture);var targetText=_reset?q.Alternative:q.Target;if(targetText==null)return false;var target=ulong.Parse(targetText,NumberStyles.HexNumber,CultureInfo.InvariantCulture);
    // The current value's low Width bytes in BitConverter order must equal the variable's bytes at
    // the field offset; e.g. Width 1, current "1" matches byte 01, then target "0" gives 00, which
    // must equal the recipe hex.
    if(BitConverter.GetBytes(current)[..f.Width].AsSpan().SequenceEqual(v.Bytes.AsSpan(f.Offset,f.Width))){var bytes=BitConverter.GetBytes(target)[..f.Width].AsSpan();string hex=_reset?(_native.IsDefaultReset?f.DefaultHex:recipe.DocumentedOff(f))??throw new InvalidDataException("No corresponding native OFF."):recipe.Target(f);return bytes.SequenceEqual(Convert.FromHexString(hex));} return false;});
  }catch(Exception ex) when(ex is InvalidDataException or FormatException or InvalidOperationException or ArgumentException or OverflowException){return false;}
 }
 public async ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext c,TweakDetection d,CancellationToken token){
  // Cleared first so a failed capture leaves nothing ApplyAsync could consume.
  _prepared=null;
  if(!_script.IsTransportQuiescent)throw new InvalidOperationException("An OEM process is unresolved.");
  BackupArtifact native=null,script=null;
  // In native mode the script original is captured only when the fallback binds, so its presence
  // in the receipt later allows the fallback.
  if(_mode==BiosBindingMode.NativeOffsetBound){native=await (_native??throw new InvalidOperationException("No native participant.")).CaptureBackupAsync(c,d,token).ConfigureAwait(false);if(CanBindFallback())script=await _script.CaptureBackupAsync(c,_scriptDetection,token).ConfigureAwait(false);}
  else script=await _script.CaptureBackupAsync(c,d,token).ConfigureAwait(false);
  _prepared=new(c.TransactionId,_mode,native,script,_reset);
  return new(){TweakId=Metadata.Id,SchemaVersion=4,CapturedAtUtc=DateTimeOffset.UtcNow,PayloadJson=JsonSerializer.Serialize(_prepared),Metadata=new Dictionary<string,string>{["scope"]=Scope,["experimental"]="true",["restart"]="required",["binding"]=_mode.ToString(),["operation"]=_reset?"bios-dual-option-reset":"bios-dual-apply"}};
 }
 /// <summary>
 /// Interlocked.Exchange takes and clears the prepared original in one step, so a second apply
 /// without a new capture, or an apply under another transaction, is blocked.
 /// </summary>
 public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext c,TweakDetection d,CancellationToken token){var s=Interlocked.Exchange(ref _prepared,null);if(s==null||s.Origin!=c.TransactionId)return OperationResult.Blocked("No prepared dual-mode original.");
  if(!_script.IsTransportQuiescent)return OperationResult.Blocked("An OEM process became unresolved before mutation.");
  // Checked before any write so a remembered refusal is not retried.
  if(IsKnownRuntimeLocked(c))return OperationResult.Blocked(RememberedLaptopLockMessage(c));
  _attempted=s;
  if(s.Mode==BiosBindingMode.ScewinScriptBound)return await _script.ApplyAsync(c,d,token).ConfigureAwait(false);
  var native=await _native.ApplyAsync(c,d,token).ConfigureAwait(false);
  // The fallback is only considered after a native failure that the native tweak marks as eligible
  // for it.
  if(native.Success||!_native.CanAttemptScriptFallback)return native;
  // A laptop that refuses the runtime firmware write is failing on motherboard policy, not a
  // tool defect. Do not reach for the SCEWIN transport (which performs the same runtime write):
  // persist the exclusion and hand the finding back without touching anything.
  if(IsPortable(c)){_locks.Record(_native.ContextIdentity,_native.Variables);return OperationResult.Fail(LaptopLockMessage(c));}
  // A missing script original means CanBindFallback rejected the binding at capture time.
  if(s.Script==null)return OperationResult.Fail("Direct Windows NVRAM write was refused (Win32 5). Compatible integrity-admitted SCEWIN and an exact matching HII question are required. Place SCEWIN_64.exe in Tools\\SCEWIN for reviewed AMI HII support.");
  native=await _script.ApplyAsync(c,_scriptDetection,token).ConfigureAwait(false);
  if(!native.Success)return native;
  // After the script write, success is judged by reading back through the native mapping.
  return await _native.VerifyAsync(c,d,token).ConfigureAwait(false);
 }
 /// <summary>
 /// When native was applied and a script original exists, a script verification failure is reported
 /// first; otherwise native verification decides.
 /// </summary>
 public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext c,TweakDetection d,CancellationToken token){return _attempted is null or {Mode:not BiosBindingMode.NativeOffsetBound}
   ? await _script.VerifyAsync(c,d,token).ConfigureAwait(false)
   : _native.CanAttemptScriptFallback&&_attempted.Script!=null
     &&await _script.VerifyAsync(c,_scriptDetection,token).ConfigureAwait(false) is{Success:false} script
     ? script
     : await _native.VerifyAsync(c,d,token).ConfigureAwait(false);}
 /// <summary>
 /// The rollbacks below pass CancellationToken.None so a restore, once started, is not cut off
 /// midway.
 /// </summary>
 public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext c,BackupArtifact backup,CancellationToken token){if(!_script.IsTransportQuiescent)return OperationResult.Fail("An OEM process is unresolved; both originals are retained without another firmware write.");try{_native??=_nativeFactory?.Invoke();}catch(Exception ex) when(ex is IOException or InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException){_native=null;}
  // Receipts carrying the older recipe scope go straight to the native mapping.
  if(backup.Metadata.GetValueOrDefault("scope")=="bios.nvram.experimental-recipe.v2")return _native is null?OperationResult.Blocked("The historical native mapping is unavailable."):await _native.RollbackAsync(c,backup,CancellationToken.None).ConfigureAwait(false);
  try{if(backup.TweakId!=Metadata.Id||backup.SchemaVersion!=4||backup.Metadata.GetValueOrDefault("scope")!=Scope)throw new InvalidDataException("Wrong dual-mode receipt.");
  // Besides identity checks, the receipt must match this instance's reset mode and carry the
  // original its mode depends on.
  var saved=JsonSerializer.Deserialize<Saved>(backup.PayloadJson)??throw new InvalidDataException("No original.");if(saved.Origin==Guid.Empty||saved.Reset!=_reset||!Enum.IsDefined(saved.Mode)||(saved.Mode==BiosBindingMode.NativeOffsetBound&&saved.Native==null)||(saved.Mode==BiosBindingMode.ScewinScriptBound&&saved.Script==null))throw new InvalidDataException("Incomplete original.");
  // Native restore is tried first; the script is used only if it fails and a script original
  // exists.
  if(saved.Native!=null&&_native!=null){var r=await _native.RollbackAsync(c,saved.Native,CancellationToken.None).ConfigureAwait(false);if(r.Success||saved.Script==null)return r;}
  if(saved.Script==null)return OperationResult.Fail("No compatible recovery transport; receipt retained.");
  // After a successful script restore, native rollback runs again when a native original exists,
  // so the result is confirmed through the native path.
  var restored=await _script.RollbackAsync(c,saved.Script,CancellationToken.None).ConfigureAwait(false);if(!restored.Success||saved.Native==null)return restored;
  return _native is null?OperationResult.Fail("Question restored but native readback unavailable; retain both originals."):await _native.RollbackAsync(c,saved.Native,CancellationToken.None).ConfigureAwait(false);}
  catch(Exception ex) when(ex is InvalidDataException or JsonException or InvalidOperationException or ArgumentException){return OperationResult.Fail("Dual-mode recovery receipt could not be verified.");}}
 /// <summary>
 /// Serialized as the backup payload; Native or Script may be null depending on the mode and
 /// whether the fallback bound.
 /// </summary>
 sealed record Saved(Guid Origin,BiosBindingMode Mode,BackupArtifact Native,BackupArtifact Script,bool Reset);}
