/*
 * Builds the read-only text that a confirmation view shows for a pending general action. That text
 * covers where the action applies, how risky it is, how restore behaves, what the confirm button
 * says, and the heading and prompt for a restore confirmation. Each property is a getter that
 * recomputes from shared view-model state on every read and writes nothing. The scope label is
 * keyed on PendingGeneralActionId, while the risk and restore labels are keyed on the pending
 * card's Id. The button label also looks at the browser-memory preset, the detection result and
 * the selected application-optimization level. Ids not named here fall back to generic text or to
 * the card's own risk and restart labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Security.Principal;
using Molds.Core.Domain;
using Molds.Platform.Windows.Apps;
using Molds.Application.Presentation;
using Molds.Desktop.Services;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Maps the pending action id to a one-line description of what the action touches. Arms are
    /// tried from top to bottom and the first match wins. So an id that IsBravePreferenceAction
    /// accepts gets the Brave preference wording even if a later constant arm names it. Likewise,
    /// the three privacy.deny-app-* constants come before the capability-consent guard, so they
    /// keep their own text. Constant arms compare exactly, including case, whereas the
    /// startup.disable. prefix matches in any case. Application-optimization ids defer to the
    /// catalog with the selected level, so their scope follows that level. A null id and any
    /// unlisted id both yield "Current user".
    /// </summary>
    public string GeneralActionScopeLabel => PendingGeneralActionId switch
    {
        "apps.firefox.disable-telemetry-policy" => "This device · Firefox telemetry policy only; browser updates, agent tasks and profiles are separate",
        "apps.edge.manual-channel-updates-policy" or "apps.edge.disable-channel-updates-policy" => "This device · Edge Update channel-default policy only; per-channel overrides, installed versions, services and tasks are separate",
        null => "Current user",
        var id when IsBravePreferenceAction(id) => $"This device · Brave {BraveActionSelection(id).ValueName} policy only; other policies, updates, tasks, files, accounts and profiles are separate",
        "apps.chrome.balanced-memory-saver-policy" or "apps.chrome.maximum-memory-saver-policy" => "This device · two fixed Chrome Memory Saver policy values only; updates, tasks, files, profiles and other policies are separate",
        "apps.edge.balanced-efficiency-policy" or "apps.edge.maximum-efficiency-policy" => "This device · two fixed Edge efficiency policy values only; updates, tasks, files, profiles and other policies are separate",
        "apps.brave.balanced-memory-saver-policy" or "apps.brave.maximum-memory-saver-policy" => "This device · two fixed Brave Memory Saver policy values only; updates, tasks, files, accounts, profiles and other policies are separate",
        "apps.chrome.disable-background-mode-policy" => "This device · Chrome background-mode policy only; other policies, updates, tasks, files and profiles are separate",
        "apps.chrome.enable-intensive-wake-up-throttling-policy" => "This device · Chrome intensive wake-up throttling policy only; other policies, updates, tasks, files and profiles are separate",
        "apps.edge.disable-background-mode-policy" => "This device · Edge background-mode policy only; other policies, updates, tasks, profiles and WebView2 are separate",
        "apps.edge.disable-startup-boost-policy" => "This device · Edge Startup Boost policy only; other policies, updates, tasks, profiles and WebView2 are separate",
        "apps.firefox.disable-background-app-update-policy" => "This device · Firefox background-update policy only; interactive updates, other policies, tasks and profiles are separate",
        "apps.firefox.manual-app-update-only-policy" => "This device · Firefox manual-update-only policy only; the manual check, other policies, tasks and profiles are separate",
        "apps.firefox.disable-app-update-policy" => "This device · Firefox self-update policy only; external deployment, extension updates, tasks and profiles are separate",
        "privacy.disable-settings-online-tips" => "This device · Settings online-tip retrieval policy value only; health icons and security notifications are separate",
        "molds.power.disable-power-throttling" => "This device · global Power Throttling policy value only; process/thread QoS is separate",
        "molds.appearance.dark-mode" => "Current user · two Windows app and system theme preferences only",
        "molds.appearance.disable-notification-center" => "Current user and this device · two Notification Center policies only; toast delivery is separate",
        "ui.disable-transparency-effects" => "Current user · Windows personalization preference",
        "qol.disable-drag-window-arrangement" => "Current user · window drag arrangement",
        "ui.reduce-windows-animations" => "Current user · three Windows animation settings",
        "molds.basic.disable-game-mode" => "Current user · documented Game Mode preference only; additional legacy preference is not changed",
        "input.windows-mouse-acceleration" => "Current user · SPI mouse parameters and three stored mouse preferences; originals are preserved separately",
        "input.suppress-accessibility-shortcuts" => "Current user · Sticky/Filter/Toggle Keys shortcut flags",
        "gaming.disable-game-capture" => "Current user · Windows game-capture preferences only",
        "background.disable-content-suggestions" => "Current user · four selected Windows content-delivery preferences only",
        "privacy.disable-promoted-content-suggestions" => "Current user · twelve promoted-content preferences only; device policy and installed content are separate",
        "gaming.enable-game-mode" => "Current user · documented Windows Game Mode preference",
        "gaming.enable-windowed-game-optimizations" => "Current user · DirectXUserGlobalSettings · SwapEffectUpgradeEnable token only",
        "gaming.disable-controller-gamebar-launch" => "Current user · documented controller Game Bar preference only",
        "background.disable-automatic-storage-sense" => "Current user · automatic Storage Sense preference only",
        "background.disable-toast-notifications" => "Current user · toast notification preference only",
        var id when IsApplicationOptimizationId(id) => WindowsApplicationOptimizationCatalog.GetDeclaredScope(id, _selectedApplicationOptimizationLevel),
        "background.restrict-store-background-activity" => "Device · packaged-app background default policy only; per-app overrides remain unchanged",
        var id when id.StartsWith("startup.disable.", StringComparison.OrdinalIgnoreCase) => "Current user · one detected Run entry and its exact Registry view only",
        "qol.show-file-extensions" => "Current user · File Explorer file-extension visibility preference only",
        "qol.show-hidden-files" => "Current user · File Explorer hidden-items visibility preference only",
        "qol.open-explorer-to-this-pc" => "Current user · File Explorer launch-location preference only",
        "qol.show-explorer-full-path" => "Current user · File Explorer title-bar full-path preference only",
        "qol.hide-widgets-button" => "Current user · Windows 11 taskbar Widgets button preference only",
        "qol.hide-task-view-button" => "Current user · Task View taskbar button preference only",
        "qol.hide-taskbar-search" => "Current user · taskbar Search presentation preference only",
        "qol.left-align-taskbar" => "Current user · Windows 11 taskbar alignment preference only",
        "qol.disable-start-recommendations" => "Current user · modern Start recommendations preference only",
        "qol.hide-start-recommended-section-policy" => "Current user · Start Recommended-section policy only; rendered menu not verified",
        "network.prefer-ipv4-global-preset" => "This device: replaces the complete global IPv6 component bitmap; clears other flags and may re-enable components after restart",
        "network.disable-llmnr-policy" => "This device: LLMNR policy value only; local name-resolution fallback may be unavailable",
        "power.disable-user-presence-qos" => "This device: inactivity QoS value only; global power throttling, process/thread policies and timers remain separate",
        "qol.hide-recently-added-apps-policy" => "This device · Recently added apps policy only; installed apps are unchanged",
        "qol.disable-paint-image-creator-policy" or "qol.disable-paint-cocreator-policy" or "qol.disable-paint-generative-fill-policy" => "This device · selected Paint policy only; app presence, functionality and content are separate",
        "qol.disable-cloud-search-policy" => "This device · AllowCloudSearch policy only; local indexing, web results and cloud sync remain separate",
        "qol.disable-settings-synchronization" => "This device · two settings-sync policy values only; account, session, OneDrive files and cloud history remain separate",
        "memory.disable-pagefile-clearing-at-shutdown-policy" => "This device · shutdown-clearing policy value only; pagefile contents, size, encryption and completed shutdowns remain separate",
        "qol.disable-store-open-with-suggestions" => "Current user · Open With Store lookup policy only; local app selection, file associations and Store app remain separate",
        "qol.exclude-quality-update-drivers" => "This device · quality-update driver policy only; driver packages and feature/security updates are separate",
        "qol.disable-non-volume-autoplay-user-policy" => "Current user · MTP AutoPlay policy only; volume drives separate",
        "qol.disable-autorun-commands-user-policy" => "Current user · AutoRun commands policy only; other handlers separate",
        "qol.disable-all-drive-autoplay-user-policy" => "Current user · drive-class AutoPlay policy only; machine policy separate",
        "qol.disable-aero-shake-policy" => "Current user · Aero Shake policy only; other Snap features and window positions separate",
        "qol.exclude-remote-jump-list-items" => "Current user · remote Jump List tracking policy only; file contents and pinned entries unchanged",
        "qol.enable-taskbar-end-task" => "Current user · supported taskbar End Task preference only",
        "qol.disable-snap-layouts-hover" => "Current user · Windows 11 Snap Layouts hover-flyout preference only",
        "qol.full-wallpaper-quality" => "Current user · JPEG wallpaper import-quality preference only",
        "qol.enable-long-paths" => "This device · Win32 LongPathsEnabled capability only",
        "qol.add-control-panel-shortcut" => "Current user · built-in Control Panel desktop-icon visibility only",
        "qol.classic-alt-tab" => "Current user · legacy AltTabSettings compatibility preference only",
        "qol.classic-context-menu" => "Current user · Windows 11 context-menu CLSID override only",
        "qol.hide-taskbar-chat" => "Current user · legacy Windows 11 taskbar Chat button preference only",
        "qol.enable-numlock-startup" => "Current user plus sign-in screen · InitialKeyboardIndicators NumLock bit only",
        "qol.show-only-windows-alt-tab" => "Current user · modern application-tab visibility for Alt+Tab and Snap Assist only",
        "qol.hide-recent-files-jump-lists" => "Current user · recent-file recommendations in Start, File Explorer, and Jump Lists only",
        "qol.disable-taskbar-app-flashing" => "Current user · taskbar application flashing preference only",
        "qol.disable-taskbar-app-badges" => "Current user · taskbar application badge preference only",
        "qol.show-battery-percentage" => "Current user · supported Windows 11 taskbar battery-percentage preference only",
        "qol.disable-snap-bar" => "Current user · Windows 11 top-of-screen Snap bar preference only",
        "qol.disable-snap-groups" => "Current user · stored snapped-window grouping preference; visible effect unverified",
        "qol.show-file-transfer-details" => "Current user · File Explorer file-transfer dialog detail preference only",
        "privacy.maximum-app-privacy" => "Current user · twenty-one selected targets · nineteen module backup scopes",
        "privacy.deny-app-email" => "Current user · email capability consent only",
        "privacy.deny-app-tasks" => "Current user · task-data capability consent only",
        "privacy.deny-app-voice-activation" => "Current user · voice-activation capability consent only",
        _ when IsCapabilityConsentAction(PendingGeneralActionId!) => "Current user · selected capability consent preference only; effective access and earlier sharing are separate",
        "privacy.disable-advertising-id" => "Current user · advertising ID preference only",
        "privacy.disable-tailored-experiences" => "Current user · tailored experiences preference only",
        "privacy.disable-inking-typing-personalization" => "Current user · three inking, typing and contact preferences only; acceptance and trained data are separate",
        "privacy.disable-input-tip-collection" => "Current user · text-input improvement preference only; keyboard and language features are separate",
        "privacy.disable-personalization-privacy-acceptance" => "Current user · personalization acceptance preference only; app permissions and trained data are separate",
        "privacy.disable-activity-feed" => "This device · EnableActivityFeed policy only",
        "privacy.disable-timeline-sync" => "This device · PublishUserActivities and UploadUserActivities policies only",
        "privacy.disable-windows-ceip" => "This device · normal Windows CEIP preference only",
        "privacy.restrict-diagnostic-data" => "This device · Allow Diagnostic Data policy only",
        "privacy.disable-windows-error-reporting" => "This device · Disable Windows Error Reporting policy only",
        "privacy.disable-feedback-hub" => "This device · feedback-notification policy only",
        "privacy.disable-app-launch-tracking" => "Current user · app-launch tracking preference only; app-use history and effective suggestions are separate",
        "privacy.disable-website-language-personalization" => "Current user · website language-list preference only; browser headers and installed languages are separate",
        "privacy.disable-online-speech" => "Current user · online speech preference only; microphone access and offline recognition are separate",
        "molds.privacy.disable-typing-insights" => "Current user · one typing-insights preference only; statistics and effective collection are separate",
        "molds.privacy.disable-ink-collection" => "Current user · three inking and personalization preferences only; trained data and collection are separate",
        "molds.privacy.disable-contact-harvesting" => "Current user · one contact-harvesting preference only; contacts and trained data are separate",
        "molds.privacy.disable-feedback-prompts" => "Current user · one feedback-frequency preference only; prompting and diagnostic data are separate",
        "molds.privacy.disable-tailored" => "Current user · two tailored-experiences values only; recommendations and diagnostic-data level are separate",
        "molds.privacy.disable-consumer-features" => "Device · consumer-experiences policy value only; existing apps and pinned items remain unchanged",
        "molds.privacy.disable-cloud-content" => "Device · cloud-optimized content policy value only; Start and first-run content are separate",
        "privacy.disable-windows-consumer-features" => "This device · Microsoft consumer experiences policy only",
        "privacy.disable-remote-assistance" => "This device · solicited and offered Remote Assistance policies only",
        "privacy.disable-compatibility-telemetry" => "This device · up to six Registry values, two diagnostic/device-management services, and four CEIP/SQM tasks",
        "privacy.disable-advanced-telemetry" => "This device and current user · supported subset of twenty-five configuration targets · one grouped transaction",
        "privacy.advanced-telemetry.device-name" => "This device · device-name diagnostic-data policy only",
        "privacy.advanced-telemetry.diagnostic-limits" => "This device · two diagnostic collection policies only",
        "privacy.disable-windows-ads-suggestions" => "Current user plus optional supported-edition device policy · up to seventeen controls",
        "privacy.browser-privacy" => "Installed supported Microsoft Edge, Brave, and Google Chrome browsers · up to 25 current policy controls",
        "privacy.disable-device-location" => "This device · documented DisableLocation policy only",
        "molds.services.function-discovery-provider" => "This device · fdPHost Start only; running state, firewall and discovery remain separate",
        "molds.services.ssdp-startup" => "This device · SSDPSRV Start only; running state, discovery, firewall and router remain separate",
        "molds.services.upnp-host-startup" => "This device · upnphost Start only; running state, hosted devices, firewall and router remain separate",
        "molds.services.function-discovery-publication" => "This device · FDResPub Start only; running state, firewall and publication remain separate",
        "molds.services.compatibility-assistant-startup" => "This device · PcaSvc Start only; running state, policies and earlier compatibility fixes remain separate",
        "apps.adobe.disable-update-service-startup" => "This device · AdobeUpdateService Start only; running state, updates, tasks, files, credentials and Genuine remain separate",
        "apps.adobe.disable-acrobat-update-service-startup" => "This device · AdobeARMservice Start only; running state, updates, tasks, files, credentials and Genuine remain separate",
        "apps.chrome.disable-current-update-service-startup" or "apps.chrome.disable-current-update-internal-service-startup" => "This device · selected acquired Google updater names, Start only; running state, shared Google apps, updates, tasks, files and credentials remain separate",
        "apps.chrome.disable-legacy-update-service-startup" => "This device · gupdate Start only; running state, shared Google apps, updates, tasks, files and credentials remain separate",
        "apps.chrome.disable-legacy-update-machine-service-startup" => "This device · gupdatem Start only; running state, shared Google apps, updates, tasks, files and credentials remain separate",
        "apps.firefox.disable-maintenance-service-startup" => "This device · MozillaMaintenance Start only; running state, Thunderbird, updates, tasks, files and credentials remain separate",
        "molds.services.search-startup" => "This device · WSearch Start only; running state, delayed start and search index remain separate",
        "molds.services.bluetooth-user-template" => "This device · BluetoothUserService template Start only; current user instances remain separate",
        "qol.stop-preview-builds-after-public-release" => "This device · preview-build policy only; installed builds and enrollment history remain separate",
        "qol.disable-screen-saver-user-policy" => "Current user (HKCU): ScreenSaveActive policy only; local preference and independent Windows locking remain separate",
        "qol.configure-wsus-detection-20h" => "This device · two WSUS detection policy values only; update servers and effective scheduling are separate",
        "power.disable-local-fast-startup" => "This device · Local HiberbootEnabled preference only; policy and hibernation file remain separate",
        "privacy.disable-find-my-device-policy" => "This device · AllowFindMyDevice policy only; feature state and history are separate",
        "privacy.disable-cross-device-experiences" => "This device · EnableCdp, AllowCrossDeviceClipboard, and EnableMmx policies only",
        "privacy.disable-clipboard-history" => "This device · clipboard-history policy configuration only",
        _ => "Current user",
    };

    /// <summary>
    /// Describes the risk and restart needs of the pending card, keyed on
    /// _pendingGeneralActionCard?.Id rather than PendingGeneralActionId. With no card, or a card
    /// whose Id is null, the null arm returns "Low risk". That is why the final arm can dereference
    /// the card with the null-forgiving operator: any id reaching it is non-null and so came from a
    /// card that is present. Unlisted ids join the card's own labels; for example, RiskLabel "Low
    /// risk" and RestartLabel "No restart" give "Low risk · No restart". Application-optimization
    /// ids return the impact text of the currently selected level, so this label changes when the
    /// level changes.
    /// </summary>
    public string GeneralActionRiskLabel => _pendingGeneralActionCard?.Id switch
    {
        "qol.disable-screen-saver-user-policy" => "Advanced choice · A screen-saver-dependent lock workflow may change; independent Windows locking remains separate. Effective session behavior and a performance benefit are not established.",
        "power.disable-user-presence-qos" => "Advanced choice for unattended tests on battery; device-wide configuration may increase battery use and heat. Consumer support requires qualification; no universal gaming gain is established.",
        "background.disable-automatic-storage-sense" => "Moderate risk · No restart · automatic cleanup preference changes; disk-space cleanup may be reduced",
        "background.disable-toast-notifications" => "Moderate risk · No restart · banners, sounds, and important application alerts may be hidden",
        "gaming.enable-windowed-game-optimizations" => "Moderate risk · Restart the affected game · compatible DirectX 10 and 11 windowed or borderless games can use flip model, lower frame latency, Auto HDR, and variable refresh rate; per-game compatibility can still differ",
        null => "Low risk",
        var id when IsApplicationOptimizationId(id) => SelectedApplicationOptimizationLevelImpact,
        "background.restrict-store-background-activity" => "Moderate risk · Restart affected apps or Windows if needed · the default policy may interrupt notifications and background sync; per-app overrides still apply",
        var id when id.StartsWith("startup.disable.", StringComparison.OrdinalIgnoreCase) => "Moderate risk · Sign out and sign in to observe the full effect · the selected application will not launch automatically, but remains installed and can be opened manually",
        "privacy.maximum-app-privacy" => "Moderate risk · No Windows restart requested · only modules requiring a configuration change are selected; pre-existing requested configuration remains untouched · apps may need reopening; effective behavior and recovery of earlier shared or personalized data are not verified · excluded capability settings remain unchanged",
        "privacy.deny-app-email" => "Moderate risk · No Windows restart · open apps may need to be reopened · supported Windows apps may lose access to email until exact restore; accounts and messages are not deleted",
        "privacy.deny-app-tasks" => "Moderate risk · No Windows restart · open apps may need to be reopened · supported Windows apps may stop reading or updating task data until exact restore",
        "privacy.deny-app-voice-activation" => "Moderate risk · No Windows restart · open apps may need to be reopened · supported Windows apps cannot activate by voice; microphone, voice chat, and recording remain separate",
        "privacy.disable-advertising-id" => "Moderate risk · No restart · re-enabling may create a new Advertising ID; restore recovers the preference, not the previous identifier; ad counts are unchanged",
        "privacy.disable-tailored-experiences" => "Moderate risk · No restart · recommendations, tips, and offers may be less personalized",
        "privacy.disable-activity-feed" => "Moderate risk · No restart · may affect Windows Backup for organizations; an impact on personal Windows Backup on unmanaged consumer devices is not established; the device policy may appear as managed; existing history is not deleted",
        "privacy.disable-timeline-sync" => "Moderate risk · No restart · may affect Windows Backup for organizations; an impact on personal Windows Backup on unmanaged consumer devices is not established; device policies may appear as managed; User Activity publishing and upload may stop; Timeline cloud roaming is retired",
        "privacy.disable-windows-ceip" => "Moderate risk · No restart · voluntary Windows usage analytics are disabled; other diagnostic systems remain separate",
        "privacy.restrict-diagnostic-data" => "Moderate risk · No restart · optional Windows diagnostic data is limited; required diagnostic data remains enabled",
        "privacy.disable-windows-error-reporting" => "Moderate risk · No restart · new Windows crash reports and solution lookup stop; existing queues, services, tasks, and independent local dumps are unchanged",
        "privacy.disable-feedback-hub" => "Low risk · No restart · automatic feedback requests stop; Feedback Hub package state is unchanged and manual feedback remains available when installed",
        "privacy.disable-app-launch-tracking" => "Advanced choice · No automatic restart · most-used app suggestions may change; effective behavior and app-use history are not restored by this preference",
        "privacy.disable-website-language-personalization" => "Advanced choice · No automatic restart · website language-list opt-out only; browser headers and earlier disclosure are not verified or recovered",
        "privacy.disable-online-speech" => "Advanced choice · No automatic restart · online dictation may become unavailable; microphone access and offline speech remain separate; earlier voice data is not recovered",
        "molds.privacy.disable-ink-collection" or "molds.privacy.disable-typing-insights" or "molds.privacy.disable-contact-harvesting" => "Advanced choice · No automatic restart · stored input preferences only; current consumer behavior and performance benefit are unverified; earlier personalization data is not recovered",
        "molds.privacy.disable-feedback-prompts" => "Advanced choice · No automatic restart · feedback-frequency preference only; effective prompting is not verified and earlier feedback is not recovered",
        "molds.privacy.disable-tailored" => "Optional preference · No automatic restart · two user configuration values; recommendations may remain and past personalization is not recovered",
        "qol.enable-long-paths" => "Advanced choice · Restart required · long-path-aware applications only; no restart is automatic and effective application behavior is unverified",
        "molds.privacy.disable-consumer-features" or "molds.privacy.disable-cloud-content" => "Low risk · No automatic restart · one supported device policy; existing apps, pins and user content are unchanged; effective content is not verified",
        "privacy.disable-windows-consumer-features" => "Low risk · No restart · supported promotional consumer experiences stop; apps, Microsoft Store, Windows Spotlight, and existing pinned items remain unchanged",
        "privacy.disable-remote-assistance" => "Moderate risk · No restart · solicited and offered Remote Assistance policies set to off; effective sessions are not verified or recovered by policy restore; Remote Desktop, Quick Assist, services, and firewall rules remain unchanged",
        "privacy.disable-compatibility-telemetry" => "Advanced choice · Windows restart requested for changed autologger settings · Effective collection is not verified · Disabling Device Management WAP Push can interrupt Intune synchronization.",
        "privacy.disable-advanced-telemetry" => "Advanced choice · Restart depends on the groups actually changed · Effective data collection is not verified · Disabling Device Management WAP Push can interrupt Intune synchronization.",
        "privacy.disable-windows-ads-suggestions" => "Moderate risk · No Windows restart requested · configures selected suggestion preferences and supported consumer-feature policy; visible effects are not verified. Restoring settings cannot recover previously delivered content or history; apps, Store access and user data are not removed.",
        "privacy.browser-privacy" => "Moderate risk · No Windows restart · an affected browser may need reopening · configures selected browser reporting, online-service, recommendation and default site-device policies; feature effects are version/profile dependent and not verified. No browser, profile, extension, update, Safe Browsing protection or Windows hardware setting is removed or disabled by this recipe.",
        "privacy.disable-device-location" => "Moderate risk · No Windows restart · location-aware features may be affected; effective location access is not verified and other technologies can still estimate location; services, sensors, radios, and stored location data are not changed",
        "privacy.disable-find-my-device-policy" => "Advanced choice · No Windows restart requested · lost-device lookup and digitizer last-use location may become unavailable; effective behavior is not verified. Restoring the policy cannot recreate missed location history.",
        "privacy.disable-cross-device-experiences" => "Moderate risk · Windows restart required · shared experiences, cloud clipboard, Phone-PC linking, and eligible managed-device settings backup may stop; Windows may unlink this PC from linked phones and policy restore does not guarantee relinking; local clipboard history, installed apps, user files, and network hardware are not removed",
        "privacy.disable-clipboard-history" => "Advanced choice · No Windows restart · clipboard history may become unavailable; restore covers only the saved policy, not saved, pinned or cloud contents; effective app behavior is not verified",
        _ => $"{_pendingGeneralActionCard!.RiskLabel} · {_pendingGeneralActionCard.RestartLabel}",
    };

    /// <summary>
    /// Chooses the restore explanation by a fixed precedence. A pending application optimization
    /// wins first, then the find-my-device policy id, then the four grouped privacy recipes;
    /// anything else gets the single-value wording. The find-my-device test is an exact,
    /// case-sensitive string equality, while the grouped test ignores case. With no pending card,
    /// both Id checks see null. In that case the generic text is returned unless an application
    /// optimization is pending.
    /// </summary>
    public string GeneralActionRestoreLabel => IsPendingApplicationOptimization
        ? "Registry values, service start modes, scheduled-task enabled states, and every source-to-quarantine path are captured before apply. Restore compares ownership, restores only MOLDS-owned state, and preserves newer external changes. Closed applications are not relaunched automatically."
        : _pendingGeneralActionCard?.Id == "privacy.disable-find-my-device-policy"
            ? "Only the exact saved device policy value and type are restored while the owned applied state is present. Lost-device availability and missed location history are not restored; existing cloud data is not erased."
            : IsGroupedPrivacyAction(_pendingGeneralActionCard?.Id)
                ? "Only modules that require a change are backed up. Restore evaluates each owned module independently, restores its exact previous representation only while the MOLDS-applied state is still present, and preserves newer external changes."
                : "Exact original state is backed up before apply. Restore writes only when the current value still matches the MOLDS-applied state; external changes are preserved.";

    /// <summary>
    /// Returns true only for the four multi-module privacy recipes named here, compared without
    /// regard to case. A null id yields false before any Equals call is made. These are the recipes
    /// whose restore is evaluated module by module in the restore label above. A recipe id missing
    /// from this list gets the single-value restore wording instead, even if it backs up several
    /// modules.
    /// </summary>
    private static bool IsGroupedPrivacyAction(string? id) => id is not null && (id.Equals("privacy.maximum-app-privacy", StringComparison.OrdinalIgnoreCase) || id.Equals("privacy.disable-advanced-telemetry", StringComparison.OrdinalIgnoreCase) || id.Equals("privacy.disable-windows-ads-suggestions", StringComparison.OrdinalIgnoreCase) || id.Equals("privacy.browser-privacy", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Picks the confirm-button text. When the browser memory preset choice is shown, the verb
    /// depends on detection: with a detection result the button says Apply, otherwise Review. The
    /// verb is followed by the selected preset's label, or the word preset when none is selected;
    /// for example, a preset labelled Balanced with no detection gives "Review Balanced".
    /// Otherwise, a pending card yields Apply plus either the selected application-optimization
    /// level label or the card's DisplayTitle. With no card the text is "Apply setting". The preset
    /// check comes first, so it overrides the card-based wording.
    /// </summary>
    public string GeneralActionConfirmButtonLabel => ShowsBrowserMemoryPresetChoice
        ? _pendingGeneralActionDetection is not null ? $"Apply {_selectedBrowserMemoryPreset?.Label ?? "preset"}" : $"Review {_selectedBrowserMemoryPreset?.Label ?? "preset"}"
        : _pendingGeneralActionCard is not null
            ? IsPendingApplicationOptimization ? $"Apply {SelectedApplicationOptimizationLevelLabel}" : $"Apply {_pendingGeneralActionCard.DisplayTitle}"
            : "Apply setting";
    /// <summary>
    /// Falls back to a generic heading whenever no restore confirmation is pending, so the bound
    /// view always gets non-null text, even before a restore is requested.
    /// </summary>
    public string GeneralRestoreConfirmationTitle => _pendingGeneralRestoreConfirmation?.Title ?? "Confirm exact restore";
    /// <summary>
    /// Like the title, uses the pending confirmation's Description when one exists. Otherwise it
    /// returns a generic prompt asking the user to compare the current state with the saved state
    /// before restoring.
    /// </summary>
    public string GeneralRestoreConfirmationDescription => _pendingGeneralRestoreConfirmation?.Description ?? "Review the current Windows state and exact saved state before restoring.";
}
