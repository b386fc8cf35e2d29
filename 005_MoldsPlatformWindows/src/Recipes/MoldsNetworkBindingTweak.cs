/*
 * Reports whether the Windows adapter bindings of one network component match a desired enabled
 * state, and refuses every change. Detection uses a shared startup snapshot when one exists;
 * otherwise it runs a PowerShell Get-NetAdapterBinding query and validates the JSON into
 * per-adapter states. Backup capture throws, and apply and verify return a blocked result without
 * doing I/O. Rollback validates a historical backup, reads current bindings twice and reports how
 * they differ by adapter name. Acquisition failures carry stage, exit-code and HResult facts that
 * the rollback report includes.
 */
using System.Buffers;
using System.Text;
using System.ComponentModel;
using System.Security;
using Molds.Core.Domain;
using Molds.Core.Contracts;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Startup;
using System.Runtime.Versioning;
using System.Globalization;

namespace Molds.Platform.Windows.Recipes;
[SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class MoldsNetworkBindingTweak(TweakMetadata metadata,string componentId,bool desiredEnabled,Func<string,CancellationToken,ValueTask<WindowsCommandResult>>? executeCommand):ITweak
{public MoldsNetworkBindingTweak(TweakMetadata metadata,string componentId,bool desiredEnabled=false):this(metadata,componentId,desiredEnabled,null){}
 /// <summary>
 /// Metadata ignores the Reversibility passed in and forces NonReversible. It drops the "MOLDS
 /// exact-state restore" evidence entry and appends two limitation notes, so callers see a
 /// detection-only tweak. RecoveryLimitation is appended to every refusal message below. When
 /// _executeCommand is null, commands go through _runner and a real powershell.exe process (see
 /// RunPowerShell).
 /// </summary>
 private const string RecoveryLimitation="Network binding mutation is unqualified: historical Name-only snapshots do not establish stable adapter identity, prepared targets, companion binding effects or durable ownership. Read-only detection remains available.";private readonly string _componentId=componentId;private readonly bool _desiredEnabled=desiredEnabled;private readonly WindowsCommandRunner _runner=new();private readonly Func<string,CancellationToken,ValueTask<WindowsCommandResult>>? _executeCommand=executeCommand;public TweakMetadata Metadata{get;}=metadata with{Reversibility=Molds.Core.Domain.Reversibility.NonReversible,Evidence=[.. metadata.Evidence.Where(evidence=>evidence!= "MOLDS exact-state restore"),"Historical reference observation; not qualified adapter identity or exact MOLDS recovery.",RecoveryLimitation]};
 /// <summary>
 /// An empty binding list gives NotApplicable, so AlreadyCompliant always needs at least one
 /// binding. The four special cases fire only when the tweak id, the component and a desired state
 /// of false all match. They use the same all-disabled test as the generic branch and differ only
 /// in wording. For example, three bindings with one still enabled and desired false give
 /// Applicable. Capture exceptions are not caught here and propagate to the caller.
 /// </summary>
 public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context,CancellationToken cancellationToken){var bindings=await CaptureForDetectionAsync(context,cancellationToken).ConfigureAwait(false);if(bindings.Count==0)return Molds.Core.Domain.TweakDetection.NotApplicable($"The {_componentId} network binding is not installed on any detected adapter.");if(Metadata.Id=="molds.network.disable-ms-client"&&_componentId=="ms_msclient"&&!_desiredEnabled)return bindings.All(binding=>!binding.Enabled)?Molds.Core.Domain.TweakDetection.AlreadyCompliant($"Selected Client for Microsoft Networks bindings are reported disabled across {bindings.Count} binding(s).",null):Molds.Core.Domain.TweakDetection.Applicable("Selected Client for Microsoft Networks binding settings differ from the disabled configuration. Changes remain unavailable.",null); if(Metadata.Id=="molds.network.disable-file-sharing"&&_componentId=="ms_server"&&!_desiredEnabled)return bindings.All(binding=>!binding.Enabled)?Molds.Core.Domain.TweakDetection.AlreadyCompliant($"Selected File and Printer Sharing bindings are reported disabled across {bindings.Count} binding(s).",null):Molds.Core.Domain.TweakDetection.Applicable("Selected File and Printer Sharing binding settings differ from the disabled configuration. Changes remain unavailable.",null); if(Metadata.Id=="molds.network.disable-lldp"&&_componentId=="ms_lldp"&&!_desiredEnabled)return bindings.All(binding=>!binding.Enabled)?Molds.Core.Domain.TweakDetection.AlreadyCompliant($"Selected LLDP bindings are reported disabled across {bindings.Count} binding(s).",null):Molds.Core.Domain.TweakDetection.Applicable("Selected LLDP binding settings differ from the disabled configuration. Changes remain unavailable.",null); if(Metadata.Id=="molds.network.disable-ipv6"&&_componentId=="ms_tcpip6"&&!_desiredEnabled)return bindings.All(binding=>!binding.Enabled)?Molds.Core.Domain.TweakDetection.AlreadyCompliant($"Selected IPv6 protocol bindings are reported disabled across {bindings.Count} binding(s).",null):Molds.Core.Domain.TweakDetection.Applicable("Selected IPv6 binding settings differ from the disabled configuration. Changes remain unavailable.",null); var desired=_desiredEnabled?"enabled":"disabled"; return bindings.All(binding=>binding.Enabled==_desiredEnabled)?Molds.Core.Domain.TweakDetection.AlreadyCompliant($"Selected network bindings are reported {desired} across {bindings.Count} binding(s).",null):Molds.Core.Domain.TweakDetection.Applicable($"Selected network binding settings differ from the {desired} configuration. Changes remain unavailable.",null);}
 /// <summary>
 /// The method is not async, so the exception is thrown directly from the call rather than stored
 /// in a returned ValueTask.
 /// </summary>
 public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken)=>throw new InvalidOperationException("A mutable network binding backup cannot be qualified. "+RecoveryLimitation);
 /// <summary>
 /// Returns Blocked without touching the detection result or the system.
 /// </summary>
 public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken)=>ValueTask.FromResult(OperationResult.Blocked("Apply blocked before I/O. "+RecoveryLimitation));
 /// <summary>
 /// Verification is refused the same way, so no caller can treat an apply as confirmed.
 /// </summary>
 public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken)=>ValueTask.FromResult(OperationResult.Blocked("Apply verification is unqualified and was refused before I/O. "+RecoveryLimitation));
 /// <summary>
 /// The backup is validated first, and an InvalidDataException from it escapes before any capture.
 /// Both passes use CancellationToken.None, so the caller's token cannot cut the report short.
 /// Names match case-insensitively. ToDictionary cannot hit duplicate keys because ParseCapture
 /// rejects case-insensitive duplicate names. Example: saved {A:on, B:off} and current {A:off,
 /// C:on} give 1 missing (B), 1 different (A) and 1 additional (C). Only exceptions accepted by
 /// IsObservationFailure are recorded; others propagate. Any recorded failure yields Fail,
 /// otherwise Blocked, and nothing is ever written.
 /// </summary>
 public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context,BackupArtifact backup,CancellationToken cancellationToken){var previous=DeserializeHistoricalBackup(backup,Metadata.Id,_componentId);var observations=new List<string>();var errors=new List<string>();for(var pass=0;pass<2;pass++)try{var current=await Capture(CancellationToken.None).ConfigureAwait(false);var map=current.ToDictionary(item=>item.Name,StringComparer.OrdinalIgnoreCase);var missing=previous.Bindings.Count(saved=>!map.ContainsKey(saved.Name));var different=previous.Bindings.Count(saved=>map.TryGetValue(saved.Name,out var now)&&now.Enabled!=saved.Enabled);var additional=current.Count(now=>!previous.Bindings.Any(saved=>saved.Name.Equals(now.Name,StringComparison.OrdinalIgnoreCase)));observations.Add($"{(pass==0?"Initial":"Final")} selected representation: {missing} missing, {different} different, {additional} additional binding(s).");}catch(Exception exception)when(IsObservationFailure(exception)){errors.Add((pass==0?"Initial":"Final")+" acquisition failed: "+AcquisitionFactsFor(exception).Diagnostic);}var report=string.Join(" ",observations.Concat(errors));var suffix="No binding or Linkage value was written. Historical backup retained; selected equality does not prove recovery. Linkage current state was not acquired. "+RecoveryLimitation;return errors.Count>0?OperationResult.Fail(report+" "+suffix):OperationResult.Blocked(report+" "+suffix);}
 /// <summary>
 /// Each supported tweak id fixes exactly one expected component, and an unknown id throws. The
 /// backup must have schema 1, an ordinally equal TweakId, a component equal to the expected one
 /// ignoring case, and non-null metadata. A recorded componentId entry is optional but must agree.
 /// The payload must be an object holding exactly Bindings and Linkage arrays. Every binding needs
 /// exactly Name, ComponentId and Enabled, a Name unique ignoring case, the expected component and
 /// a literal JSON Boolean.
 /// </summary>
 internal static MoldsNetworkBindingBackup DeserializeHistoricalBackup(BackupArtifact backup,string tweakId,string componentId){ArgumentNullException.ThrowIfNull(backup);var expectedComponent=tweakId switch{"molds.network.disable-lldp"=>"ms_lldp","molds.network.disable-multiplexor"=>"ms_implat","molds.network.disable-responder"=>"ms_rspndr","molds.network.disable-ipv6"=>"ms_tcpip6","molds.network.disable-file-sharing"=>"ms_server","molds.network.disable-ms-client"=>"ms_msclient","molds.network.disable-mapper"=>"ms_lltdio",_=>throw new InvalidDataException("The historical network binding scope is unsupported.")};if(backup.SchemaVersion!=1||!string.Equals(backup.TweakId,tweakId,StringComparison.Ordinal)||!string.Equals(componentId,expectedComponent,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The historical network binding backup identity or schema is incompatible.");if(backup.Metadata is null)throw new InvalidDataException("The historical network binding backup metadata is missing.");if(backup.Metadata.TryGetValue("componentId",out var recordedComponent)&&!string.Equals(recordedComponent,expectedComponent,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The recorded component conflicts with the historical binding scope.");using var document=System.Text.Json.JsonDocument.Parse(backup.PayloadJson);var root=document.RootElement;RequireFields(root,"Bindings","Linkage");var bindingsElement=root.GetProperty("Bindings");var linkageElement=root.GetProperty("Linkage");if(bindingsElement.ValueKind!=System.Text.Json.JsonValueKind.Array||linkageElement.ValueKind!=System.Text.Json.JsonValueKind.Array)throw new InvalidDataException("Historical bindings and Linkage must be explicit complete arrays.");var bindingIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var bindings=new List<MoldsNetworkBindingState>();foreach(var element in bindingsElement.EnumerateArray()){RequireFields(element,"Name","ComponentId","Enabled");var name=ReadIdentity(element.GetProperty("Name"));var recorded=ReadIdentity(element.GetProperty("ComponentId"));var enabledElement=element.GetProperty("Enabled");if(!bindingIds.Add(name)||!recorded.Equals(expectedComponent,StringComparison.OrdinalIgnoreCase)||enabledElement.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))throw new InvalidDataException("Historical binding identity, component or Boolean material is invalid.");bindings.Add(new MoldsNetworkBindingState(name,recorded,enabledElement.GetBoolean()));}
           // Only ms_server and ms_msclient have a Linkage key. Every other component must store
           // an empty array, so the loop never compares against a null path. With a key there must
           // be exactly three entries, each a distinct one of Export, Bind or Route, which forces
           // each name to appear once. A snapshot must hold exactly Existed, Kind and Value, with
           // Existed a JSON Boolean. Value must be null or an object with exactly the five typed
           // fields.
           var expectedLinkage=expectedComponent switch{"ms_server"=>@"SYSTEM\CurrentControlSet\Services\LanmanServer\Linkage","ms_msclient"=>@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Linkage",_=>null};if(linkageElement.GetArrayLength()!=(expectedLinkage is null?0:3))throw new InvalidDataException("Historical Linkage material is incomplete or outside the selected component scope.");var valueNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var linkageState=new List<MoldsNetworkLinkageState>();foreach(var element in linkageElement.EnumerateArray()){RequireFields(element,"Path","Name","Snapshot");var path=ReadIdentity(element.GetProperty("Path"));var valueName=ReadIdentity(element.GetProperty("Name"));if(!path.Equals(expectedLinkage,StringComparison.OrdinalIgnoreCase)||(!valueName.Equals("Export",StringComparison.OrdinalIgnoreCase)&&!valueName.Equals("Bind",StringComparison.OrdinalIgnoreCase)&&!valueName.Equals("Route",StringComparison.OrdinalIgnoreCase)||!valueNames.Add(valueName)))throw new InvalidDataException("Historical Linkage path or value membership is invalid.");var snapshotElement=element.GetProperty("Snapshot");RequireFields(snapshotElement,"Existed","Kind","Value");if(snapshotElement.GetProperty("Existed").ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))throw new InvalidDataException("Historical Linkage existence must be acquired Boolean material.");var valueElement=snapshotElement.GetProperty("Value");if(valueElement.ValueKind!=System.Text.Json.JsonValueKind.Null)RequireFields(valueElement,"StringValue","DWordValue","QWordValue","MultiStringValue","BinaryBase64");
                            // The structure checks run first, and then the raw snapshot text is
                            // deserialized with default serializer options. A null result throws.
                            // ValidateMaterial from the registry bundle tweak then applies its own
                            // checks to the value.
                            var snapshot=System.Text.Json.JsonSerializer.Deserialize<Molds.Platform.Windows.Registry.RegistryValueSnapshot>(snapshotElement.GetRawText())??throw new InvalidDataException("Historical Linkage snapshot is missing.");MoldsRegistryBundleTweak.ValidateMaterial(snapshot);linkageState.Add(new(path,valueName,snapshot));}
                            // Returns read-only wrappers over fresh arrays, so later changes to
                            // the working lists cannot reach the result.
                            return new(Array.AsReadOnly(bindings.ToArray()),Array.AsReadOnly(linkageState.ToArray()));}
 /// <summary>
 /// Membership is tested ordinally, so {"name":…} is rejected even where Name is required. The
 /// case-insensitive set also rejects properties that differ only by case. Once every property has
 /// passed, an equal count proves that no required field is missing. For example,
 /// {"Name":…,"Enabled":…} against three required names fails as incomplete.
 /// </summary>
 private static void RequireFields(System.Text.Json.JsonElement element,params string[] required){if(element.ValueKind!=System.Text.Json.JsonValueKind.Object)throw new InvalidDataException("Historical material must contain complete objects.");var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var property in element.EnumerateObject())if(!required.Contains(property.Name,StringComparer.Ordinal)||!names.Add(property.Name))throw new InvalidDataException("Historical material contains unexpected or duplicate fields.");if(names.Count!=required.Length)throw new InvalidDataException("Historical material is incomplete.");}
 /// <summary>
 /// Rejects non-string, empty, whitespace-only and control-character identities before they are
 /// used as names, paths or value names.
 /// </summary>
 private static string ReadIdentity(System.Text.Json.JsonElement element){if(element.ValueKind!=System.Text.Json.JsonValueKind.String||string.IsNullOrWhiteSpace(element.GetString())||element.GetString()!.Any(char.IsControl))throw new InvalidDataException("Historical identity material is missing or invalid.");return element.GetString()!;}
 /// <summary>
 /// Both wrapper types qualify: AcquisitionException derives from IOException and
 /// AcquisitionCanceledException from OperationCanceledException. All failures from Capture
 /// therefore become report entries in RollbackAsync.
 /// </summary>
 private static bool IsObservationFailure(Exception exception)=>exception is InvalidDataException or System.Text.Json.JsonException or IOException or UnauthorizedAccessException or System.Security.SecurityException or Win32Exception or TimeoutException or InvalidOperationException or NotSupportedException or OperationCanceledException;
 /// <summary>
 /// A non-null snapshot is filtered to this component ignoring case. An empty filtered result
 /// reaches NotApplicable without running any command. Only a missing snapshot triggers a live
 /// capture.
 /// </summary>
 private async ValueTask<IReadOnlyList<MoldsNetworkBindingState>> CaptureForDetectionAsync(TweakExecutionContext context,CancellationToken cancellationToken){var snapshot=await WindowsStartupDetectionSnapshotCoordinator.TryGetNetworkBindingsAsync(context,cancellationToken).ConfigureAwait(false);if(snapshot is not null)return snapshot.Where(binding=>binding.ComponentId.Equals(_componentId,StringComparison.OrdinalIgnoreCase)).ToArray();return await Capture(cancellationToken).ConfigureAwait(false);}
 /// <summary>
 /// Doubling single quotes keeps the component id inside PowerShell's single-quoted literal.
 /// Wrapping the pipeline in @() and passing it through -InputObject keeps a single row serialized
 /// as an array, which ParseCapture requires. stage records how far the work got, so a failure
 /// reports Command, CommandResult or Parse. A nonzero exit code or any non-blank stderr counts as
 /// failure even when output exists. An AcquisitionException is rethrown as is so the general catch
 /// does not wrap it again. Cancellation keeps its token, and OutOfMemoryException and
 /// AccessViolationException pass through unwrapped.
 /// </summary>
 private async ValueTask<IReadOnlyList<MoldsNetworkBindingState>> Capture(CancellationToken cancellationToken){var escaped=_componentId.Replace("'","''",StringComparison.Ordinal);var script="$ErrorActionPreference = 'Stop'; "+"ConvertTo-Json -InputObject @(Get-NetAdapterBinding -AllBindings -IncludeHidden -ComponentID '"+escaped+"' -ErrorAction Stop | Select-Object Name,ComponentID,Enabled) -Compress";string stage="Command";int? exitCode=null;bool? stderrPresent=null;try{var result=await RunPowerShell(script,cancellationToken);stage="CommandResult";exitCode=result.ExitCode;stderrPresent=!string.IsNullOrWhiteSpace(result.StandardError);if(exitCode!=0||stderrPresent==true)throw new AcquisitionException(new AcquisitionFacts(stage,null,null,null,exitCode,stderrPresent));stage="Parse";return ParseCapture(result.StandardOutput,_componentId);}catch(AcquisitionException){throw;}catch(OperationCanceledException exception){throw new AcquisitionCanceledException(AcquisitionFacts.From(exception,stage,exitCode,stderrPresent),exception.CancellationToken);}catch(Exception exception)when(exception is not(OutOfMemoryException or AccessViolationException)){throw new AcquisitionException(AcquisitionFacts.From(exception,stage,exitCode,stderrPresent));}}
 /// <summary>
 /// Exceptions that do not come from Capture get stage "Acquisition" with unknown exit and stderr
 /// facts.
 /// </summary>
 private static AcquisitionFacts AcquisitionFactsFor(Exception exception)=>exception switch{AcquisitionException acquisition=>acquisition.Facts,AcquisitionCanceledException canceled=>canceled.Facts,_=>AcquisitionFacts.From(exception,"Acquisition",null,null)};
 /// <summary>
 /// HResult is shown as unsigned eight-digit hex, so -1 appears as 0xFFFFFFFF. From keeps the
 /// exception type name only if it has 1 to 96 ASCII letters, digits or underscores; for example, a
 /// generic name containing a backtick becomes "Exception". NativeErrorCode is filled only for
 /// Win32Exception.
 /// </summary>
 private sealed record AcquisitionFacts(string Stage,string? ErrorType,int? HResult,int? NativeErrorCode,int? ExitCode,bool? StderrPresent){internal string Diagnostic=>$"Stage={Stage}; ErrorType={ErrorType??"unknown"}; "+$"HResult={(HResult is int hResult?$"0x{unchecked((uint)hResult):X8}":"unknown")}; "+$"NativeErrorCode={Number(NativeErrorCode)}; ExitCode={Number(ExitCode)}; "+$"StderrPresent={StderrPresent?.ToString()??"unknown"}.";internal static AcquisitionFacts From(Exception exception,string stage,int? exitCode,bool? stderrPresent){var type=exception.GetType().Name;if(type.Length is<1 or>96||type.Any(character=>!char.IsAsciiLetterOrDigit(character)&&character!='_'))type="Exception";return new(stage,type,exception.HResult,(exception as Win32Exception)?.NativeErrorCode,exitCode,stderrPresent);}
 /// <summary>
 /// Uses the invariant culture so the digits do not depend on the current locale, and shows a null
 /// value as "unknown".
 /// </summary>
 private static string Number(int? value)=>value?.ToString(CultureInfo.InvariantCulture)??"unknown";}
 /// <summary>
 /// Deriving from IOException lets IsObservationFailure accept it. Copying HResult keeps the
 /// original error code visible to handlers.
 /// </summary>
 private sealed class AcquisitionException:IOException{internal AcquisitionException(AcquisitionFacts facts):base(facts.Diagnostic){Facts=facts;if(facts.HResult is int hResult)HResult=hResult;}internal AcquisitionFacts Facts{get;}}
 /// <summary>
 /// Keeps the cancellation token and the OperationCanceledException type, so callers still see a
 /// cancellation while the diagnostic facts travel with it.
 /// </summary>
 private sealed class AcquisitionCanceledException:OperationCanceledException{internal AcquisitionCanceledException(AcquisitionFacts facts,CancellationToken cancellationToken):base(facts.Diagnostic,cancellationToken){Facts=facts;if(facts.HResult is int hResult)HResult=hResult;}internal AcquisitionFacts Facts{get;}}
 /// <summary>
 /// Empty or blank output throws instead of meaning zero bindings, while the text "[]" yields an
 /// empty list.
 /// </summary>
 internal static IReadOnlyList<MoldsNetworkBindingState> ParseCapture(string outputJson,string expectedComponentId){if(string.IsNullOrWhiteSpace(outputJson))throw new InvalidDataException("The network binding enumeration returned no complete result; no absence was inferred.");using var document=System.Text.Json.JsonDocument.Parse(outputJson);
                // A bare object or scalar at the root is rejected even if it would describe one
                // binding.
                if(document.RootElement.ValueKind!=System.Text.Json.JsonValueKind.Array)throw new InvalidDataException("The network binding enumeration did not return an explicit array.");
                // Adapter names are compared ignoring case, matching the lookup in RollbackAsync.
                var bindings=new List<MoldsNetworkBindingState>();var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Extra properties are tolerated, but the three state fields may each appear only
                // once, ignoring case. TryGetProperty matches names exactly, so a lowercase "name"
                // passes the duplicate check and then fails as an invalid row. A row needs string
                // Name and ComponentID values and a JSON Boolean Enabled. The component must equal
                // the expected id ignoring case, and each adapter name must be new. The stored
                // component id is the expected value, not the reported spelling.
                foreach(var element in document.RootElement.EnumerateArray()){if(element.ValueKind!=System.Text.Json.JsonValueKind.Object)throw new InvalidDataException("The network binding enumeration contains a nonobject row.");var propertyNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var property in element.EnumerateObject())if(property.Name.Equals("Name",StringComparison.OrdinalIgnoreCase)||property.Name.Equals("ComponentID",StringComparison.OrdinalIgnoreCase)||property.Name.Equals("Enabled",StringComparison.OrdinalIgnoreCase))if(!propertyNames.Add(property.Name))throw new InvalidDataException("The network binding enumeration contains a duplicate state or identity field.");if(!element.TryGetProperty("Name",out var nameElement)||nameElement.ValueKind!=System.Text.Json.JsonValueKind.String||!element.TryGetProperty("ComponentID",out var componentElement)||componentElement.ValueKind!=System.Text.Json.JsonValueKind.String||!element.TryGetProperty("Enabled",out var enabledElement)||enabledElement.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))throw new InvalidDataException("The network binding enumeration contains an incomplete or invalid row.");var name=nameElement.GetString();var componentId=componentElement.GetString();if(string.IsNullOrWhiteSpace(name)||string.IsNullOrWhiteSpace(componentId)||!string.Equals(componentId,expectedComponentId,StringComparison.OrdinalIgnoreCase)||!ids.Add(name))throw new InvalidDataException("The network binding enumeration contains an invalid identity, incompatible component or duplicate adapter.");bindings.Add(new(name,expectedComponentId,enabledElement.GetBoolean()));}return bindings.ToArray();}
 /// <summary>
 /// The default path runs Windows PowerShell from the system directory without a profile or
 /// prompts, and prefixes the script with progress suppression. An injected delegate receives only
 /// the bare script, without that prefix or the process arguments.
 /// </summary>
 private ValueTask<WindowsCommandResult> RunPowerShell(string script,CancellationToken cancellationToken)=>_executeCommand is null?_runner.RunAsync(Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","powershell.exe"),["-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass","-Command","$ProgressPreference = 'SilentlyContinue'; "+script],cancellationToken):_executeCommand(script,cancellationToken);
}
