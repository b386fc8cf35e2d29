/*
 * Restores a Registry-backed tweak to a backed-up original, and parses the JSON payloads and
 * context records that the restore depends on. RestoreExact routes by contract kind:
 * activity-policy pairs go to RestoreActivityPoliciesExact, appearance originals go to
 * RestoreAppearanceExact after their context is validated, and machine-singleton and plain
 * receipts share one read, compare, write and verify sequence. Both restore sequences read the
 * live context before and after reading state. They write only when the live state differs from
 * the original, then run a separate final read whose result decides success. The payload readers
 * check the JSON shape field by field with RequireFields before deserializing, so unexpected,
 * duplicate or missing properties are rejected instead of defaulted.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recipes;

#pragma warning disable CA1416

internal sealed partial class MoldsRegistryBundleTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Blocked means no write was made and the outcome could not be settled. Fail means a restore
    /// write was issued but could not be confirmed. This lets callers tell an untouched system from
    /// a partially restored one.
    /// </summary>
    private OperationResult RestoreExact(BackupArtifact backup)
    {
        // Activity-policy pairs have their own receipt schema and matching rule, so they leave
        // before any generic check.
        if (IsActivityPoliciesContract) return RestoreActivityPoliciesExact(backup);
        // Machine-singleton receipts are only screened here. When every check passes, control
        // falls through to the shared generic sequence below rather than returning.
        if (IsMachineSingletonContract)
        {
            try
            {
                MoldsRegistryBundleState historicalOriginal = ReadLegacyBackup(backup);
                // The key count uses a case-insensitive comparison, so a metadata dictionary
                // holding two spellings of the context key is refused instead of one being picked.
                if (backup.Metadata is null
                    || backup.Metadata.Keys.Count(name => string.Equals(name, "registry-context", StringComparison.OrdinalIgnoreCase)) != 1
                    || !backup.Metadata.TryGetValue("registry-context", out string? historicalContext))
                {
                    return OperationResult.Blocked("The historical policy original lacks an unambiguous acquired machine/account/view context; no recovery I/O or writes were attempted.");
                }

                ValidatePowerThrottlingContext(historicalContext);
                // The recorded context must equal the freshly read live context string exactly.
                // Any difference stops before the selected values are touched.
                if (ReadExactContext() != historicalContext)
                    return OperationResult.Blocked("The acquired policy context no longer matches; no selected recovery reads or writes were attempted.");
                // This path only rewrites values in keys that already existed; recreating a
                // missing container is not part of it.
                if (historicalOriginal.Keys.Any(key => !key.KeyExisted))
                    return OperationResult.Blocked("The original policy leaf was absent; contextual container recovery is not qualified and no recovery I/O was attempted.");
            }
            catch (Exception exception) when (IsContractFailure(exception))
            {
                // Only exceptions accepted by IsContractFailure become a Blocked result; any
                // others propagate to the caller.
                return OperationResult.Blocked("The selected policy original or context is invalid (" + exception.GetType().Name + "); no recovery I/O was attempted.");
            }
        }
        if (IsAppearanceContract)
        {
            try
            {
                var appearanceOriginal = ReadLegacyBackup(backup);
                // Unlike the singleton branch, a single TryGetValue lookup is used here and no
                // count of differently spelled keys is taken.
                if (backup.Metadata is null || !backup.Metadata.TryGetValue("registry-context", out string? openContext))
                    return OperationResult.Blocked("The legacy original has no acquired account/view context; no recovery reads or writes were attempted.");
                // The parsed context is discarded. The call is made so that a malformed context,
                // or one whose architecture and view disagree, throws and is turned into Blocked
                // below.
                ReadAppearanceContext(openContext);
                if (appearanceOriginal.Keys.Any(key => !key.KeyExisted))
                    return OperationResult.Blocked("The original contains an absent leaf container; contextual container recovery is not qualified.");
                // Appearance restores return directly and never reach the generic sequence.
                return RestoreAppearanceExact(appearanceOriginal, openContext);
            }
            catch (Exception exception) when (IsContractFailure(exception))
            {
                return OperationResult.Blocked("The contextual original is invalid or incomplete (" + exception.GetType().Name + "); no recovery was attempted.");
            }
        }
        // Generic receipts must carry this tweak's id, schema version 1 and a non-blank context
        // string.
        if (backup.TweakId != Metadata.Id || backup.SchemaVersion != 1
            || backup.Metadata is null || !backup.Metadata.TryGetValue("registry-context", out string? acquiredContext)
            || string.IsNullOrWhiteSpace(acquiredContext))
        {
            return OperationResult.Blocked("This receipt lacks the reviewed identity, schema or acquired context; restore is incomplete.");
        }

        MoldsRegistryBundleState original;
        try
        {
            // The payload is parsed before any live read, so a bad payload is refused without
            // Registry I/O.
            original = ReadExactPayload(backup.PayloadJson);
        }
        catch (Exception exception) when (IsContractFailure(exception))
        {
            return OperationResult.Blocked("The selected original is invalid or incomplete (" + exception.GetType().Name + ").");
        }

        // wrote records whether a restore write was issued, and it later decides between Fail and
        // Blocked.
        var wrote = false;
        // externallyChanged marks a live state that is neither the original nor this tweak's
        // desired state.
        var externallyChanged = false;
        Exception? recoveryException = null;
        try
        {
            // The early returns in this block skip the final verification, because nothing has
            // been written at that point.
            if (ReadExactContext() != acquiredContext)
                return OperationResult.Blocked("The acquired Registry context no longer matches; no restore was attempted.");
            var current = ReadExactState(acquiredContext);
            // Reading the context again after the state read catches a context switch that
            // happened while the values were being read.
            if (ReadExactContext() != acquiredContext)
                return OperationResult.Blocked("The Registry context changed during the restore read.");
            if (!ExactMatches(current, original))
            {
                // Only a live state equal to what this tweak applies is overwritten. Any other
                // differing state is kept as a newer external choice.
                if (!IsDesired(current))
                    externallyChanged = true;
                else
                {
                    wrote = true;
                    _exactIo.Restore(original, current, acquiredContext);
                }
            }
        }
        catch (Exception exception) when (IsContractFailure(exception))
        {
            // The exception is held rather than returned, so the independent final read still
            // runs, even after a failed write.
            recoveryException = exception;
        }

        var verifiedExact = false;
        try
        {
            // This second read runs whether or not a write happened, and it is the only source of
            // a success result.
            var probe = ReadExactState(acquiredContext);
            verifiedExact = ReadExactContext() == acquiredContext && ExactMatches(probe, original);
        }
        catch (Exception exception) when (IsContractFailure(exception))
        {
            // The first exception is kept, so a write failure is reported ahead of a later
            // verification failure.
            recoveryException ??= exception;
        }
        if (recoveryException is not null)
        {
            return wrote
                ? OperationResult.Fail("Selected Registry recovery failed (" + recoveryException.GetType().Name + "); final recovery is incomplete.")
                : OperationResult.Blocked("Selected Registry recovery could not be validated (" + recoveryException.GetType().Name + ").");
        }
        // This is checked before verification, so even when the probe matches, a preserved
        // external change still reports Blocked.
        if (externallyChanged)
            return OperationResult.Blocked("A newer external selected state was preserved; recovery is incomplete.");
        // Example: if current equals the original, nothing is written, the probe matches and Ok is
        // returned. If current differs and equals the desired state, a write happens, and a probe
        // that still differs yields Fail.
        if (!verifiedExact)
            return wrote
                ? OperationResult.Fail("The final selected Registry state does not match the original.")
                : OperationResult.Blocked("The selected state changed during recovery; no restore write was performed.");
        return OperationResult.Ok("The exact selected original value or absence was verified; container metadata and runtime effects are not certified.");
    }

    /// <summary>
    /// Handles activity-policy pair receipts, which require schema version 2. Schema 1 receipts are
    /// parsed only to show they are readable, and are then refused.
    /// </summary>
    private OperationResult RestoreActivityPoliciesExact(BackupArtifact backup)
    {
        MoldsRegistryBundleState original;
        string acquiredContext;
        try
        {
            if (backup is not null && backup.SchemaVersion == 1)
            {
                // The parsed result is discarded; a parse failure becomes the invalid-original
                // Blocked result in the catch below.
                ReadLegacyBackup(backup);
                return OperationResult.Blocked("The historical pair original remains readable but lacks qualified acquired context; no recovery I/O was attempted.");
            }
            if (backup is null || backup.TweakId != Metadata.Id || backup.SchemaVersion != 2
                || backup.Metadata is null
                || backup.Metadata.Keys.Count(name => string.Equals(name, "registry-context", StringComparison.OrdinalIgnoreCase)) != 1
                || !backup.Metadata.TryGetValue("registry-context", out acquiredContext!))
            {
                return OperationResult.Blocked("The pair receipt lacks its exact identity, schema or acquired context; no recovery I/O was attempted.");
            }
            // The payload goes through the legacy reader with requireExisting left true, so an
            // original with an absent key throws here.
            original = ReadExactPayload(backup.PayloadJson);
            ValidatePowerThrottlingContext(acquiredContext);
            if (ReadExactContext() != acquiredContext)
                return OperationResult.Blocked("The acquired pair context no longer matches; no selected recovery I/O was attempted.");
        }
        catch (Exception exception) when (IsContractFailure(exception))
        {
            return OperationResult.Blocked("The pair original or context is invalid (" + exception.GetType().Name + "); no recovery I/O was attempted.");
        }

        var wrote = false;
        Exception? recoveryException = null;
        try
        {
            var current = ReadExactState(acquiredContext);
            if (ReadExactContext() != acquiredContext)
                return OperationResult.Blocked("The pair context changed during recovery acquisition; no write was attempted.");
            // Unlike the generic sequence there is no desired-state test: any difference from the
            // original leads to a write.
            if (!SelectedExactMatches(current, original))
            {
                wrote = true;
                _exactIo.Restore(original, current, acquiredContext);
            }
        }
        catch (Exception exception) when (IsContractFailure(exception) || exception is AggregateException)
        {
            // AggregateException is also caught in this method, so failures reported as an
            // aggregate still produce a result instead of propagating.
            recoveryException = exception;
        }

        var verifiedExact = false;
        try
        {
            // The context is checked before the probe so the final read does not run under a
            // changed context. The thrown exception goes through the same filter as the other
            // failures.
            if (ReadExactContext() != acquiredContext) throw new InvalidDataException("The pair context changed before final acquisition.");
            var probe = ReadExactState(acquiredContext);
            verifiedExact = ReadExactContext() == acquiredContext && SelectedExactMatches(probe, original);
        }
        catch (Exception exception) when (IsContractFailure(exception) || exception is AggregateException)
        {
            recoveryException ??= exception;
        }
        if (recoveryException is not null)
        {
            return wrote
                ? OperationResult.Fail("Selected pair recovery remains incomplete (" + recoveryException.GetType().Name + "); independent final acquisition was attempted.")
                : OperationResult.Blocked("Selected pair recovery could not be validated (" + recoveryException.GetType().Name + ").");
        }
        if (!verifiedExact)
            return wrote
                ? OperationResult.Fail("The selected pair does not match its exact original after recovery.")
                : OperationResult.Blocked("The selected pair changed during recovery; no write was performed.");
        return OperationResult.Ok("The selected pair's original values or absences were independently verified; history, container metadata and effective behavior are separate.");
    }

    /// <summary>
    /// For appearance and activity contracts, the multi-key legacy reader is used. Otherwise
    /// exactly one key and one value, matching the first declared target, are accepted.
    /// requireExisting only affects the legacy branch.
    /// </summary>
    private MoldsRegistryBundleState ReadExactPayload(string payload, bool requireExisting = true)
    {
        if (IsAppearanceContract || IsActivityPoliciesContract)
        {
            var legacy = ReadLegacyPayload(payload);
            if (requireExisting && legacy.Keys.Any(key => !key.KeyExisted))
                throw new InvalidDataException("Selected existing leaf keys are required; absent containers will not be created.");
            return legacy;
        }
        if (string.IsNullOrWhiteSpace(payload))
            throw new InvalidDataException("The selected material is unavailable.");
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        RequireFields(root, "Keys");
        var keys = root.GetProperty("Keys");
        // Only one-element arrays are accepted: an empty array or a second entry is refused
        // instead of one being chosen.
        if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != 1)
            throw new InvalidDataException("The selected key set is incomplete or ambiguous.");
        var key = keys[0];
        RequireFields(key, "Hive", "KeyPath", "KeyExisted", "Values");
        // The hive number must fit an Int32 and equal the first target's hive. The key path is
        // compared case-insensitively, and KeyExisted must be the literal true.
        if (key.GetProperty("Hive").ValueKind != JsonValueKind.Number
            || !key.GetProperty("Hive").TryGetInt32(out int hive)
            || hive != (int)_targets[0].Hive
            || key.GetProperty("KeyPath").ValueKind != JsonValueKind.String
            || !string.Equals(key.GetProperty("KeyPath").GetString(), _targets[0].KeyPath, StringComparison.OrdinalIgnoreCase)
            || key.GetProperty("KeyExisted").ValueKind != JsonValueKind.True)
            throw new InvalidDataException("The existing selected key identity was not acquired.");
        var values = key.GetProperty("Values");
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 1)
            throw new InvalidDataException("The selected value set is incomplete or ambiguous.");
        var value = values[0];
        RequireFields(value, "ValueName", "Snapshot");
        if (value.GetProperty("ValueName").ValueKind != JsonValueKind.String
            || !string.Equals(value.GetProperty("ValueName").GetString(), _targets[0].ValueName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The selected value identity does not match.");
        var snapshot = value.GetProperty("Snapshot");
        RequireFields(snapshot, "Existed", "Kind", "Value");
        var existedKind = snapshot.GetProperty("Existed").ValueKind;
        if (existedKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException("The selected value presence is unknown.");
        // Value fields are structurally required only for a present value; an absent snapshot's
        // Value is left to ValidateMaterial.
        if (snapshot.GetProperty("Existed").GetBoolean())
            RequireFields(snapshot.GetProperty("Value"), "StringValue", "DWordValue", "QWordValue", "MultiStringValue", "BinaryBase64");
        // The whole payload is deserialized only after the shape checks pass, so default values
        // cannot stand in for missing properties.
        var state = JsonSerializer.Deserialize<MoldsRegistryBundleState>(payload) ?? throw new InvalidDataException("The selected material was not acquired.");
        ValidateMaterial(state.Keys[0].Values[0].Snapshot);
        return state;
    }

    /// <summary>
    /// Accepts one entry per distinct declared key, and within it one entry per distinct declared
    /// value name, in any order.
    /// </summary>
    private MoldsRegistryBundleState ReadLegacyPayload(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            throw new InvalidDataException("The acquired Registry material is unavailable.");
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        RequireFields(root, "Keys");
        // Example: three targets, two values under one key and one under another, give two entries
        // with value-name sets of sizes 2 and 1. Keys must then have length 2, and those two
        // Values arrays must have lengths 2 and 1.
        var expected = _targets
            .GroupBy(target => (target.Hive, target.KeyPath), MoldsRegistryKeyIdentityComparer.Instance)
            .ToDictionary(
                group => group.Key,
                group => group.Select(target => target.ValueName).ToHashSet(StringComparer.OrdinalIgnoreCase),
                MoldsRegistryKeyIdentityComparer.Instance);
        var keys = root.GetProperty("Keys");
        if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != expected.Count)
            throw new InvalidDataException("The acquired key set is incomplete or ambiguous.");
        var seen = new HashSet<(MoldsRegistryHive, string)>(MoldsRegistryKeyIdentityComparer.Instance);
        foreach (var key in keys.EnumerateArray())
        {
            RequireFields(key, "Hive", "KeyPath", "KeyExisted", "Values");
            if (key.GetProperty("Hive").ValueKind != JsonValueKind.Number || !key.GetProperty("Hive").TryGetInt32(out int hive)
                || key.GetProperty("KeyPath").ValueKind != JsonValueKind.String
                || key.GetProperty("KeyExisted").ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new InvalidDataException("The acquired key identity or presence is incomplete.");
            var identity = ((MoldsRegistryHive)hive, key.GetProperty("KeyPath").GetString()!);
            // The array length equals the expected key count, and each identity must be expected
            // and not yet seen, so every declared key appears exactly once.
            if (!expected.TryGetValue(identity, out var expectedValues) || !seen.Add(identity))
                throw new InvalidDataException("The acquired key does not match the declared selection.");
            var values = key.GetProperty("Values");
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != expectedValues.Count)
                throw new InvalidDataException("The acquired value set is incomplete or ambiguous.");
            var observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in values.EnumerateArray())
            {
                RequireFields(value, "ValueName", "Snapshot");
                // The same rule of matching length plus uniqueness applies to value names,
                // compared case-insensitively.
                if (value.GetProperty("ValueName").ValueKind != JsonValueKind.String
                    || !expectedValues.Contains(value.GetProperty("ValueName").GetString()!)
                    || !observed.Add(value.GetProperty("ValueName").GetString()!))
                    throw new InvalidDataException("The acquired value does not match the declared selection.");
                var snapshot = value.GetProperty("Snapshot");
                RequireFields(snapshot, "Existed", "Kind", "Value");
                if (snapshot.GetProperty("Existed").ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new InvalidDataException("The acquired value presence is unknown.");
                if (snapshot.GetProperty("Existed").GetBoolean())
                {
                    // A present value cannot sit under a key recorded as absent, and its Kind must
                    // be an integer. An absent value must have null Kind and Value.
                    if (!key.GetProperty("KeyExisted").GetBoolean()
                        || snapshot.GetProperty("Kind").ValueKind != JsonValueKind.Number
                        || !snapshot.GetProperty("Kind").TryGetInt32(out _))
                        throw new InvalidDataException("Present Registry material has a contradictory key or type.");
                    RequireFields(snapshot.GetProperty("Value"), "StringValue", "DWordValue", "QWordValue", "MultiStringValue", "BinaryBase64");
                }
                else if (snapshot.GetProperty("Kind").ValueKind != JsonValueKind.Null || snapshot.GetProperty("Value").ValueKind != JsonValueKind.Null)
                    throw new InvalidDataException("Absent Registry material is contradictory.");
            }
        }
        var state = JsonSerializer.Deserialize<MoldsRegistryBundleState>(payload) ?? throw new InvalidDataException("The acquired Registry material could not be read.");
        // ValidateMaterial runs on every value once deserialization has succeeded.
        foreach (var value in state.Keys.SelectMany(key => key.Values))
            ValidateMaterial(value.Snapshot);
        return state;
    }

    /// <summary>
    /// Requires an object whose property names are exactly the given set. Names must match
    /// case-sensitively, a repeat of a name in any casing is refused, and none may be missing.
    /// </summary>
    internal static void RequireFields(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("A complete object is required.");
        var observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
        {
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !observed.Add(property.Name))
                throw new InvalidDataException("Unexpected or duplicate material is not accepted.");
        }
        // Example: checking for Existed, Kind and Value against an object with only Existed and
        // Kind observes two names, not three, so it throws. A property spelled existed fails the
        // ordinal match earlier.
        if (observed.Count != names.Length)
            throw new InvalidDataException("Acquired material is incomplete.");
    }

    /// <summary>
    /// Checks the declared targets against fixed expectations before appearance restores rely on
    /// them, throwing ArgumentException on any mismatch.
    /// </summary>
    private void ValidateAppearanceDeclaration()
    {
        if (Metadata.Id == HidePrintId)
        {
            var paths = _targets.Select(target => target.KeyPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Counts must be equal and the case-insensitive path sets must match. Every target
            // must be a machine String value with an empty desired value, and the value-name
            // comparison is case-sensitive.
            if (_targets.Count != HidePrintPaths.Count || !paths.SetEquals(HidePrintPaths)
                || _targets.Any(target => target.Hive != MoldsRegistryHive.LocalMachine
                    || target.ValueName != "ProgrammaticAccessOnly"
                    || target.Kind != RegistryValueKind.String
                    || target.DesiredValue is not string withheld || withheld!.Length != 0))
                throw new ArgumentException("The contextual Print contract requires its exact 19 machine declarations.");
            return;
        }
        // Exactly two DWord targets are required. Under the dark-mode id, both are current-user
        // light-theme flags desired as 0. Under any other id, both are notification-center policy
        // values desired as 1 in the machine or user hive.
        if (_targets.Count != 2 || !_targets.All(target =>
            target.Kind == RegistryValueKind.DWord && target.DesiredValue is int desired
            && ((Metadata.Id == "molds.appearance.dark-mode"
                && target.Hive == MoldsRegistryHive.CurrentUser && desired == 0
                && string.Equals(target.KeyPath, "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", StringComparison.OrdinalIgnoreCase)
                && target.ValueName is "AppsUseLightTheme" or "SystemUsesLightTheme")
            || (Metadata.Id != "molds.appearance.dark-mode"
                && desired == 1
                && target.Hive is MoldsRegistryHive.LocalMachine or MoldsRegistryHive.CurrentUser
                && string.Equals(target.KeyPath, "SOFTWARE\\Policies\\Microsoft\\Windows\\Explorer", StringComparison.OrdinalIgnoreCase)
                && target.ValueName == "DisableNotificationCenter"))))
            throw new ArgumentException("The contextual appearance contract requires its exact two historical declarations.");
    }

    /// <summary>
    /// Validates a context JSON string and returns it as an AppearanceContext. Every field must be
    /// present, Version must be 1 and SessionId must be non-negative.
    /// </summary>
    private static AppearanceContext ReadAppearanceContext(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) throw new InvalidDataException("The account/view context is unavailable.");
        using var document = JsonDocument.Parse(payload);
        var raw = document.RootElement;
        RequireFields(raw, "Version", "MachineName", "WindowsVersion", "ProcessArchitecture", "RegistryView", "SessionId", "InteractiveSid", "ExecutionSid");
        if (raw.GetProperty("Version").ValueKind != JsonValueKind.Number || !raw.GetProperty("Version").TryGetInt32(out int version) || version != 1
            || raw.GetProperty("SessionId").ValueKind != JsonValueKind.Number || !raw.GetProperty("SessionId").TryGetInt32(out int session) || session < 0)
            throw new InvalidDataException("The acquired context version/session is invalid.");
        // Every text field must be a non-blank string with no control characters.
        foreach (var required in new[] { "MachineName", "WindowsVersion", "ProcessArchitecture", "RegistryView", "InteractiveSid", "ExecutionSid" })
        {
            if (raw.GetProperty(required).ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(raw.GetProperty(required).GetString())
                || raw.GetProperty(required).GetString()!.Any(char.IsControl))
                throw new InvalidDataException("The acquired context has incomplete identity fields.");
        }
        var context = JsonSerializer.Deserialize<AppearanceContext>(payload) ?? throw new InvalidDataException("The acquired context is incomplete.");
        // The architecture must agree with the recorded default view: X64 or Arm64 with
        // RegistryDefault64, X86 or Arm with RegistryDefault32. Any other architecture name is
        // refused.
        if (!Version.TryParse(context.WindowsVersion, out _) || !IsSidText(context.InteractiveSid) || !IsSidText(context.ExecutionSid)
            || !((context.ProcessArchitecture is "X64" or "Arm64" && context.RegistryView == "RegistryDefault64")
                 || (context.ProcessArchitecture is "X86" or "Arm" && context.RegistryView == "RegistryDefault32")))
            throw new InvalidDataException("The acquired SID, build or default view is invalid.");
        return context;
    }

    /// <summary>
    /// Checks the textual shape of a security identifier: S, revision 1, an authority of at most 48
    /// bits, then one to fifteen unsigned 32-bit sub-authorities with no signs or spaces. Example:
    /// S-1-5-18 splits into four parts with authority 5 and sub-authority 18, so it passes.
    /// </summary>
    private static bool IsSidText(string text)
    {
        var parts = text.Split('-');
        if (parts.Length is < 4 or > 18 || parts[0] != "S" || parts[1] != "1"
            || !ulong.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var authority) || authority > 0xFFFF_FFFF_FFFFul)
            return false;
        return parts.Skip(3).All(part => uint.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _));
    }

    /// <summary>
    /// Builds the live context from the current process and session, then runs it through
    /// ReadAppearanceContext, so a context that would be refused when read back is refused here. It
    /// returns the serialized string itself.
    /// </summary>
    private static string ReadAppearanceNativeContext()
    {
        var interactive = Registry.WindowsInteractiveUserRegistry.ResolveCurrentSessionUserIdentity();
        using var execution = System.Security.Principal.WindowsIdentity.GetCurrent();
        var executionSid = execution.User?.Value ?? throw new InvalidDataException("The execution identity is unavailable.");
        // The view follows process bitness, so a 64-bit process records RegistryDefault64 and a
        // 32-bit one RegistryDefault32.
        var payload = JsonSerializer.Serialize(new AppearanceContext(
            1,
            Environment.MachineName,
            Environment.OSVersion.Version.ToString(),
            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            Environment.Is64BitProcess ? "RegistryDefault64" : "RegistryDefault32",
            interactive.Item1,
            interactive.Item2,
            executionSid));
        ReadAppearanceContext(payload);
        return payload;
    }
}
#pragma warning restore CA1416
