/*
 * Turns the pending general action id into the one-line description of the target state that the
 * action configures, so the shell can show it as text. When the browser memory preset choice is
 * being shown, the selected browser memory target is returned instead and the action id is
 * ignored. Otherwise the id goes through a single switch. Most arms return fixed text, while a few
 * text blocks are built from other members of the view model: the Brave preference selection and
 * the selected application optimization level label. A null id and any id that no arm matches both
 * return the same fallback text.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Molds.Desktop.Services;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The text is recomputed on every read and nothing is cached. Switch arms are tried from top
    /// to bottom. Constant arms use exact, case-sensitive string equality, but the startup arm
    /// compares its prefix with OrdinalIgnoreCase, so "STARTUP.DISABLE.X" still takes that arm. The
    /// null arm comes before every var pattern, so StartsWith and the helper predicates never
    /// receive null. Any constant arm placed after a guarded arm is reached only if that guard
    /// returns false for its id. For example, "apps.brave.balanced-memory-saver-policy" takes the
    /// Brave preference arm whenever IsBravePreferenceAction accepts it. The Brave arm calls
    /// BraveActionSelection twice, once for ValueName and once for DesiredDword.
    /// </summary>
    public string GeneralActionTargetState => ShowsBrowserMemoryPresetChoice
        ? BrowserMemorySelectedTarget
        : PendingGeneralActionId switch
        {
            "apps.adobe.disable-update-service-startup"
                => "AdobeUpdateService Start configured Disabled; running state and update delivery not verified",
            "apps.adobe.disable-acrobat-update-service-startup"
                => "AdobeARMservice Start configured Disabled; running state and update delivery not verified",
            "apps.chrome.disable-current-update-service-startup"
                => "Selected GoogleUpdaterService* Start values configured Disabled; running state and shared Google update delivery not verified",
            "apps.chrome.disable-current-update-internal-service-startup"
                => "Selected GoogleUpdaterInternalService* Start values configured Disabled; running state and shared Google update delivery not verified",
            "apps.chrome.disable-legacy-update-service-startup"
                => "gupdate Start configured Disabled; running state and shared Google update delivery not verified",
            "apps.chrome.disable-legacy-update-machine-service-startup"
                => "gupdatem Start configured Disabled; running state and shared Google update delivery not verified",
            "apps.firefox.disable-maintenance-service-startup"
                => "MozillaMaintenance Start configured Disabled; running state, Thunderbird and update delivery not verified",
            "apps.firefox.disable-telemetry-policy" => "Firefox telemetry policy configured to request restricted collection and local diagnostic storage; effective browser behavior is not verified",
            "apps.edge.manual-channel-updates-policy" => "Edge UpdateDefault channel policy configured to 2 (manual updates); per-channel overrides are separate and update delivery is not verified",
            null => "Approved safe target state",
            var action when IsBravePreferenceAction(action)
                => $"Brave {BraveActionSelection(action).ValueName} policy configured to {BraveActionSelection(action).DesiredDword}; effective feature behavior is not verified",
            "apps.chrome.balanced-memory-saver-policy"
                => "Chrome HighEfficiencyModeEnabled configured to 1 and MemorySaverModeSavings to 1 (Balanced); effective savings are not verified",
            "apps.edge.balanced-efficiency-policy"
                => "Edge EfficiencyModeEnabled configured to 1 and EfficiencyMode to 4 (Balanced); effective savings are not verified",
            "apps.brave.balanced-memory-saver-policy"
                => "Brave HighEfficiencyModeEnabled configured to 1 and MemorySaverModeSavings to 1 (Balanced); effective savings are not verified",
            "apps.chrome.disable-background-mode-policy"
                => "Chrome BackgroundModeEnabled policy configured to 0; background mode requested off, effective behavior is not verified",
            "apps.chrome.enable-intensive-wake-up-throttling-policy"
                => "Chrome IntensiveWakeUpThrottlingEnabled policy configured to 1; intensive timer wake-up throttling requested, effective behavior is not verified",
            "apps.edge.disable-background-mode-policy"
                => "Edge BackgroundModeEnabled policy configured to 0; background mode requested off, effective behavior is not verified",
            "apps.edge.disable-startup-boost-policy"
                => "Edge StartupBoostEnabled policy configured to 0; Startup Boost requested off, effective behavior is not verified",
            "apps.firefox.disable-background-app-update-policy" => "Firefox BackgroundAppUpdate policy configured to 0; background installation requested off, effective behavior unverified",
            "apps.firefox.manual-app-update-only-policy" => "Firefox ManualAppUpdateOnly policy configured to 1; automatic update checks and prompts requested off, effective behavior unverified",
            "apps.firefox.disable-app-update-policy" => "Firefox DisableAppUpdate policy configured to 1; self-update requested off, effective behavior unverified",
            "privacy.disable-settings-online-tips" => "Settings online-tip retrieval policy configured to Off; retrieved content and visible behavior are not verified",
            "molds.power.disable-power-throttling" => "Global Power Throttling policy configured to Off; effective process/thread QoS and performance are not verified",
            "molds.appearance.dark-mode" => "Two current-user Windows app and system theme preferences configured dark; visible effects are not verified",
            "molds.appearance.disable-notification-center" => "Current-user and device Notification Center policies configured to request removal; a restart is required and effective behavior is not verified",
            "ui.disable-transparency-effects" => "Transparency effects disabled for the current user",
            "qol.disable-drag-window-arrangement" => "Automatic drag arrangement preference disabled; other Snap features separate",
            "ui.reduce-windows-animations" => "Minimize/restore, client-area, and menu animations disabled",
            "molds.basic.disable-game-mode" => "Documented current-user Game Mode preference set to off; runtime game scheduling and performance are separate",
            "input.windows-mouse-acceleration" => "Windows mouse parameters set to 0 / 0 / 0 and three stored preferences set to text 0; raw-input applications may ignore them",
            "input.suppress-accessibility-shortcuts" => "Activation shortcuts disabled only for currently inactive accessibility features",
            "gaming.disable-game-capture" => "Selected current-user capture preferences configured off; effective recording is not verified",
            "background.disable-content-suggestions" => "Selected Windows suggestion preferences configured to off; visible effects are not verified",
            "privacy.disable-promoted-content-suggestions" => "Twelve current-user content preferences configured off; visible behavior not verified",
            "gaming.enable-game-mode" => "Windows Game Mode enabled for the current user",
            "gaming.enable-windowed-game-optimizations" => "Global windowed-game optimization preference set to on without replacing sibling DirectX tokens",
            "gaming.disable-controller-gamebar-launch" => "Current-user controller Game Bar preference configured off; effective controller behavior is not verified",
            "background.disable-automatic-storage-sense" => "Current-user Storage Sense preference configured off; effective cleanup not verified",
            "background.disable-toast-notifications" => "Current-user toast preference configured off; effective alert delivery not verified",
            var action when IsApplicationOptimizationId(action)
                => $"{SelectedApplicationOptimizationLevelLabel} application target state applied only to detected audited surfaces",
            "background.restrict-store-background-activity" => "Background-app default policy configured to Force Deny; per-app overrides still apply",
            var action when action.StartsWith("startup.disable.", StringComparison.OrdinalIgnoreCase)
                => "Selected current-user application no longer launches automatically at sign-in",
            "privacy.maximum-app-privacy" => "Selected privacy configuration applied through nineteen modules covering twenty-one targets; effective behavior is not verified and excluded capability settings remain unchanged",
            var action when IsCapabilityConsentAction(action) => "Current-user consent preference configured to Deny; effective app access not verified",
            "privacy.disable-advertising-id" => "Current-user Advertising ID preference configured off; effective app behavior not verified",
            "privacy.disable-tailored-experiences" => "Current-user tailored-experiences preference configured off; effective personalization not verified",
            "privacy.disable-inking-typing-personalization" => "Three current-user inking, typing and contact preferences configured off; effective collection not verified",
            "privacy.disable-input-tip-collection" => "Text-input improvement preference configured off; effective collection not verified",
            "privacy.disable-personalization-privacy-acceptance" => "Personalization acceptance preference configured off; effective collection not verified",
            "privacy.disable-activity-feed" => "Windows Activity Feed policy configured off; effective activity behavior not verified; existing history is not deleted",
            "privacy.disable-timeline-sync" => "User Activity publishing and upload policies configured off; effective publishing not verified",
            "privacy.disable-windows-ceip" => "Normal Windows CEIP preference configured to opt out; effective participation not verified",
            "privacy.restrict-diagnostic-data" => "Required diagnostic-data policy requested; existing 0 preserved; effective collection not verified",
            "privacy.disable-windows-error-reporting" => "Windows Error Reporting device policy configured off; effective reporting not verified",
            "privacy.disable-feedback-hub" => "Feedback-notification policy configured to request suppression; package state unchanged; effective delivery not verified",
            "privacy.disable-app-launch-tracking" => "App-launch tracking preference configured off; effective most-used app suggestions not verified",
            "privacy.disable-website-language-personalization" => "Website language-list opt-out preference configured on; effective browser headers not verified",
            "privacy.disable-online-speech" => "Online speech preference configured off; effective app speech behavior not verified",
            "molds.privacy.disable-typing-insights" => "Typing-insights preference configured off; effective collection not verified",
            "molds.privacy.disable-ink-collection" => "Three inking and personalization preference values configured; effective collection not verified",
            "molds.privacy.disable-contact-harvesting" => "Contact-harvesting preference configured off; effective collection not verified",
            "molds.privacy.disable-feedback-prompts" => "Feedback-frequency preference configured to zero; effective prompting not verified",
            "molds.privacy.disable-tailored" => "Two tailored-experiences configuration values requested; effective personalization not verified",
            "molds.privacy.disable-consumer-features" => "Consumer-experiences policy configured off; existing apps and pinned items unchanged; effective content not verified",
            "molds.privacy.disable-cloud-content" => "Cloud-optimized content policy configured off; effective Start and first-run content not verified",
            "privacy.disable-windows-consumer-features" => "Supported Microsoft consumer experiences disabled for this device; existing apps and pinned items remain unchanged",
            "privacy.disable-remote-assistance" => "Solicited and offered Windows Remote Assistance policy values set to off; effective session state not verified",
            "privacy.disable-compatibility-telemetry" => "Selected compatibility settings configured; effective collection and device-management behavior not verified",
            "privacy.disable-advanced-telemetry" => "Supported Windows and PowerShell configuration groups coordinated; effective collection not verified",
            "privacy.advanced-telemetry.device-name" => "Device-name diagnostic-data policy configured to exclude the name; effective uploads are not verified",
            "privacy.advanced-telemetry.diagnostic-limits" => "Two diagnostic collection policies configured to limit logs and dumps; effective collection is not verified",
            "privacy.disable-windows-ads-suggestions" => "Selected suggestion preferences and supported consumer-feature policy configured to off; visible effects are not verified",
            "privacy.browser-privacy" => "Selected browser privacy policies were configured for supported detected browser modules; browser acceptance and runtime effects are not verified.",
            "privacy.disable-device-location" => "Windows Turn off location policy set to on; effective location access not verified",
            "privacy.disable-find-my-device-policy" => "Find My Device policy configured to disallow the feature; effective behavior not verified",
            "privacy.disable-cross-device-experiences" => "Three documented cross-device policy values set to off; effective feature state not verified; restart required for relevant effects",
            "privacy.disable-clipboard-history" => "Clipboard-history device policy configured to block history; effective clipboard state not verified",
            "qol.show-file-extensions" => "Current-user file-name-extension visibility preference set to on; visible effect not verified",
            "qol.show-hidden-files" => "Hidden-items visibility preference set to on; protected operating-system files remain separate; the visible effect is not verified",
            "qol.open-explorer-to-this-pc" => "Current-user File Explorer launch-location preference set to This PC; visible effect not verified",
            "qol.show-explorer-full-path" => "Current-user File Explorer title-bar full-path preference set to on; visible effect not verified",
            "qol.hide-widgets-button" => "Current-user Widgets button preference set to hidden; visible effect not verified",
            "qol.hide-task-view-button" => "Current-user Task View button preference set to hidden; visible effect not verified",
            "qol.hide-taskbar-search" => "Current-user taskbar Search preference set to hidden; visible effect not verified",
            "qol.left-align-taskbar" => "Current-user taskbar icon-alignment preference set to left; visible alignment not verified",
            "qol.disable-start-recommendations" => "Start suggestion preference set to off for the current user",
            "qol.hide-start-recommended-section-policy" => "User Recommended-section policy configured to hidden; rendered Start menu not verified",
            "network.prefer-ipv4-global-preset" => "Global IPv4 preference preset configured; restart required and effective prefix policy not verified",
            "network.disable-llmnr-policy" => "Device LLMNR policy configured off; effective name resolution not verified",
            "power.disable-user-presence-qos" => "Device inactivity QoS configuration updated; effective scheduling and performance are not verified",
            "qol.hide-recently-added-apps-policy" => "Device Recently added apps policy configured to hidden; rendered Start menu not verified",
            "qol.disable-paint-image-creator-policy" => "Device Image Creator policy configured disabled; app behavior not verified",
            "qol.disable-paint-cocreator-policy" => "Device Cocreator policy configured disabled; app behavior not verified",
            "qol.disable-paint-generative-fill-policy" => "Device Generative Fill policy configured disabled; app behavior not verified",
            "qol.disable-cloud-search-policy" => "Device cloud-search policy configured off; effective search behavior not verified",
            "qol.disable-settings-synchronization" => "Device settings synchronization policy configured off with user override prevented; effective behavior not verified",
            "memory.disable-pagefile-clearing-at-shutdown-policy" => "Pagefile clearing policy configured off for normal shutdown; effective clearing behavior not verified",
            "qol.disable-store-open-with-suggestions" => "User Open With Store lookup policy configured off; rendered behavior not verified",
            "qol.exclude-quality-update-drivers" => "Quality-update driver exclusion configured; effective delivery not verified",
            "qol.stop-preview-builds-after-public-release" => "Preview-build exit policy configured for the next public release; effective update behavior not verified",
            "molds.services.ssdp-startup" => "SSDPSRV Start configured Disabled; running state and discovery behavior not verified",
            "molds.services.upnp-host-startup" => "upnphost Start configured Disabled; running state and hosted-device behavior not verified",
            "molds.services.search-startup" => "WSearch Start configured Disabled; running state, index freshness and search behavior not verified",
            "molds.services.function-discovery-provider" => "fdPHost Start configured Disabled; running state and resource-discovery behavior not verified",
            "molds.services.function-discovery-publication" => "FDResPub Start configured Disabled; running state and resource-publication behavior not verified",
            "molds.services.compatibility-assistant-startup" => "PcaSvc Start configured Disabled; running state and compatibility advice not verified",
            "qol.disable-non-volume-autoplay-user-policy" => "Portable-device AutoPlay user policy configured disabled; behavior not verified",
            "qol.disable-autorun-commands-user-policy" => "AutoRun command user policy configured disabled; behavior not verified",
            "qol.disable-all-drive-autoplay-user-policy" => "Drive-class AutoPlay user policy configured disabled; behavior not verified",
            "qol.disable-screen-saver-user-policy" => "Screen saver user policy configured to REG_SZ text 0; effective session behavior is not verified",
            "qol.disable-aero-shake-policy" => "Aero Shake user policy configured disabled; gesture behavior not verified",
            "qol.exclude-remote-jump-list-items" => "Remote Jump List tracking policy configured off; explicitly pinned entries remain; rendered menu not verified",
            "qol.enable-taskbar-end-task" => "Current-user taskbar End Task preference set to on; menu availability not verified",
            "qol.disable-snap-layouts-hover" => "Current-user Snap Layouts hover preference set to off; visible effect not verified",
            "qol.full-wallpaper-quality" => "JPEG wallpaper import-quality preference set to 100; output quality unverified and existing files unchanged",
            "qol.enable-long-paths" => "Win32 long-path capability value configured on; app eligibility and effective behavior not verified",
            "qol.add-control-panel-shortcut" => "Current-user Control Panel desktop-icon visibility preferences set to shown; visible effect not verified",
            "qol.classic-alt-tab" => "Current-user legacy Alt+Tab preference set to enabled; visible switcher not verified",
            "qol.classic-context-menu" => "Current-user classic context-menu compatibility override configured; visible effect not verified",
            "qol.hide-taskbar-chat" => "Legacy Chat button preference configured hidden; current Teams installation and pins unchanged",
            "qol.enable-numlock-startup" => "NumLock bit enabled for the current user and sign-in-screen Windows defaults while preserving all other flags",
            "qol.show-only-windows-alt-tab" => "Current-user app-tab visibility preference set to windows only; Alt+Tab/Snap Assist effect not verified",
            "qol.hide-recent-files-jump-lists" => "Current-user recent-file display preference set to hidden; visible effect unverified and usage history outside backup",
            "qol.disable-taskbar-app-flashing" => "Current-user taskbar flashing preference set to disabled; visible effect unverified and notification settings separate",
            "qol.disable-taskbar-app-badges" => "Current-user taskbar app badge preference set to disabled; visible badges unverified and notification settings separate",
            "qol.show-battery-percentage" => "Native Windows battery-percentage preference enabled; visible taskbar availability remains controlled by Windows rollout",
            "qol.disable-snap-bar" => "Top-of-screen Snap bar preference configured off; other Snap preferences unchanged",
            "qol.disable-snap-groups" => "Snap Groups preference configured off; visible behavior unverified and other Snap preferences unchanged",
            "qol.show-file-transfer-details" => "Current-user file-transfer dialog preference set to more details; visible effect not verified",
            _ => "Approved safe target state"
        };
}
