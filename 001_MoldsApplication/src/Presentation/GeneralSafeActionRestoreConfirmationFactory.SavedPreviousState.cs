/*
 * Produces a one-line, human-readable description of the state a General safe action saved before
 * it ran, for the restore confirmation. FormatSavedPreviousState first checks that the JSON
 * payload is non-blank and that its root is an object. It then uses the tweak id to pick one
 * formatter and hands that formatter the root element. Most registry-backed tweaks share
 * FormatQolDwordPreference, which takes a key path, a value name, a display label and tuples
 * pairing known DWORD values with wording; for example, Hidden pairs 1 with "shown" and 2 with
 * "hidden". Ids that no arm recognises raise InvalidDataException, so only backups listed here can
 * be summarised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Molds.Core.Gpu;
using Molds.Core.Power;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
	/// <summary>
	/// Returns the description of the pre-action state held in payloadJson for the tweak named by
	/// tweakId. Exact ids in the switch use ordinal, case-sensitive equality. The apps.optimize-,
	/// startup.disable. and molds. prefix arms use OrdinalIgnoreCase, so an id that differs only in
	/// case can miss its exact arm and end up in a prefix arm or in the final throw. Nothing here
	/// catches exceptions: validation errors, parser errors and anything a formatter throws all
	/// reach the caller.
	/// </summary>
	private static string FormatSavedPreviousState(string tweakId, string payloadJson, out bool unclassifiedSummary)
	{
		// The out parameter must be definitely assigned on every path, including the throws and
		// every arm that never touches it. Setting it to false first means that only the
		// molds.-prefixed arm, which passes the flag on to FormatMoldsExactBackup, can report
		// anything other than a classified summary.
		unclassifiedSummary = false;

		// Null, empty and whitespace-only payloads are rejected before parsing. An empty backup
		// therefore surfaces as InvalidDataException with its own message, instead of the
		// JsonException that JsonDocument.Parse raises for input holding no JSON value. Non-blank
		// text that is not valid JSON still reaches the parser and fails there with JsonException.
		if (string.IsNullOrWhiteSpace(payloadJson))
		{
			// Callers can see InvalidDataException for empty, non-object or unlisted backups, and
			// JsonException for syntactically broken ones, alongside whatever the individual
			// formatters throw.
			throw new InvalidDataException("The saved General action backup is empty.");
		}

		// The document owns pooled buffers and is disposed when the method returns. Every
		// JsonElement taken from it, root included, is valid only while the document lives. Each
		// formatter must therefore read what it needs and return a finished string; keeping root
		// or a child element for later use would fail with ObjectDisposedException once this
		// method exits.
		using var document = JsonDocument.Parse(payloadJson);
		// Most arms pass root to a single formatter. The WSUS arm calls FormatQolDwordPreference
		// on it twice and joins the two summaries with " · ". The NVIDIA maximum-profile arm and
		// the page-combining arm probe for a property before they choose. The two grouped-privacy
		// arms pass a case-insensitive map from three module ids to display labels, together with
		// the count 3.
		var root = document.RootElement;

		// The formatters read named properties, so any root that is not a JSON object is refused
		// here. For example, the payload "null" parses with ValueKind Null and "[1,2]" as Array;
		// both throw the malformed-backup error. "{}" passes this check, and the chosen formatter
		// decides whether its missing properties are acceptable.
		if (root.ValueKind != JsonValueKind.Object)
		{
			// This uses the same exception type as the empty-payload check, with a different
			// message, so both read as an unusable backup.
			throw new InvalidDataException("The saved General action backup is malformed.");
		}

		// Arms are tried from top to bottom and the first match wins. The explicit molds.* ids,
		// the two named power indexes and nvidia.drs.maximum-profile all sit above broader arms:
		// the molds. prefix arm, SelectedPowerIndexDefinitions.Find and
		// NvidiaBaseProfileSettingDefinitions.Find. The specific arms therefore win wherever both
		// would match. The when clause on the page-combining arm applies to both ids. Without
		// WasEnabled, molds.advanced.disable-page-combining falls through to the molds. prefix
		// arm, while memory.disable-page-combining reaches the final throw.
		return tweakId switch
		{
			"apps.edge.manual-channel-updates-policy" or "apps.edge.disable-channel-updates-policy" => FormatEdgeManualUpdateOriginal(root),
			not null when BravePreferencePresentationId(tweakId) is not null => FormatBravePreferenceOriginal(tweakId, root),
			not null when BalancedBrowserPresentationId(tweakId) is not null => FormatBalancedBrowserOriginal(tweakId, root),
			not null when ChromeBackgroundPresentationId(tweakId) is not null => FormatChromeBackgroundOriginal(tweakId, root),
			not null when EdgeBackgroundPresentationId(tweakId) is not null => FormatEdgeBackgroundOriginal(tweakId, root),
			not null when FirefoxPolicyPresentationId(tweakId) is not null => FormatFirefoxPolicyOriginal(tweakId, root),
			PowerThrottlingPreferenceId or SettingsOnlineTipsPreferenceId => FormatMachineSingletonOriginal(tweakId, root),
			AppearanceDarkModeId or AppearanceNotificationCenterId => FormatExactAppearanceBundleOriginal(tweakId, root),
			"molds.privacy.disable-ink-collection" or "molds.privacy.disable-typing-insights" or "molds.privacy.disable-contact-harvesting" or
				"molds.privacy.disable-feedback-prompts" or "molds.privacy.disable-tailored" => FormatPrivacyInputPreference(tweakId, root),
			_ when IsPrivacyUserPreferencePresentation(tweakId) => FormatPrivacyUserPreferenceOriginal(tweakId, root),
			BasicAutomaticUpdatesId or BasicWidgetsId or BasicOneDriveId or BasicStoreUpdatesId or PrivacyConsumerFeaturesId or PrivacyCloudContentId or PrivacyDiagnosticDeviceNameId or PrivacyDiagnosticLimitsId or BasicBackgroundPolicyId or BasicHagsId => FormatBasicDevicePolicyOriginal(tweakId, root),
			BasicGameModeOffId => FormatBasicGameModeOriginal(root),
			AudioDuckingId => FormatAudioDuckingOriginal(root),
			MenuShowDelayId => FormatMenuShowDelayOriginal(root),
			TransparencyEffectsPreferenceId => FormatTransparencyOriginal(root),
			AnimationsPreferenceId => FormatAnimations(root),
			"qol.disable-drag-window-arrangement" => FormatWindowArrangementOriginal(root),
			MouseAccelerationId => FormatMouseOriginal(root),
			AccessibilityShortcutsPreferenceId => FormatAccessibility(root),
			GameCapturePreferencesId => FormatGameCapture(root),
			WindowsContentPreferencesId => FormatContentSuggestions(root),
			BasicGameModeOnId => FormatGameMode(root),
			"gaming.enable-windowed-game-optimizations" => FormatWindowedGameOptimizations(root),
			ControllerGameBarPreferenceId => FormatControllerGameBarLaunch(root),
			AutomaticStorageSensePreferenceId => FormatAutomaticStorageSense(root),
			ToastNotificationPreferenceId => FormatToastNotifications(root),
			not null when tweakId.StartsWith("apps.optimize-", StringComparison.OrdinalIgnoreCase) => FormatApplicationOptimization(root),
			not null when tweakId.StartsWith("startup.disable.", StringComparison.OrdinalIgnoreCase) => FormatStartupEntry(root),
			"qol.show-file-extensions" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"HideFileExt",
				"File extensions",
				(0, "shown"), (1, "hidden")),
			"qol.show-hidden-files" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"Hidden",
				"Hidden files",
				(1, "shown"), (2, "hidden")),
			"qol.open-explorer-to-this-pc" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"LaunchTo",
				"File Explorer launch location",
				(1, "This PC"), (2, "Home or Quick Access"), (3, "Downloads")),
			"qol.show-explorer-full-path" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\CabinetState",
				"FullPath",
				"File Explorer full path",
				(0, "hidden"), (1, "shown")),
			"qol.hide-widgets-button" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"TaskbarDa",
				"Widgets taskbar button",
				(0, "hidden"), (1, "shown")),
			"qol.hide-task-view-button" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"ShowTaskViewButton",
				"Task View taskbar button",
				(0, "hidden"), (1, "shown")),
			"qol.hide-taskbar-search" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Search",
				"SearchboxTaskbarMode",
				"Taskbar Search",
				(0, "hidden"), (1, "search icon"), (2, "search box")),
			"qol.left-align-taskbar" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"TaskbarAl",
				"Taskbar alignment",
				(0, "left"), (1, "centered")),
			"qol.disable-start-recommendations" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"Start_IrisRecommendations",
				"Modern Start recommendations preference",
				(0, "disabled"), (1, "enabled")),
			"qol.disable-non-volume-autoplay-user-policy" => FormatQolDwordPreference(
				root,
				"Software\\Policies\\Microsoft\\Windows\\Explorer",
				"NoAutoplayfornonVolume",
				"User portable-device AutoPlay policy",
				(0, "not configured to prevent MTP AutoPlay"), (1, "configured to prevent MTP AutoPlay")),
			"qol.disable-autorun-commands-user-policy" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer",
				"NoAutorun",
				"User AutoRun command policy",
				(1, "configured not to execute AutoRun commands"), (2, "configured to execute AutoRun commands automatically")),
			"qol.disable-all-drive-autoplay-user-policy" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer",
				"NoDriveTypeAutoRun",
				"User drive-class AutoPlay policy",
				(181, "configured off for CD-ROM and removable drives"), (255, "configured off for all drive types")),
			"qol.disable-screen-saver-user-policy" => FormatScreenSaverPolicy(root),
			"qol.disable-aero-shake-policy" => FormatQolDwordPreference(
				root,
				"Software\\Policies\\Microsoft\\Windows\\Explorer",
				"NoWindowMinimizingShortcuts",
				"User Aero Shake policy",
				(0, "not configured to prevent shake gesture"), (1, "configured to prevent shake gesture")),
			"qol.disable-paint-image-creator-policy" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint",
				"DisableImageCreator",
				"Device Paint Image Creator policy",
				(0, "not configured to prevent Image Creator"), (1, "configured to prevent Image Creator")),
			"qol.disable-paint-generative-fill-policy" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint",
				"DisableGenerativeFill",
				"Device Paint Generative Fill policy",
				(0, "not configured to prevent generative fill"), (1, "configured to prevent generative fill")),
			"qol.disable-paint-cocreator-policy" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint",
				"DisableCocreator",
				"Device Paint Cocreator policy",
				(0, "not configured to prevent Cocreator"), (1, "configured to prevent Cocreator")),
			"qol.stop-preview-builds-after-public-release" => FormatQolDwordPreference(
				root,
				"SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate",
				"ManagePreviewBuildsPolicyValue",
				"Preview-build exit policy",
				(1, "stop preview builds after the next public release")),
			"qol.configure-wsus-detection-20h" => $"{FormatQolDwordPreference(root, "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", "DetectionFrequencyEnabled", "WSUS frequency policy", (0, "not enabled"), (1, "enabled"))} · {FormatQolDwordPreference(root, "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", "DetectionFrequency", "WSUS frequency hours", (20, "selected 20-hour interval"))}",
			"power.disable-user-presence-qos" => FormatQolDwordPreference(root, PowerThrottlingPreferenceKey, "DisableUserPresenceQos", "Foreground inactivity QoS configuration", (0, "inactivity reduction enabled"), (1, "inactivity reduction disabled")),
			"power.disable-local-fast-startup" => FormatQolDwordPreference(root, "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power", "HiberbootEnabled", "Local Fast Startup preference", (0, "configured off"), (1, "configured on")),
			"qol.disable-first-sign-in-animation-policy" => FormatFirstSignInOriginal(root),
			"memory.disable-pagefile-clearing-at-shutdown-policy" => FormatQolDwordPreference(root, "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management", "ClearPageFileAtShutdown", "Local shutdown-clearing policy", (0, "configured off"), (1, "configured on")),
			"qol.disable-click-to-do-user-policy" => FormatQolDwordPreference(
				root,
				"SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI",
				"DisableClickToDo",
				"User Click to Do policy",
				(0, "not configured to disable entry points"), (1, "configured to disable entry points")),
			"qol.disable-click-to-do-policy" => FormatQolDwordPreference(
				root,
				"SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI",
				"DisableClickToDo",
				"Device Click to Do policy",
				(0, "not configured to disable entry points"), (1, "configured to disable entry points")),
			"qol.disable-store-open-with-suggestions" => FormatQolDwordPreference(
				root,
				"Software\\Policies\\Microsoft\\Windows\\Explorer",
				"NoUseStoreOpenWith",
				"User Open With Store lookup policy",
				(0, "not configured to remove Store lookup"), (1, "configured to remove Store lookup")),
			"qol.exclude-quality-update-drivers" => FormatQolDwordPreference(
				root,
				"SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate",
				"ExcludeWUDriversInQualityUpdate",
				"Device quality-update driver policy",
				(0, "not configured to exclude driver packages"), (1, "configured to exclude normal quality-update driver packages")),
			"qol.disable-settings-synchronization" => FormatSettingsSyncPolicy(root),
			"qol.disable-cloud-search-policy" => FormatQolDwordPreference(
				root,
				"SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search",
				"AllowCloudSearch",
				"Device cloud-search policy",
				(0, "configured to disallow cloud sources"), (1, "configured to allow cloud sources"), (2, "controlled by user")),
			"privacy.disable-find-my-device-policy" => FormatQolDwordPreference(
				root,
				"SOFTWARE\\Policies\\Microsoft\\FindMyDevice",
				"AllowFindMyDevice",
				"Find My Device policy",
				(0, "configured to disallow the feature"), (1, "configured to permit the feature; feature setup is separate")),
			"qol.exclude-remote-jump-list-items" => FormatQolDwordPreference(
				root,
				"Software\\Policies\\Microsoft\\Windows\\Explorer",
				"NoRemoteDestinations",
				"User remote Jump List tracking policy",
				(0, "not configured to exclude remote items"), (1, "configured to exclude remote items")),
			"network.prefer-ipv4-global-preset" => FormatQolDwordPreference(
				root,
				"SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters",
				"DisabledComponents",
				"Global IPv6 component bitmap",
				(32, "IPv4 preference preset configured; restart and effective prefix policy are separate"),
				(50, "previous component-disable flags and IPv4 preference requested; not the global preset")),
			"network.disable-llmnr-policy" => FormatQolDwordPreference(
				root,
				"Software\\Policies\\Microsoft\\Windows NT\\DNSClient",
				"EnableMulticast",
				"Device LLMNR policy",
				(0, "configured off"), (1, "not configured off")),
			RecentlyAddedAppsPolicyId => FormatQolDwordPreference(
				root,
				"Software\\Policies\\Microsoft\\Windows\\Explorer",
				"HideRecentlyAddedApps",
				"Device Recently added apps policy",
				(0, "not configured to hide"), (1, "configured to hide")),
			"qol.hide-start-recommended-section-policy" => FormatQolDwordPreference(
				root,
				"Software\\Policies\\Microsoft\\Windows\\Explorer",
				"HideRecommendedSection",
				"User Start Recommended-section policy",
				(0, "not configured to hide"), (1, "configured to hide")),
			"qol.enable-taskbar-end-task" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\\TaskbarDeveloperSettings",
				"TaskbarEndTask",
				"Taskbar End Task command",
				(0, "disabled"), (1, "enabled")),
			"qol.disable-snap-layouts-hover" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"EnableSnapAssistFlyout",
				"Snap Layouts hover flyout",
				(0, "disabled"), (1, "enabled")),
			"qol.full-wallpaper-quality" => FormatQolDwordPreference(
				root,
				"Control Panel\\Desktop",
				"JPEGImportQuality",
				"Wallpaper JPEG import quality",
				(100, "configured to 100; output quality unverified")),
			LongPathsCapabilityId => FormatQolDwordPreference(
				root,
				"SYSTEM\\CurrentControlSet\\Control\\FileSystem",
				"LongPathsEnabled",
				"Win32 long paths",
				(0, "disabled"), (1, "enabled")),
			"qol.add-control-panel-shortcut" => FormatControlPanelDesktopIcon(root),
			"qol.classic-alt-tab" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer",
				"AltTabSettings",
				"Classic Alt+Tab",
				(0, "modern/default"), (1, "classic")),
			"qol.classic-context-menu" => FormatClassicContextMenu(root),
			"qol.hide-taskbar-chat" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"TaskbarMn",
				"Stored legacy taskbar Chat preference",
				(0, "configured hidden"), (1, "configured shown")),
			NumLockStartupPreferenceId => FormatNumLockStartup(root),
			"qol.show-only-windows-alt-tab" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"MultiTaskingAltTabFilter",
				"App tabs in Alt+Tab and Snap Assist",
				(0, "up to 20 recent tabs"), (1, "up to 5 recent tabs"), (2, "up to 3 recent tabs"), (3, "windows only")),
			"qol.hide-recent-files-jump-lists" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"Start_TrackDocs",
				"Recent files and Jump List recommendations",
				(0, "hidden"), (1, "shown")),
			"qol.disable-taskbar-app-flashing" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"TaskbarFlashing",
				"Taskbar app flashing",
				(0, "disabled"), (1, "enabled")),
			"qol.disable-taskbar-app-badges" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"TaskbarBadges",
				"Taskbar app badge preference",
				(0, "disabled"), (1, "enabled")),
			"qol.show-battery-percentage" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"IsBatteryPercentageEnabled",
				"Stored battery-percentage preference",
				(0, "configured off"), (1, "configured on")),
			"qol.disable-snap-bar" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"EnableSnapBar",
				"Stored top-of-screen Snap bar preference",
				(0, "disabled"), (1, "enabled")),
			"qol.disable-snap-groups" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
				"EnableTaskGroups",
				"Stored Snap Groups preference",
				(0, "disabled"), (1, "enabled")),
			"qol.show-file-transfer-details" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\OperationStatusManager",
				"EnthusiastMode",
				"File-transfer dialog details",
				(0, "fewer details"), (1, "more details")),
			"privacy.maximum-app-privacy" => FormatMaximumAppPrivacy(root),
			_ when IsDirectStringConsent(tweakId) => FormatCapabilityConsent(root, DirectStringConsentLabel(tweakId), DirectStringConsentKey(tweakId)),
			PrivacyAdvertisingId => FormatAdvertisingId(root),
			PrivacyTailoredExperiencesId => FormatTailoredExperiences(root),
			PrivacyActivityFeedId => FormatActivityFeed(root),
			PrivacyTimelineSyncId => FormatTimelineSync(root),
			PrivacyCeipPreferenceId => FormatWindowsCeip(root),
			PrivacyDiagnosticDataId => FormatDiagnosticData(root),
			PrivacyWerPolicyId => FormatWindowsErrorReporting(root),
			PrivacyFeedbackNotificationsId => FormatFeedbackHub(root),
			"privacy.disable-windows-consumer-features" => FormatWindowsConsumerFeatures(root),
			PrivacyRemoteAssistanceId => FormatRemoteAssistance(root),
			"privacy.disable-compatibility-telemetry" => FormatCompatibilityTelemetryLockdown(root),
			"privacy.disable-advanced-telemetry" => FormatAdvancedTelemetry(root),
			"privacy.disable-windows-ads-suggestions" => FormatGroupedPrivacyModules(
				root,
				"Windows ads and suggestions",
				3,
				new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
				{
					[WindowsContentPreferencesId] = "Established Windows tips and content suggestions",
					[PromotedContentPreferencesId] = "Additional promoted content and suggestions",
					["privacy.disable-windows-consumer-features"] = "Windows consumer-features policy"
				}),
			"privacy.browser-privacy" => FormatGroupedPrivacyModules(
				root,
				"Browser privacy",
				3,
				new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
				{
					["privacy.browser-edge"] = "Microsoft Edge privacy",
					["privacy.browser-brave"] = "Brave privacy",
					["privacy.browser-chrome"] = "Google Chrome privacy"
				}),
			PrivacyDeviceLocationId => FormatDeviceLocation(root),
			PrivacyCrossDeviceId => FormatCrossDeviceExperiences(root),
			PrivacyClipboardHistoryId => FormatQolDwordPreference(
				root,
				"SOFTWARE\\Policies\\Microsoft\\Windows\\System",
				"AllowClipboardHistory",
				"Clipboard-history policy",
				(0, "configured to block history"), (1, "configured to allow history")),
			"molds.mitigations.motw" => FormatQolDwordPreference(
				root,
				"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Attachments",
				"SaveZoneInformation",
				"Attachment-origin policy",
				(1, "stored request to omit origin-zone information")),
			"molds.privacy.disable-search-suggestions" => FormatQolDwordPreference(
				root,
				AppearanceNotificationKey,
				"DisableSearchBoxSuggestions",
				"File Explorer recent-query policy",
				(0, "not configured to disallow recent-query suggestions"), (1, "configured to disallow recent-query suggestions")),
			"molds.privacy.disable-dynamic-search" => FormatQolDwordPreference(
				root,
				"Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings",
				"IsDynamicSearchBoxEnabled",
				"User search-highlights preference",
				(0, "stored preference off"), (1, "stored preference on")),
			"molds.services.search-startup" or "molds.services.upnp-host-startup" or "apps.adobe.disable-update-service-startup" or
				"molds.services.ssdp-startup" or "molds.services.function-discovery-provider" or "molds.services.function-discovery-publication" or
				"molds.services.compatibility-assistant-startup" or "apps.adobe.disable-acrobat-update-service-startup" or "apps.chrome.disable-legacy-update-service-startup" or "apps.chrome.disable-legacy-update-machine-service-startup" or "apps.firefox.disable-maintenance-service-startup" or "molds.services.bluetooth-user-template" =>
				FormatSelectedServiceStartupOriginal(tweakId, root),
			"power.disable-processor-idle-ac" => FormatSelectedPowerIndex(root, "Processor idle AC index", (0, "processor idle allowed"), (1, "processor idle disabled")),
			"storage.disable-ahci-link-power-management-ac" => FormatSelectedPowerIndex(root, "AHCI link power AC index", (0, "Active")),
			not null when SelectedPowerIndexDefinitions.Find(tweakId) is { } powerDefinition => FormatSelectedPowerIndex(root, powerDefinition.Label, (powerDefinition.AcValue, powerDefinition.KnownState)),
			"nvidia.v3-base-profile-gsync" or "nvidia.v3-base-profile-competitive" => FormatNvidiaV3BaseProfileOriginal(root, "v3 recipe"),
			// Legacy captures omit Variant; absence is equivalent to MAXIMUM version 1.
			"nvidia.drs.maximum-profile" => root.TryGetProperty("Variant", out _)
				? FormatNvidiaV3BaseProfileOriginal(root, "MAXIMUM recipe")
				: FormatNvidiaBaseProfileSettingOriginal(NvidiaBaseProfileSettingDefinitions.LegacyMaximumV1, root),
			not null when NvidiaBaseProfileSettingDefinitions.Find(tweakId) is { } nvidiaDefinition => FormatNvidiaBaseProfileSettingOriginal(nvidiaDefinition, root),
			"network.tcp-autotuning-normal" => FormatTcpAutoTuningOriginal(root),
			"molds.advanced.process-scheduling" => FormatQolDwordPreference(
				root,
				"SYSTEM\\CurrentControlSet\\Control\\PriorityControl",
				"Win32PrioritySeparation",
				"Foreground scheduling value",
				(38, "foreground boost preset 0x26")),
			"memory.disable-page-combining" or "molds.advanced.disable-page-combining" when root.TryGetProperty("WasEnabled", out _) => FormatMMAgentBooleanOriginal(root, "Page combining"),
			not null when tweakId.StartsWith("molds.", StringComparison.OrdinalIgnoreCase) => FormatMoldsExactBackup(root, out unclassifiedSummary),
			_ => throw new InvalidDataException("The General restore backup is not audited.")
		};
	}
}
