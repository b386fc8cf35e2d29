/*
 * Manages a fixed set of string values under the interactive account's registry hive as one unit:
 * it captures their exact state, writes the desired strings, and puts the captured state back. The
 * constructor checks and sorts the targets and picks one of two transports: native registry
 * access, or three injected delegates that must all be given together. Every read and write is
 * bracketed by EnsureContext, so work stops if the account, view, machine or build identity
 * changes. Captured states are checked against the target set by Validate and fingerprinted with
 * SHA-256 over their JSON form. Apply needs the live state to match that fingerprint first.
 * Restore runs in reverse and leaves alone any value that something else has changed in the
 * meantime.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Registry;

/// <summary>
/// Guarded rollback group for a fixed set of exact string preference values.
/// </summary>
internal sealed partial class CurrentUserRegistryStringPreferenceGroupStore
{
    /// <summary>
    /// Sorted by key path, then value name, ignoring case. This order drives Apply, and through
    /// GroupBy it also sets the key and value order of every captured or validated state.
    /// </summary>
    private readonly IReadOnlyList<CurrentUserRegistryStringPreferenceTarget> _targets;
    /// <summary>
    /// _capture, _writeValue and _removeEmptyKey are either all null, which means native registry
    /// access, or all set, which means synthetic transport. The constructor enforces this.
    /// </summary>
    private readonly Func<CurrentUserRegistryStringPreferenceState>? _capture;
    private readonly Action<string, string, RegistryValueSnapshot>? _writeValue;
    private readonly Action<string>? _removeEmptyKey;
    /// <summary>
    /// For native transport this is CurrentUserRegistryPreferenceContext.AcquireNative. Otherwise
    /// it is the injected reader or a fixed synthetic context.
    /// </summary>
    private readonly Func<CurrentUserRegistryPreferenceContext> _readContext;

    public CurrentUserRegistryStringPreferenceGroupStore(
        IReadOnlyCollection<CurrentUserRegistryStringPreferenceTarget> targets,
        Func<CurrentUserRegistryStringPreferenceState>? capture = null,
        Action<string, string, RegistryValueSnapshot>? writeValue = null,
        Action<string>? removeEmptyKey = null,
        Func<CurrentUserRegistryPreferenceContext>? readContext = null)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // Count is read before enumerating, so a collection whose enumeration yields a different
        // number of items than it reports is rejected. For example, a collection that reports 2
        // but yields 3 throws on the third item.
        var expectedCount = targets.Count;
        if (expectedCount <= 0)
        {
            throw new ArgumentException("At least one Registry preference target is required.", nameof(targets));
        }

        var accepted = new List<CurrentUserRegistryStringPreferenceTarget>();
        foreach (var target in targets)
        {
            if (accepted.Count == expectedCount)
            {
                throw new ArgumentException("The actual string target selection exceeds its declared coverage.", nameof(targets));
            }
            if (target is null)
            {
                throw new ArgumentException("A string preference target is missing.", nameof(targets));
            }
            ArgumentException.ThrowIfNullOrWhiteSpace(target.KeyPath);
            ArgumentException.ThrowIfNullOrWhiteSpace(target.ValueName);
            ArgumentNullException.ThrowIfNull(target.DesiredValue);
            accepted.Add(target);
        }

        if (accepted.Count != expectedCount)
        {
            throw new ArgumentException("The acquired string target selection is incomplete.", nameof(targets));
        }
        // Identities are "KeyPath\ValueName" compared ignoring case. So "Software\A"/"x" and
        // "software\a"/"X" count as duplicates, and so do key "A\B" with value "c" and key "A"
        // with value "B\c".
        var duplicate = accepted.GroupBy(target => target.KeyPath + "\\" + target.ValueName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new ArgumentException($"The Registry preference target '{duplicate.Key}' is duplicated.", nameof(targets));
        }

        _targets = accepted.OrderBy(target => target.KeyPath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(target => target.ValueName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Throws unless all three transport delegates are null or all three are non-null.
        if ((capture is null) != (writeValue is null) || (capture is null) != (removeEmptyKey is null))
        {
            throw new ArgumentException("Synthetic preference transport must replace all Registry operations together.");
        }
        // A custom context reader is only accepted with synthetic transport. Native transport
        // always reads the native context.
        if (capture is null && readContext is not null)
        {
            throw new ArgumentException("Native string identity cannot be replaced independently of its transport.");
        }
        // Built once per instance with a fresh GUID. Every call therefore returns an equal
        // context, and its "Synthetic" transport passes the check in ReadContext.
        var synthetic = new CurrentUserRegistryPreferenceContext(
            "Synthetic",
            $"Fixture-{Guid.NewGuid():N}",
            "10.0.26100", "X64", RegistryView.Registry64, 1,
            "S-1-5-21-1", "S-1-5-21-1");
        _readContext = capture is null ? CurrentUserRegistryPreferenceContext.AcquireNative : (readContext ?? (() => synthetic));
        _capture = capture;
        _writeValue = writeValue;
        _removeEmptyKey = removeEmptyKey;
    }

    /// <summary>An exact snapshot has its data in the one field its kind uses, or none when absent.</summary>
    private static void ValidateSnapshot(RegistryValueSnapshot snapshot) =>
        ExactRegistryValueStore.ValidateSnapshot(snapshot);

    /// <summary>
    /// Validates the context and requires its Transport to be "Native" exactly when native
    /// transport is in use, and something else when synthetic transport is in use.
    /// </summary>
    internal CurrentUserRegistryPreferenceContext ReadContext()
    {
        var context = _readContext();
        context.Validate();
        if ((_capture is null) != (context.Transport == "Native"))
        {
            throw new InvalidDataException("The acquired string preference identity differs from its transport.");
        }
        return context;
    }

    /// <summary>
    /// Reads a fresh context and throws if it differs from the expected one. Each registry
    /// operation below calls this before and after touching data.
    /// </summary>
    internal void EnsureContext(CurrentUserRegistryPreferenceContext expected)
    {
        expected.Validate();
        if (ReadContext() != expected)
        {
            throw new InvalidOperationException("The string preference account/session/view, machine, build or architecture changed.");
        }
    }

    /// <summary>
    /// Opens HKEY_USERS in the context's registry view and then the subkey named by the interactive
    /// SID, rather than opening HKEY_CURRENT_USER. The base key is disposed here, and the returned
    /// hive key belongs to the caller.
    /// </summary>
    private RegistryKey OpenUserHive(CurrentUserRegistryPreferenceContext context, bool writable)
    {
        EnsureContext(context);
        using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, context.View);
        return users.OpenSubKey(context.InteractiveSid, writable)
               ?? throw new InvalidDataException("The selected account hive is not loaded or cannot be opened.");
    }

        /// <summary>
        /// Describes each target with the "HKCU" label, in sorted target order.
        /// </summary>
        public IReadOnlyCollection<Molds.Core.Domain.MutationTarget> DescribeTargets()
            => _targets.Select(target => Molds.Core.Domain.MutationTarget.RegistryValue("HKCU", target.KeyPath, target.ValueName)).ToArray();

        public CurrentUserRegistryStringPreferenceState Capture()
            => Capture(ReadContext());
    /// <summary>
    /// With synthetic transport, the delegate's result is validated and the context is checked
    /// again. With native transport, targets are grouped by key path so each key is opened once. A
    /// missing key yields absent snapshots for all of its values and KeyExisted false. The closing
    /// EnsureContext rejects a capture taken while the identity changed.
    /// </summary>
    internal CurrentUserRegistryStringPreferenceState Capture(CurrentUserRegistryPreferenceContext context)
    {
        EnsureContext(context);
        if (_capture is not null) { var synthetic = Validate(_capture()); EnsureContext(context); return synthetic; }
        using var users = OpenUserHive(context, false);
        var keys = new List<CurrentUserRegistryStringKeyState>();
        foreach (var group in _targets.GroupBy(target => target.KeyPath, StringComparer.OrdinalIgnoreCase))
        {
            using var key = users.OpenSubKey(group.Key, false);
            var values = group.Select(target => new CurrentUserRegistryStringValueState(
                    target.ValueName,
                    key is null
                        ? new RegistryValueSnapshot(false, null, null)
                        : ExactRegistryValueStore.CaptureRoundTripChecked(key, target.ValueName)))
                .ToArray();
            keys.Add(new CurrentUserRegistryStringKeyState(group.Key, key is not null, values));
        }
        EnsureContext(context);
        return Validate(new CurrentUserRegistryStringPreferenceState(keys));
    }

        /// <summary>
        /// Returns a normalized copy. Keys and values follow target order, and names are taken from
        /// the targets, so "a","B" in any order or casing comes back as the target spelling. This
        /// makes the JSON, and so the Fingerprint, deterministic. The checks require exactly the
        /// target keys, exactly the target values per key, no duplicates, valid snapshots, and no
        /// existing value under a key marked absent.
        /// </summary>
        public CurrentUserRegistryStringPreferenceState Validate(CurrentUserRegistryStringPreferenceState state)
        {
            ArgumentNullException.ThrowIfNull(state);
            // The key count must equal the number of distinct target key paths. Together with the
            // per-group lookup below, this rules out both extra keys and missing keys.
            if (state.Keys is null || state.Keys.Count != _targets.Select(t => t.KeyPath).Distinct(StringComparer.OrdinalIgnoreCase).Count())
            {
                throw new InvalidDataException("The preference snapshot does not cover the exact selected keys.");
            }

            var keys = new Dictionary<string, CurrentUserRegistryStringKeyState>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in state.Keys)
            {
                if (key is null || string.IsNullOrWhiteSpace(key.KeyPath) || key.Values is null || !keys.TryAdd(key.KeyPath, key))
                {
                    throw new InvalidDataException("The preference snapshot contains incomplete or duplicate keys.");
                }
            }

            var rebuilt = new List<CurrentUserRegistryStringKeyState>();
            foreach (var group in _targets.GroupBy(target => target.KeyPath, StringComparer.OrdinalIgnoreCase))
            {
                if (!keys.TryGetValue(group.Key, out var keyState) || keyState.Values.Count != group.Count())
                {
                    throw new InvalidDataException("The preference snapshot contains missing or additional targets.");
                }
                var values = new Dictionary<string, RegistryValueSnapshot>(StringComparer.OrdinalIgnoreCase);
                foreach (var value in keyState.Values)
                {
                    if (value is null || string.IsNullOrWhiteSpace(value.ValueName) || value.Snapshot is null || !values.TryAdd(value.ValueName, value.Snapshot))
                    {
                        throw new InvalidDataException("The preference snapshot contains incomplete or duplicate values.");
                    }
                    ValidateSnapshot(value.Snapshot);
                    if (!keyState.KeyExisted && value.Snapshot.Existed)
                    {
                        throw new InvalidDataException("An absent key cannot contain an existing value.");
                    }
                }
                rebuilt.Add(new CurrentUserRegistryStringKeyState(group.Key, keyState.KeyExisted, group.Select(target =>
                {
                    var name = target.ValueName;
                    if (!values.TryGetValue(target.ValueName, out var snapshot))
                    {
                        throw new InvalidDataException("The selected preference target is missing.");
                    }
                    return new CurrentUserRegistryStringValueState(name, snapshot);
                }).ToArray()));
            }
            return new CurrentUserRegistryStringPreferenceState(rebuilt);
        }

        /// <summary>
        /// SHA-256 as uppercase hex over the JSON of the validated state. Because Validate
        /// normalizes order and name casing, two states that differ only in those respects give the
        /// same fingerprint.
        /// </summary>
        public string Fingerprint(CurrentUserRegistryStringPreferenceState state)
            => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(Validate(state)))));

        /// <summary>
        /// Checks the raw JSON structure before deserializing. Each object must contain exactly the
        /// listed fields with ordinal names, existence flags must be JSON booleans, and a snapshot
        /// Value is either null or an object with exactly the five data fields. The deserialized
        /// state then goes through Validate.
        /// </summary>
        public CurrentUserRegistryStringPreferenceState Parse(string json)
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            RequireFields(document.RootElement, "Keys");
            var keyItems = document.RootElement.GetProperty("Keys");
            if (keyItems.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                throw new InvalidDataException("The preference keys are incomplete.");
            }
            foreach (var key in keyItems.EnumerateArray())
            {
                RequireFields(key, "KeyPath", "KeyExisted", "Values");
                if (key.GetProperty("KeyExisted").ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                    || key.GetProperty("Values").ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    throw new InvalidDataException("The preference key existence or values are incomplete.");
                }
                foreach (var value in key.GetProperty("Values").EnumerateArray())
                {
                    RequireFields(value, "ValueName", "Snapshot");
                    var snapshot = value.GetProperty("Snapshot");
                    RequireFields(snapshot, "Existed", "Kind", "Value");
                    if (snapshot.GetProperty("Existed").ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
                    {
                        throw new InvalidDataException("The preference value existence was not acquired.");
                    }
                    var capture = snapshot.GetProperty("Value");
                    if (capture.ValueKind != System.Text.Json.JsonValueKind.Null)
                    {
                        RequireFields(capture, "StringValue", "DWordValue", "QWordValue", "MultiStringValue", "BinaryBase64");
                    }
                }
            }
            return Validate(System.Text.Json.JsonSerializer.Deserialize<CurrentUserRegistryStringPreferenceState>(json)
                ?? throw new InvalidDataException("The preference backup could not be read."));
        }

        /// <summary>
        /// Throws unless item is an object whose property names are exactly the given names, with
        /// none missing, none extra and none repeated. For example, an object with only KeyPath and
        /// Values, checked against three names, ends with a count of 2 out of 3 and fails as
        /// missing.
        /// </summary>
        private static void RequireFields(System.Text.Json.JsonElement item, params string[] names)
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                throw new InvalidDataException("A preference backup object is incomplete.");
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in item.EnumerateObject())
            {
                if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
                {
                    throw new InvalidDataException("A preference backup contains unexpected or duplicate fields.");
                }
            }
            if (seen.Count != names.Length)
            {
                throw new InvalidDataException("The preference backup contains missing fields.");
            }
        }

        /// <summary>
        /// True only when every target exists with kind String and data that equals DesiredValue
        /// ordinally. A value with matching text but another kind, such as ExpandString, does not
        /// count as desired.
        /// </summary>
        public bool IsDesired(CurrentUserRegistryStringPreferenceState state)
        {
            state = Validate(state);
            // ToDictionary cannot collide here, because the state was validated against targets
            // whose joined identities are unique.
            var captured = state.Keys.SelectMany(key => key.Values.Select(value => (key.KeyPath, value)))
                .ToDictionary(pair => pair.KeyPath + "\\" + pair.value.ValueName, pair => pair.value.Snapshot, StringComparer.OrdinalIgnoreCase);
            return _targets.All(target =>
            {
                var identity = target.KeyPath + "\\" + target.ValueName;
                return captured.TryGetValue(identity, out var snapshot)
                    && snapshot.Existed
                    && snapshot.Kind == RegistryValueKind.String
                    && string.Equals(snapshot.Value?.StringValue, target.DesiredValue, StringComparison.Ordinal);
            });
        }

        public void Apply(CurrentUserRegistryStringPreferenceState expected)
            => Apply(expected, ReadContext());

    /// <summary>
    /// Before writing, the whole live state must match expected. Each target is then checked again
    /// right before its own write. Writes go in sorted target order, and if an exception is thrown,
    /// targets written earlier stay written.
    /// </summary>
    internal void Apply(
        CurrentUserRegistryStringPreferenceState expected,
        CurrentUserRegistryPreferenceContext context,
        CancellationToken cancellationToken = default)
    {
        EnsureContext(context);
        expected = Validate(expected);
        if (!Matches(expected, context))
        {
            throw new InvalidOperationException("The preference state changed before the first write.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var target in _targets)
        {
            // Single cannot fail here, because Validate guarantees exactly one entry per target.
            var before = expected.Keys.Single(k => k.KeyPath.Equals(target.KeyPath, StringComparison.OrdinalIgnoreCase))
                .Values.Single(v => v.ValueName.Equals(target.ValueName, StringComparison.OrdinalIgnoreCase)).Snapshot;
            if (!SnapshotsEqual(CaptureValue(target.KeyPath, target.ValueName, context), before))
            {
                throw new InvalidOperationException("A preference target changed before its write.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            var after = ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.String, target.DesiredValue);
            // A value that already holds the desired string snapshot is not rewritten.
            if (!SnapshotsEqual(before, after)) WriteValue(target.KeyPath, target.ValueName, after, context, cancellationToken);
        }
    }

        public void Restore(CurrentUserRegistryStringPreferenceState state)
            => Restore(state, ReadContext());

        /// <summary>
        /// Writes nothing. It adds the identity of each value whose live snapshot equals neither
        /// its original nor its desired string to retired, so a later Restore given the same set
        /// will refuse to overwrite those values.
        /// </summary>
        internal void RetireRestoreConflicts(
            CurrentUserRegistryStringPreferenceState original,
            CurrentUserRegistryStringPreferenceState current,
            HashSet<string> retired)
        {
            original = Validate(original);
            current = Validate(current);
            foreach (var key in original.Keys)
            {
                foreach (var value in key.Values)
                {
                    var live = current.Keys.Single(k => k.KeyPath.Equals(key.KeyPath, StringComparison.OrdinalIgnoreCase))
                        .Values.Single(v => v.ValueName.Equals(value.ValueName, StringComparison.OrdinalIgnoreCase)).Snapshot;
                    var desired = _targets.Single(t => t.KeyPath.Equals(key.KeyPath, StringComparison.OrdinalIgnoreCase)
                        && t.ValueName.Equals(value.ValueName, StringComparison.OrdinalIgnoreCase));
                    if (!SnapshotsEqual(live, value.Snapshot) && !SnapshotsEqual(live, ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.String, desired.DesiredValue)))
                    {
                        retired.Add(Molds.Core.Domain.MutationTarget.RegistryValue("HKCU", key.KeyPath, value.ValueName).Identity);
                    }
                }
            }
        }

    /// <summary>
    /// Walks keys and values in reverse of the Apply order. A value already equal to its original
    /// is skipped. A value that is retired, or that no longer holds the desired string Apply wrote,
    /// is left alone and recorded as an error. Only a value still holding the desired string is
    /// written back. Failures are collected so that every value is still attempted.
    /// </summary>
    internal void Restore(CurrentUserRegistryStringPreferenceState state, CurrentUserRegistryPreferenceContext context, HashSet<string>? retired = null)
    {
        EnsureContext(context);
        state = Validate(state);
        var errors = new List<Exception>();
        foreach (var keyState in state.Keys.Reverse())
        {
            var errorsAtKeyStart = errors.Count;
            foreach (var value in keyState.Values.Reverse())
            {
                try
                {
                    var live = CaptureValue(keyState.KeyPath, value.ValueName, context);
                    if (SnapshotsEqual(live, value.Snapshot)) continue;
                    var targetIdentity = Molds.Core.Domain.MutationTarget.RegistryValue("HKCU", keyState.KeyPath, value.ValueName).Identity;
                    if (retired?.Contains(targetIdentity) == true) throw new InvalidOperationException("The original's local restore authority was withdrawn after an acquired external conflict.");
                    var desired = _targets.Single(t => t.KeyPath.Equals(keyState.KeyPath, StringComparison.OrdinalIgnoreCase) && t.ValueName.Equals(value.ValueName, StringComparison.OrdinalIgnoreCase));
                    if (!SnapshotsEqual(live, ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.String, desired.DesiredValue)))
                    {
                        // Retiring here means that later calls sharing this set also leave the
                        // value alone.
                        retired?.Add(targetIdentity);
                        throw new InvalidOperationException("A newer external preference was preserved; exact restoration remains incomplete.");
                    }
                    WriteValue(keyState.KeyPath, value.ValueName, value.Snapshot, context);
                }
                catch (Exception exception) { errors.Add(exception); }
            }
            // A key is removed only if it was originally absent, none of its values failed in this
            // pass, and none of its values is retired. For example, a key Apply created for one
            // value is removed once that value is restored to absent.
            if (!keyState.KeyExisted && errors.Count == errorsAtKeyStart
                && !keyState.Values.Any(value => retired?.Contains(Molds.Core.Domain.MutationTarget.RegistryValue("HKCU", keyState.KeyPath, value.ValueName).Identity) == true))
            {
                try
                {
                    EnsureContext(context);
                    if (_removeEmptyKey is not null)
                    {
                        _removeEmptyKey(keyState.KeyPath);
                    }
                    else
                    {
                        using var users = OpenUserHive(context, true);
                        // Opened read-only just to count its contents. The deletion goes through
                        // the writable hive key. Only a key with no values and no subkeys is
                        // deleted, and passing false means an already missing key does not throw.
                        using var key = users.OpenSubKey(keyState.KeyPath, false);
                        if (key is not null && key.ValueCount == 0 && key.SubKeyCount == 0)
                        {
                            users.DeleteSubKey(keyState.KeyPath, false);
                        }
                    }
                    EnsureContext(context);
                }
                catch (Exception exception)
                {
                    errors.Add(exception);
                }
            }
        }
        // Reports every collected failure together, after all values and keys have been attempted.
        if (errors.Count != 0)
        {
            throw new AggregateException("Preference restoration was incomplete; other selected targets were still attempted.", errors);
        }
    }

        public bool Matches(CurrentUserRegistryStringPreferenceState expected) => Matches(expected, ReadContext());
    /// <summary>
    /// Compares fingerprints of a fresh capture and of expected. KeyExisted is included, so an
    /// existing but empty key does not match an absent one.
    /// </summary>
    internal bool Matches(CurrentUserRegistryStringPreferenceState expected, CurrentUserRegistryPreferenceContext context)
        => string.Equals(Fingerprint(Capture(context)), Fingerprint(expected), StringComparison.Ordinal);

        public bool TargetValuesMatch(CurrentUserRegistryStringPreferenceState expected)
            => TargetValuesMatch(Capture(), expected);

        /// <summary>
        /// Looser than Matches on key existence. A key expected to exist must exist, but a key
        /// expected to be absent may exist now. For example, expected absent with current present
        /// and all values absent gives true here and false from Matches. Every value snapshot must
        /// still be equal.
        /// </summary>
        public bool TargetValuesMatch(CurrentUserRegistryStringPreferenceState current, CurrentUserRegistryStringPreferenceState expected)
        {
            expected = Validate(expected);
            current = Validate(current);
            return expected.Keys.All(key =>
            {
                var currentKey = current.Keys.Single(k => k.KeyPath.Equals(key.KeyPath, StringComparison.OrdinalIgnoreCase));
                return (!key.KeyExisted || currentKey.KeyExisted) && key.Values.All(
                    value => SnapshotsEqual(
                        value.Snapshot,
                        currentKey.Values.Single(v => v.ValueName.Equals(value.ValueName, StringComparison.OrdinalIgnoreCase)).Snapshot));
            });
        }

        /// <summary>
        /// Builds "path\name=state" entries joined by ";" without validating, so the order is that
        /// of the given state. The state text is "absent", the kind followed by ":non-string", the
        /// string itself, or "invalid-string" for a String kind with no string data.
        /// </summary>
        public string Format(CurrentUserRegistryStringPreferenceState state)
        {
            ArgumentNullException.ThrowIfNull(state);
            return string.Join(";", state.Keys.SelectMany(key => key.Values.Select(value =>
            {
                var snapshot = value.Snapshot;
                var actualState = !snapshot.Existed
                    ? "absent"
                    : snapshot.Kind != RegistryValueKind.String
                        ? snapshot.Kind + ":non-string"
                        : snapshot.Value?.StringValue ?? "invalid-string";
                return $"{key.KeyPath}\\{value.ValueName}={actualState}";
            })));
        }

    /// <summary>
    /// With synthetic transport, this captures the whole state and picks one value from it. With
    /// native transport, it opens the key read-only and treats a missing key as an absent value,
    /// then checks the context after reading.
    /// </summary>
    private RegistryValueSnapshot CaptureValue(string keyPath, string valueName, CurrentUserRegistryPreferenceContext context)
    {
        if (_capture is not null)
        {
            var current = Capture(context);
            return current.Keys.Single(k => k.KeyPath.Equals(keyPath, StringComparison.OrdinalIgnoreCase))
                .Values.Single(v => v.ValueName.Equals(valueName, StringComparison.OrdinalIgnoreCase)).Snapshot;
        }
        using var users = OpenUserHive(context, false);
        using var key = users.OpenSubKey(keyPath, false);
        var snapshot = key is null
            ? new RegistryValueSnapshot(false, null, null)
            : ExactRegistryValueStore.CaptureRoundTripChecked(key, valueName);
        EnsureContext(context);
        return snapshot;
    }

    /// <summary>
    /// Synthetic transport hands the snapshot to the delegate. Native transport creates the key
    /// when the snapshot exists. When the snapshot is absent, it only opens the key, and a missing
    /// key means there is nothing to remove. The key is flushed before the final context check.
    /// </summary>
    private void WriteValue(string keyPath, string valueName, RegistryValueSnapshot snapshot, CurrentUserRegistryPreferenceContext context, CancellationToken cancellationToken = default)
    {
        EnsureContext(context);
        if (_writeValue is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _writeValue(keyPath, valueName, snapshot);
            EnsureContext(context);
            return;
        }
        using var users = OpenUserHive(context, true);
        cancellationToken.ThrowIfCancellationRequested();
        using var key = snapshot.Existed ? users.CreateSubKey(keyPath, true) : users.OpenSubKey(keyPath, true);
        if (key is null)
        {
            if (!snapshot.Existed) return;
            throw new InvalidOperationException("The selected account Registry key could not be opened.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        ExactRegistryValueStore.Restore(key, valueName, snapshot);
        key.Flush();
        EnsureContext(context);
    }

    /// <summary>
    /// Equality is ordinal equality of the JSON serializations, so kind, the existence flag and
    /// every serialized data field all have to agree.
    /// </summary>
    private static bool SnapshotsEqual(RegistryValueSnapshot left, RegistryValueSnapshot right)
        => string.Equals(
            System.Text.Json.JsonSerializer.Serialize(left),
            System.Text.Json.JsonSerializer.Serialize(right),
            StringComparison.Ordinal);
}
