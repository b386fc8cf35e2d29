/*
 * Reads, checks, fingerprints, applies and restores a fixed set of DWORD preference values in one
 * user's hive, which is reached through HKEY_USERS by the SID in an acquired context. Every
 * Registry step rechecks that context through EnsureContext before and after it runs, so a change
 * of account, session, machine, build or view aborts the step. Capture builds a state grouped by
 * key path in sorted target order, and Validate rebuilds any state into that same shape.
 * Fingerprint, Matches, Apply, Restore and the comparisons all rely on that shared shape. When a
 * capture, write and key-removal trio is injected, it replaces all hive access, and the store uses
 * a synthetic context.
 */
using Microsoft.Win32;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Molds.Platform.Windows.Registry;

internal sealed partial class CurrentUserRegistryPreferenceGroupStore
{
    /// <summary>
    /// Non-empty, unique by key path and value name ignoring case, and sorted. Every grouping below
    /// walks this order, so states built by Capture and Validate always list keys and values in the
    /// same order, and their serialized fingerprints can be compared.
    /// </summary>
    private readonly IReadOnlyList<CurrentUserRegistryPreferenceTarget> _targets;
    /// <summary>
    /// This field and the next two are either all null or all set. When set, every read goes
    /// through _capture and every write through _writeValue, and the hive is never opened.
    /// </summary>
    private readonly Func<CurrentUserRegistryPreferenceState>? _capture;
    private readonly Action<string,string,RegistryValueSnapshot>? _writeValue;
    private readonly Action<string>? _removeEmptyKey;
    /// <summary>
    /// Holds native acquisition when there is no injected transport. Otherwise it holds the
    /// supplied delegate or one that returns the fixed synthetic context.
    /// </summary>
    private readonly Func<CurrentUserRegistryPreferenceContext> _readContext;

    public CurrentUserRegistryPreferenceGroupStore(
        IReadOnlyCollection<CurrentUserRegistryPreferenceTarget> targets,
        Func<CurrentUserRegistryPreferenceState>? capture=null,
        Action<string,string,RegistryValueSnapshot>? writeValue=null,
        Action<string>? removeEmptyKey=null,
        Func<CurrentUserRegistryPreferenceContext>? readContext=null)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // The enumeration is checked against the declared Count in both directions. A collection
        // that reports 2 but yields 3 items throws on the third item, and one that yields 1 throws
        // after the loop.
        var expectedCount=targets.Count;
        if(expectedCount<=0)
        {
            throw new ArgumentException("At least one Registry preference target is required.",nameof(targets));
        }
        var actual=new List<CurrentUserRegistryPreferenceTarget>();
        foreach(var target in targets)
        {
            if(actual.Count==expectedCount)
            {
                throw new ArgumentException(
                    "The actual Registry target selection exceeds its declared coverage.",
                    nameof(targets));
            }
            if(target is null)
            {
                throw new ArgumentException(
                    "The Registry target selection contains a missing target.",
                    nameof(targets));
            }
            // A null target gets its own message above. A blank key path or value name throws
            // here, before the target is kept.
            ArgumentException.ThrowIfNullOrWhiteSpace(target.KeyPath);
            ArgumentException.ThrowIfNullOrWhiteSpace(target.ValueName);
            actual.Add(target);
        }
        if(actual.Count!=expectedCount)
        {
            throw new ArgumentException(
                "The Registry target selection does not cover its declared members.",
                nameof(targets));
        }
        // Detects duplicates by joining key path and value name with a backslash and comparing
        // without case. "Software\A" with value "X" and "SOFTWARE\a" with value "x" therefore
        // collide.
        var duplicate=actual.GroupBy(
            target=>target.KeyPath+"\\"+target.ValueName,
            StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group=>group.Count()>1);
        if(duplicate is not null)
        {
            throw new ArgumentException(
                "The Registry preference target '"+duplicate.Key+"' is duplicated.",
                nameof(targets));
        }
        // Sorting by key path and then value name fixes the order for Apply's writes,
        // DescribeTargets and every state built from this store.
        _targets=actual
            .OrderBy(target=>target.KeyPath,StringComparer.OrdinalIgnoreCase)
            .ThenBy(target=>target.ValueName,StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The injected capture, write and remove delegates are accepted only all together or not
        // at all. This keeps any Registry operation from running against a different transport
        // than the others.
        if((capture is null) != (writeValue is null) || (capture is null) != (removeEmptyKey is null))
        {
            throw new ArgumentException("Synthetic preference transport must replace all Registry operations together.");
        }
        _capture=capture;
        _writeValue=writeValue;
        _removeEmptyKey=removeEmptyKey;
        // A custom context source needs the injected transport. Native stores always acquire their
        // identity natively.
        if(capture is null && readContext is not null)
        {
            throw new ArgumentException("Native preference identity cannot be replaced independently of its transport.");
        }
        // The delegate returns this same instance on every call, so EnsureContext comparisons
        // within one store stay equal. The fresh GUID part makes contexts from two separately
        // built stores differ.
        var syntheticContext=new CurrentUserRegistryPreferenceContext(
            "Synthetic",
            "Fixture-"+Guid.NewGuid().ToString("N"),
            "10.0.26100",
            "X64",
            RegistryView.Registry64,
            1,
            "S-1-5-21-1",
            "S-1-5-21-1");
        _readContext=capture is null?CurrentUserRegistryPreferenceContext.AcquireNative:readContext??(()=>syntheticContext);
    }

    /// <summary>
    /// Builds a store for another target set on the same transport. A synthetic store passes its
    /// own context delegate along, so a context read from this store still satisfies EnsureContext
    /// on the new one.
    /// </summary>
    internal CurrentUserRegistryPreferenceGroupStore WithTargets(
        IReadOnlyCollection<CurrentUserRegistryPreferenceTarget> targets)
        =>_capture is null?new(targets):new(targets,_capture,_writeValue,_removeEmptyKey,_readContext);

    /// <summary>
    /// Maps each target to an HKCU Registry value target in the sorted target order.
    /// </summary>
    public IReadOnlyCollection<Molds.Core.Domain.MutationTarget> DescribeTargets()
        =>_targets.Select(target=>Molds.Core.Domain.MutationTarget.RegistryValue(
            "HKCU",target.KeyPath,target.ValueName)).ToArray();

    /// <summary>An exact snapshot has its data in the one field its kind uses, or none when absent.</summary>
    private static void ValidateSnapshot(RegistryValueSnapshot snapshot) =>
        ExactRegistryValueStore.ValidateSnapshot(snapshot);

    /// <summary>
    /// The context must pass its own Validate. Its Transport must equal "Native" exactly (ordinal)
    /// when there is no injected capture, and must differ from it otherwise.
    /// </summary>
    internal CurrentUserRegistryPreferenceContext ReadContext()
    {
        var context=_readContext(); context.Validate();
        if((_capture is null)!=string.Equals(context.Transport,"Native",StringComparison.Ordinal))
        {
            throw new InvalidDataException("The acquired preference identity does not match its transport.");
        }
        return context;
    }

    /// <summary>
    /// Validates the caller's context, then acquires a fresh one and compares them with the type's
    /// inequality operator. Any difference throws before the caller touches the Registry.
    /// </summary>
    internal void EnsureContext(CurrentUserRegistryPreferenceContext expected)
    {
        expected.Validate();
        if(ReadContext()!=expected)
        {
            throw new InvalidOperationException("The preference account, session, machine, build or Registry view changed.");
        }
    }

    /// <summary>
    /// Checks the context first, then opens HKEY_USERS in the context's Registry view and the
    /// subkey named by its InteractiveSid. The base key is disposed on return. The caller owns the
    /// returned hive key and must dispose it.
    /// </summary>
    private RegistryKey OpenUserHive(CurrentUserRegistryPreferenceContext context,bool writable)
    {
        EnsureContext(context);
        using var users=RegistryKey.OpenBaseKey(RegistryHive.Users,context.View);
        return users.OpenSubKey(context.InteractiveSid,writable)
            ?? throw new InvalidDataException("The selected account hive is not loaded or cannot be opened.");
    }

    /// <summary>
    /// Acquires a fresh context and captures under it.
    /// </summary>
    public CurrentUserRegistryPreferenceState Capture()=>Capture(ReadContext());

    /// <summary>
    /// On the injected path the delegate's state goes through Validate, which also puts it in
    /// canonical order. On the native path each key is opened read-only once and every selected
    /// value under it is read. The context is checked again after reading, so a state read across
    /// an identity change is thrown away.
    /// </summary>
    internal CurrentUserRegistryPreferenceState Capture(
        CurrentUserRegistryPreferenceContext context)
    {
        EnsureContext(context);
        if(_capture is not null)
        {
            var captured=Validate(_capture());
            EnsureContext(context);
            return captured;
        }
        using var user=OpenUserHive(context,false);
        var keys=new List<CurrentUserRegistryKeyState>();
        var targetsByKey=_targets.GroupBy(
            target=>target.KeyPath,
            StringComparer.OrdinalIgnoreCase);
        foreach(var keyTargets in targetsByKey)
        {
            // A missing key makes every selected value under it an absent snapshot (false, null,
            // null) and records KeyExisted as false.
            using var key=user.OpenSubKey(keyTargets.Key,false);
            var values=keyTargets.Select(target=>new CurrentUserRegistryValueState(
                target.ValueName,
                key is null
                    ? new(false,null,null)
                    : ExactRegistryValueStore.CaptureRoundTripChecked(key,target.ValueName)))
                .ToArray();
            keys.Add(new(keyTargets.Key,key is not null,values));
        }
        EnsureContext(context);
        return Validate(new(keys));
    }

    /// <summary>
    /// Checks that a state covers exactly the selected targets and rebuilds it in target order,
    /// taking casing from the targets. For example, targets A\x, A\y and B\z need exactly two keys:
    /// A with two values and B with one.
    /// </summary>
    public CurrentUserRegistryPreferenceState Validate(CurrentUserRegistryPreferenceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The number of keys must equal the number of distinct key paths among the targets,
        // compared without case.
        if(state.Keys is null||state.Keys.Count!=_targets.Select(
            t=>t.KeyPath).Distinct(StringComparer.OrdinalIgnoreCase).Count())
        {
            throw new InvalidDataException("The preference snapshot does not cover the exact selected keys.");
        }
        var byKey=new Dictionary<string,CurrentUserRegistryKeyState>(StringComparer.OrdinalIgnoreCase);
        foreach(var key in state.Keys)
        {
            // TryAdd ignores case, so "Key" and "KEY" in one state count as a duplicate.
            if(key is null||string.IsNullOrWhiteSpace(key.KeyPath)||key.Values is null||!byKey.TryAdd(key.KeyPath,key))
            {
                throw new InvalidDataException("The preference snapshot contains incomplete or duplicate keys.");
            }
        }
        var keys=new List<CurrentUserRegistryKeyState>();
        foreach(var keyTargets in _targets.GroupBy(
            t=>t.KeyPath,StringComparer.OrdinalIgnoreCase))
        {
            // Together with the duplicate check and the lookup below, an equal count means this
            // key's values are exactly its targets, with none missing and none extra.
            if(!byKey.TryGetValue(keyTargets.Key,out var key)
                ||key.Values.Count!=keyTargets.Count())
            {
                throw new InvalidDataException(
                    "The preference snapshot contains missing or additional targets.");
            }
            var values=new Dictionary<string,RegistryValueSnapshot>(
                StringComparer.OrdinalIgnoreCase);
            foreach(var value in key.Values)
            {
                if(value is null
                    ||string.IsNullOrWhiteSpace(value.ValueName)
                    ||value.Snapshot is null
                    ||!values.TryAdd(value.ValueName,value.Snapshot))
                {
                    throw new InvalidDataException(
                        "The preference snapshot contains incomplete or duplicate values.");
                }
                ValidateSnapshot(value.Snapshot);
                // An existing key may hold an absent value, but a key recorded as absent cannot
                // hold an existing one.
                if(!key.KeyExisted&&value.Snapshot.Existed)
                {
                    throw new InvalidDataException("An absent key cannot contain an existing value.");
                }
            }
            // The rebuilt key and value names come from the targets, not from the input. Two
            // states that differ only in order or casing therefore come out identical.
            keys.Add(new(
                keyTargets.Key,
                key.KeyExisted,
                keyTargets.Select(target=>{
                    if(!values.TryGetValue(target.ValueName,out var snapshot))
                    {
                        throw new InvalidDataException(
                            "The selected preference target is missing.");
                    }
                    return new CurrentUserRegistryValueState(target.ValueName,snapshot);
                }).ToArray()));
        }
        return new(keys);
    }

    /// <summary>
    /// Serializes the canonical form from Validate and hashes it with SHA-256. The result is 64
    /// uppercase hex characters, equal for states that differ only in order or casing.
    /// </summary>
    public string Fingerprint(CurrentUserRegistryPreferenceState state)
    {
        var bytes=Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(Validate(state)));
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Checks the raw JSON shape strictly before deserializing. Every object must have exactly its
    /// listed fields, with exact-case names, booleans must be JSON booleans, and lists must be
    /// arrays. The deserialized state is then passed through Validate.
    /// </summary>
    public CurrentUserRegistryPreferenceState Parse(string json)
    {
        using var document=JsonDocument.Parse(json);
        RequireFields(document.RootElement,nameof(CurrentUserRegistryPreferenceState.Keys));
        var keys=document.RootElement.GetProperty(nameof(CurrentUserRegistryPreferenceState.Keys));
        if(keys.ValueKind!=JsonValueKind.Array)
        {
            throw new InvalidDataException("The preference keys are incomplete.");
        }
        foreach(var key in keys.EnumerateArray())
        {
            RequireFields(key,nameof(CurrentUserRegistryKeyState.KeyPath),
                nameof(CurrentUserRegistryKeyState.KeyExisted),
                nameof(CurrentUserRegistryKeyState.Values));
            if(key.GetProperty(nameof(CurrentUserRegistryKeyState.KeyExisted)).ValueKind
                is not (JsonValueKind.True or JsonValueKind.False)
                ||key.GetProperty(nameof(CurrentUserRegistryKeyState.Values)).ValueKind!=JsonValueKind.Array)
            {
                throw new InvalidDataException("The preference key existence or values are incomplete.");
            }
            foreach(var value in key.GetProperty(nameof(CurrentUserRegistryKeyState.Values)).EnumerateArray())
            {
                RequireFields(value,
                    nameof(CurrentUserRegistryValueState.ValueName),
                    nameof(CurrentUserRegistryValueState.Snapshot));
                var snapshot=value.GetProperty(nameof(CurrentUserRegistryValueState.Snapshot));
                RequireFields(snapshot,nameof(RegistryValueSnapshot.Existed),
                    nameof(RegistryValueSnapshot.Kind),nameof(RegistryValueSnapshot.Value));
                if(snapshot.GetProperty(nameof(RegistryValueSnapshot.Existed)).ValueKind
                    is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new InvalidDataException("The preference value existence was not acquired.");
                }
                var captured=snapshot.GetProperty(nameof(RegistryValueSnapshot.Value));
                // A null Value is accepted as is. Any other Value must be an object with exactly
                // the five captured-value fields.
                if(captured.ValueKind!=JsonValueKind.Null)
                {
                    RequireFields(captured,
                        nameof(RegistryCapturedValue.StringValue),
                        nameof(RegistryCapturedValue.DWordValue),
                        nameof(RegistryCapturedValue.QWordValue),
                        nameof(RegistryCapturedValue.MultiStringValue),
                        nameof(RegistryCapturedValue.BinaryBase64));
                }
            }
        }
        // Default serializer options match property names case-sensitively, which agrees with the
        // ordinal field check above.
        var state=JsonSerializer.Deserialize<CurrentUserRegistryPreferenceState>(json)
            ?? throw new InvalidDataException("The preference backup could not be read.");
        return Validate(state);
    }

    /// <summary>
    /// The element must be an object whose property names all appear in names by ordinal
    /// comparison, with none repeated. Because no name may repeat, a count equal to names.Length
    /// means none is missing. With names {A, B}, {"A":1,"a":2} throws on "a", and {"A":1} throws as
    /// missing.
    /// </summary>
    private static void RequireFields(JsonElement item,params string[] names)
    {
        if(item.ValueKind!=JsonValueKind.Object)
        {
            throw new InvalidDataException("A preference backup object is incomplete.");
        }
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var property in item.EnumerateObject())
        {
            if(!names.Contains(property.Name,StringComparer.Ordinal)||!seen.Add(property.Name))
            {
                throw new InvalidDataException(
                    "A preference backup contains unexpected or duplicate fields.");
            }
        }
        if(seen.Count!=names.Length)
        {
            throw new InvalidDataException("The preference backup contains missing fields.");
        }
    }

    /// <summary>
    /// Returns true only when every target's value exists, has kind DWord and holds that target's
    /// DesiredDword. A missing or absent value makes the result false.
    /// </summary>
    public bool IsDesired(CurrentUserRegistryPreferenceState state)
    {
        state=Validate(state);
        var captured=state.Keys
            .SelectMany(key=>key.Values.Select(value=>(key.KeyPath,value)))
            .ToDictionary(pair=>pair.KeyPath+"\\"+pair.value.ValueName,pair=>pair.value.Snapshot,StringComparer.OrdinalIgnoreCase);
        return _targets.All(target=>captured.TryGetValue(
            target.KeyPath+"\\"+target.ValueName,out var snapshot)
            &&snapshot.Existed
            &&snapshot.Kind==RegistryValueKind.DWord
            &&snapshot.Value?.DWordValue==target.DesiredDword);
    }

    public void Apply(CurrentUserRegistryPreferenceState expected)
        =>Apply(expected,ReadContext());

    /// <summary>
    /// First the whole captured state must still fingerprint-match the expected state. Then each
    /// target in sorted order is read again and compared with its own expected snapshot, and
    /// written only when it is not already the desired DWORD. If a later target throws, the writes
    /// made before it stay in place.
    /// </summary>
    internal void Apply(
        CurrentUserRegistryPreferenceState expected,
        CurrentUserRegistryPreferenceContext context)
    {
        EnsureContext(context);
        expected=Validate(expected);
        if(!Matches(expected,context))
        {
            throw new InvalidOperationException(
                "The preference state changed before the first write.");
        }
        foreach(var target in _targets)
        {
            // Single cannot fail here, because Validate guarantees exactly one key and one value
            // for each target.
            var captured=expected.Keys
                .Single(k=>k.KeyPath.Equals(target.KeyPath,StringComparison.OrdinalIgnoreCase))
                .Values.Single(v=>v.ValueName.Equals(target.ValueName,StringComparison.OrdinalIgnoreCase))
                .Snapshot;
            var current=CaptureValue(
                target.KeyPath,target.ValueName,context);
            if(!SnapshotsEqual(current,captured))
            {
                throw new InvalidOperationException(
                    "A preference target changed before its write.");
            }
            // Snapshots are compared by serialized JSON, so a target already holding the desired
            // DWORD is not rewritten.
            var desired=ExactRegistryValueStore.CreateExistingSnapshot(
                RegistryValueKind.DWord,target.DesiredDword);
            if(!SnapshotsEqual(current,desired))
            {
                WriteValue(target.KeyPath,target.ValueName,desired,context);
            }
        }
    }

    public void Restore(CurrentUserRegistryPreferenceState state)
        =>Restore(state,ReadContext());

    /// <summary>
    /// Adds to retired the identity of each original value whose current snapshot is neither its
    /// original nor its desired DWORD. Values at either of those two states stay restorable.
    /// </summary>
    internal void RetireRestoreConflicts(
        CurrentUserRegistryPreferenceState original,
        CurrentUserRegistryPreferenceState current,
        HashSet<string> retired)
    {
        original=Validate(original);
        current=Validate(current);
        foreach(var key in original.Keys)
        {
            foreach(var value in key.Values)
            {
                var observed=current.Keys
                    .Single(k=>k.KeyPath.Equals(
                        key.KeyPath,StringComparison.OrdinalIgnoreCase))
                    .Values
                    .Single(v=>v.ValueName.Equals(
                        value.ValueName,StringComparison.OrdinalIgnoreCase))
                    .Snapshot;
                var target=_targets.Single(
                    t=>t.KeyPath.Equals(
                        key.KeyPath,StringComparison.OrdinalIgnoreCase)
                    &&t.ValueName.Equals(
                        value.ValueName,StringComparison.OrdinalIgnoreCase));
                if(!SnapshotsEqual(observed,value.Snapshot)
                    &&!SnapshotsEqual(
                        observed,
                        ExactRegistryValueStore.CreateExistingSnapshot(
                            RegistryValueKind.DWord,
                            target.DesiredDword)))
                {
                    retired.Add(Molds.Core.Domain.MutationTarget.RegistryValue(
                        "HKCU",
                        key.KeyPath,
                        value.ValueName).Identity);
                }
            }
        }
    }

    /// <summary>
    /// Walks keys and values in reverse target order. A value already at its original is skipped, a
    /// retired value throws, and a value changed to anything other than the desired DWORD is
    /// retired and throws. Only a value still at the desired DWORD is written back. Each failure is
    /// collected and the loop goes on, and all failures are thrown together at the end.
    /// </summary>
    internal void Restore(
        CurrentUserRegistryPreferenceState state,
        CurrentUserRegistryPreferenceContext context,
        HashSet<string>? retired=null)
    {
        EnsureContext(context);
        state=Validate(state);
        var failures=new List<Exception>();
        foreach(var keyState in state.Keys.Reverse())
        {
            // Compared after the value loop to tell whether every value of this key succeeded.
            var failuresBeforeKey=failures.Count;
            foreach(var value in keyState.Values.Reverse())
            {
                try
                {
                    var currentSnapshot=CaptureValue(
                        keyState.KeyPath,value.ValueName,context);
                    if(SnapshotsEqual(currentSnapshot,value.Snapshot))
                    {
                        continue;
                    }
                    var targetIdentity=Molds.Core.Domain.MutationTarget.RegistryValue(
                        "HKCU",keyState.KeyPath,value.ValueName).Identity;
                    // This check comes after the equality check, so a retired value that is
                    // already back at its original does not fail.
                    if(retired?.Contains(targetIdentity)==true)
                    {
                        throw new InvalidOperationException(
                            "The original's local restore authority was withdrawn after an acquired external conflict.");
                    }
                    var target=_targets.Single(
                        t=>t.KeyPath.Equals(
                            keyState.KeyPath,StringComparison.OrdinalIgnoreCase)
                        &&t.ValueName.Equals(
                            value.ValueName,StringComparison.OrdinalIgnoreCase));
                    if(!SnapshotsEqual(
                        currentSnapshot,
                        ExactRegistryValueStore.CreateExistingSnapshot(
                            RegistryValueKind.DWord,
                            target.DesiredDword)))
                    {
                        // Retiring the value here makes later calls fail fast on it and keeps its
                        // key from being removed below.
                        retired?.Add(targetIdentity);
                        throw new InvalidOperationException(
                            "A newer external preference was preserved; exact restoration remains incomplete.");
                    }
                    // An absent original goes through WriteValue, which opens rather than creates
                    // the key.
                    WriteValue(keyState.KeyPath,value.ValueName,value.Snapshot,context);
                }
                catch(Exception failure)
                {
                    failures.Add(failure);
                }
            }
            // A key that did not exist originally is removed only when all its values succeeded
            // and none of them is retired.
            if(!keyState.KeyExisted
                &&failures.Count==failuresBeforeKey
                &&!keyState.Values.Any(
                    v=>retired?.Contains(Molds.Core.Domain.MutationTarget.RegistryValue(
                        "HKCU",keyState.KeyPath,v.ValueName).Identity)==true))
            {
                try
                {
                    EnsureContext(context);
                    if(_removeEmptyKey is not null)
                    {
                        _removeEmptyKey(keyState.KeyPath);
                    }
                    else
                    {
                        using var user=OpenUserHive(context,true);
                        // The read-only handle is used only to count contents. The key is deleted
                        // through the writable hive only when it has no values and no subkeys, and
                        // a key that is already gone does not throw.
                        using var key=user.OpenSubKey(keyState.KeyPath,false);
                        if(key is not null&&key.ValueCount==0&&key.SubKeyCount==0)
                        {
                            user.DeleteSubKey(keyState.KeyPath,false);
                        }
                    }
                    EnsureContext(context);
                }
                catch(Exception failure)
                {
                    failures.Add(failure);
                }
            }
        }
        if(failures.Count!=0)
        {
            throw new AggregateException(
                "Preference restoration was incomplete; other selected targets were still attempted.",
                failures);
        }
    }

    public bool Matches(CurrentUserRegistryPreferenceState expected)
        =>Matches(expected,ReadContext());

    /// <summary>
    /// Fingerprint validates both states, so an expected state that does not fit the targets throws
    /// rather than returning false.
    /// </summary>
    internal bool Matches(
        CurrentUserRegistryPreferenceState expected,
        CurrentUserRegistryPreferenceContext context)
        =>string.Equals(
            Fingerprint(Capture(context)),
            Fingerprint(expected),
            StringComparison.Ordinal);

    /// <summary>
    /// Captures under a freshly acquired context and compares the result with expected.
    /// </summary>
    public bool TargetValuesMatch(CurrentUserRegistryPreferenceState expected)
        =>TargetValuesMatch(Capture(),expected);

    /// <summary>
    /// Each expected value passes if its identity is retired. Otherwise it passes only if its key
    /// has not gone from existing to absent and its snapshot equals the current one.
    /// </summary>
    internal bool TargetValuesMatchExcept(
        CurrentUserRegistryPreferenceState current,
        CurrentUserRegistryPreferenceState expected,
        ISet<string> retired)
    {
        expected=Validate(expected);
        current=Validate(current);
        return expected.Keys.All(key=>{
            var currentKey=current.Keys.Single(
                k=>k.KeyPath.Equals(key.KeyPath,StringComparison.OrdinalIgnoreCase));
            return key.Values.All(value=>retired.Contains(
                    Molds.Core.Domain.MutationTarget.RegistryValue("HKCU",key.KeyPath,value.ValueName).Identity)
                ||((!key.KeyExisted||currentKey.KeyExisted)
                    &&SnapshotsEqual(value.Snapshot,currentKey.Values.Single(
                        v=>v.ValueName.Equals(
                            value.ValueName,StringComparison.OrdinalIgnoreCase)).Snapshot)));
        });
    }

    /// <summary>
    /// A key expected to exist must still exist. An expected-absent key still passes when the key
    /// now exists, as long as every value matches; for example, all values are absent in an empty
    /// key.
    /// </summary>
    public bool TargetValuesMatch(
        CurrentUserRegistryPreferenceState current,
        CurrentUserRegistryPreferenceState expected)
    {
        expected=Validate(expected); current=Validate(current);
        return expected.Keys.All(key=>{
            var currentKey=current.Keys.Single(
                k=>k.KeyPath.Equals(key.KeyPath,StringComparison.OrdinalIgnoreCase));
            return (!key.KeyExisted||currentKey.KeyExisted)&&key.Values.All(value=>SnapshotsEqual(
                value.Snapshot,
                currentKey.Values.Single(v=>v.ValueName.Equals(
                    value.ValueName,StringComparison.OrdinalIgnoreCase)).Snapshot));
        });
    }

    /// <summary>
    /// Does not validate and keeps the state's own order. It produces entries such as K\V=1,
    /// K\V=absent, K\V=String:non-DWORD, or K\V=invalid-dword for a DWord with no number, joined by
    /// semicolons.
    /// </summary>
    public string Format(CurrentUserRegistryPreferenceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return string.Join(";",state.Keys.SelectMany(key=>key.Values.Select(value=>{
            var snapshot=value.Snapshot;
            var representation=!snapshot.Existed
                ?"absent"
                :snapshot.Kind!=RegistryValueKind.DWord
                    ?snapshot.Kind+":non-DWORD"
                    :snapshot.Value?.DWordValue?.ToString()??"invalid-dword";
            return $"{key.KeyPath}\\{value.ValueName}={representation}";
        })));
    }

    /// <summary>
    /// With an injected transport, the whole state is captured and validated and one value is
    /// picked from it. The native path opens only the one key, and a missing key yields an absent
    /// snapshot.
    /// </summary>
    private RegistryValueSnapshot CaptureValue(
        string keyPath,
        string valueName,
        CurrentUserRegistryPreferenceContext context)
    {
        if(_capture is not null)
        {
            return Capture(context).Keys.Single(k=>k.KeyPath.Equals(
                    keyPath,StringComparison.OrdinalIgnoreCase))
                .Values.Single(v=>v.ValueName.Equals(
                    valueName,StringComparison.OrdinalIgnoreCase)).Snapshot;
        }
        using var user=OpenUserHive(context,false);
        using var key=user.OpenSubKey(keyPath,false);
        var snapshot=key is null
            ?new(false,null,null)
            :ExactRegistryValueStore.CaptureRoundTripChecked(key,valueName);
        EnsureContext(context);
        return snapshot;
    }

    /// <summary>
    /// An existing snapshot creates the key if needed. An absent snapshot only opens the key, and
    /// if the key is missing the value is already absent, so there is nothing to write. The key is
    /// flushed before the context is checked again.
    /// </summary>
    private void WriteValue(
        string keyPath,
        string valueName,
        RegistryValueSnapshot snapshot,
        CurrentUserRegistryPreferenceContext context)
    {
        EnsureContext(context);
        if(_writeValue is not null)
        {
            _writeValue(keyPath,valueName,snapshot);
            EnsureContext(context);
            return;
        }
        using var user=OpenUserHive(context,true);
        using var key=snapshot.Existed
            ? user.CreateSubKey(keyPath,true)
            : user.OpenSubKey(keyPath,true);
        if(key is null)
        {
            if(!snapshot.Existed)return;
            throw new InvalidOperationException(
                "The selected user's Registry key could not be opened.");
        }
        ExactRegistryValueStore.Restore(key,valueName,snapshot);
        key.Flush();
        EnsureContext(context);
    }

    /// <summary>
    /// Equality means identical serialized JSON, so existence, kind and every captured field must
    /// match exactly.
    /// </summary>
    private static bool SnapshotsEqual(
        RegistryValueSnapshot left,
        RegistryValueSnapshot right)
        =>string.Equals(
            JsonSerializer.Serialize(left),
            JsonSerializer.Serialize(right),
            StringComparison.Ordinal);
}
