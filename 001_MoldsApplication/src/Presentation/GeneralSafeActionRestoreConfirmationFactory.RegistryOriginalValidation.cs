/*
 * Checks saved backup payloads of Registry originals before a restore confirmation for them is
 * presented, and throws InvalidDataException on any shape it does not accept. A machine-policy id
 * first passes a 64-bit Registry view check, then either the settings-sync pair check or the
 * single-key, single-value check that maps the id to its expected key path and value name. Both
 * parse PayloadJson, demand exact field sets through RequireRegistryOriginalFields and hand each
 * value snapshot to ValidateRegistryOriginalPresentation. The rest checks a current-user context
 * payload, the consent ids and their labels, and single metadata lookups.
 */
using System.Globalization;
using System.Text.Json;
using System.IO;
using Molds.Core.Domain;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Thirteen ids: the settings-sync id is routed separately and the other twelve each have an
    /// arm in the key/value switch below, so an id added here without an arm reaches the switch's
    /// throwing default.
    /// </summary>
    private static bool IsSelectedMachinePolicyPresentation(string id) => id is
        "memory.disable-pagefile-clearing-at-shutdown-policy" or "qol.disable-cloud-search-policy" or "power.disable-user-presence-qos" or "network.disable-llmnr-policy" or "network.prefer-ipv4-global-preset" or "privacy.disable-find-my-device-policy" or "power.disable-local-fast-startup" or "qol.disable-settings-synchronization" or "qol.exclude-quality-update-drivers" or "qol.disable-paint-cocreator-policy" or "qol.stop-preview-builds-after-public-release" or "qol.disable-paint-image-creator-policy" or "qol.disable-paint-generative-fill-policy";

    private static void ValidateSelectedMachinePolicyPresentation(string id, BackupArtifact backup)
    {
        // The view is checked before any JSON is read, so a backup taken in another view is
        // rejected whatever its payload holds.
        if (LocalMachineRegistryPreferenceContext.ReadOriginal(backup).View != LocalMachineRegistryView.Registry64)
        {
            throw new InvalidDataException("The selected device configuration original has another Registry view.");
        }

        // Settings-sync keeps two values under one key, so it cannot go through the single-value
        // check.
        if (id == "qol.disable-settings-synchronization")
        {
            ValidateSettingsSyncPairPresentation(backup);
            return;
        }

        ValidateSelectedMachinePolicyPayloadPresentation(id, backup);
    }

    private static void ValidateSelectedMachinePolicyPayloadPresentation(string id, BackupArtifact backup)
    {
        // Expected key path and value name per id. Both are later compared ignoring case, so the
        // mixed SOFTWARE and Software spellings here do not matter.
        var (keyPath, valueName) = id switch
        {
            "memory.disable-pagefile-clearing-at-shutdown-policy" => (@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "ClearPageFileAtShutdown"),
            "qol.disable-cloud-search-policy" => (@"SOFTWARE\Policies\Microsoft\Windows\Windows Search", "AllowCloudSearch"),
            "network.disable-llmnr-policy" => (@"Software\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast"),
            "qol.disable-paint-image-creator-policy" => (@"Software\Microsoft\Windows\CurrentVersion\Policies\Paint", PaintAiPolicyDefinitions.Get(PaintAiPolicy.ImageCreator).ValueName),
            "qol.disable-paint-cocreator-policy" => (@"Software\Microsoft\Windows\CurrentVersion\Policies\Paint", PaintAiPolicyDefinitions.Get(PaintAiPolicy.Cocreator).ValueName),
            "qol.disable-paint-generative-fill-policy" => (@"Software\Microsoft\Windows\CurrentVersion\Policies\Paint", PaintAiPolicyDefinitions.Get(PaintAiPolicy.GenerativeFill).ValueName),
            "network.prefer-ipv4-global-preset" => (@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents"),
            "privacy.disable-find-my-device-policy" => (@"SOFTWARE\Policies\Microsoft\FindMyDevice", "AllowFindMyDevice"),
            "qol.exclude-quality-update-drivers" => (@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "ExcludeWUDriversInQualityUpdate"),
            "qol.stop-preview-builds-after-public-release" => (@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "ManagePreviewBuildsPolicyValue"),
            "power.disable-user-presence-qos" => (PowerThrottlingPreferenceKey, "DisableUserPresenceQos"),
            "power.disable-local-fast-startup" => (@"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled"),
            _ => throw new InvalidDataException("The selected device configuration presentation is unsupported."),
        };

        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            // The root must be an object whose only field is Keys.
            RequireRegistryOriginalFields(root, "Keys");
            var keys = RequireProperty(root, "Keys");
            // Exactly one key entry; an empty array, two entries or a non-array all fail.
            if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != 1)
            {
                throw new InvalidDataException("The selected device configuration original must contain its single declared key.");
            }

            var key = keys[0];
            RequireRegistryOriginalFields(key, "KeyPath", "KeyExisted", "Values");
            if (!string.Equals(RequireString(key, "KeyPath"), keyPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The selected device configuration original has another key.");
            }

            var values = RequireProperty(key, "Values");
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 1)
            {
                throw new InvalidDataException("The selected device configuration original must contain its single declared value.");
            }

            var value = values[0];
            RequireRegistryOriginalFields(value, "ValueName", "Snapshot");
            if (!string.Equals(RequireString(value, "ValueName"), valueName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The selected device configuration original has another value name.");
            }

            // The key's KeyExisted travels with the snapshot so a value cannot claim to exist
            // under a key that did not.
            ValidateRegistryOriginalPresentation(RequireBoolean(key, "KeyExisted"), RequireProperty(value, "Snapshot"));
        }
        catch (JsonException ex)
        {
            // JSON syntax errors surface as InvalidDataException, with the parser error kept as
            // the inner exception.
            throw new InvalidDataException("The selected device configuration original is malformed.", ex);
        }
    }

    private static void ValidateSettingsSyncPairPresentation(BackupArtifact backup)
    {
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            RequireRegistryOriginalFields(root, "Keys");
            var keys = RequireProperty(root, "Keys");
            if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != 1)
            {
                throw new InvalidDataException("The settings-sync original must contain its single declared key.");
            }

            var key = keys[0];
            RequireRegistryOriginalFields(key, "KeyPath", "KeyExisted", "Values");
            if (!string.Equals(RequireString(key, "KeyPath"), @"Software\Policies\Microsoft\Windows\SettingSync", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The settings-sync original has another key.");
            }

            var keyExisted = RequireBoolean(key, "KeyExisted");
            var values = RequireProperty(key, "Values");
            // Exactly two entries, so neither an extra value nor a dropped one gets past this
            // point.
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 2)
            {
                throw new InvalidDataException("The settings-sync original must contain exactly its two declared values.");
            }

            // Remove both confirms a name and consumes it. For example, with DisableSettingSync
            // listed twice, the first Remove succeeds and the second returns false and throws as
            // repeated.
            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DisableSettingSync", "DisableSettingSyncUserOverride" };
            foreach (var value in values.EnumerateArray())
            {
                RequireRegistryOriginalFields(value, "ValueName", "Snapshot");
                if (!expected.Remove(RequireString(value, "ValueName")))
                {
                    throw new InvalidDataException("The settings-sync original contains another or repeated value name.");
                }

                // Both values are checked against the same KeyExisted flag of their shared key.
                ValidateRegistryOriginalPresentation(keyExisted, RequireProperty(value, "Snapshot"));
            }

            // Any name still in the set was never matched by an entry.
            if (expected.Count != 0)
            {
                throw new InvalidDataException("The settings-sync original is missing a declared value.");
            }
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The settings-sync original is malformed.", ex);
        }
    }

    /// <summary>
    /// The parse here is not wrapped, so malformed JSON leaves as JsonException rather than
    /// InvalidDataException.
    /// </summary>
    private static void ValidateCurrentUserContextPresentation(string contextPayload)
    {
        using var document = JsonDocument.Parse(contextPayload);
        string[] requiredString = ["Transport", "Machine", "WindowsVersion", "Architecture", "InteractiveSid", "ExecutionSid"];
        string[] requiredInteger = ["View", "SessionId"];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (document.RootElement.ValueKind is not JsonValueKind.Object) throw new InvalidDataException("The saved preference context is not an object.");
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // A property passes only if it is a first occurrence and is either a listed string
            // field with non-blank text or a listed integer field holding an Int32. For example,
            // "View":"64" fails: View is not a string field, and as an integer field its value is
            // not a Number.
            if (!seen.Add(property.Name) || ((!requiredString.Contains(property.Name, StringComparer.Ordinal) || property.Value.ValueKind is not JsonValueKind.String || string.IsNullOrWhiteSpace(property.Value.GetString())) && (!requiredInteger.Contains(property.Name, StringComparer.Ordinal) || property.Value.ValueKind is not JsonValueKind.Number || !property.Value.TryGetInt32(out _)))) throw new InvalidDataException("The saved preference context has an invalid or ambiguous field.");
        }
        // Every name in seen is one of the eight allowed and unique, so a count of eight means all
        // of them were present.
        if (seen.Count != requiredString.Length + requiredInteger.Length) throw new InvalidDataException("The saved preference context is incomplete.");
    }

    /// <summary>
    /// The windowed shape is an object with exactly KeyExisted and Value, where Value is itself a
    /// snapshot.
    /// </summary>
    private static void ValidateWindowedOriginalPresentation(JsonElement root)
    {
        RequireRegistryOriginalFields(root, "KeyExisted", "Value");
        ValidateRegistryOriginalPresentation(RequireBoolean(root, "KeyExisted"), RequireProperty(root, "Value"));
    }

    private static void ValidateRegistryOriginalPresentation(bool keyExisted, JsonElement snapshot)
    {
        RequireRegistryOriginalFields(snapshot, "Existed", "Kind", "Value");
        var existed = RequireBoolean(snapshot, "Existed");
        var kind = RequireProperty(snapshot, "Kind");
        var value = RequireProperty(snapshot, "Value");
        // An absent value must carry null for both Kind and Value; anything else contradicts the
        // Existed flag.
        if (!existed)
        {
            if (kind.ValueKind != JsonValueKind.Null || value.ValueKind != JsonValueKind.Null)
            {
                throw new InvalidDataException("An absent Registry preference has contradictory saved data.");
            }

            return;
        }

        // A present value needs its key to have existed and a Kind that fits in an Int32.
        if (!keyExisted || kind.ValueKind != JsonValueKind.Number || !kind.TryGetInt32(out var runtimeKind))
        {
            throw new InvalidDataException("The saved Registry preference existence or type is contradictory.");
        }

        // Value must be an object with exactly these five typed slots.
        RequireRegistryOriginalFields(value, "StringValue", "DWordValue", "QWordValue", "MultiStringValue", "BinaryBase64");
        // Exactly one slot may be non-null. Combined with the switch below, that slot must be the
        // one matching Kind. For example, Kind 4 with only StringValue set fails because
        // DWordValue is null.
        var present = value.EnumerateObject().Count(p => p.Value.ValueKind != JsonValueKind.Null);
        if (present != 1)
        {
            throw new InvalidDataException("The saved Registry preference must contain one unambiguous typed original.");
        }

        var stringValue = value.GetProperty("StringValue");
        var dwordValue = value.GetProperty("DWordValue");
        var qwordValue = value.GetProperty("QWordValue");
        var multiStringValue = value.GetProperty("MultiStringValue");
        var binaryValue = value.GetProperty("BinaryBase64");
        // Kind selects which slot must hold data. The DWord slot must fit Int32, so 4294967295
        // fails TryGetInt32 and is rejected, while -1 passes. Any Kind without an arm is invalid.
        var valid = runtimeKind switch
        {
            1 or 2 => stringValue.ValueKind == JsonValueKind.String,
            4 => dwordValue.ValueKind == JsonValueKind.Number && dwordValue.TryGetInt32(out _),
            11 => qwordValue.ValueKind == JsonValueKind.Number && qwordValue.TryGetInt64(out _),
            7 => multiStringValue.ValueKind == JsonValueKind.Array && multiStringValue.EnumerateArray().All(p => p.ValueKind == JsonValueKind.String),
            -1 or 3 => ValidRegistryOriginalBinary(binaryValue),
            _ => false,
        };
        if (!valid)
        {
            throw new InvalidDataException("The saved Registry preference typed representation is unsupported or incomplete.");
        }
    }

    /// <summary>
    /// Enforces an exact field set: no extra, repeated or missing names, compared case-sensitively.
    /// For example, an object with both Keys and keys fails on keys.
    /// </summary>
    private static void RequireRegistryOriginalFields(JsonElement element, params string[] fields)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The saved Registry preference is not a complete object.");
        }

        var actual = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!fields.Contains(property.Name, StringComparer.Ordinal) || !actual.Add(property.Name))
            {
                throw new InvalidDataException("The saved Registry preference contains additional or duplicate fields.");
            }
        }

        // With no unknown or repeated names seen, a count equal to fields.Length means each
        // required field appeared.
        if (actual.Count != fields.Length)
        {
            throw new InvalidDataException("The saved Registry preference contains missing fields.");
        }
    }

    /// <summary>
    /// Returns false instead of throwing, so a null or non-string slot and undecodable Base64 are
    /// both reported as an invalid typed representation.
    /// </summary>
    private static bool ValidRegistryOriginalBinary(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        try
        {
            // The decoded bytes are discarded; only whether decoding succeeds matters.
            Convert.FromBase64String(value.GetString()!);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Twelve consent ids, each with a matching arm in DirectStringConsentLabel, so no id accepted
    /// here reaches its throwing default.
    /// </summary>
    private static bool IsDirectStringConsent(string id) => id is "privacy.deny-app-location" or "privacy.deny-app-contacts" or "privacy.deny-app-calendar" or "privacy.deny-app-account-info" or "privacy.deny-app-call-history" or "privacy.deny-app-phone-calls" or "privacy.deny-app-diagnostics" or "privacy.deny-app-email" or "privacy.deny-app-tasks" or "privacy.deny-app-messaging" or "privacy.deny-app-radio-control" or "privacy.deny-app-voice-activation";

    /// <summary>
    /// User-facing label for each consent id; any other id throws.
    /// </summary>
    private static string DirectStringConsentLabel(string id) => id switch
    {
        "privacy.deny-app-location" => "Location access",
        "privacy.deny-app-account-info" => "Account-information access",
        "privacy.deny-app-contacts" => "Contacts access",
        "privacy.deny-app-calendar" => "Calendar access",
        "privacy.deny-app-call-history" => "Call-history access",
        "privacy.deny-app-phone-calls" => "Phone-call access",
        "privacy.deny-app-email" => "Email access",
        "privacy.deny-app-messaging" => "Messaging access",
        "privacy.deny-app-tasks" => "Task-data access",
        "privacy.deny-app-radio-control" => "Radio-control access",
        "privacy.deny-app-diagnostics" => "App diagnostic-information access",
        "privacy.deny-app-voice-activation" => "Voice activation",
        _ => throw new InvalidDataException("The selected consent identity is unsupported."),
    };

    /// <summary>
    /// True only when exactly one metadata key matches ignoring case and its value is not blank.
    /// Two keys differing only in case count as two and fail, even if one would look up.
    /// </summary>
    private static bool HasSingleMetadata(BackupArtifact backup, string key, out string value)
    {
        // Assigned first so the out parameter is set even when the count test short-circuits the
        // lookup.
        value = string.Empty;
        return backup.Metadata.Keys.Count(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) == 1 && backup.Metadata.TryGetValue(key, out value!) && !string.IsNullOrWhiteSpace(value);
    }
}
