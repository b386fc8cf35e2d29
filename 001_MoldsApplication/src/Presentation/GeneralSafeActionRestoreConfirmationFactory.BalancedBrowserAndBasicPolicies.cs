/*
 * Validates saved originals and recorded context before a restore is confirmed, and builds the
 * plain-text descriptions shown for those originals. Each validator parses the JSON and checks
 * field sets, types, scopes, key paths and value names, and throws InvalidDataException on the
 * first mismatch. Lookup helpers turn a selected action id into a browser policy definition or a
 * registry key and value pair. Validators and formatters both use these lookups, so they agree on
 * the target. The formatters index Keys[0] and read properties directly, so they depend on the
 * payload shape that the matching validator checks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Domain;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Checks a recorded context read against the current logical host and account, and returns the
    /// file and actor hashes. The MachineSha256 text from FileContext becomes NewEvidence, and
    /// ActorSha256 becomes OriginalEvidence. It checks the scope and flags first, then the
    /// interval, then the hashes, so a record that claims too much fails before its timestamps are
    /// looked at.
    /// </summary>
    static (string NewEvidence, string OriginalEvidence) PolicyFileObservation(
        JsonElement read,
        LocalMachineRegistryPreferenceContext context,
        long earliest,
        long latest)
    {
        RequireRegistryOriginalFields(
            read,
            "FileContext",
            "StartedUtc",
            "FinishedUtc",
            "StartedTimestamp",
            "FinishedTimestamp",
            "Origin",
            "ContextScope",
            "PhysicalMachineIdentityObserved",
            "InteractiveAccountIdentityObserved",
            "MutationQualified");
        // The scope must be exactly this string, and all three booleans must be false. Any true
        // flag rejects the record as claiming identity or mutation rights it did not acquire.
        if (PolicyText(read, "ContextScope") !=
            "apps-read-only-logical-host-account-domain-v1" ||
            RequireBoolean(read, "PhysicalMachineIdentityObserved") ||
            RequireBoolean(read, "InteractiveAccountIdentityObserved") ||
            RequireBoolean(read, "MutationQualified"))
        {
            throw new InvalidDataException(
                "The recorded context overstates acquired identity or mutation qualification.");
        }
        var startedTimestamp = PolicyTimestamp(read, "StartedTimestamp");
        var finishedTimestamp = PolicyTimestamp(read, "FinishedTimestamp");
        var startedElement = RequireProperty(read, "StartedUtc");
        var finishedElement = RequireProperty(read, "FinishedUtc");
        // The ValueKind checks come before TryGetDateTimeOffset because that method throws
        // InvalidOperationException on non-string elements; checking first keeps every failure an
        // InvalidDataException. Example with earliest 100 and latest 200: started 120 and finished
        // 150 passes, while started 90, finished 210, or finished 110 with started 120 each fail.
        // finishedUtc is not compared with default, but it must be at least startedUtc, which must
        // itself be non-default.
        if (startedTimestamp < earliest ||
            finishedTimestamp < startedTimestamp ||
            finishedTimestamp > latest ||
            startedElement.ValueKind != JsonValueKind.String ||
            finishedElement.ValueKind != JsonValueKind.String ||
            !startedElement.TryGetDateTimeOffset(out var startedUtc) ||
            !finishedElement.TryGetDateTimeOffset(out var finishedUtc) ||
            startedUtc == default ||
            finishedUtc < startedUtc)
        {
            throw new InvalidDataException(
                "The recorded context interval is incomplete or inconsistent.");
        }

        // FileContext is a nested object that holds exactly the two hashes. Its MachineSha256 is
        // returned as the file evidence, not compared to the context.
        var fileContext = RequireProperty(read, "FileContext");
        RequireRegistryOriginalFields(
            fileContext,
            "MachineSha256",
            "ActorSha256");
        var file = PolicyText(fileContext, "MachineSha256");
        var actor = PolicyText(fileContext, "ActorSha256");
        var origin = RequireProperty(read, "Origin");
        RequireRegistryOriginalFields(
            origin,
            "MachineNameSha256",
            "AccountDomainSidSha256");
        // The hash texts are compared with string !=, which is ordinal and case-sensitive.
        // PolicyHash accepts uppercase only, so the context hashes must also be uppercase hex for
        // an honest record to match.
        if (!PolicyHash(file) ||
            !PolicyHash(actor) ||
            actor != context.ExecutionSidSha256 ||
            PolicyText(origin, "MachineNameSha256") != context.MachineNameSha256 ||
            PolicyText(origin, "AccountDomainSidSha256") !=
                context.AccountDomainSidSha256)
        {
            throw new InvalidDataException(
                "The recorded policy and file observations have another logical host/account origin.");
        }
        return (file, actor);
    }

    /// <summary>
    /// Accepts only a JSON string with at least one character. An empty string, null, a number or
    /// an object all raise the same InvalidDataException.
    /// </summary>
    static string PolicyText(JsonElement root, string name)
    {
        var value = RequireProperty(root, name);
        if (value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { Length: > 0 } text)
        {
            throw new InvalidDataException(
                "A recorded policy field is missing or has another type.");
        }
        return text;
    }

    /// <summary>
    /// Accepts an integral JSON number that fits in Int64 and is zero or more. For example, 0 and
    /// 42 pass, while 1.5, -1 or a quoted "42" are rejected.
    /// </summary>
    static long PolicyTimestamp(JsonElement root, string name)
    {
        var value = RequireProperty(root, name);
        if (value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out var timestamp) ||
            timestamp < 0)
        {
            throw new InvalidDataException(
                "A recorded policy timestamp is missing or invalid.");
        }
        return timestamp;
    }

    /// <summary>
    /// Accepts only an integral JSON number within the Int32 range. Any sign is allowed, and no
    /// further range check is applied.
    /// </summary>
    static int PolicyInt32(JsonElement root, string name)
    {
        var value = RequireProperty(root, name);
        if (value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var result))
        {
            throw new InvalidDataException(
                "A recorded policy integer is missing or invalid.");
        }
        return result;
    }

    /// <summary>
    /// Accepts exactly 64 characters of digits and uppercase A to F, the hex length of a SHA-256
    /// digest. A lowercase digest, or a 63-character string, returns false.
    /// </summary>
    static bool PolicyHash(string text) =>
        text.Length == 64 &&
        text.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// Maps an id to its canonical lowercase spelling by case-insensitive search, so
    /// "APPS.EDGE.BALANCED-EFFICIENCY-POLICY" yields "apps.edge.balanced-efficiency-policy".
    /// Array.Find returns null when nothing matches; the null-forgiving operator does not change
    /// that.
    /// </summary>
    static string BalancedBrowserPresentationId(string id) =>
        Array.Find(
            new[]
            {
                "apps.chrome.balanced-memory-saver-policy",
                "apps.edge.balanced-efficiency-policy",
                "apps.brave.balanced-memory-saver-policy",
                "apps.chrome.maximum-memory-saver-policy",
                "apps.edge.maximum-efficiency-policy",
                "apps.brave.maximum-memory-saver-policy"
            },
            value => id.Equals(
                value,
                StringComparison.OrdinalIgnoreCase))!;

    /// <summary>
    /// Matching here is exact and case-sensitive, unlike BalancedBrowserPresentationId. A
    /// differently cased id therefore throws here. The three balanced ids use the default preset
    /// overload, and the three maximum ids pass BrowserMemoryPreset.Maximum.
    /// </summary>
    static BrowserBalancedMemoryPolicyDefinition BalancedBrowserSelection(string id) =>
        id switch
        {
            "apps.chrome.balanced-memory-saver-policy" =>
                BrowserBalancedMemoryPolicyDefinition.For(
                    BrowserBalancedMemoryPolicy.Chrome),
            "apps.edge.balanced-efficiency-policy" =>
                BrowserBalancedMemoryPolicyDefinition.For(
                    BrowserBalancedMemoryPolicy.Edge),
            "apps.brave.balanced-memory-saver-policy" =>
                BrowserBalancedMemoryPolicyDefinition.For(
                    BrowserBalancedMemoryPolicy.Brave),
            "apps.chrome.maximum-memory-saver-policy" =>
                BrowserBalancedMemoryPolicyDefinition.For(
                    BrowserBalancedMemoryPolicy.Chrome,
                    BrowserMemoryPreset.Maximum),
            "apps.edge.maximum-efficiency-policy" =>
                BrowserBalancedMemoryPolicyDefinition.For(
                    BrowserBalancedMemoryPolicy.Edge,
                    BrowserMemoryPreset.Maximum),
            "apps.brave.maximum-memory-saver-policy" =>
                BrowserBalancedMemoryPolicyDefinition.For(
                    BrowserBalancedMemoryPolicy.Brave,
                    BrowserMemoryPreset.Maximum),
            _ => throw new InvalidDataException(
                "The selected Balanced browser policy identity is unsupported.")
        };

    /// <summary>
    /// The selection runs first, so only exact-case ids reach the presentation lookup, which then
    /// returns the same id. The parent key is KeyPath cut at its last backslash. For example,
    /// "A\B\C" gives "A\B", and a path with no backslash would make the range end -1 and throw.
    /// </summary>
    static void ValidateBalancedBrowserOriginal(
        string id,
        BackupArtifact backup)
    {
        var definition = BalancedBrowserSelection(id);
        ValidateSelectedBrowserPolicyOriginal(
            id,
            backup,
            BalancedBrowserPresentationId(id),
            definition.KeyPath[..definition.KeyPath.LastIndexOf('\\')],
            definition.KeyPath,
            definition.EnableValueName,
            definition.ModeValueName);
    }

    /// <summary>
    /// Describes the two saved values separately and joins them with a space, then adds the fixed
    /// caveat. The enable value labels 0 as off and 1 as on. The mode value labels only
    /// definition.ModeDword, worded with the preset name. Each value name is passed as both the
    /// value name and its label.
    /// </summary>
    static string FormatBalancedBrowserOriginal(
        string id,
        JsonElement root)
    {
        var definition = BalancedBrowserSelection(id);
        return FormatQolDwordPreference(
            root,
            definition.KeyPath,
            definition.EnableValueName,
            definition.EnableValueName,
            (0, "feature requested off"),
            (1, "feature requested on")) + " " +
            FormatQolDwordPreference(
                root,
                definition.KeyPath,
                definition.ModeValueName,
                definition.ModeValueName,
                (definition.ModeDword, definition.Preset + " requested")) +
            " These are two independent saved originals. Saved policy-container observations do not prove creation or ownership. Restore requires fresh device and ownership checks; browser processes, reloaded tabs and earlier site work are not recovered.";
    }

    /// <summary>
    /// Reads BrowserName through the same exact-case selection, so an unsupported id throws instead
    /// of producing a scope line.
    /// </summary>
    static string BalancedBrowserScope(string id) =>
        "This device · two " + BalancedBrowserSelection(id).BrowserName +
        " memory/efficiency policy values only; other policies, updates, tasks, files and profiles are separate";

    /// <summary>
    /// Maps each device policy id to one key path and its primary value name. Some ids share a key:
    /// CloudContent has two values, Windows\System has four and DataCollection has four. For ids
    /// whose original holds several values, only the first name is returned, and the validator adds
    /// the rest. The RecentlyAddedApps path is spelled "Software", but the validator compares key
    /// paths case-insensitively, so it still matches saved paths. Unknown ids throw.
    /// </summary>
    static (string Key, string ValueName) BasicDevicePolicyTarget(string id) =>
        id switch
        {
            BasicAutomaticUpdatesId => (
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
                "NoAutoUpdate"),
            BasicWidgetsId => (
                @"SOFTWARE\Policies\Microsoft\Dsh",
                "AllowNewsAndInterests"),
            BasicOneDriveId => (
                @"SOFTWARE\Policies\Microsoft\Windows\OneDrive",
                "DisableFileSyncNGSC"),
            BasicStoreUpdatesId => (
                @"SOFTWARE\Policies\Microsoft\WindowsStore",
                "AutoDownload"),
            BasicBackgroundPolicyId => (
                @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy",
                "LetAppsRunInBackground"),
            PrivacyConsumerFeaturesId => (
                @"SOFTWARE\Policies\Microsoft\Windows\CloudContent",
                "DisableWindowsConsumerFeatures"),
            PrivacyCloudContentId => (
                @"SOFTWARE\Policies\Microsoft\Windows\CloudContent",
                "DisableCloudOptimizedContent"),
            LongPathsCapabilityId => (
                @"SYSTEM\CurrentControlSet\Control\FileSystem",
                "LongPathsEnabled"),
            PrivacyDeviceLocationId => (
                @"SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors",
                "DisableLocation"),
            PrivacyCrossDeviceId => (
                @"SOFTWARE\Policies\Microsoft\Windows\System",
                "EnableCdp"),
            PrivacyClipboardHistoryId => (
                @"SOFTWARE\Policies\Microsoft\Windows\System",
                "AllowClipboardHistory"),
            PrivacyActivityFeedId => (
                @"SOFTWARE\Policies\Microsoft\Windows\System",
                "EnableActivityFeed"),
            PrivacyTimelineSyncId => (
                @"SOFTWARE\Policies\Microsoft\Windows\System",
                "PublishUserActivities"),
            PrivacyFeedbackNotificationsId => (
                @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                "DoNotShowFeedbackNotifications"),
            PrivacyRemoteAssistanceId => (
                @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services",
                "fAllowToGetHelp"),
            PrivacyCeipPreferenceId => (
                @"SOFTWARE\Microsoft\SQMClient\Windows",
                "CEIPEnable"),
            PrivacyDiagnosticDataId => (
                @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                "AllowTelemetry"),
            PrivacyWerPolicyId => (
                @"SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting",
                "Disabled"),
            PrivacyDiagnosticDeviceNameId => (
                @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                "AllowDeviceNameInDiagnosticData"),
            PrivacyDiagnosticLimitsId => (
                @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                "LimitDiagnosticLogCollection"),
            RecentlyAddedAppsPolicyId => (
                @"Software\Policies\Microsoft\Windows\Explorer",
                "HideRecentlyAddedApps"),
            BasicHagsId => (
                @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers",
                "HwSchMode"),
            _ => throw new InvalidDataException(
                "Unknown selected device policy.")
        };

    /// <summary>
    /// Accepts a schema-1 payload holding exactly one key object. That key may be a historical
    /// envelope with a Hive field, or a current key confirmed by metadata. Its path and value names
    /// must match the target for the id.
    /// </summary>
    static void ValidateBasicDevicePolicyBackupPresentation(
        string id,
        BackupArtifact backup)
    {
        if (backup.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                "The selected device policy original has an unsupported schema.");
        }

        var (expectedKey, expectedValue) = BasicDevicePolicyTarget(id);
        // JsonDocument rents pooled memory, so the using declaration returns it when the method
        // exits, including when it throws.
        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        RequireRegistryOriginalFields(root, "Keys");
        var keys = RequireProperty(root, "Keys");
        if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != 1)
        {
            throw new InvalidDataException(
                "The selected device policy original must have exactly its acquired key.");
        }
        var key = keys[0];
        if (key.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(
                "The selected device policy original must contain an acquired key object.");
        }
        // A Hive property marks the historical envelope. The pattern joined by "or" is one operand
        // of &&, so only the ids in the list are rejected. That leaves automatic updates, widgets,
        // OneDrive, Store updates, background apps, consumer features and cloud content allowed to
        // carry it.
        var hasHistoricalEnvelope = key.TryGetProperty("Hive", out _);
        if (hasHistoricalEnvelope && id is BasicHagsId or LongPathsCapabilityId or
            PrivacyDeviceLocationId or PrivacyCrossDeviceId or
            PrivacyClipboardHistoryId or PrivacyRemoteAssistanceId or
            PrivacyActivityFeedId or PrivacyTimelineSyncId or
            PrivacyFeedbackNotificationsId or PrivacyCeipPreferenceId or
            PrivacyDiagnosticDataId or
            PrivacyWerPolicyId or PrivacyDiagnosticDeviceNameId or
            PrivacyDiagnosticLimitsId or RecentlyAddedAppsPolicyId)
        {
            throw new InvalidDataException(
                "The selected device original has no demonstrated historical Hive envelope.");
        }
        if (hasHistoricalEnvelope)
        {
            RequireRegistryOriginalFields(
                key,
                "Hive",
                "KeyPath",
                "KeyExisted",
                "Values");
            // Historical envelopes must record Hive 1, which the message names HKLM. Any other
            // number is rejected.
            if (RequireInt32(key, "Hive") != 1)
            {
                throw new InvalidDataException(
                    "The historical device policy original is not HKLM scoped.");
            }
        }
        else
        {
            RequireRegistryOriginalFields(key, "KeyPath", "KeyExisted", "Values");
            // Without a Hive field, the metadata must hold exactly one entry, a "scope" equal to
            // the LocalMachineRegistryPreferences name. A null dictionary or any extra entry
            // fails.
            if (backup.Metadata is null ||
                backup.Metadata.Count != 1 ||
                !HasSingleMetadata(backup, "scope", out var scope) ||
                scope != nameof(AppOperationScope.LocalMachineRegistryPreferences))
            {
                throw new InvalidDataException(
                    "The selected device policy original has a different scope.");
            }
        }
        // The key path is compared case-insensitively, so saved "Software\..." and expected
        // "SOFTWARE\..." both pass.
        if (!string.Equals(
                RequireString(key, "KeyPath"),
                expectedKey,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The device policy original selects a different key.");
        }
        var values = RequireProperty(key, "Values");
        // Four ids save several related values; every other id saves only its primary value. For
        // PrivacyCrossDeviceId the array must have length 3. Each name must be one of EnableCdp,
        // AllowCrossDeviceClipboard or EnableMmx, and none may repeat, so the saved set is exactly
        // those three.
        string[] expectedValues = id switch
        {
            PrivacyCrossDeviceId =>
                new[] { "EnableCdp", "AllowCrossDeviceClipboard", "EnableMmx" },
            PrivacyTimelineSyncId =>
                new[] { "PublishUserActivities", "UploadUserActivities" },
            PrivacyRemoteAssistanceId =>
                new[] { "fAllowToGetHelp", "fAllowUnsolicited" },
            PrivacyDiagnosticLimitsId =>
                new[] { "LimitDiagnosticLogCollection", "LimitDumpCollection" },
            _ => new[] { expectedValue }
        };
        if (values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() != expectedValues.Length)
        {
            throw new InvalidDataException(
                "The device policy original must have exactly its acquired value.");
        }
        // The set ignores case, so "enablecdp" after "EnableCdp" counts as a duplicate and is
        // rejected.
        var seen = new System.Collections.Generic.HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var value in values.EnumerateArray())
        {
            RequireRegistryOriginalFields(value, "ValueName", "Snapshot");
            var valueName = RequireString(value, "ValueName");
            if (!expectedValues.Contains(valueName, StringComparer.OrdinalIgnoreCase) ||
                !seen.Add(valueName))
            {
                throw new InvalidDataException(
                    "The device policy original selects a different or duplicate value.");
            }
            // KeyExisted belongs to the key, so every value's snapshot is checked against the same
            // flag.
            ValidateRegistryOriginalPresentation(
                RequireBoolean(key, "KeyExisted"),
                RequireProperty(value, "Snapshot"));
        }
    }

    /// <summary>
    /// Two DataCollection ids get dedicated labelled descriptions; all other ids share one generic
    /// formatter. The dedicated branches add no envelope sentence, and the validator never lets
    /// those two ids carry a Hive field.
    /// </summary>
    static string FormatBasicDevicePolicyOriginal(string id, JsonElement root)
    {
        if (id == PrivacyDiagnosticDeviceNameId)
        {
            return FormatDwordPreference(
                "Device-name diagnostic-data policy",
                ReadRegistryPreference(
                    root,
                    @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                    "AllowDeviceNameInDiagnosticData"),
                "configured to exclude device name",
                "configured to allow device name");
        }

        // Diagnostic limits saved two values, so both are described and joined with " · ". The
        // second value, LimitDumpCollection, is read by name because BasicDevicePolicyTarget
        // returns only the first.
        if (id == PrivacyDiagnosticLimitsId)
        {
            return FormatDwordPreference(
                "Diagnostic log collection limit",
                ReadRegistryPreference(
                    root,
                    @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                    "LimitDiagnosticLogCollection"),
                "not configured to limit",
                "configured to limit") + " · " +
                FormatDwordPreference(
                    "Diagnostic dump collection limit",
                    ReadRegistryPreference(
                        root,
                        @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                        "LimitDumpCollection"),
                    "not configured to limit",
                    "configured to limit");
        }

        var (key, valueName) = BasicDevicePolicyTarget(id);
        var state = ReadRegistryPreference(root, key, valueName);
        // The trailing sentence depends on whether Keys[0] has a Hive field. GetProperty and the
        // indexer throw on a payload that lacks Keys, which the validator rules out.
        var historicalEnvelope = root.GetProperty("Keys")[0]
            .TryGetProperty("Hive", out _)
                ? " Historical original: acquired context was not preserved; automatic recovery is unavailable."
                : " Restore targets the saved device policy value; effective Windows policy and external management are separate.";
        // An absent value gets its own wording because there is no type or data to show, only the
        // removal rule.
        if (!state.Existed)
        {
            return valueName + ": the saved value was absent; Restore removes only the value created by MOLDS." +
                historicalEnvelope;
        }

        // Named registry types are shown by their REG_ names. DWord is handled below, and any
        // other kind falls back to the generic "Registry type" label.
        var kind = (RegistryValueKind?)state.Kind;
        var typeName = kind switch
        {
            RegistryValueKind.String => "REG_SZ",
            RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
            RegistryValueKind.QWord => "REG_QWORD",
            RegistryValueKind.MultiString => "REG_MULTI_SZ",
            RegistryValueKind.Binary => "REG_BINARY",
            RegistryValueKind.None => "REG_NONE",
            _ => "Registry type"
        };
        // The DWORD is printed as unsigned with invariant digits, so a stored bit pattern of all
        // ones prints 4294967295 rather than -1.
        return kind == RegistryValueKind.DWord
            ? valueName + ": saved REG_DWORD " +
                ((uint)state.DwordValue!.Value).ToString(
                    CultureInfo.InvariantCulture) + "." + historicalEnvelope
            : valueName + ": exact saved " + typeName +
                " type and data are retained without interpretation." + historicalEnvelope;
    }

    /// <summary>
    /// Validates the current single-value Game Mode original, AutoGameModeEnabled under
    /// BasicGameModeKey, with no historical Hive field expected.
    /// </summary>
    static void ValidateGameModeOnBackupPresentation(BackupArtifact backup) =>
        ValidateSelectedUserPreferenceOriginal(
            backup,
            [(BasicGameModeKey, "AutoGameModeEnabled")],
            historicalHiveField: false);

    /// <summary>
    /// Any schema other than 1 goes to the current-user preference validator and returns. Schema 1
    /// is read as the historical two-value envelope and checked in full here.
    /// </summary>
    static void ValidateBasicGameModeBackupPresentation(BackupArtifact backup)
    {
        if (backup.SchemaVersion != 1)
        {
            ValidateBasicUserPreferenceBackupPresentation(
                backup,
                BasicGameModeKey,
                "AutoGameModeEnabled",
                nameof(AppOperationScope.CurrentUserRegistryPreferences));
            return;
        }
        using var doc = JsonDocument.Parse(backup.PayloadJson);
        var root = doc.RootElement;
        RequireRegistryOriginalFields(root, "Keys");
        var keys = RequireProperty(root, "Keys");
        if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != 1)
        {
            throw new InvalidDataException(
                "The historical Game Mode original has an unexpected key selection.");
        }
        var key = keys[0];
        RequireRegistryOriginalFields(
            key,
            "Hive",
            "KeyPath",
            "KeyExisted",
            "Values");
        // The historical Game Mode key must record Hive 0, unlike the device policy envelope,
        // which requires 1. Its path is compared case-insensitively.
        if (RequireInt32(key, "Hive") != 0 ||
            !string.Equals(
                RequireString(key, "KeyPath"),
                BasicGameModeKey,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The historical Game Mode original has a different user or key scope.");
        }
        var values = RequireProperty(key, "Values");
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 2)
        {
            throw new InvalidDataException(
                "The historical Game Mode original must retain both selected values.");
        }
        var seen =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values.EnumerateArray())
        {
            RequireRegistryOriginalFields(value, "ValueName", "Snapshot");
            var valueName = RequireString(value, "ValueName");
            // The name pattern is exact and case-sensitive, while the set ignores case. With
            // exactly two entries, distinct and both from the pattern, the original holds
            // precisely AutoGameModeEnabled and AllowAutoGameMode.
            if (valueName is not ("AutoGameModeEnabled" or "AllowAutoGameMode") ||
                !seen.Add(valueName))
            {
                throw new InvalidDataException(
                    "The historical Game Mode original has an unexpected value selection.");
            }
            ValidateRegistryOriginalPresentation(
                RequireBoolean(key, "KeyExisted"),
                RequireProperty(value, "Snapshot"));
        }
    }

    /// <summary>
    /// A historical envelope gets a fixed notice and its values are not read. Otherwise only
    /// AutoGameModeEnabled is described.
    /// </summary>
    static string FormatBasicGameModeOriginal(JsonElement root)
    {
        var legacyKey = root.GetProperty("Keys")[0];
        if (legacyKey.
                TryGetProperty("Hive", out _))
        {
            return "Historical two-value Game Mode original retained. Its account/session/view context was not acquired; automatic recovery is unavailable. The current action does not write the additional legacy preference.";
        }
        var state = ReadRegistryPreference(
            root,
            BasicGameModeKey,
            "AutoGameModeEnabled");
        if (!state.Existed)
        {
            return "Game Mode: the saved value was absent; Restore removes only the selected value created by MOLDS. Restore uses the saved user and Registry view; runtime game scheduling and performance are separate.";
        }
        // The DWORD is printed unsigned, in the same way as in the device policy formatter. Any
        // other type gets a fixed sentence that does not interpret the data.
        return (RegistryValueKind?)state.Kind == RegistryValueKind.DWord
            ? "Game Mode: saved REG_DWORD " +
                ((uint)state.DwordValue!.Value).ToString(CultureInfo.InvariantCulture) +
                ". Restore uses the saved user and Registry view; runtime game scheduling and performance are separate."
            : "Game Mode: exact saved Registry type and data are retained without interpretation. Restore uses the saved user and Registry view; runtime game scheduling and performance are separate.";
    }

    /// <summary>
    /// Returns the canonical lowercase id for the three AutoPlay user policies under a
    /// case-insensitive match, so "QOL.Disable-AutoRun-Commands-User-Policy" yields
    /// "qol.disable-autorun-commands-user-policy". Any other id returns null.
    /// </summary>
    static string? ReviewedAutoPlayPresentationId(string id)
    {
        if (id.Equals(
            "qol.disable-non-volume-autoplay-user-policy",
            StringComparison.OrdinalIgnoreCase))
        {
            return "qol.disable-non-volume-autoplay-user-policy";
        }
        if (id.Equals(
            "qol.disable-autorun-commands-user-policy",
            StringComparison.OrdinalIgnoreCase))
        {
            return "qol.disable-autorun-commands-user-policy";
        }
        return id.Equals("qol.disable-all-drive-autoplay-user-policy",
            StringComparison.OrdinalIgnoreCase)
            ? "qol.disable-all-drive-autoplay-user-policy"
            : null;
    }

    /// <summary>
    /// Uses an exact, case-sensitive pattern, so a differently cased AutoPlay id can pass
    /// ReviewedAutoPlayPresentationId yet return false here. The three AutoPlay policy ids are
    /// included in this set as well.
    /// </summary>
    static bool IsSelectedAppearancePreference(string id) =>
        id is "qol.hide-task-view-button" or
            "qol.disable-taskbar-app-flashing" or
            "qol.hide-recent-files-jump-lists" or
            "qol.disable-taskbar-app-badges" or
            "qol.disable-snap-layouts-hover" or "qol.add-control-panel-shortcut" or
            "qol.show-file-transfer-details" or
            "qol.show-hidden-files" or "qol.hide-taskbar-chat" or
            "qol.open-explorer-to-this-pc" or "qol.show-explorer-full-path" or
            "qol.enable-taskbar-end-task" or "qol.show-battery-percentage" or
            "qol.hide-widgets-button" or "qol.disable-snap-groups" or
            "qol.left-align-taskbar" or "qol.disable-start-recommendations" or
            "qol.show-only-windows-alt-tab" or
            "qol.disable-aero-shake-policy" or
            "qol.disable-snap-bar" or
            "qol.hide-start-recommended-section-policy" or
            "qol.exclude-remote-jump-list-items" or
            "qol.show-file-extensions" or
            "qol.classic-alt-tab" or
            "qol.disable-store-open-with-suggestions" or
            "qol.disable-non-volume-autoplay-user-policy" or
            "qol.disable-autorun-commands-user-policy" or
            "qol.disable-all-drive-autoplay-user-policy";
}
