/*
 * Checks saved Registry originals before a restore confirmation is shown, and turns them into
 * confirmation text. It covers a machine-wide single-value preference, per-user privacy and input
 * preferences, and a receipt of leftover service keys. Each validator parses the backup's JSON
 * payload, checks its exact shape against the key paths and value names expected for the tweak id,
 * then checks which metadata entries are present, throwing InvalidDataException on any mismatch.
 * The target tables map each id to its (key path, value name) pairs and are shared by validation
 * and formatting, so both see the same selection. The formatters and the context disclosure index
 * the payload without repeating those shape checks.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Core.Execution;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Accepts only schema 1 and an id for which IsExactMachineSingletonPreference holds. The
    /// payload must contain exactly one LocalMachine key whose path matches the identity, ignoring
    /// case, and exactly one value with the identity's value name. Metadata may be null or empty.
    /// Otherwise it must have exactly two entries in one of two forms: a registry-context entry
    /// plus restore "exact-selected-value-and-absence", whose context is then checked, or a
    /// historical source plus restore "exact-value-and-absence". Any other combination throws.
    /// </summary>
    private static void ValidateMachineSingletonOriginalPresentation(
        BackupArtifact backup)
    {
        if (!IsExactMachineSingletonPreference(backup.TweakId) ||
            backup.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                "The selected global policy original identity or schema is unsupported.");
        }

        var identity = MachineSingletonPreferenceIdentity(backup.TweakId);
        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        RequireRegistryOriginalFields(root, ["Keys"]);
        var keys = RequireProperty(root, "Keys");
        if (keys.ValueKind != JsonValueKind.Array ||
            keys.GetArrayLength() != 1)
        {
            throw new InvalidDataException(
                "The selected global policy must contain its single saved key.");
        }

        var key = keys[0];
        RequireRegistryOriginalFields(
            key,
            ["Hive", "KeyPath", "KeyExisted", "Values"]);
        // Hive is compared as the integer value of RegistryHive.LocalMachine, so a key saved under
        // another hive fails here even when its path matches.
        if (RequireInt32(key, "Hive") != (int)RegistryHive.LocalMachine ||
            !RequireString(key, "KeyPath").Equals(
                identity.KeyPath,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The selected global policy original has another Registry identity.");
        }

        var values = RequireProperty(key, "Values");
        if (values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() != 1)
        {
            throw new InvalidDataException(
                "The selected global policy must contain its single saved value.");
        }

        var value = values[0];
        RequireRegistryOriginalFields(value, ["ValueName", "Snapshot"]);
        if (!RequireString(value, "ValueName").Equals(
                identity.ValueName,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The selected global policy original has another value identity.");
        }

        // KeyExisted is read from the key, while Snapshot comes from the value, so the snapshot is
        // judged together with whether its containing key existed.
        ValidateRegistryOriginalPresentation(
            RequireBoolean(key, "KeyExisted"),
            RequireProperty(value, "Snapshot"));
        // With no metadata, no context is checked. MachineSingletonOriginalContextDisclosure then
        // reports that context was not acquired.
        if (backup.Metadata is null || backup.Metadata.Count == 0)
        {
            return;
        }

        // The Count == 2 test, combined with both named lookups, leaves no room for a third entry.
        // The restore marker tells this context form apart from the historical form below.
        if (backup.Metadata.Count == 2 &&
            HasSingleMetadata(backup, "registry-context", out var registryContext) &&
            HasSingleMetadata(backup, "restore", out var contextRestore) &&
            contextRestore == "exact-selected-value-and-absence")
        {
            ValidatePowerThrottlingContextPresentation(registryContext);
            return;
        }

        // This historical form carries a source instead of a context, so after the source passes
        // FormerNames.IsParityAuditSource nothing more is checked.
        if (backup.Metadata.Count == 2 &&
            HasSingleMetadata(backup, "source", out var source) &&
            FormerNames.IsParityAuditSource(source) &&
            HasSingleMetadata(backup, "restore", out var restore) &&
            restore == "exact-value-and-absence")
        {
            return;
        }

        throw new InvalidDataException(
            "The saved global policy context or historical metadata is unsupported.");
    }

    /// <summary>
    /// The payload must have exactly five pipe-separated fields, none blank and none containing
    /// control characters. Field 0 gets only that check. Field 1 must parse as a Version, field 2
    /// must be RegistryDefault32 or RegistryDefault64, field 3 must pass IsAppearanceBundleSid, and
    /// field 4 must be exactly "HKLM". A string ending in "|HKCU", or one with a sixth field, is
    /// rejected.
    /// </summary>
    private static void ValidatePowerThrottlingContextPresentation(string payload)
    {
        // Split keeps empty entries, so "a||b|c|d" produces a blank field that the whitespace
        // check rejects, and a trailing '|' adds a sixth field.
        var fields = payload.Split('|');
        if (fields.Length != 5 ||
            fields.Any(field =>
                string.IsNullOrWhiteSpace(field) ||
                field.Any(char.IsControl)) ||
            !Version.TryParse(fields[1], out _) ||
            fields[2] is not ("RegistryDefault32" or "RegistryDefault64") ||
            !IsAppearanceBundleSid(fields[3]) ||
            fields[4] != "HKLM")
        {
            throw new InvalidDataException(
                "The saved machine, version, default view, execution account or hive observations are incomplete.");
        }
    }

    /// <summary>
    /// Reads the single saved LocalMachine value at the identity's key path and value name from the
    /// payload root. It passes that value to FormatAdvancedDiagnosticOriginalValue, with the value
    /// name as the label.
    /// </summary>
    private static string FormatMachineSingletonOriginal(
        string tweakId,
        JsonElement root)
    {
        var identity = MachineSingletonPreferenceIdentity(tweakId);
        return FormatAdvancedDiagnosticOriginalValue(
            identity.ValueName,
            ReadAppearanceBundlePreference(
                root,
                (int)RegistryHive.LocalMachine,
                identity.KeyPath,
                identity.ValueName));
    }

    private static string MachineSingletonOriginalContextDisclosure(
        BackupArtifact backup)
    {
        // The null test short-circuits first, so HasSingleMetadata is never reached with null
        // metadata here.
        if (backup.Metadata is null ||
            !HasSingleMetadata(
                backup,
                "registry-context",
                out var registryContext))
        {
            return " Historical original: machine/account/default-view context " +
                   "was not acquired; automatic recovery is unavailable.";
        }

        using var document = JsonDocument.Parse(backup.PayloadJson);
        // GetProperty and the [0] indexer throw on a missing Keys property or an empty array. No
        // shape check is repeated here.
        var key = document.RootElement
            .GetProperty("Keys")[0];
        if (!RequireBoolean(key, "KeyExisted"))
        {
            return " Saved machine/account/default-view observations exist, but " +
                   "the original leaf was absent; automatic container recovery is " +
                   "unavailable.";
        }

        return backup.TweakId == SettingsOnlineTipsPreferenceId
            ? " Saved machine/account/default-view observations are compared before " +
              "recovery. These observations do not certify physical identity, resultant " +
              "GP/MDM precedence or effective Settings content retrieval."
            : " Saved machine/account/default-view observations are compared before " +
              "recovery. These observations do not certify physical identity or effective " +
              "process/thread QoS.";
    }

    /// <summary>
    /// Exactly five ids. This list must stay in step with PrivacyInputTargets, whose default arm
    /// throws for any other id.
    /// </summary>
    private static bool IsPrivacyInputPreference(string id)
    {
        return id is
            "molds.privacy.disable-typing-insights" or
            "molds.privacy.disable-ink-collection" or
            "molds.privacy.disable-contact-harvesting" or
            "molds.privacy.disable-feedback-prompts" or
            "molds.privacy.disable-tailored";
    }

    /// <summary>
    /// Several pairs may share a key path. For ink collection, two values sit under
    /// InputPersonalization and one under Personalization\Settings. The validator groups these into
    /// two expected keys, holding two values and one value.
    /// </summary>
    private static (string KeyPath, string ValueName)[] PrivacyInputTargets(
        string id)
    {
        return id switch
        {
            "molds.privacy.disable-typing-insights" =>
            [(@"Software\Microsoft\Input\Settings", "InsightsEnabled")],
            "molds.privacy.disable-ink-collection" =>
            [
                (@"Software\Microsoft\InputPersonalization",
                    "RestrictImplicitInkCollection"),
                (@"Software\Microsoft\InputPersonalization",
                    "RestrictImplicitTextCollection"),
                (@"Software\Microsoft\Personalization\Settings","AcceptedPrivacyPolicy")
            ],
            "molds.privacy.disable-contact-harvesting" =>
            [
                (@"Software\Microsoft\InputPersonalization\TrainedDataStore",
                    "HarvestContacts")
            ],
            "molds.privacy.disable-feedback-prompts" =>
            [(@"Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod")],
            "molds.privacy.disable-tailored" =>
            [
                (@"SOFTWARE\Policies\Microsoft\Windows\CloudContent",
                    "DisableTailoredExperiencesWithDiagnosticData"),
                (@"Software\Microsoft\Windows\CurrentVersion\Privacy",
                    "TailoredExperiencesWithDiagnosticDataEnabled")
            ],
            _ => throw new InvalidDataException(
                "The selected input preference is unknown.")
        };
    }

    /// <summary>
    /// historicalHiveField is true here, so schema-1 input backups must carry a Hive field equal to
    /// CurrentUser on every key, and their metadata is not inspected.
    /// </summary>
    private static void ValidatePrivacyInputPreference(
        BackupArtifact backup,
        string id)
    {
        ValidateSelectedUserPreferenceOriginal(
            backup,
            PrivacyInputTargets(id),
            historicalHiveField: true);
    }

    /// <summary>
    /// Schema 2 needs exactly two metadata entries: scope "CurrentUserRegistryPreferences" and a
    /// registry-context, which is checked at the end. Schema 1 with historicalHiveField false
    /// allows no metadata or a single scope entry. Every other schema throws. The payload's keys
    /// and values must then match the selected targets one to one, and each value's snapshot is
    /// validated.
    /// </summary>
    private static void ValidateSelectedUserPreferenceOriginal(
        BackupArtifact backup,
        (string KeyPath, string ValueName)[] selectedTargets,
        bool historicalHiveField)
    {
        // Only schema 1 counts as earlier. Every other version enters the block below, which
        // accepts only 2.
        var hasEarlierSchema = backup.SchemaVersion == 1;
        if (!hasEarlierSchema)
        {
            if (backup.SchemaVersion != 2 ||
                backup.Metadata is not { Count: 2 } ||
                !HasSingleMetadata(backup, "scope", out var scope) ||
                scope != "CurrentUserRegistryPreferences" ||
                !HasSingleMetadata(
                    backup,
                    "registry-context",
                    out _))
            {
                throw new InvalidDataException(
                    "The selected input original has no supported user scope and acquired context.");
            }
        }
        else if (!historicalHiveField &&
                 backup.Metadata is { Count: > 0 })
        {
            if (backup.Metadata.Count != 1 ||
                !HasSingleMetadata(backup, "scope", out var scope) ||
                scope != "CurrentUserRegistryPreferences")
            {
                throw new InvalidDataException(
                    "The historical canonical original cannot acquire context or a different scope.");
            }
        }

        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        RequireRegistryOriginalFields(root, ["Keys"]);
        // Builds a map from key path to a set of value names, both compared ignoring case. For
        // disable-tailored this gives two keys with one value each, so Keys must have length 2.
        var expected = selectedTargets
            .GroupBy(target => target.KeyPath,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key,
                group => group
                    .Select(target => target.ValueName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
        var keys = RequireProperty(root, "Keys");
        // The length checks here and below, together with the Add calls that catch duplicates,
        // make each expected key and value appear exactly once. A right-length array that repeats
        // a name fails on Add, and an unknown name fails on lookup.
        if (keys.ValueKind != JsonValueKind.Array ||
            keys.GetArrayLength() != expected.Count)
        {
            throw new InvalidDataException(
                "The selected input original has a different key selection.");
        }

        var observedKeys = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var key in keys.EnumerateArray())
        {
            // Only schema-1 backups validated with historicalHiveField carry Hive. All others are
            // checked against the three-field list, without Hive.
            if (hasEarlierSchema && historicalHiveField)
            {
                RequireRegistryOriginalFields(
                    key,
                    ["Hive", "KeyPath", "KeyExisted", "Values"]);
                if (RequireInt32(key, "Hive") != (int)RegistryHive.CurrentUser)
                {
                    throw new InvalidDataException(
                        "The historical input original is not current-user scoped.");
                }
            }
            else
            {
                RequireRegistryOriginalFields(
                    key,
                    ["KeyPath", "KeyExisted", "Values"]);
            }

            var keyPath = RequireString(key, "KeyPath");
            // Both the dictionary and observedKeys ignore case, so a path saved in different
            // casing is accepted. The same path saved twice in two casings counts as a duplicate.
            if (!expected.TryGetValue(keyPath, out var expectedValues) ||
                !observedKeys.Add(keyPath))
            {
                throw new InvalidDataException(
                    "The selected input original has an unknown or duplicate key.");
            }

            var values = RequireProperty(key, "Values");
            if (values.ValueKind != JsonValueKind.Array ||
                values.GetArrayLength() != expectedValues.Count)
            {
                throw new InvalidDataException(
                    "The selected input original has a different value selection.");
            }

            var observedValues = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var value in values.EnumerateArray())
            {
                RequireRegistryOriginalFields(
                    value,
                    ["ValueName", "Snapshot"]);
                var valueName = RequireString(value, "ValueName");
                if (!expectedValues.Contains(valueName) ||
                    !observedValues.Add(valueName))
                {
                    throw new InvalidDataException(
                        "The selected input original has an unknown or duplicate value.");
                }

                // KeyExisted comes from the enclosing key, so all values under one key share a
                // single existence flag.
                ValidateRegistryOriginalPresentation(
                    RequireBoolean(key, "KeyExisted"),
                    RequireProperty(value, "Snapshot"));
            }
        }

        // Only schema 2 reaches this point with a registry-context guaranteed by the opening
        // check. The lookup is repeated here just to get the string.
        if (!hasEarlierSchema &&
            HasSingleMetadata(backup, "registry-context", out var registryContext))
        {
            ValidateCurrentUserContextPresentation(registryContext);
        }
    }

    /// <summary>
    /// Builds one sentence per target, in PrivacyInputTargets order, and joins them with spaces. A
    /// DWORD is printed as an unsigned decimal through the uint cast, so a stored -1 prints
    /// 4294967295. Other kinds name only their REG_ type, without the data. An absent value states
    /// that only the created value is removed.
    /// </summary>
    private static string FormatPrivacyInputPreference(
        string id,
        JsonElement root) =>
        string.Join(" ", PrivacyInputTargets(id).Select(target =>
        {
            var value = ReadRegistryPreference(
                root,
                target.KeyPath,
                target.ValueName);
            return value.Existed
                ? (RegistryValueKind?)value.Kind == RegistryValueKind.DWord
                    ? target.ValueName + ": saved REG_DWORD " +
                      ((uint)value.DwordValue!.Value).ToString(
                          CultureInfo.InvariantCulture) + "."
                    : target.ValueName + ": exact saved " + (((RegistryValueKind?)value.Kind) switch
                    {
                        RegistryValueKind.String => "REG_SZ",
                        RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
                        RegistryValueKind.QWord => "REG_QWORD",
                        RegistryValueKind.MultiString => "REG_MULTI_SZ",
                        RegistryValueKind.Binary => "REG_BINARY",
                        RegistryValueKind.None => "REG_NONE",
                        _ => "Registry type"
                    }) + " type and data are retained without interpretation."
                : target.ValueName + ": saved value absent; only this MOLDS-created " +
                  "value is removed.";
        }));

    /// <summary>
    /// Fourteen ids, the same set PrivacyUserPreferenceTargets maps.
    /// </summary>
    private static bool IsPrivacyUserPreferencePresentation(string id) =>
        id is PrivacyAppLaunchTrackingId
            or PrivacyWebsiteLanguageId
            or PrivacyOnlineSpeechId
            or PrivacyInputPersonalizationId
            or PrivacyAdvertisingId
            or PrivacyInputTipId
            or PrivacyTailoredExperiencesId
            or PrivacyPersonalizationAcceptanceId
            or WindowsContentPreferencesId
            or ToastNotificationPreferenceId
            or PromotedContentPreferencesId
            or AutomaticStorageSensePreferenceId
            or ControllerGameBarPreferenceId
            or GameCapturePreferencesId;

    /// <summary>
    /// Key paths carry no hive, because the validator treats these as current-user keys.
    /// PromotedContentPreferencesId lists eleven values under ContentDeliveryManager plus one under
    /// UserProfileEngagement, which groups into two expected keys.
    /// </summary>
    private static (string KeyPath, string ValueName)[] PrivacyUserPreferenceTargets(
        string id)
    {
        return id switch
        {
            PrivacyAppLaunchTrackingId =>
            [(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                "Start_TrackProgs")],
            PrivacyWebsiteLanguageId =>
            [(@"Control Panel\International\User Profile",
                "HttpAcceptLanguageOptOut")],
            PrivacyOnlineSpeechId =>
            [(@"Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy",
                "HasAccepted")],
            PrivacyInputPersonalizationId =>
            [
                (@"Software\Microsoft\InputPersonalization",
                    "RestrictImplicitInkCollection"),
                (@"Software\Microsoft\InputPersonalization",
                    "RestrictImplicitTextCollection"),
                (@"Software\Microsoft\InputPersonalization\TrainedDataStore",
                    "HarvestContacts")
            ],
            PrivacyAdvertisingId =>
            [(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo",
                "Enabled")],
            PrivacyInputTipId =>
            [(@"Software\Microsoft\Input\TIPC", "Enabled")],
            PrivacyPersonalizationAcceptanceId =>
            [(@"Software\Microsoft\Personalization\Settings",
                "AcceptedPrivacyPolicy")],
            PrivacyTailoredExperiencesId =>
            [(@"Software\Microsoft\Windows\CurrentVersion\Privacy",
                "TailoredExperiencesWithDiagnosticDataEnabled")],
            AutomaticStorageSensePreferenceId =>
            [(@"Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy",
                "01")],
            ToastNotificationPreferenceId =>
            [(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications",
                "ToastEnabled")],
            ControllerGameBarPreferenceId =>
            [(BasicGameModeKey, "UseNexusForGameBarEnabled")],
            GameCapturePreferencesId =>
            [
                (@"Software\Microsoft\Windows\CurrentVersion\GameDVR",
                    "AppCaptureEnabled"),
                (@"System\GameConfigStore", "GameDVR_Enabled")
            ],
            WindowsContentPreferencesId =>
            [
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SoftLandingEnabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SystemPaneSuggestionsEnabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-338389Enabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-338393Enabled")
            ],
            PromotedContentPreferencesId =>
            [
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "ContentDeliveryAllowed"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "OemPreInstalledAppsEnabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "PreInstalledAppsEnabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "PreInstalledAppsEverEnabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SilentInstalledAppsEnabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-310093Enabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-338387Enabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-338388Enabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-353694Enabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-353696Enabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-353698Enabled"),
                (@"Software\Microsoft\Windows\CurrentVersion\UserProfileEngagement",
                    "ScoobeSystemSettingEnabled")
            ],
            _ => throw new InvalidDataException(
                "The selected user privacy preference is unknown.")
        };
    }

    /// <summary>
    /// historicalHiveField is false here, so schema-1 backups for these ids must omit Hive and may
    /// carry at most a single scope entry of metadata.
    /// </summary>
    private static void ValidatePrivacyUserPreferenceBackupPresentation(
        string id,
        BackupArtifact backup)
    {
        ValidateSelectedUserPreferenceOriginal(
            backup,
            PrivacyUserPreferenceTargets(id),
            historicalHiveField: false);
    }

    /// <summary>
    /// Picks a boundary sentence by id. App launch tracking, website language, online speech and
    /// any unmatched id fall through to the final sentence about app and website behavior. Only the
    /// toast id adds the sentence about policy being checked again.
    /// </summary>
    private static string PrivacyUserPreferenceRestoreBoundary(string id) =>
        id is PrivacyInputPersonalizationId or PrivacyInputTipId or
            PrivacyPersonalizationAcceptanceId
            ? " Restore uses the saved account and Registry view; effective " +
              "collection and earlier personalized or shared data are separate."
            : id == PrivacyAdvertisingId
                ? " Restore uses the saved account and Registry view; effective " +
                  "app behavior and a previous Advertising ID are separate."
            : id == PrivacyTailoredExperiencesId
                ? " Restore uses the saved account and Registry view; effective " +
                  "recommendations and earlier personalization are separate."
            : id == WindowsContentPreferencesId ||
                id == PromotedContentPreferencesId
                ? " Restore uses the saved account and Registry view; visible " +
                  "content, installed apps and earlier recommendations are separate."
            : id == AutomaticStorageSensePreferenceId
                ? " Restore uses the saved account and Registry view; effective " +
                  "cleanup, files already cleaned and device policy are separate."
            : id == ToastNotificationPreferenceId
                ? " Restore uses the saved account and Registry view; effective " +
                  "alert delivery and missed notifications are separate. Relevant " +
                  "policy is checked again before manual Restore."
            : id == ControllerGameBarPreferenceId
                ? " Restore uses the saved account and Registry view; effective " +
                  "controller behavior, Game Bar installation and other shortcuts are separate."
            : id == GameCapturePreferencesId
                ? " Restore uses the saved account and Registry view; effective " +
                  "recording, Game Bar installation, existing clips and recording " +
                  "history are separate."
                : " Restore uses the saved account and Registry view; effective app and " +
                  "website behavior is separate.";

    /// <summary>
    /// Five ids have dedicated formatters. The rest list each target as
    /// FormatPrivacyInputPreference does, with different wording for an absent value. An unknown id
    /// reaches PrivacyUserPreferenceTargets, which throws.
    /// </summary>
    private static string FormatPrivacyUserPreferenceOriginal(
        string id,
        JsonElement root) =>
        id switch
        {
            WindowsContentPreferencesId => FormatContentSuggestions(root),
            AutomaticStorageSensePreferenceId => FormatAutomaticStorageSense(root),
            ToastNotificationPreferenceId => FormatToastNotifications(root),
            ControllerGameBarPreferenceId => FormatControllerGameBarLaunch(root),
            GameCapturePreferencesId => FormatGameCapture(root),
            _ => string.Join(" ", PrivacyUserPreferenceTargets(id).Select(target =>
            {
                var value = ReadRegistryPreference(
                    root,
                    target.KeyPath,
                    target.ValueName);
                return value.Existed
                    ? (RegistryValueKind?)value.Kind == RegistryValueKind.DWord
                        ? target.ValueName + ": saved REG_DWORD " +
                          ((uint)value.DwordValue!.Value)
                              .ToString(CultureInfo.InvariantCulture) + "."
                        : target.ValueName + ": exact saved " + (((RegistryValueKind?)value.Kind) switch
                        {
                            RegistryValueKind.String => "REG_SZ",
                            RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
                            RegistryValueKind.QWord => "REG_QWORD",
                            RegistryValueKind.MultiString => "REG_MULTI_SZ",
                            RegistryValueKind.Binary => "REG_BINARY",
                            RegistryValueKind.None => "REG_NONE",
                            _ => "Registry type"
                        }) + " type and data are retained without interpretation."
                    : target.ValueName + ": the saved value was absent; Restore removes " +
                      "only the selected value created by MOLDS.";
            }))
        };

    /// <summary>
    /// Matches only the exact ordinal id and a scope entry equal to ServiceResidueKeysScope. Other
    /// metadata entries are not looked at here; ReadServiceResidueKeysBackup enforces their count.
    /// </summary>
    private static bool IsServiceResidueKeysBackup(
        string tweakId,
        BackupArtifact backup) =>
        string.Equals(tweakId, ServiceResidueKeysId, StringComparison.Ordinal) &&
        backup.Metadata is not null &&
        backup.Metadata.TryGetValue("scope", out var scope) &&
        scope == ServiceResidueKeysScope;

    /// <summary>
    /// Requires schema 1, exactly two metadata entries, and a "keys" entry that parses as a
    /// positive integer equal to the Keys array length. For example, "3" demands exactly three
    /// entries, and "0" is rejected. The root also needs a non-empty Origin GUID. Every key needs a
    /// non-blank Name and a numeric Start.Value.DWordValue. Returns up to
    /// MaximumShownServiceResidueKeys strings of the form "Name (Start n)".
    /// </summary>
    private static IReadOnlyList<string> ReadServiceResidueKeysBackup(
        BackupArtifact backup)
    {
        if (!string.Equals(
                backup.TweakId,
                ServiceResidueKeysId,
                StringComparison.Ordinal) ||
            backup.SchemaVersion != 1 ||
            backup.Metadata.Count != 2 ||
            !backup.Metadata.TryGetValue("keys", out var countText) ||
            !int.TryParse(countText, out var count) ||
            count <= 0)
        {
            throw new InvalidDataException(
                "The saved leftover service keys have another identity, schema or count.");
        }

        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("Origin", out var origin) ||
                !origin.TryGetGuid(out var originId) ||
                originId == Guid.Empty ||
                !root.TryGetProperty("Keys", out var keys) ||
                keys.ValueKind != JsonValueKind.Array ||
                keys.GetArrayLength() != count)
            {
                throw new InvalidDataException(
                    "The saved leftover service key receipt must list every saved key.");
            }

            var shown = new List<string>();
            foreach (var key in keys.EnumerateArray())
            {
                if (key.ValueKind != JsonValueKind.Object ||
                    !key.TryGetProperty("Name", out var name) ||
                    name.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(name.GetString()) ||
                    !key.TryGetProperty("Start", out var start) ||
                    start.ValueKind != JsonValueKind.Object ||
                    !start.TryGetProperty("Value", out var valuePayload) ||
                    valuePayload.ValueKind != JsonValueKind.Object ||
                    !valuePayload.TryGetProperty(
                        "DWordValue",
                        out var dword) ||
                    dword.ValueKind != JsonValueKind.Number)
                {
                    throw new InvalidDataException(
                        "A saved leftover service key is malformed.");
                }

                // Entries past the display limit are still validated by the check above. Only the
                // returned list stops growing.
                if (shown.Count < MaximumShownServiceResidueKeys)
                {
                    shown.Add(name.GetString() + $" (Start {dword.GetInt32()})");
                }
            }

            return shown;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The saved leftover service key receipt is malformed.",
                exception);
        }
    }
}
