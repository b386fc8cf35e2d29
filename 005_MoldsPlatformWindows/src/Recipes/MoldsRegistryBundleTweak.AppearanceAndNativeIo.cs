/*
 * Reads, writes and rolls back the registry values named by _targets, each given by hive, key
 * path, value name and kind. Captures are grouped per key and stored as typed snapshots. Later
 * calls compare against these snapshots before writing, so a value changed by someone else is
 * refused rather than overwritten. The appearance methods reach the current-user hive through
 * HKEY_USERS and the interactive SID, re-read the context before writes and never create missing
 * keys; Capture, ApplyDesired and Restore do create keys. The exact methods act only on the first
 * target and report restore outcomes as OperationResult values.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
namespace Molds.Platform.Windows.Recipes;
internal sealed partial class MoldsRegistryBundleTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Maps a hive to a root key and subpath. CurrentUser goes through HKEY_USERS with the
    /// interactive account's SID as prefix, so path Software\X yields Users and
    /// "&lt;sid&gt;\Software\X" instead of the process's own HKCU. LocalMachine passes the path
    /// through, and any other hive throws InvalidDataException.
    /// </summary>
    private static (RegistryKey Root, string RelativePath) ResolveAppearance(MoldsRegistryHive hive, string path, AppearanceContext context) => hive switch
    {
        MoldsRegistryHive.CurrentUser => (Microsoft.Win32.Registry.Users, context.InteractiveSid + "\\" + path),
        MoldsRegistryHive.LocalMachine => (Microsoft.Win32.Registry.LocalMachine, path),
        _ => throw new InvalidDataException("The selected hive is unsupported.")
    };
    /// <summary>
    /// For the HidePrintId tweak with an open key, always takes the round-trip checked capture,
    /// even for blank names; otherwise falls back to CaptureValue, which also treats a null key as
    /// an absent value.
    /// </summary>
    private RegistryValueSnapshot CaptureAppearanceValue(RegistryKey? key, string name)
        => Metadata.Id == HidePrintId && key is not null
            ? ExactRegistryValueStore.CaptureRoundTripChecked(key, name)
            : CaptureValue(key, name);
    /// <summary>
    /// Builds the original-state record for appearance targets; the context is parsed once so every
    /// group resolves against the same SID.
    /// </summary>
    private MoldsRegistryBundleState CaptureAppearanceNative(string registryContext)
    {
        var context = ReadAppearanceContext(registryContext);
        var keys = new List<MoldsRegistryKeyState>();
        // Grouping by hive and key path with the identity comparer opens each key once and
        // captures its values together.
        foreach (var group in _targets.GroupBy(target => (target.Hive, target.KeyPath), MoldsRegistryKeyIdentityComparer.Instance))
        {
            var identity = ResolveAppearance(group.Key.Hive, group.Key.KeyPath, context);
            // A missing key opens as null; it is recorded as KeyExisted false with each of its
            // values absent, not treated as an error.
            using var key = identity.Root.OpenSubKey(identity.RelativePath, writable: false);
            keys.Add(new MoldsRegistryKeyState(group.Key.Hive, group.Key.KeyPath, key is not null,
                group.Select(target => new MoldsRegistryValueState(target.ValueName, CaptureAppearanceValue(key, target.ValueName))).ToArray()));
        }
        return new MoldsRegistryBundleState(keys);
    }
    /// <summary>
    /// Finds the captured snapshot for one target: hive must be equal, path and name match
    /// case-insensitively. Single throws InvalidOperationException on no match or more than one,
    /// which IsContractFailure counts as a contract failure.
    /// </summary>
    private static RegistryValueSnapshot SelectedSnapshot(MoldsRegistryBundleState state, MoldsRegistryTarget target)
        => state.Keys.Single(key => key.Hive == target.Hive && key.KeyPath.Equals(target.KeyPath, StringComparison.OrdinalIgnoreCase))
            .Values.Single(value => value.ValueName.Equals(target.ValueName, StringComparison.OrdinalIgnoreCase)).Snapshot;
    /// <summary>
    /// Writes desired values key by key, only while each value still equals its captured original
    /// and the context re-read from the system still equals registryContext. A failure in a later
    /// group leaves earlier groups already written.
    /// </summary>
    private void ApplyAppearanceNative(MoldsRegistryBundleState original, string registryContext)
    {
        var context = ReadAppearanceContext(registryContext);
        foreach (var group in _targets.GroupBy(target => (target.Hive, target.KeyPath), MoldsRegistryKeyIdentityComparer.Instance))
        {
            var identity = ResolveAppearance(group.Key.Hive, group.Key.KeyPath, context);
            // Opening writable instead of calling CreateSubKey means a key deleted since capture
            // causes a throw rather than being recreated.
            using var key = identity.Root.OpenSubKey(identity.RelativePath, writable: true)
                ?? throw new InvalidDataException("The selected leaf no longer exists; no container will be created.");
            // First pass checks every value of the group before any write, so a mismatch on the
            // last value stops the group with none of its values written.
            foreach (var target in group)
            {
                var current = CaptureAppearanceValue(key, target.ValueName);
                ValidateMaterial(current);
                if (ReadAppearanceNativeContext() != registryContext || !SnapshotsEqual(current, SelectedSnapshot(original, target)))
                    throw new InvalidDataException("The selected group changed before its first write.");
            }
            // Second pass re-checks each value just before its own write, narrowing the window in
            // which an outside change could be overwritten.
            foreach (var target in group)
            {
                var expected = SelectedSnapshot(original, target);
                var current = CaptureAppearanceValue(key, target.ValueName);
                ValidateMaterial(current);
                if (ReadAppearanceNativeContext() != registryContext || !SnapshotsEqual(current, expected))
                    throw new InvalidDataException("The pinned selected original changed before its write.");
                // Values already holding the desired data are left untouched, so repeating the
                // apply does not rewrite them.
                if (!SnapshotMatchesDesired(current, target)) key.SetValue(target.ValueName, NormalizeDesiredValue(target), target.Kind);
            }
            // Flushed once per key after all its writes.
            key.Flush();
        }
    }
    /// <summary>
    /// Undoes ApplyAppearanceNative per target in reverse order of _targets. A value already at its
    /// original is skipped; otherwise it is restored only when it still equals both the expected
    /// post-apply snapshot and the desired value, so a newer outside edit is kept and reported.
    /// </summary>
    private void RestoreAppearanceNative(MoldsRegistryBundleState original, MoldsRegistryBundleState expected, string registryContext)
    {
        var context = ReadAppearanceContext(registryContext);
        var failures = new List<Exception>();
        foreach (var target in _targets.AsEnumerable().Reverse())
        {
            // Each target gets its own try so one failure does not stop the rest; exceptions
            // outside IsAppearanceFailure propagate at once and end the loop.
            try
            {
                if (ReadAppearanceNativeContext() != registryContext)
                    throw new InvalidDataException("The acquired account/view changed during recovery.");
                var identity = ResolveAppearance(target.Hive, target.KeyPath, context);
                using var key = identity.Root.OpenSubKey(identity.RelativePath, writable: true)
                    ?? throw new InvalidDataException("The selected leaf is missing; it will not be recreated.");
                var current = CaptureAppearanceValue(key, target.ValueName);
                ValidateMaterial(current);
                var selected = SelectedSnapshot(original, target);
                // Already at the original: nothing to write and no expected-state check needed.
                if (SnapshotsEqual(current, selected)) continue;
                if (ReadAppearanceNativeContext() != registryContext ||
                    !SnapshotsEqual(current, SelectedSnapshot(expected, target)) || !SnapshotMatchesDesired(current, target))
                    throw new InvalidDataException("A newer external selected value was preserved; recovery remains incomplete.");
                // If the original snapshot was absent, this deletes the value instead of writing
                // it.
                RestoreValue(key, target.ValueName, selected);
                key.Flush();
            }
            catch (Exception exception) when (IsAppearanceFailure(exception))
            {
                failures.Add(exception);
            }
        }
        // All collected failures are raised together once every target has been attempted.
        if (failures.Count > 0) throw new AggregateException(
            "Contextual selected recovery was incomplete; other targets were attempted.", failures);
    }
    /// <summary>
    /// Restores the exact original through _exactIo, then re-reads separately to verify. The first
    /// error is kept in initial; restored records whether a restore write was requested, which
    /// decides between Fail and Blocked.
    /// </summary>
    private OperationResult RestoreAppearanceExact(MoldsRegistryBundleState original, string registryContext)
    {
        Exception? initial = null;
        bool restored = false;
        bool selected = false;
        try
        {
            if (ReadExactContext() != registryContext)
                throw new InvalidDataException("The saved account/view no longer matches the current acquired context.");
            var current = ReadExactState(registryContext, requireExisting: false);
            if (ReadExactContext() != registryContext) throw new InvalidDataException("The acquired context changed during recovery acquisition.");
            if (!SelectedExactMatches(current, original))
            {
                // Set before the call so an exception thrown from inside Restore still counts as
                // an attempted write.
                restored = true;
                // Both states are serialized to JSON and passed through ReadExactPayload; the
                // original must describe an existing entry, the current state need not.
                _exactIo.Restore(ReadExactPayload(JsonSerializer.Serialize(original), requireExisting: true),
                    ReadExactPayload(JsonSerializer.Serialize(current), requireExisting: false), registryContext);
            }
        }
        catch (Exception exception) when (IsAppearanceFailure(exception)) { initial = exception; }
        // Verification runs even when the restore step failed, and initial ??= keeps the first
        // error rather than a later one.
        try
        {
            if (ReadExactContext() != registryContext) throw new InvalidDataException("The final acquired context does not match the saved original.");
            var state = ReadExactState(registryContext, requireExisting: false);
            selected = ReadExactContext() == registryContext && SelectedExactMatches(state, original);
        }
        catch (Exception exception) when (IsAppearanceFailure(exception)) { initial ??= exception; }
        // Error after a write request gives Fail, error before any write gives Blocked, no error
        // but no match gives Fail, otherwise Ok.
        if (initial is not null) return restored
            ? OperationResult.Fail($"Contextual recovery failed ({initial.GetType().Name}); final acquisition does not erase the error.")
            : OperationResult.Blocked($"Contextual recovery could not be validated ({initial.GetType().Name}); no restore write was requested.");
        if (!selected) return OperationResult.Fail("The final selected original state remains incomplete; no default was invented.");
        return OperationResult.Ok("The acquired selected logical originals were independently verified; runtime behavior and container metadata are separate.");
    }
    /// <summary>
    /// Widens the contract failures with AggregateException, as thrown by RestoreAppearanceNative,
    /// and ArgumentException.
    /// </summary>
    private static bool IsAppearanceFailure(Exception exception)
        => IsContractFailure(exception) || exception is AggregateException or ArgumentException;
    private bool SelectedExactMatches(MoldsRegistryBundleState current, MoldsRegistryBundleState expected)
        => IsAppearanceContract ? Matches(current, expected) : ExactMatches(current, expected);
    /// <summary>
    /// Compares only the first key and its first value, the single-target layout WriteExactNative
    /// builds; both states need at least one key and one value or indexing throws.
    /// </summary>
    private static bool ExactMatches(MoldsRegistryBundleState current, MoldsRegistryBundleState expected)
        => current.Keys[0].KeyExisted == expected.Keys[0].KeyExisted &&
           SnapshotsEqual(current.Keys[0].Values[0].Snapshot, expected.Keys[0].Values[0].Snapshot);
    /// <summary>
    /// Hex SHA-256 over the context, a newline and the state's JSON, so the same state under a
    /// different context string yields a different fingerprint.
    /// </summary>
    private static string Fingerprint(MoldsRegistryBundleState state, string registryContext) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(registryContext + "\n" + JsonSerializer.Serialize(state))));
    /// <summary>
    /// Describes the running process as machine name, OS version, 32- or 64-bit registry view and
    /// account SID joined by '|'; throws InvalidDataException when the token carries no user SID.
    /// </summary>
    internal static string ReadNativeContext()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw new InvalidDataException("The execution account identity is unavailable.");
        return $"{Environment.MachineName}|{Environment.OSVersion.Version}|RegistryDefault{(Environment.Is64BitProcess ? 64 : 32)}|{sid}|HKLM";
    }

    private void ApplyExactNative(MoldsRegistryBundleState original, string registryContext)
        => WriteExactNative(original, original, registryContext, restore: false);

    private void RestoreExactNative(MoldsRegistryBundleState original, MoldsRegistryBundleState expected, string registryContext)
        => WriteExactNative(original, expected, registryContext, restore: true);

    /// <summary>
    /// Single-target write shared by apply and restore. When applying, expected is the original, so
    /// the write happens only if the value is unchanged since capture; when restoring, expected is
    /// the post-apply state and the original snapshot is written back.
    /// </summary>
    private void WriteExactNative(MoldsRegistryBundleState original, MoldsRegistryBundleState expected, string registryContext, bool restore)
    {
        var target = _targets[0];
        var identity = Resolve(target.Hive, target.KeyPath);
        // Writable opening fails for absent keys, so no key can be created.
        using var key = identity.Root.OpenSubKey(identity.RelativePath, writable: true)
            ?? throw new InvalidDataException("The selected existing key is no longer available; it will not be recreated.");
        // The key opened writable exists, so the current state is built with KeyExisted true to
        // line up with ExactMatches.
        var current = new MoldsRegistryBundleState(new[]
        {
            new MoldsRegistryKeyState(target.Hive, target.KeyPath, KeyExisted: true,
                new[] { new MoldsRegistryValueState(target.ValueName, CaptureValue(key, target.ValueName)) })
        });
        ValidateMaterial(current.Keys[0].Values[0].Snapshot);
        // Comparing ReadNativeContext with registryContext stops a state captured under another
        // account, machine or bitness from being written.
        if (ReadNativeContext() != registryContext || !ExactMatches(current, expected)) throw new InvalidDataException("The selected state changed before the write.");
        if (restore) RestoreValue(key, target.ValueName, original.Keys[0].Values[0].Snapshot);
        else key.SetValue(target.ValueName, NormalizeDesiredValue(target), target.Kind);
        key.Flush();
    }

    /// <summary>
    /// Exception types counted as an expected registry or data failure; callers catch only these
    /// and let others pass.
    /// </summary>
    private static bool IsContractFailure(Exception exception)
        => exception is UnauthorizedAccessException or System.Security.SecurityException or IOException
            or InvalidDataException or InvalidOperationException or JsonException or NotSupportedException
            or OperationCanceledException;

    /// <summary>
    /// Called first by Capture, ApplyDesired and Restore, so callback-only instances never touch
    /// the registry through them.
    /// </summary>
    private void RejectNativeIoFromLegacyCallbacks()
    {
        if (_legacyCallbacksOnly)
            throw new InvalidOperationException("Callback-only Registry instances cannot execute native I/O.");
    }

    /// <summary>
    /// General capture path; unlike the appearance one it resolves through Resolve and first
    /// rejects callback-only instances.
    /// </summary>
    private MoldsRegistryBundleState Capture()
    {
        RejectNativeIoFromLegacyCallbacks();
        var keys = new List<MoldsRegistryKeyState>();
        foreach (var group in _targets.GroupBy(target => (target.Hive, target.KeyPath), MoldsRegistryKeyIdentityComparer.Instance))
        {
            var identity = Resolve(group.Key.Hive, group.Key.KeyPath);
            using var key = identity.Root.OpenSubKey(identity.RelativePath, writable: false);
            var values = group.Select(target => new MoldsRegistryValueState(target.ValueName, CaptureValue(key, target.ValueName))).ToArray();
            keys.Add(new MoldsRegistryKeyState(group.Key.Hive, group.Key.KeyPath, key is not null, values));
        }
        return new MoldsRegistryBundleState(keys);
    }

    /// <summary>
    /// True only when every target has a captured snapshot with the desired kind and data. Lookups
    /// use 'Hive:KeyPath\ValueName' case-insensitively, so two entries differing only in case make
    /// ToDictionary throw ArgumentException.
    /// </summary>
    private bool IsDesired(MoldsRegistryBundleState state)
    {
        var values = state.Keys
            .SelectMany(key => key.Values.Select(value => ($"{key.Hive}:{key.KeyPath}\\{value.ValueName}", value.Snapshot)))
            .ToDictionary(pair => pair.Item1, pair => pair.Item2, StringComparer.OrdinalIgnoreCase);
        return _targets.All(target =>
        {
            var name = $"{target.Hive}:{target.KeyPath}\\{target.ValueName}";
            return values.TryGetValue(name, out var snapshot) && SnapshotMatchesDesired(snapshot, target);
        });
    }

    private void ApplyDesired()
    {
        RejectNativeIoFromLegacyCallbacks();
        foreach (var group in _targets.GroupBy(target => (target.Hive, target.KeyPath), MoldsRegistryKeyIdentityComparer.Instance))
        {
            var identity = Resolve(group.Key.Hive, group.Key.KeyPath);
            // CreateSubKey creates missing keys here, unlike the appearance path; Restore later
            // removes such keys if they are empty.
            using var key = identity.Root.CreateSubKey(identity.RelativePath, writable: true)
                ?? throw new InvalidOperationException($"Registry key '{identity.RelativePath}' could not be opened for writing.");
            foreach (var target in group) key.SetValue(target.ValueName, NormalizeDesiredValue(target), target.Kind);
            key.Flush();
        }
    }

    /// <summary>
    /// Writes every captured snapshot back, recreating keys as needed; absent snapshots delete
    /// their value, so a value added by ApplyDesired is removed.
    /// </summary>
    private void Restore(MoldsRegistryBundleState state)
    {
        RejectNativeIoFromLegacyCallbacks();
        foreach (var stateKey in state.Keys)
        {
            var identity = Resolve(stateKey.Hive, stateKey.KeyPath);
            using (var key = identity.Root.CreateSubKey(identity.RelativePath, writable: true)
                ?? throw new InvalidOperationException($"Registry key '{identity.RelativePath}' could not be opened for restore."))
            {
                foreach (var value in stateKey.Values) RestoreValue(key, value.ValueName, value.Snapshot);
                key.Flush();
            }
            // A key that did not exist originally is removed only when it is empty; it never recursively deletes.
            if (!stateKey.KeyExisted && IsKeyEmpty(identity.Root, identity.RelativePath))
                identity.Root.DeleteSubKey(identity.RelativePath, throwOnMissingSubKey: false);
        }
    }

    /// <summary>
    /// With an open key and a non-blank name, the round-trip checked store does the work. An absent
    /// key or name yields Existed false. A whitespace-only name present on the key also goes to the
    /// checked store, leaving only the empty name, the key's default value, for the manual path
    /// below.
    /// </summary>
    private static RegistryValueSnapshot CaptureValue(RegistryKey? key, string valueName)
    {
        if (key is not null && !string.IsNullOrWhiteSpace(valueName))
            return ExactRegistryValueStore.CaptureRoundTripChecked(key, valueName);
        if (key is null || !key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
            return new RegistryValueSnapshot(Existed: false, Kind: null, Value: null);
        if (!string.IsNullOrEmpty(valueName))
            return ExactRegistryValueStore.CaptureRoundTripChecked(key, valueName);
        var kind = key.GetValueKind(valueName);
        // DoNotExpandEnvironmentNames keeps ExpandString data as stored, so a later restore writes
        // back the unexpanded text.
        var raw = key.GetValue(valueName, defaultValue: null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return new RegistryValueSnapshot(Existed: true, kind, CaptureRaw(kind, raw));
    }

    /// <summary>
    /// Stores the value in exactly one typed field, with Binary and None data as Base64. A kind
    /// whose value has an unexpected CLR type, or any other kind, throws NotSupportedException.
    /// </summary>
    private static RegistryCapturedValue CaptureRaw(RegistryValueKind kind, object? value) => kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString when value is string text => new(text, null, null, null, null),
        RegistryValueKind.DWord when value is int number => new(null, number, null, null, null),
        RegistryValueKind.QWord when value is long number => new(null, null, number, null, null),
        RegistryValueKind.MultiString when value is string[] items => new(null, null, null, items, null),
        RegistryValueKind.Binary or RegistryValueKind.None when value is byte[] bytes => new(null, null, null, null, Convert.ToBase64String(bytes)),
        _ => throw new NotSupportedException($"Registry value kind '{kind}' is unsupported.")
    };

    /// <summary>
    /// Inverse of CaptureRaw. An absent snapshot deletes the value, tolerating it being gone
    /// already; a present snapshot lacking its kind, value or matching field throws
    /// InvalidDataException before anything is written.
    /// </summary>
    private static void RestoreValue(RegistryKey key, string valueName, RegistryValueSnapshot snapshot)
    {
        if (!snapshot.Existed)
        {
            key.DeleteValue(valueName, throwOnMissingValue: false);
            return;
        }
        if (snapshot.Kind is null || snapshot.Value is null)
            throw new InvalidDataException($"Registry snapshot '{valueName}' is incomplete.");
        object restored = snapshot.Kind.Value switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString
                => snapshot.Value.StringValue ?? throw new InvalidDataException("String backup is missing."),
            RegistryValueKind.DWord => snapshot.Value.DWordValue ?? throw new InvalidDataException("DWORD backup is missing."),
            RegistryValueKind.QWord => snapshot.Value.QWordValue ?? throw new InvalidDataException("QWORD backup is missing."),
            RegistryValueKind.MultiString => snapshot.Value.MultiStringValue ?? throw new InvalidDataException("Multi-string backup is missing."),
            RegistryValueKind.Binary or RegistryValueKind.None
                => Convert.FromBase64String(snapshot.Value.BinaryBase64 ?? throw new InvalidDataException("Binary backup is missing.")),
            _ => throw new NotSupportedException($"Registry value kind '{snapshot.Kind}' is unsupported.")
        };
        key.SetValue(valueName, restored, snapshot.Kind.Value);
    }

    /// <summary>
    /// Compares a snapshot with the target's normalized desired value: it must exist with the same
    /// kind, then data is compared per kind, ordinally for strings and element by element for
    /// multi-strings. A DWord target normalizing to 1 matches only a DWord snapshot holding 1, not
    /// a QWord holding 1.
    /// </summary>
    private static bool SnapshotMatchesDesired(RegistryValueSnapshot snapshot, MoldsRegistryTarget target)
    {
        if (!snapshot.Existed || snapshot.Kind != target.Kind || snapshot.Value is null) return false;
        var desired = NormalizeDesiredValue(target);
        return target.Kind switch
        {
            RegistryValueKind.DWord => snapshot.Value.DWordValue == Convert.ToInt32(desired),
            RegistryValueKind.QWord => snapshot.Value.QWordValue == Convert.ToInt64(desired),
            RegistryValueKind.String or RegistryValueKind.ExpandString => string.Equals(snapshot.Value.StringValue, Convert.ToString(desired), StringComparison.Ordinal),
            RegistryValueKind.MultiString => desired is string[] items && snapshot.Value.MultiStringValue is not null && snapshot.Value.MultiStringValue.SequenceEqual(items, StringComparer.Ordinal),
            RegistryValueKind.Binary or RegistryValueKind.None => desired is byte[] bytes && string.Equals(snapshot.Value.BinaryBase64, Convert.ToBase64String(bytes), StringComparison.Ordinal),
            _ => false
        };
    }
}
