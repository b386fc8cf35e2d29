/*
 * Builds the one-line restore scopes shown when a General safe action is confirmed for restore,
 * and checks and summarises saved application-optimisation payloads. GetScopeLabel maps a tweak id
 * to a fixed sentence. For a few ids it parses the backup payload JSON and builds the label from
 * the counts it finds there. The payload helpers share RequireProperty and RequireArray, so a
 * payload that is missing required parts fails with InvalidDataException rather than producing a
 * partial label. The scope label and the detail text for application optimisations count the same
 * Registry, Services, Tasks, Quarantine and IniFiles collections, so the two texts agree.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Molds.Core.Execution;
using Molds.Core.Gpu;
using Molds.Core.Power;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Returns a sentence naming who is affected and the only targets the restore covers, often
    /// adding what stays separate. payloadJson is read only by the mouse-acceleration,
    /// application-optimisation and compatibility-telemetry arms; every other arm ignores it. For
    /// example "qol.show-hidden-files" returns its fixed File Explorer sentence without parsing
    /// anything.
    /// </summary>
    private static string GetScopeLabel(string tweakId, string payloadJson)
    {
        // Arms are tested top to bottom and the first match wins, so order carries meaning. Exact
        // ids such as "molds.privacy.disable-typing-insights" or
        // "molds.advanced.process-scheduling" must stay above the generic "molds." prefix arm, or
        // they would get the generic parity label. The guarded presentation-id lookups near the
        // top take precedence over every arm below them. The "apps.optimize-" and
        // "startup.disable." prefix tests ignore case. An id that matches no arm throws
        // InvalidDataException, so an unaudited action cannot reach confirmation with an invented
        // scope.
        return tweakId switch
        {
            "apps.edge.manual-channel-updates-policy" or "apps.edge.disable-channel-updates-policy" => EdgeManualUpdateScope,
            string id when BravePreferencePresentationId(id) is not null => BravePreferenceScope(id),
            string id when BalancedBrowserPresentationId(id) is not null => BalancedBrowserScope(id),
            string id when ChromeBackgroundPresentationId(id) is not null => ChromeBackgroundScope(id),
            string id when EdgeBackgroundPresentationId(id) is not null => EdgeBackgroundScope(id),
            string id when FirefoxPolicyPresentationId(id) is not null => FirefoxPolicyScope(id),
            PowerThrottlingPreferenceId => "This device · global PowerThrottlingOff policy value only; effective process/thread QoS is separate",
            "molds.advanced.process-scheduling" => "This device · Win32PrioritySeparation value only; running process priorities and scheduler state are not restored",
            "power.disable-processor-idle-ac" => "This device · active plan processor-idle AC index only; DC index, other plans and runtime idle states are not restored",
            "storage.disable-ahci-link-power-management-ac" => "This device · active plan AHCI link power AC index only; DC index, other plans and link states are not restored",
            string id when SelectedPowerIndexDefinitions.Find(id) is { } powerIndex =>
                $"This device · active plan {powerIndex.Label} only; DC index, other plans and runtime behavior are not restored",
            "network.tcp-autotuning-normal" => "This device · local TCP receive-window auto-tuning levels of the repaired templates only; Group Policy and other TCP settings are not touched",
            "nvidia.v3-base-profile-gsync" or "nvidia.v3-base-profile-competitive" or "nvidia.drs.maximum-profile" =>
                "This device · NVIDIA Base Profile recipe settings only; other profiles, per-game settings and unrelated Base Profile settings are not touched",
            string id when NvidiaBaseProfileSettingDefinitions.Find(id) is { } definition =>
                $"This device · NVIDIA Base Profile {string.Join(", ", definition.Settings.Select(s => s.Name))} only; other profiles, per-game settings and unrelated Base Profile settings are not touched",
            SettingsOnlineTipsPreferenceId => "This device · Settings AllowOnlineTips policy value only; security and maintenance icons are unchanged",
            AppearanceDarkModeId => "Current user · two Windows app and system theme preferences only",
            AppearanceNotificationCenterId => "Current user and this device · two Notification Center policies only; toast delivery is separate",
            BasicAutomaticUpdatesId => "Device - automatic-update stored policy only; effective management behavior is separate",
            BasicWidgetsId => "Device - Widgets stored policy only; effective management behavior is separate",
            BasicOneDriveId => "Device - OneDrive file-sync stored policy only; effective sync is separate from stored configuration",
            BasicStoreUpdatesId => "Device - Store automatic-update stored policy only; manual and Win32 updates are separate",
            BasicHagsId => "This device - HwSchMode request only; the running GPU scheduling state follows the next restart",
            PrivacyAppLaunchTrackingId => "Current user - app-launch tracking preference only; most-used app history and visible suggestions are separate",
            PrivacyWebsiteLanguageId => "Current user - website language-list preference only; browser headers and installed languages are separate",
            PrivacyOnlineSpeechId => "Current user - online speech preference only; microphone access and offline recognition are separate",
            PromotedContentPreferencesId => "Current user - twelve promoted-content and post-setup preferences only; device policy and installed content are separate",
            PrivacyDiagnosticDeviceNameId => "This device · device-name diagnostic-data policy only; effective uploads and earlier data remain separate",
            PrivacyDiagnosticLimitsId => "This device · two diagnostic log and dump collection policies only; existing files and effective collection remain separate",
            PrivacyInputPersonalizationId => "Current user - three inking, typing and contact-harvesting preferences only; acceptance and trained data are separate",
            PrivacyInputTipId => "Current user - text-input improvement preference only; keyboard and language features are separate",
            PrivacyPersonalizationAcceptanceId => "Current user - personalization privacy-acceptance preference only; app permissions and trained data are separate",
            "molds.privacy.disable-typing-insights" => "Current user - typing-insights preference only; effective collection and statistics are separate",
            "molds.privacy.disable-ink-collection" => "Current user - three inking and personalization preferences only; trained data and effective collection are separate",
            "molds.privacy.disable-contact-harvesting" => "Current user - contact-harvesting preference only; contacts and trained data are separate",
            "molds.privacy.disable-feedback-prompts" => "Current user - feedback-frequency preference only; prompting and diagnostic data are separate",
            "molds.privacy.disable-tailored" => "Current user - two tailored-experiences policy and preference values only; recommendations and diagnostic-data level are separate",
            PrivacyConsumerFeaturesId => "Device - consumer-experiences policy value only; existing apps and pinned items remain separate",
            PrivacyCloudContentId => "Device - cloud-optimized content policy value only; Start and first-run content are not verified",
            BasicGameModeOffId => "Current user - documented Game Mode preference only; runtime game scheduling is separate",
            AudioDuckingId => "Current user - audio ducking preference only; effective application audio behavior is separate",
            MenuShowDelayId => "Current user - MenuShowDelay preference only; runtime menu behavior is separate",
            TransparencyEffectsPreferenceId => "Current user · Windows transparency preference only",
            AnimationsPreferenceId => "Current user · three saved Windows animation settings only",
            MouseAccelerationId => GetMouseScopeLabel(payloadJson),
            AccessibilityShortcutsPreferenceId => "Current user · seven saved Sticky/Filter/Toggle Keys values only",
            GameCapturePreferencesId => "Current user · Windows Game DVR and application-capture preferences only",
            WindowsContentPreferencesId => "Current user · four selected Windows content-delivery preferences only",
            BasicGameModeOnId => "Current user · documented Windows Game Mode preference only",
            "gaming.enable-windowed-game-optimizations" => "Current user · DirectXUserGlobalSettings · SwapEffectUpgradeEnable token only",
            ControllerGameBarPreferenceId => "Current user · controller-triggered Xbox Game Bar preference only",
            AutomaticStorageSensePreferenceId => "Current user · automatic Storage Sense preference only",
            ToastNotificationPreferenceId => "Current user · toast notification preference only",
            string id when id.StartsWith("apps.optimize-", StringComparison.OrdinalIgnoreCase) => GetApplicationOptimizationScope(payloadJson),
            BasicBackgroundPolicyId => "Device - packaged-app background default policy only; per-app overrides and effective activity are separate",
            string id when id.StartsWith("startup.disable.", StringComparison.OrdinalIgnoreCase) =>
                "Current user · one detected Run entry and its exact Registry view only",
            "qol.show-file-extensions" => "Current user · File Explorer file-extension visibility preference only",
            "qol.show-hidden-files" => "Current user · File Explorer hidden-items visibility preference only",
            "qol.open-explorer-to-this-pc" => "Current user · File Explorer launch-location preference only",
            "qol.show-explorer-full-path" => "Current user · File Explorer title-bar full-path preference only",
            "qol.hide-widgets-button" => "Current user · Windows 11 taskbar Widgets button preference only",
            "qol.hide-task-view-button" => "Current user · Task View taskbar button preference only",
            "qol.hide-taskbar-search" => "Current user · taskbar Search presentation preference only",
            "molds.mitigations.motw" => "Current user: attachment-marking policy only; omitted origin information and existing file tags are not restored",
            "molds.privacy.disable-search-suggestions" => "Current user: File Explorer recent-query policy only; existing history and effective search behavior are not restored",
            "molds.privacy.disable-dynamic-search" => "Current user: search-highlights preference only; device policy and effective search behavior are separate",
            "qol.left-align-taskbar" => "Current user · Windows 11 taskbar alignment preference only",
            "qol.disable-start-recommendations" => "Current user · modern Start recommendations preference only",
            "qol.hide-start-recommended-section-policy" => "Current user · Start Recommended-section policy only; rendered menu not verified",
            "network.prefer-ipv4-global-preset" => "This device: saved global IPv6 component bitmap only; routes, connections and effective prefix policy are not restored",
            "network.disable-llmnr-policy" => "This device: LLMNR policy value only; name-resolution caches, sessions and external policy are not restored",
            RecentlyAddedAppsPolicyId => "This device · Recently added apps policy only; installed apps and rendered menu are not restored",
            "qol.disable-non-volume-autoplay-user-policy" => "Current user: portable-device AutoPlay policy only; effective media behavior not verified",
            "qol.disable-autorun-commands-user-policy" => "Current user: AutoRun command policy only; saved automatic-execution state can return",
            "qol.disable-all-drive-autoplay-user-policy" => "Current user: drive-class AutoPlay policy only; machine policy and effective behavior separate",
            "qol.disable-screen-saver-user-policy" => "Current user: ScreenSaveActive policy only; screen-saver-dependent protection, independent locking and session history are separate",
            "qol.disable-drag-window-arrangement" => "Current user: automatic drag arrangement preference only; other Snap features and window positions not restored",
            "qol.disable-aero-shake-policy" => "Current user: Aero Shake policy only; gesture behavior and window positions not restored",
            "qol.disable-paint-generative-fill-policy"
            or "qol.disable-paint-image-creator-policy"
            or "qol.disable-paint-cocreator-policy" => "This device: selected Paint policy only; app functionality and generated content not restored",
            "molds.services.function-discovery-provider" => "This device: fdPHost Start only; running state, firewall and resource-discovery function are not restored",
            "molds.services.ssdp-startup" => "This device: SSDPSRV Start only; running state, discovery, announcements, firewall and router settings are not restored",
            "molds.services.upnp-host-startup" => "This device: upnphost Start only; running state, hosted devices, firewall and router settings are not restored",
            "molds.services.function-discovery-publication" => "This device: FDResPub Start only; running state, firewall and resource-publication function are not restored",
            "molds.services.compatibility-assistant-startup" => "This device: PcaSvc Start only; running state, earlier fixes, prompts and application-compatibility behavior are not restored",
            "apps.adobe.disable-update-service-startup" => "This device · AdobeUpdateService Start only; running state, update delivery, tasks, files, credentials and Genuine are not restored",
            "apps.adobe.disable-acrobat-update-service-startup" => "This device · AdobeARMservice Start only; running state, update delivery, tasks, files, credentials and Genuine are not restored",
            "apps.chrome.disable-legacy-update-service-startup" => "This device · gupdate Start only; running state, shared Google apps, update delivery, tasks, files and credentials are not restored",
            "apps.chrome.disable-legacy-update-machine-service-startup" => "This device · gupdatem Start only; running state, shared Google apps, update delivery, tasks, files and credentials are not restored",
            "apps.firefox.disable-maintenance-service-startup" => "This device · MozillaMaintenance Start only; running state, Thunderbird, update delivery, tasks, files and credentials are not restored",
            "molds.services.search-startup" => "This device: Windows Search Start only; running state, delayed-start configuration and index contents are not restored",
            "molds.services.bluetooth-user-template" => "This device: Bluetooth user-service template Start only; prior user instances and Bluetooth function are not restored",
            "qol.stop-preview-builds-after-public-release" => "This device: preview-build policy value only; installed Windows builds, downloads and enrollment history are not restored",
            "qol.configure-wsus-detection-20h" => "This device: two WSUS detection policy values only; update servers, completed scans and update history are not restored",
            "power.disable-user-presence-qos" => "This device: inactivity QoS value only; process/thread policies, completed workloads, battery and thermal effects are not restored",
            "power.disable-local-fast-startup" => "This device: local HiberbootEnabled preference only; policy, hibernation image and completed shutdown/startup are not restored",
            "qol.disable-first-sign-in-animation-policy" => "This device: first-sign-in policy only; completed sign-ins, setup and services prompts are not replayed",
            "memory.disable-pagefile-clearing-at-shutdown-policy" => "This device · saved shutdown-clearing policy value only; retained or erased contents, completed shutdowns, paging-file configuration and encryption are not restored",
            "qol.disable-click-to-do-user-policy" => "Current user: saved Click to Do policy only; device and managed policies, Recall content and session state are separate",
            "qol.disable-click-to-do-policy" => "This device: Click to Do policy only; Recall content, UI history and policy metadata not restored",
            "qol.disable-store-open-with-suggestions" => "Current user: Open With Store lookup policy only; file associations, Store app and rendered behavior are separate",
            "qol.disable-settings-synchronization" => "This device: two settings-sync policy values only; account, session and cloud history not restored",
            "qol.disable-cloud-search-policy" => "This device: AllowCloudSearch policy only; effective search behavior not verified",
            "privacy.disable-find-my-device-policy" => "This device: AllowFindMyDevice policy only; lost-device availability and location history are not restored",
            "qol.exclude-quality-update-drivers" => "This device: quality-update driver policy value only; installed drivers, missed updates and effective delivery are not restored",
            "qol.exclude-remote-jump-list-items" => "Current user · remote Jump List policy only; rendered menu not verified",
            "qol.enable-taskbar-end-task" => "Current user · supported taskbar End Task preference only",
            "qol.disable-snap-layouts-hover" => "Current user · Windows 11 Snap Layouts hover-flyout preference only",
            "qol.full-wallpaper-quality" => "Current user · JPEG wallpaper import-quality preference only",
            LongPathsCapabilityId => "This device · Win32 LongPathsEnabled capability only",
            "qol.add-control-panel-shortcut" => "Current user · built-in Control Panel desktop-icon visibility only",
            "qol.classic-alt-tab" => "Current user · legacy AltTabSettings compatibility preference only",
            "qol.classic-context-menu" => "Current user · Windows 11 context-menu CLSID override only",
            "qol.hide-taskbar-chat" => "Current user · legacy Windows 11 taskbar Chat button preference only",
            NumLockStartupPreferenceId => "Current user plus sign-in screen · InitialKeyboardIndicators NumLock bit only",
            "qol.show-only-windows-alt-tab" => "Current user · modern application-tab visibility in Alt+Tab and Snap Assist only",
            "qol.hide-recent-files-jump-lists" => "Current user · recent-file recommendations in Start, File Explorer, and Jump Lists only",
            "qol.disable-taskbar-app-flashing" => "Current user · taskbar application flashing preference only",
            "qol.disable-taskbar-app-badges" => "Current user · taskbar application badge preference only",
            "qol.show-battery-percentage" => "Current user · supported Windows 11 taskbar battery-percentage preference only",
            "qol.disable-snap-bar" => "Current user · Windows 11 top-of-screen Snap bar preference only",
            "qol.disable-snap-groups" => "Current user · stored snapped-window grouping preference; visible effect unverified",
            "qol.show-file-transfer-details" => "Current user · File Explorer file-transfer dialog detail preference only",
            "privacy.maximum-app-privacy" => "Current user · twenty-one selected targets through nineteen module backup scopes",
            var id when IsDirectStringConsent(id) =>
                $"Current user · {DirectStringConsentLabel(id)} consent preference only; effective access and earlier sharing are separate",
            PrivacyAdvertisingId => "Current user · advertising ID preference only",
            PrivacyTailoredExperiencesId => "Current user · tailored experiences preference only",
            PrivacyActivityFeedId => "This device · EnableActivityFeed policy only",
            PrivacyTimelineSyncId => "This device · PublishUserActivities and UploadUserActivities policies only",
            PrivacyCeipPreferenceId => "This device · normal Windows CEIP preference only",
            PrivacyDiagnosticDataId => "This device · Allow Diagnostic Data policy only",
            PrivacyWerPolicyId => "This device · Disabled policy under Windows Error Reporting only",
            PrivacyFeedbackNotificationsId => "This device · DoNotShowFeedbackNotifications policy only",
            "privacy.disable-windows-consumer-features" => "This device · DisableWindowsConsumerFeatures policy only",
            PrivacyRemoteAssistanceId => "This device · fAllowToGetHelp and fAllowUnsolicited policies only",
            "privacy.disable-compatibility-telemetry" => GetCompatibilityTelemetryScopeLabel(payloadJson),
            "privacy.disable-advanced-telemetry" => "This device and current user · twenty-five audited telemetry controls in one grouped transaction",
            "privacy.disable-windows-ads-suggestions" => "Current user plus an optional supported-edition device policy · up to seventeen ads and suggestion controls",
            "privacy.browser-privacy" => "Only browser policy targets recorded in this transaction",
            PrivacyDeviceLocationId => "This device · documented DisableLocation policy only",
            PrivacyCrossDeviceId => "This device · EnableCdp, AllowCrossDeviceClipboard, and EnableMmx policies only",
            PrivacyClipboardHistoryId => "This device · clipboard-history policy configuration only",
            "memory.disable-page-combining" => "This device · MMAgent PageCombining switch only; memory contents and private overrides are separate",
            string id when id.StartsWith("molds.", StringComparison.OrdinalIgnoreCase) =>
                "MOLDS parity control · only the exact targets captured by this MOLDS transaction",
            _ => throw new InvalidDataException("The General restore scope is not audited.")
        };
    }

    /// <summary>
    /// Describes the compatibility-telemetry backup by its three component counts, spelled out
    /// through CountWord. For example, 4 Registry values, 2 services and 13 tasks give "This device
    /// · four Registry values, two telemetry services, and 13 CEIP/SQM tasks only".
    /// </summary>
    private static string GetCompatibilityTelemetryScopeLabel(string payloadJson)
    {
        // The document is disposed when the method returns, and its JsonElements are unusable
        // after that, so the label is fully built before return. Invalid JSON text raises the
        // parser's JsonException, not InvalidDataException.
        using var document = JsonDocument.Parse(payloadJson);
        var root = document.RootElement;
        var registryValues = RequireProperty(root, "RegistryValues");
        var services = RequireProperty(root, "Services");
        var tasks = RequireProperty(root, "Tasks");
        // GetArrayLength throws on anything but an array. This check turns a wrong kind in any of
        // the three lists into one InvalidDataException before any length is read.
        if (registryValues.ValueKind != JsonValueKind.Array
            || services.ValueKind != JsonValueKind.Array
            || tasks.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The compatibility telemetry backup component lists are malformed.");
        }

        return $"This device · {CountWord(registryValues.GetArrayLength())} Registry values, {CountWord(services.GetArrayLength())} telemetry services, and {CountWord(tasks.GetArrayLength())} CEIP/SQM tasks only";
    }

    /// <summary>
    /// Builds the scope for an "apps.optimize-" action from the saved payload: the formatted level,
    /// then the counts of each saved collection. For example, Level 2 with 5 Registry items, 1
    /// service, 0 tasks, 2 quarantine paths and no IniFiles gives "Detected application ·
    /// Aggressive · 5 Registry value(s), 1 service(s), 0 scheduled task(s), and 0 INI preference
    /// file(s), 2 quarantine path(s) · startup entries excluded".
    /// </summary>
    private static string GetApplicationOptimizationScope(string payloadJson)
    {
        using var document = JsonDocument.Parse(payloadJson);
        var root = document.RootElement;
        // Level is read with RequireProperty rather than RequireArray because it is a scalar.
        // FormatApplicationLevel accepts a string or a number here.
        var level = FormatApplicationLevel(RequireProperty(root, "Level"));
        var registry = RequireArray(root, "Registry");
        var services = RequireArray(root, "Services");
        var tasks = RequireArray(root, "Tasks");
        var quarantine = RequireArray(root, "Quarantine");
        // IniFiles is optional, unlike the four arrays above it. Its absence counts as zero, but a
        // malformed value still throws.
        var iniFiles = ApplicationIniFileCount(root);
        // The policy-container suffix is added only when ReadPolicyContainerAbsence yields a
        // non-null value; otherwise an empty string is appended and the label ends at "startup
        // entries excluded".
        return $"Detected application · {level} · {registry.GetArrayLength()} Registry value(s), {services.GetArrayLength()} service(s), {tasks.GetArrayLength()} scheduled task(s), and {iniFiles} INI preference file(s), {quarantine.GetArrayLength()} quarantine path(s) · startup entries excluded" +
            (ReadPolicyContainerAbsence(root) is { } absentContainers
                ? $" · {absentContainers} policy container(s) originally absent"
                : string.Empty);
    }

    /// <summary>
    /// Builds the detail text for the same payload that GetApplicationOptimizationScope summarises,
    /// but from an element the caller has already parsed. The caller's JsonDocument must therefore
    /// still be alive while this runs. Level 3 produces "Saved pre-Maximum originals cover ...".
    /// The counts come from the same collections as the scope label, so the two never disagree.
    /// EdgePolicyOriginalDisclosure(root) is always appended last.
    /// </summary>
    private static string FormatApplicationOptimization(JsonElement root)
    {
        var level = FormatApplicationLevel(RequireProperty(root, "Level"));
        var registry = RequireArray(root, "Registry");
        var services = RequireArray(root, "Services");
        var tasks = RequireArray(root, "Tasks");
        var quarantine = RequireArray(root, "Quarantine");
        var iniFiles = ApplicationIniFileCount(root);
        // The fixed sentence about not relaunching applications is always included. The
        // policy-container sentence appears only when absence data is present, and it says that
        // absence does not prove creation or ownership.
        return $"Saved pre-{level} originals cover {registry.GetArrayLength()} Registry value(s), {services.GetArrayLength()} service(s), {tasks.GetArrayLength()} scheduled task(s), and {iniFiles} INI preference file(s), {quarantine.GetArrayLength()} source-to-quarantine path mapping(s). " +
            "Previously running applications are deliberately not relaunched by restore." +
            (ReadPolicyContainerAbsence(root) is { } absentContainers
                ? $" Recorded policy-container history: {absentContainers} originally absent; this does not prove creation or ownership."
                : string.Empty) +
            EdgePolicyOriginalDisclosure(root);
    }

    /// <summary>
    /// Both conditions must hold: the case-insensitive "apps.optimize-" prefix, and
    /// GeneralSafeActionPolicy.IsAllowed. The &amp;&amp; short-circuits, so the policy is consulted
    /// only for ids that carry the prefix.
    /// </summary>
    private static bool IsKnownApplicationAction(string id)
    {
        return id.StartsWith("apps.optimize-", StringComparison.OrdinalIgnoreCase)
            && GeneralSafeActionPolicy.IsAllowed(id);
    }

    /// <summary>
    /// Counts saved INI preference entries. An absent property yields 0 and an empty array also
    /// yields 0. A present value must be an array whose items are all objects, so a JSON null or a
    /// string item throws InvalidDataException. TryGetProperty needs an object root, which
    /// ValidateApplicationPresentation checks first.
    /// </summary>
    private static int ApplicationIniFileCount(JsonElement root)
    {
        if (!root.TryGetProperty("IniFiles", out var iniFiles))
        {
            return 0;
        }

        // The || short-circuits, so EnumerateArray, which throws on non-arrays, runs only after
        // the kind is known to be Array.
        if (iniFiles.ValueKind != JsonValueKind.Array || iniFiles.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.Object))
        {
            throw new InvalidDataException("The saved application INI collection is malformed.");
        }

        return iniFiles.GetArrayLength();
    }

    /// <summary>
    /// Structural gate for a saved application payload; it returns nothing and signals failure only
    /// through InvalidDataException. It checks, in order: an object root with no duplicate names,
    /// the identity (only when requireIdentity is true), a Level of 1 to 3, four arrays of objects,
    /// and then the optional IniFiles and policy-container data. Passing it means the formatting
    /// methods above can read the same fields without hitting a wrong kind.
    /// </summary>
    private static void ValidateApplicationPresentation(
        string id,
        string payload,
        bool requireIdentity)
    {
        // Disposed at method exit; nothing read from the document is kept, because the method only
        // validates.
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        // A non-object root is rejected first; the || keeps EnumerateObject, which throws on
        // non-objects, from running on it. Property names are then compared ignoring case. For
        // example, "Level" and "level" together give 1 distinct name against 2 properties and
        // throw. This keeps each later lookup tied to a single property.
        if (root.ValueKind != JsonValueKind.Object
            || root.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != root.EnumerateObject().Count())
        {
            throw new InvalidDataException("The saved application presentation envelope is ambiguous.");
        }

        // The identity must be a JSON string equal to id by ordinal, case-sensitive comparison,
        // unlike the case-insensitive prefix tests elsewhere. A missing, non-string or different
        // ApplicationId all fail the same way. The check is skipped entirely when requireIdentity
        // is false.
        if (requireIdentity
            && (!root.TryGetProperty("ApplicationId", out var identity)
                || identity.ValueKind != JsonValueKind.String
                || identity.GetString() != id))
        {
            throw new InvalidDataException("The saved application presentation identity differs from its backup.");
        }

        // Level must be a JSON number that fits an Int32 and lies in 1 to 3. For example, 2.5
        // fails TryGetInt32, 4 is out of range, and "2" fails the kind test. A string level
        // therefore fails here even though FormatApplicationLevel would display it.
        var level = RequireProperty(root, "Level");
        if (level.ValueKind != JsonValueKind.Number || !level.TryGetInt32(out var levelValue)
            || levelValue is < 1 or > 3)
        {
            throw new InvalidDataException("The saved application presentation level is unsupported.");
        }

        // Each of the four collections is required and may hold only objects; empty arrays pass. A
        // missing or non-array property throws from RequireArray with its own message, before the
        // item check runs.
        foreach (var propertyName in new[] { "Registry", "Services", "Tasks", "Quarantine" })
        {
            if (RequireArray(root, propertyName).EnumerateArray().Any(item => item.ValueKind != JsonValueKind.Object))
            {
                throw new InvalidDataException("A saved application presentation collection is incomplete.");
            }
        }

        // The results are discarded; these calls run only for the exceptions they throw on
        // malformed IniFiles or policy-container data.
        _ = ApplicationIniFileCount(root);
        _ = ReadPolicyContainerAbsence(root);
    }

    /// <summary>
    /// Combines presence and kind into one check. The InvalidDataException message names the
    /// offending property, so for example a string-valued "Services" reports "Services" as
    /// malformed.
    /// </summary>
    private static JsonElement RequireArray(JsonElement root, string propertyName)
    {
        var property = RequireProperty(root, propertyName);
        if (property.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException($"The application backup property '{propertyName}' is malformed.");
        }

        return property;
    }

    /// <summary>
    /// Turns a saved level into display text without throwing. A string is shown as stored.
    /// Integers 1, 2 and 3 map to Balanced, Aggressive and Maximum, and any other integer, such as
    /// 7, gives "level 7". A non-integral or oversized number, or any other kind such as null,
    /// falls back to "Selected".
    /// </summary>
    private static string FormatApplicationLevel(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "Selected",
            JsonValueKind.Number when value.TryGetInt32(out var level) => level switch
            {
                1 => "Balanced",
                2 => "Aggressive",
                3 => "Maximum",
                _ => $"level {level}"
            },
            _ => "Selected"
        };
    }

    /// <summary>
    /// Spells 0 through 12 as words and writes every other value as invariant-culture digits, so
    /// the text does not depend on the current culture. For example, 12 gives "twelve", 13 gives
    /// "13" and -1 gives "-1".
    /// </summary>
    private static string CountWord(int value)
    {
        return value switch
        {
            0 => "zero",
            1 => "one",
            2 => "two",
            3 => "three",
            4 => "four",
            5 => "five",
            6 => "six",
            7 => "seven",
            8 => "eight",
            9 => "nine",
            10 => "ten",
            11 => "eleven",
            12 => "twelve",
            _ => value.ToString(CultureInfo.InvariantCulture)
        };
    }
}
