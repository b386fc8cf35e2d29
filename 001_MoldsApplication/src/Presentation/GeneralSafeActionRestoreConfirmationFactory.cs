/*
 * Validates saved backup payloads and turns them into short, readable descriptions of the values
 * they hold. The Validate* methods check a backup's TweakId and SchemaVersion, then run the same
 * Read* parser that the matching Format* method uses, so validation and display accept exactly the
 * same JSON shapes. The grouped telemetry path reads an inventory array and rebuilds a
 * BackupArtifact for each child entry. It then hands each child to a formatter chosen by its id
 * and joins a name with an optional bracketed detail. Rejected input is reported as
 * InvalidDataException. Saved string and binary data is never echoed; only DWORDs, flags and
 * Booleans are printed, and other kinds are labelled as redacted.
 */
using System.Globalization;
using System.Text.Json;
using Molds.Core.Domain;
using Molds.Core.Privacy;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Compared with backup.TweakId by ValidateAccessibilityOriginalPresentation, which rejects any
    /// other id.
    /// </summary>
    private const string AccessibilityShortcutsPreferenceId = "input.suppress-accessibility-shortcuts";
    private const string AccessibilityOriginalDisclosure = " These seven saved values describe Windows shortcut settings. Separate persisted settings and the user/session identity were not captured. The original alone cannot establish recovery after a partial operation or after reopening MOLDS.";
    /// <summary>
    /// The only child id here that gets its own metadata rules and formatter, and one of three ids
    /// allowed schema 2 in ReadAdvancedTelemetryOriginalArtifact.
    /// </summary>
    private const string PowerShellTelemetryChildId = "privacy.advanced-telemetry.powershell";
    private const string AnimationsPreferenceId = "ui.reduce-windows-animations";
    private const string AnimationsOriginalDisclosure = " These three saved values describe Windows animation settings. Separate persisted settings and the user/session identity were not captured. The original alone cannot establish recovery after a partial operation or after reopening MOLDS.";
    private const string AppearanceDarkModeId = "molds.appearance.dark-mode";
    private const string AppearanceNotificationCenterId = "molds.appearance.disable-notification-center";
    private const string AppearanceThemeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string AppearanceNotificationKey = @"SOFTWARE\Policies\Microsoft\Windows\Explorer";
    private const string AppPolicyParent = @"SOFTWARE\Policies\BraveSoftware";
    private const string AppPolicyLeaf = @"SOFTWARE\Policies\BraveSoftware\Brave";
    private const string BalancedBrowserRestoreBoundary = "Restore considers both independent saved policy values, their types and container absence. Current ownership and empty-container checks remain required. Browser installation is not required for Restore; effective savings, responsiveness, processes, reloaded tabs and earlier site work are not restored or verified.";
    private const string BasicAutomaticUpdatesId = "molds.basic.disable-auto-updates";
    private const string BasicWidgetsId = "molds.basic.disable-news-interests";
    private const string BasicOneDriveId = "molds.basic.disable-onedrive-sync";
    private const string BasicStoreUpdatesId = "molds.basic.disable-store-autodownload";
    private const string BasicBackgroundPolicyId = "background.restrict-store-background-activity";
    private const string PrivacyConsumerFeaturesId = "molds.privacy.disable-consumer-features";
    private const string PrivacyCloudContentId = "molds.privacy.disable-cloud-content";
    private const string LongPathsCapabilityId = "qol.enable-long-paths";
    private const string PrivacyDeviceLocationId = "privacy.disable-device-location";
    private const string PrivacyCrossDeviceId = "privacy.disable-cross-device-experiences";
    private const string PrivacyClipboardHistoryId = "privacy.disable-clipboard-history";
    private const string PrivacyActivityFeedId = "privacy.disable-activity-feed";
    private const string PrivacyTimelineSyncId = "privacy.disable-timeline-sync";
    private const string PrivacyFeedbackNotificationsId = "privacy.disable-feedback-hub";
    private const string PrivacyRemoteAssistanceId = "privacy.disable-remote-assistance";
    private const string PrivacyCeipPreferenceId = "privacy.disable-windows-ceip";
    private const string PrivacyDiagnosticDataId = "privacy.restrict-diagnostic-data";
    private const string PrivacyWerPolicyId = "privacy.disable-windows-error-reporting";
    private const string PrivacyDiagnosticDeviceNameId = "privacy.advanced-telemetry.device-name";
    private const string PrivacyDiagnosticLimitsId = "privacy.advanced-telemetry.diagnostic-limits";
    private const string RecentlyAddedAppsPolicyId = "qol.hide-recently-added-apps-policy";
    private const string BasicHagsId = "molds.basic.enable-hags";
    private const string BasicGameModeOnId = "gaming.enable-game-mode";
    private const string BasicGameModeOffId = "molds.basic.disable-game-mode";
    private const string BasicGameModeKey = @"Software\Microsoft\GameBar";
    private const string MenuShowDelayId = "molds.basic.remove-menu-delay";
    private const string AudioDuckingId = "molds.basic.disable-audio-ducking";
    private const string DynamicTickObservationId = "molds.power.disable-dynamic-tick";
    private const string HypervisorObservationId = "molds.mitigations.hypervisor";
    private const string ElamObservationId = "molds.mitigations.elam";
    private const string VsmObservationId = "molds.mitigations.vsm";
    private const string BravePreferenceRestoreBoundary = "Restore covers only the selected saved policy value, type and container absence. Current ownership and empty-container checks remain required. Brave installation is not required for Restore; effective feature behavior, browser processes, accounts, files and earlier activity are not restored or verified.";
    internal const string CatalogTaskBundleResetScope = "catalog-task-bundle-reset-v1";
    private const string ChromeBackgroundRestoreBoundary = "Restore covers only the saved policy value, type and container absence. Current ownership and empty-container checks remain required. Chrome installation is not required for Restore; browser behavior, processes, updates, files and earlier site work are not restored or verified.";
    /// <summary>
    /// Kind code compared with SavedRegistryPreference.Kind in
    /// FormatAdvancedDiagnosticOriginalValue, where it is the only kind whose data is printed.
    /// </summary>
    private const int RegistryDwordKind = 4;
    private const string EdgeBackgroundRestoreBoundary = "Restore covers only the saved policy value, type and container absence. Current ownership and empty-container checks remain required. Edge installation is not required for Restore; browser behavior, processes, profiles, updates and earlier session state are not restored or verified.";
    private const string EdgeManualUpdateScope = "This device · Edge Update channel-default policy value only; per-channel overrides, update delivery and installed versions are separate";
    private const string EdgeManualUpdateRestoreBoundary = "Restore covers only the saved UpdateDefault value, type and container absence. Current device, ownership and empty-container checks remain required. Edge/updater installation and current domain membership are not required for Restore; per-channel overrides, effective update delivery, installed versions and earlier update history are not restored or verified.";
    private const string AppEdgePolicyId = "apps.optimize-edge";
    private const string AppEdgePolicyParent = @"SOFTWARE\Policies\Microsoft";
    private const string AppEdgePolicyLeaf = @"SOFTWARE\Policies\Microsoft\Edge";
    private const string AppEdgeUpdaterPolicyLeaf = @"SOFTWARE\Policies\Microsoft\EdgeUpdate";
    /// <summary>
    /// Kind code that FormatAdvancedDiagnosticOriginalValue labels as REG_SZ, with its data
    /// redacted.
    /// </summary>
    private const int RegistryStringKind = 1;
    private const string FirefoxPolicyParent = @"SOFTWARE\Policies\Mozilla";
    private const string FirstSignInOriginalDisclosure = " This backup preserves the saved policy configuration only. Restore remains subject to current device, policy and recovery checks.";
    private const int MaximumShownGpuDriverValues = 24;
    private const string MouseAccelerationId = "input.windows-mouse-acceleration";
    private const string MousePreferenceKey = @"Control Panel\Mouse";
    private const string NetworkAdapterKeywordResetScope = "network-adapter-keyword-reset-v1";
    private const int MaximumShownAdapterSettings = 24;
    private const string NumLockStartupPreferenceId = "qol.enable-numlock-startup";
    private const string NumLockOriginalScope = "CurrentUserAndSignInScreenNumLock";
    private const string NvidiaClockGatingReceiptId = "molds.nvidia.disable-clock-gating";
    private const string NvidiaPstateReceiptId = "molds.nvidia.force-p0";
    private const string ClockGatingReceiptRestore = "consumer-release-only; exact baseline is owned by the canonical NVIDIA Registry-state document";
    private const string PowerThrottlingPreferenceId = "molds.power.disable-power-throttling";
    private const string PowerThrottlingPreferenceKey = @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling";
    private const string PowerThrottlingPreferenceValue = "PowerThrottlingOff";
    private const string SettingsOnlineTipsPreferenceId = "privacy.disable-settings-online-tips";
    private const string SettingsOnlineTipsPreferenceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    private const string SettingsOnlineTipsPreferenceValue = "AllowOnlineTips";
    private const string PrivacyAppLaunchTrackingId = "privacy.disable-app-launch-tracking";
    private const string PrivacyWebsiteLanguageId = "privacy.disable-website-language-personalization";
    private const string PrivacyOnlineSpeechId = "privacy.disable-online-speech";
    private const string PrivacyInputPersonalizationId = "privacy.disable-inking-typing-personalization";
    private const string PrivacyAdvertisingId = "privacy.disable-advertising-id";
    private const string PrivacyInputTipId = "privacy.disable-input-tip-collection";
    private const string PrivacyPersonalizationAcceptanceId = "privacy.disable-personalization-privacy-acceptance";
    private const string PrivacyTailoredExperiencesId = "privacy.disable-tailored-experiences";
    private const string WindowsContentPreferencesId = "background.disable-content-suggestions";
    private const string PromotedContentPreferencesId = "privacy.disable-promoted-content-suggestions";
    private const string AutomaticStorageSensePreferenceId = "background.disable-automatic-storage-sense";
    private const string ToastNotificationPreferenceId = "background.disable-toast-notifications";
    private const string ControllerGameBarPreferenceId = "gaming.disable-controller-gamebar-launch";
    private const string GameCapturePreferencesId = "gaming.disable-game-capture";
    internal const string ServiceResidueKeysId = "services.remove-leftover-service-keys";
    private const string ServiceResidueKeysScope = "service-residue-keys-v1";
    private const int MaximumShownServiceResidueKeys = 32;
    private const string TransparencyEffectsPreferenceId = "ui.disable-transparency-effects";
    private const string TransparencyPreferenceKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string WindowArrangementOriginalDisclosure = " Saved user/session observations must be checked again before recovery. Separate persisted settings and window positions were not captured; other Snap features remain separate.";

    private static void ValidateAccessibilityOriginalPresentation(BackupArtifact backup)
    {
        // Only schema 1 is accepted for this id, so a backup written with any other schema fails
        // before its payload is parsed.
        if (backup.TweakId != AccessibilityShortcutsPreferenceId || backup.SchemaVersion != 1)
        {
            throw new InvalidDataException("The saved accessibility-shortcut identity or schema is unsupported.");
        }

        // The parsed tuple is discarded: the read is done only so that a missing, mistyped or
        // duplicated field throws here, just as it would later when the backup is formatted.
        using var document = JsonDocument.Parse(backup.PayloadJson);
        _ = ReadAccessibilityOriginalValues(document.RootElement);
    }

    private static (uint StickyFlags, uint FilterFlags, uint ToggleFlags, uint WaitMilliseconds, uint DelayMilliseconds, uint RepeatMilliseconds, uint BounceMilliseconds) ReadAccessibilityOriginalValues(JsonElement root)
    {
        // TryGetUInt32 fails for negatives, fractions and numbers above uint range, so a value
        // such as -1 or 1.5 is rejected rather than wrapped or rounded.
        static uint ReadUInt32(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.Number || !child.TryGetUInt32(out var value))
            {
                throw new InvalidDataException("The saved accessibility-shortcut original has an incomplete or invalid unsigned field.");
            }

            return value;
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The saved accessibility-shortcut original is not an object.");
        }

        // Duplicates are found case-insensitively, so "StickyKeysFlags" next to "stickykeysflags"
        // is rejected even though TryGetProperty would read only the exact-case one. Unknown extra
        // fields are not rejected.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in root.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                throw new InvalidDataException("The saved accessibility-shortcut original has ambiguous duplicate fields.");
            }
        }

        // The tuple order is the order FormatAccessibility deconstructs into, so reordering these
        // reads would swap the labels in the display.
        return (
            ReadUInt32(root, "StickyKeysFlags"),
            ReadUInt32(root, "FilterKeysFlags"),
            ReadUInt32(root, "ToggleKeysFlags"),
            ReadUInt32(root, "FilterKeysWaitMilliseconds"),
            ReadUInt32(root, "FilterKeysDelayMilliseconds"),
            ReadUInt32(root, "FilterKeysRepeatMilliseconds"),
            ReadUInt32(root, "FilterKeysBounceMilliseconds"));
    }

    private static string FormatAccessibility(JsonElement root)
    {
        var (stickyFlags, filterFlags, toggleFlags, wait, delay, repeat, bounce) = ReadAccessibilityOriginalValues(root);
        // X8 pads to eight uppercase hex digits, e.g. a flags value of 510 is shown as 0x000001FE.
        // The timings follow as wait/delay/repeat/bounce, e.g. "1000/500/30/0 ms".
        return $"Sticky Keys flags: 0x{stickyFlags:X8} · Filter Keys flags: 0x{filterFlags:X8} · " +
            $"Toggle Keys flags: 0x{toggleFlags:X8} · Filter timings: {wait}/{delay}/{repeat}/{bounce} ms.";
    }

    private static IReadOnlyList<string> ReadAdvancedTelemetryOriginalPresentation(JsonElement root)
    {
        RequireRegistryOriginalFields(root, "Components");
        var components = RequireProperty(root, "Components");
        // The upper bound of 11 equals the number of modules AdvancedTelemetryOriginalName knows.
        // Together with the duplicate check below, the inventory can list each module at most once
        // and must list at least one.
        if (components.ValueKind != JsonValueKind.Array || components.GetArrayLength() is < 1 or > 11)
        {
            throw new InvalidDataException("The saved grouped telemetry inventory is incomplete or unsupported.");
        }

        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>(components.GetArrayLength());
        foreach (var component in components.EnumerateArray())
        {
            RequireRegistryOriginalFields(component, "TweakId", "Backup");
            var id = RequireString(component, "TweakId");
            // The name is resolved before the duplicate check, so an unknown id fails with the
            // unknown-module error even if it is repeated.
            var name = AdvancedTelemetryOriginalName(id);
            if (!identities.Add(id))
            {
                throw new InvalidDataException("The saved grouped telemetry inventory contains a duplicate module.");
            }

            var backup = ReadAdvancedTelemetryOriginalArtifact(RequireProperty(component, "Backup"), id);
            // Only three module ids produce a detail string; every other known module is listed by
            // name alone.
            var detail = id switch
            {
                PowerShellTelemetryChildId => FormatPowerShellTelemetryChildOriginal(backup),
                PrivacyDiagnosticDeviceNameId or PrivacyDiagnosticLimitsId => FormatAdvancedDiagnosticChildOriginal(id, backup),
                _ => null
            };
            // For example, the diagnostic-limits module might yield "Diagnostic log and dump
            // limits [Log collection limit: REG_DWORD 1 · Dump collection limit: value absent]".
            lines.Add(detail is null ? name : name + " [" + detail + "]");
        }

        return lines;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so an id differing only in case is treated as unknown
    /// and throws.
    /// </summary>
    private static string AdvancedTelemetryOriginalName(string id) => id switch
    {
        PrivacyTailoredExperiencesId => "Tailored experiences",
        PrivacyActivityFeedId => "Activity Feed",
        PrivacyTimelineSyncId => "Timeline tracking",
        PrivacyCeipPreferenceId => "Windows CEIP",
        PrivacyDiagnosticDataId => "Diagnostic data level",
        PrivacyWerPolicyId => "Windows Error Reporting",
        PrivacyFeedbackNotificationsId => "Windows feedback requests",
        "privacy.disable-compatibility-telemetry" => "Compatibility telemetry",
        PowerShellTelemetryChildId => "PowerShell telemetry",
        PrivacyDiagnosticDeviceNameId => "Device-name diagnostic data",
        PrivacyDiagnosticLimitsId => "Diagnostic log and dump limits",
        _ => throw new InvalidDataException("The saved grouped telemetry inventory contains an unknown module.")
    };

    private static BackupArtifact ReadAdvancedTelemetryOriginalArtifact(JsonElement element, string id)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The saved telemetry child envelope is not an object.");
        }

        // Names are checked ordinally against this list, so "tweakid" or any extra property is
        // rejected, and a repeated name is rejected through the set.
        ReadOnlySpan<string> allowed = ["TweakId", "SchemaVersion", "CapturedAtUtc", "PayloadJson", "Metadata"];
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in element.EnumerateObject())
        {
            if (!allowed.Contains(child.Name, StringComparer.Ordinal) || !names.Add(child.Name))
            {
                throw new InvalidDataException("The saved telemetry child envelope is ambiguous or unsupported.");
            }
        }

        var captured = RequireProperty(element, "CapturedAtUtc");
        var schema = RequireInt32(element, "SchemaVersion");
        // Three ids may carry schema 1 or 2; all others must be schema 1. For example, an Activity
        // Feed child saved with SchemaVersion 2 is rejected.
        var maximumSchema = id is PowerShellTelemetryChildId or PrivacyTailoredExperiencesId or "privacy.disable-compatibility-telemetry" ? 2 : 1;
        // The envelope's own TweakId must equal the id given by the inventory entry, so a child
        // cannot be filed under another module's name.
        if (RequireString(element, "TweakId") != id || schema < 1 || schema > maximumSchema ||
            captured.ValueKind != JsonValueKind.String || !captured.TryGetDateTimeOffset(out var capturedAt))
        {
            throw new InvalidDataException("The saved telemetry child identity, schema or timestamp is unsupported.");
        }

        // PayloadJson is a JSON string holding a nested document; it is parsed only to confirm it
        // is an object, and the raw string is what gets stored.
        var payload = RequireString(element, "PayloadJson");
        try
        {
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                // This InvalidDataException is not a JsonException, so it passes through the catch
                // below with its own message intact.
                throw new InvalidDataException("The saved telemetry child payload is not an object.");
            }
        }
        catch (JsonException)
        {
            throw new InvalidDataException("The saved telemetry child payload is malformed.");
        }

        var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing or null Metadata property leaves the dictionary empty; only a non-null
        // non-object is an error.
        if (element.TryGetProperty("Metadata", out var metadataElement) && metadataElement.ValueKind != JsonValueKind.Null)
        {
            if (metadataElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("The saved telemetry child metadata is not an object.");
            }

            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in metadataElement.EnumerateObject())
            {
                // Keys are deduplicated case-insensitively before insertion, so the ordinal
                // dictionary never holds two case variants of the same key. Every value must be a
                // JSON string.
                if (!keys.Add(property.Name) || property.Value.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException("The saved telemetry child metadata is ambiguous or incomplete.");
                }

                metadata.Add(property.Name, property.Value.GetString()!);
            }
        }

        // The id parameter is used here; it has already been confirmed equal to the envelope's
        // TweakId.
        return new BackupArtifact
        {
            TweakId = id,
            SchemaVersion = schema,
            CapturedAtUtc = capturedAt,
            PayloadJson = payload,
            Metadata = metadata
        };
    }

    private static string FormatPowerShellTelemetryChildOriginal(BackupArtifact backup)
    {
        // Schema 2 requires exactly these three metadata entries with these exact values, and
        // nothing else.
        if (backup.SchemaVersion == 2)
        {
            if (backup.Metadata.Count != 3 ||
                !HasSingleMetadata(backup, "scope", out var scope) ||
                scope != "MachineAndCurrentUserEnvironmentRegistryValues" ||
                !HasSingleMetadata(backup, "variable", out var variable) ||
                variable != "POWERSHELL_TELEMETRY_OPTOUT" ||
                !HasSingleMetadata(backup, "representation", out var representation) ||
                representation != "ExactStringRegistryValueKind")
            {
                throw new InvalidDataException("The saved PowerShell telemetry representation scope is unsupported.");
            }
        }
        else if (backup.SchemaVersion == 1)
        {
            // Schema 1 only rejects entries that match none of the allowed key/value pairs, so
            // missing entries and empty metadata pass. The scope may take either of the two listed
            // values.
            foreach (var (key, value) in backup.Metadata)
            {
                if (!(key == "scope" && value is "MachineAndCurrentUserEnvironmentVariables" or "MachineAndCurrentUserEnvironmentRegistryValues") &&
                    !(key == "variable" && value == "POWERSHELL_TELEMETRY_OPTOUT") &&
                    !(key == "representation" && value == "ExactStringRegistryValueKind"))
                {
                    throw new InvalidDataException("The historical PowerShell telemetry scope is unsupported.");
                }
            }
        }

        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        RequireRegistryOriginalFields(root, "Machine", "CurrentUser");
        // Both scopes are read with the backup's schema, which decides whether RegistryValueKind
        // is mandatory in each.
        var machine = ReadPowerShellOriginalScope(RequireProperty(root, "Machine"), backup.SchemaVersion);
        var currentUser = ReadPowerShellOriginalScope(RequireProperty(root, "CurrentUser"), backup.SchemaVersion);
        // The result joins the two scope descriptions and a fixed note, e.g. "Machine: value
        // absent · Current user: REG_SZ text saved (redacted) · Account/Registry-view …".
        return FormatPowerShellOriginalScope("Machine", machine) + " · " +
            FormatPowerShellOriginalScope("Current user", currentUser) +
            " · Account/Registry-view and original process-environment observations are unavailable; PowerShell 7 telemetry consumption was not verified";
    }

    private static PowerShellTelemetryEnvironmentValue ReadPowerShellOriginalScope(JsonElement element, int schema)
    {
        // Schema 2 always requires the three-field shape. Schema 1 uses it only when a
        // RegistryValueKind property is present, and otherwise expects just Existed and Value.
        if (schema == 2 || element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty("RegistryValueKind", out _))
        {
            RequireRegistryOriginalFields(element, "Existed", "Value", "RegistryValueKind");
        }
        else
        {
            RequireRegistryOriginalFields(element, "Existed", "Value");
        }

        var existed = RequireBoolean(element, "Existed");
        var value = RequireProperty(element, "Value");
        var hasKind = element.TryGetProperty("RegistryValueKind", out var kind);
        // Presence must agree with content: an existing value needs string data, and an absent
        // value needs null data and a null or missing kind. For example,
        // {"Existed":false,"Value":null,"RegistryValueKind":"String"} is rejected.
        if (hasKind && kind.ValueKind is not (JsonValueKind.String or JsonValueKind.Null) ||
            existed && value.ValueKind != JsonValueKind.String ||
            !existed && (value.ValueKind != JsonValueKind.Null || hasKind && kind.ValueKind != JsonValueKind.Null))
        {
            throw new InvalidDataException("The saved PowerShell telemetry presence or string representation is inconsistent.");
        }

        var registryValueKind = hasKind && kind.ValueKind == JsonValueKind.String ? kind.GetString() : null;
        // Under schema 2 an existing value must name its kind, and under either schema a named
        // kind must be String or ExpandString. A schema 1 value saved without a kind keeps a null
        // kind.
        if (existed && (schema == 2 && registryValueKind is null || registryValueKind is not null &&
            registryValueKind is not "String" and not "ExpandString"))
        {
            throw new InvalidDataException("The saved PowerShell telemetry string kind is unsupported.");
        }

        // The saved text is carried in the result, but FormatPowerShellOriginalScope never prints
        // it.
        return new PowerShellTelemetryEnvironmentValue(existed, existed ? value.GetString() : null, registryValueKind);
    }

    private static string FormatPowerShellOriginalScope(string name, PowerShellTelemetryEnvironmentValue value)
    {
        if (!value.Existed)
        {
            return name + ": value absent";
        }

        // A null kind, which only a schema 1 backup can produce, falls to the last arm and is
        // reported as unrecoverable for that scope.
        return value.RegistryValueKind switch
        {
            "String" => name + ": REG_SZ text saved (redacted)",
            "ExpandString" => name + ": REG_EXPAND_SZ unexpanded text saved (redacted)",
            _ => name + ": historical string kind unknown; recovery unavailable for this scope"
        };
    }

    private static string FormatAdvancedDiagnosticChildOriginal(string id, BackupArtifact backup)
    {
        // The child backup is validated by the shared device-policy check before its payload is
        // read.
        ValidateBasicDevicePolicyBackupPresentation(id, backup);
        using var document = JsonDocument.Parse(backup.PayloadJson);
        // This method is reached only for the device-name and diagnostic-limits ids. Device name
        // yields one value; anything else is treated as diagnostic limits and yields two values
        // from the same key.
        if (id == PrivacyDiagnosticDeviceNameId)
        {
            return FormatAdvancedDiagnosticOriginalValue("Device-name policy", ReadRegistryPreference(document.RootElement,
                @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowDeviceNameInDiagnosticData"));
        }

        var log = FormatAdvancedDiagnosticOriginalValue("Log collection limit", ReadRegistryPreference(document.RootElement,
            @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "LimitDiagnosticLogCollection"));
        var dump = ReadRegistryPreference(document.RootElement, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "LimitDumpCollection");
        return log + " · " + FormatAdvancedDiagnosticOriginalValue("Dump collection limit", dump);
    }

    private static string FormatAdvancedDiagnosticOriginalValue(string name, SavedRegistryPreference saved)
    {
        if (!saved.Existed)
        {
            // KeyExisted distinguishes a missing value inside an existing key from a missing key,
            // e.g. "Dump collection limit: key and value absent".
            return name + (saved.KeyExisted ? ": value absent" : ": key and value absent");
        }

        if (saved.Kind == RegistryDwordKind)
        {
            // DwordValue is assumed present whenever Kind is the DWORD code. It is printed as an
            // unsigned decimal with invariant culture, so the digits do not depend on the current
            // locale.
            return name + ": REG_DWORD " + ((uint)saved.DwordValue!.Value).ToString(CultureInfo.InvariantCulture);
        }

        // Other recognised kinds are named but their data is never shown; an unrecognised kind
        // code throws instead of being displayed.
        var kind = saved.Kind switch
        {
            RegistryStringKind => "REG_SZ",
            2 => "REG_EXPAND_SZ",
            3 => "REG_BINARY",
            7 => "REG_MULTI_SZ",
            11 => "REG_QWORD",
            -1 => "REG_NONE",
            _ => throw new InvalidDataException("The saved diagnostic policy type is unsupported.")
        };
        return name + ": " + kind + " data saved (redacted)";
    }

    private static void ValidateAnimationsOriginalPresentation(BackupArtifact backup)
    {
        // Like the accessibility check, only this id at schema 1 is accepted, and the parse below
        // is run only so that a bad payload throws.
        if (backup.TweakId != AnimationsPreferenceId || backup.SchemaVersion != 1)
        {
            throw new InvalidDataException("The saved Windows animation identity or schema is unsupported.");
        }

        using var document = JsonDocument.Parse(backup.PayloadJson);
        _ = ReadAnimationsOriginalValues(document.RootElement);
    }

    private static (bool MinimizeAnimation, bool ClientAreaAnimation, bool MenuAnimation) ReadAnimationsOriginalValues(JsonElement root)
    {
        static bool ReadBoolean(JsonElement element, string name)
        {
            // NameEquals is exact and case-sensitive, so a case variant such as "menu" is ignored
            // rather than counted as a duplicate. Exactly one exact-name match is required.
            var matches = element.EnumerateObject().Where(property => property.NameEquals(name)).ToArray();
            // Only JSON true or false is accepted; 0, 1 or "true" are rejected.
            if (matches.Length != 1 || matches[0].Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw new InvalidDataException("The saved Windows animation original has an incomplete or ambiguous Boolean flag.");
            }

            return matches[0].Value.GetBoolean();
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The saved Windows animation original is not an object.");
        }

        return (
            ReadBoolean(root, "MinimizeRestore"),
            ReadBoolean(root, "ClientArea"),
            ReadBoolean(root, "Menu"));
    }

    private static string FormatAnimations(JsonElement root)
    {
        // The deconstruction order matches the tuple order in ReadAnimationsOriginalValues:
        // minimize/restore, client area, then menu.
        var (minimize, client, menu) = ReadAnimationsOriginalValues(root);
        return $"Minimize/restore: {OnOff(minimize)} · " +
            $"Client-area: {OnOff(client)} · Menu: {OnOff(menu)}.";
    }

    /// <summary>
    /// True only for the two appearance ids, compared exactly and case-sensitively.
    /// </summary>
    private static bool IsExactAppearanceBundle(string id) =>
        id is AppearanceDarkModeId or AppearanceNotificationCenterId;
}
