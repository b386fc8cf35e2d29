/*
 * Parses and checks a backup for the compatibility-telemetry tweak before its payload is returned
 * as restore state. Parse checks the artifact's identity and schema, then walks the raw JSON to
 * demand exact field sets. It then deserializes the payload and hands the typed state to Validate,
 * which matches each entry against the surface catalog. One seen set, shared across registry,
 * service and task entries, rejects any repeated surface id. Structural failures surface as
 * InvalidDataException, and JSON parse errors are wrapped into one.
 */
using System.Text.Json;
using Molds.Core.Domain;
using Molds.Core.Privacy;

namespace Molds.Platform.Windows.Privacy;

internal static partial class CompatibilityTelemetryLockdownBackupValidator
{
    /// <summary>
    /// The array lengths are the exact entry counts schema 2 requires (6 registry values, 2
    /// services, 4 tasks); schema 1 accepts from 1 up to each count.
    /// </summary>
    private static readonly string[] RegistryIds = ["policy.ait","policy.event-transcript","autologger.diaglog","autologger.sqmlogger","autologger.diagtrack-listener","autologger.diagtrack-autologger-listener"];
    private static readonly string[] ServiceIds = ["service.diagtrack","service.dmwappush"]; private static readonly string[] TaskIds = ["task.ceip-consolidator","task.usb-ceip","task.kernel-ceip","task.bth-sqm"];

    internal static CompatibilityTelemetryLockdownState Parse(BackupArtifact backup)
    {
        // Only schema versions 1 and 2 pass, and a blank or whitespace-only payload is refused
        // before any parsing.
        if (backup is null || backup.TweakId!="privacy.disable-compatibility-telemetry" || backup.SchemaVersion is <1 or >2 || string.IsNullOrWhiteSpace(backup.PayloadJson)) throw new InvalidDataException("The compatibility telemetry backup identity/schema is invalid.");
        _ = CompatibilityTelemetryExecutionContext.Read(backup);
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root=document.RootElement;
            // The root must hold exactly these three properties and nothing else.
            RequireFields(root,"RegistryValues","Services","Tasks");
            // Schema 1 backups may cover a partial subset of surfaces; schema 2 must cover all of
            // them.
            bool subset=backup.SchemaVersion==1;
            foreach(var value in RequireArray(root,"RegistryValues",RegistryIds.Length,subset).EnumerateArray())
            {
                RequireFields(value,"SurfaceId","DisplayName","KeyPath","ValueName","DesiredDword","KeyExisted","Snapshot");
                RequireBoolean(value.GetProperty("KeyExisted")); RequireSnapshotFields(value.GetProperty("Snapshot"));
            }
            foreach(var service in RequireArray(root,"Services",ServiceIds.Length,subset).EnumerateArray())
            {
                RequireFields(service,"SurfaceId","DisplayName","ServiceName","Exists","StartType","StateCode","DelayedAutoStart");
                // DelayedAutoStart is checked with the same Existed/Kind/Value shape as a registry
                // snapshot.
                RequireBoolean(service.GetProperty("Exists")); RequireSnapshotFields(service.GetProperty("DelayedAutoStart"));
            }
            foreach(var task in RequireArray(root,"Tasks",TaskIds.Length,subset).EnumerateArray())
            {
                // Exists is read before the field check because its value decides which field set
                // applies.
                if(task.ValueKind!=JsonValueKind.Object || !task.TryGetProperty("Exists",out var exists)) throw InvalidScope(); RequireBoolean(exists);
                // Only an existing task in schema 2 may carry RegistrationXml; absent tasks and
                // all schema 1 tasks must not contain the property at all.
                if(backup.SchemaVersion==2 && exists.GetBoolean()) RequireFields(task,"SurfaceId","DisplayName","TaskPath","Exists","Enabled","RegistrationXml");
                else RequireFields(task,"SurfaceId","DisplayName","TaskPath","Exists","Enabled");
            }
            // The raw pass runs first because deserialization ignores unknown properties and would
            // not report extra or misspelled fields.
            var state=JsonSerializer.Deserialize<CompatibilityTelemetryLockdownState>(backup.PayloadJson) ?? throw new InvalidDataException("The compatibility telemetry backup is incomplete.");
            Validate(state,backup.SchemaVersion==2);
            return state;
        }
        catch(JsonException exception){ throw new InvalidDataException("The compatibility telemetry backup is malformed or incomplete.",exception); }
    }

    /// <summary>
    /// Every entry must name a declared lockdown surface once, carry that surface's exact path and
    /// value or service name, and hold a self-consistent observation: an absent key or service
    /// carries no value, start type, state or delayed-start value, and an absent task no Enabled
    /// scalar or definition. Schema 2 existing tasks must carry the definition that agrees with
    /// their Enabled scalar; schema 1 tasks carry none.
    /// </summary>
    private static void Validate(CompatibilityTelemetryLockdownState state,bool requireRegistrationXml)
    {
        if(state.RegistryValues is null || state.Services is null || state.Tasks is null) throw InvalidScope();
        // Because the same set spans all three lists, a surface id repeated within a list fails on
        // its second occurrence.
        var seen=new HashSet<string>(StringComparer.Ordinal);
        foreach(var value in state.RegistryValues)
        {
            if(value is null) throw InvalidScope();
            var surface=RequireSurface(value.SurfaceId,RegistryIds,seen,CompatibilityTelemetrySurfaceKind.RegistryValue,CompatibilityTelemetrySurfaceKind.Autologger);
            // KeyPath is stored without a hive, so it is compared to the catalog path after
            // prefixing HKLM\. A snapshot saying the value existed while the key did not is
            // contradictory and is refused.
            if(!HasText(value.DisplayName) || !IdentityEquals(@"HKLM\"+value.KeyPath,surface.Path) || surface.ValueName is null || !IdentityEquals(value.ValueName,surface.ValueName) || value.DesiredDword!=0 || value.Snapshot is null || (!value.KeyExisted && value.Snapshot.Existed)) throw InvalidScope();
            try{ Molds.Platform.Windows.Registry.ExactRegistryValueStore.ValidateSnapshot(value.Snapshot); }
            catch(InvalidDataException){ throw InvalidScope(); }
        }
        foreach(var service in state.Services)
        {
            if(service is null) throw InvalidScope();
            var surface=RequireSurface(service.SurfaceId,ServiceIds,seen,CompatibilityTelemetrySurfaceKind.Service);
            if(!HasText(service.DisplayName) || !IdentityEquals(service.ServiceName,surface.Path) || service.DelayedAutoStart is null) throw InvalidScope();
            // An existing service needs StartType 0–4 and StateCode 1–7; an absent one must have
            // neither, and its delayed-start snapshot must not claim to have existed.
            if(service.Exists ? service.StartType is not(>=0 and <=4) || service.StateCode is not(>=1 and <=7) : service.StartType is not null || service.StateCode is not null || service.DelayedAutoStart.Existed) throw InvalidScope();
        }
        foreach(var task in state.Tasks)
        {
            if(task is null) throw InvalidScope();
            var surface=RequireSurface(task.SurfaceId,TaskIds,seen,CompatibilityTelemetrySurfaceKind.ScheduledTask);
            if(!HasText(task.DisplayName) || !IdentityEquals(task.TaskPath,surface.Path)) throw InvalidScope();
            // In this branch no definition is allowed, and Enabled must be present exactly when
            // the task exists.
            if(!task.Exists || !requireRegistrationXml)
            {
                if(task.RegistrationXml is not null || (task.Exists ? task.Enabled is null : task.Enabled is not null)) throw InvalidScope();
                continue;
            }
            // The delegated check's InvalidDataException is replaced so every scope failure
            // reports the same message.
            try{ CompatibilityTelemetryTaskDefinition.RequireObserved(task); }
            catch(InvalidDataException){ throw InvalidScope(); }
        }
    }

    private static CompatibilityTelemetrySurfaceDefinition RequireSurface(string id,string[] allowedIds,HashSet<string> seen,params CompatibilityTelemetrySurfaceKind[] kinds)
    {
        // The id must belong to this list's own allow set, so a service id inside the task list is
        // refused even if the catalog knows it.
        if(!HasText(id) || !allowedIds.Contains(id,StringComparer.Ordinal) || !seen.Add(id)) throw InvalidScope();
        var surface=CompatibilityTelemetrySurfaceCatalog.All.SingleOrDefault(s=>s.Id==id);
        // The catalog entry must exist, be of an allowed kind, and be a lockdown candidate.
        // Otherwise an id in the allow list is still refused.
        if(surface is null || !kinds.Contains(surface.Kind) || surface.Disposition!=CompatibilityTelemetrySurfaceDisposition.LockdownCandidate) throw InvalidScope();
        return surface;
    }
    /// <summary>
    /// Control characters such as newlines or NUL make a text invalid, as does whitespace alone.
    /// </summary>
    private static bool HasText(string? text)=>!string.IsNullOrWhiteSpace(text) && !text.Any(char.IsControl);
    private static bool IdentityEquals(string? actual,string expected)=>HasText(actual) && string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase);
    private static JsonElement RequireArray(JsonElement root,string name,int count,bool subset)
    {
        var array=root.GetProperty(name);
        // For example, schema 1 with 3 services fails (maximum 2), schema 2 with 5 registry values
        // fails (6 needed), and an empty array fails in both.
        if(array.ValueKind!=JsonValueKind.Array || (subset ? array.GetArrayLength()<1 || array.GetArrayLength()>count : array.GetArrayLength()!=count)) throw InvalidScope();
        return array;
    }
    private static void RequireFields(JsonElement item,params string[] fields)
    {
        if(item.ValueKind!=JsonValueKind.Object) throw InvalidScope();
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Membership is ordinal, so a differently cased name is refused; the case-insensitive set
        // also catches a property name repeated in the JSON.
        foreach(var property in item.EnumerateObject()) if(!fields.Contains(property.Name,StringComparer.Ordinal) || !seen.Add(property.Name)) throw InvalidScope();
        // Equal counts mean every required field was present.
        if(seen.Count!=fields.Length) throw InvalidScope();
    }
    private static void RequireBoolean(JsonElement value){ if(value.ValueKind is not(JsonValueKind.True or JsonValueKind.False)) throw InvalidScope(); }
    /// <summary>
    /// Value is either JSON null or an object with exactly these five slots.
    /// </summary>
    private static void RequireSnapshotFields(JsonElement snapshot){ RequireFields(snapshot,"Existed","Kind","Value"); RequireBoolean(snapshot.GetProperty("Existed")); var value=snapshot.GetProperty("Value"); if(value.ValueKind!=JsonValueKind.Null) RequireFields(value,"StringValue","DWordValue","QWordValue","MultiStringValue","BinaryBase64"); }
    private static InvalidDataException InvalidScope()=>new("The compatibility telemetry backup is incomplete, duplicated, or outside its exact declared scope.");
}
