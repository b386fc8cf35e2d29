/*
 * Builds the list of Windows user-interface preference tweaks. In each tweak, one or more registry
 * values are compared with a desired number, set to it, and restored later. Most factories pass an
 * id, display texts, a key path, a value name and a desired value to CurrentUserDword. That method
 * builds TweakMetadata and a CurrentUserRegistryPreferenceGroupStore and wraps both in a
 * CurrentUserRegistryPreferenceTweak. Most tweaks have two entry points. The production one passes
 * no ports. The ForTesting one null-checks injected capture, write, key-removal and context
 * delegates, then carries them to the store in a CurrentUserPreferencePorts record. CreateAll
 * calls these factories, interleaves tweaks from other factory classes, and returns one ordered
 * array.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Power;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

/// <summary>Factories for the bounded Windows 10/11 human-interface preferences.</summary>
internal static class WindowsQualityOfLifePreferenceTweaks
{
    /// <summary>
    /// Each id constant goes into TweakMetadata.Id through exactly one factory in this class, and
    /// all the strings differ, so no two tweaks built here report the same id. Only the string
    /// value reaches the metadata, so renaming a constant changes nothing at run time, but editing
    /// a string changes the id the tweak reports.
    /// </summary>
    internal const string ShowFileExtensionsId = "qol.show-file-extensions";
    internal const string ShowHiddenFilesId = "qol.show-hidden-files";
    internal const string OpenExplorerToThisPcId = "qol.open-explorer-to-this-pc";
    internal const string ShowExplorerFullPathId = "qol.show-explorer-full-path";
    internal const string HideWidgetsButtonId = "qol.hide-widgets-button";
    internal const string HideTaskViewButtonId = "qol.hide-task-view-button";
    internal const string HideTaskbarSearchId = "qol.hide-taskbar-search";
    internal const string LeftAlignTaskbarId = "qol.left-align-taskbar";
    internal const string DisableStartRecommendationsId = "qol.disable-start-recommendations";
    internal const string EnableTaskbarEndTaskId = "qol.enable-taskbar-end-task";
    internal const string DisableSnapLayoutsHoverId = "qol.disable-snap-layouts-hover";
    internal const string FullWallpaperQualityId = "qol.full-wallpaper-quality";
    internal const string EnableLongPathsId = "qol.enable-long-paths";
    internal const string AddControlPanelShortcutId = "qol.add-control-panel-shortcut";
    internal const string ClassicAltTabId = "qol.classic-alt-tab";
    internal const string ClassicContextMenuId = "qol.classic-context-menu";
    /// <summary>
    /// The constant name says "Legacy" but its string does not; the tweak reports the string as
    /// written here.
    /// </summary>
    internal const string HideLegacyTaskbarChatId = "qol.hide-taskbar-chat";
    internal const string EnableNumLockStartupId = "qol.enable-numlock-startup";
    /// <summary>
    /// Not the same preference as ClassicAltTabId: this tweak writes MultiTaskingAltTabFilter under
    /// Explorer\Advanced, while the classic tweak writes AltTabSettings under Explorer, so applying
    /// or restoring one leaves the other value alone.
    /// </summary>
    internal const string ShowOnlyWindowsInAltTabId = "qol.show-only-windows-alt-tab";
    internal const string HideRecentFilesAndJumpListsId = "qol.hide-recent-files-jump-lists";
    internal const string DisableTaskbarAppFlashingId = "qol.disable-taskbar-app-flashing";
    internal const string DisableTaskbarAppBadgesId = "qol.disable-taskbar-app-badges";
    internal const string ShowBatteryPercentageId = "qol.show-battery-percentage";
    internal const string DisableSnapBarId = "qol.disable-snap-bar";
    internal const string DisableSnapGroupsId = "qol.disable-snap-groups";
    internal const string ShowFileTransferDetailsId = "qol.show-file-transfer-details";

    /// <summary>
    /// Calls every factory again on each invocation, so each caller gets new tweak instances, not
    /// shared ones. The order is the order written: the first nine local tweaks, then the policy
    /// and preference factories from other classes, then the Paint tweaks, the Aero Shake tweak,
    /// the AutoPlay tweaks, the window-arrangement tweak and the remaining local tweaks. ToArray is
    /// needed because a Concat chain is not an IReadOnlyList. It also runs the chain once, so
    /// enumerating the result does not rebuild the tweaks.
    /// </summary>
    public static IReadOnlyList<ITweak> CreateAll() =>
        new List<ITweak>
        {
            CreateShowFileExtensions(), CreateShowHiddenFiles(), CreateOpenExplorerToThisPc(),
            CreateShowExplorerFullPath(), CreateHideWidgetsButton(), CreateHideTaskViewButton(),
            CreateHideTaskbarSearch(), CreateLeftAlignTaskbar(), CreateDisableStartRecommendations(),
            WindowsStartRecommendedSectionPolicyFactory.Create(),
            WindowsRecentlyAddedAppsPolicyFactory.Create(),
            WindowsRemoteJumpListPolicyFactory.Create(),
            WindowsCloudSearchPolicyFactory.Create(),
            WindowsQualityUpdateDriverPolicyFactory.Create(),
            WindowsSettingsSyncPolicyFactory.Create(),
            WindowsStoreOpenWithPolicyFactory.Create(),
            WindowsClickToDoPolicyFactory.Create(),
            WindowsClickToDoUserPolicyFactory.Create(),
            WindowsFirstSignInAnimationPolicyFactory.Create(),
            WindowsLocalFastStartupPreferenceFactory.Create(),
            WindowsWsusDetectionFrequencyPolicyFactory.Create(),
            WindowsPreviewBuildExitPolicyFactory.Create(),
            WindowsScreenSaverUserPolicyFactory.Create()
        }.Concat(WindowsPaintAiPolicyTweaks.CreateAll()).Concat(new ITweak[]
        {
            WindowsAeroShakePolicyFactory.Create()
        }).Concat(WindowsAutoPlayUserPolicyFactory.CreateAll()).Concat(new ITweak[]
        {
            new WindowsWindowArrangementTweak(),
            CreateEnableTaskbarEndTask(), CreateDisableSnapLayoutsHover(), CreateFullWallpaperQuality(), CreateEnableLongPaths(),
            CreateAddControlPanelShortcut(), CreateClassicAltTab(), CreateClassicContextMenu(),
            CreateHideLegacyTaskbarChat(), CreateEnableNumLockStartup(),
            CreateShowOnlyWindowsInAltTab(), CreateHideRecentFilesAndJumpLists(),
            CreateDisableTaskbarAppFlashing(), CreateDisableTaskbarAppBadges(),
            CreateShowBatteryPercentage(), CreateDisableSnapBar(),
            CreateDisableSnapGroups(), CreateShowFileTransferDetails()
        }).ToArray();

    /// <summary>
    /// The production path passes null ports, so CurrentUserDword builds the store from the target
    /// alone, with no injected delegates.
    /// </summary>
    internal static ITweak CreateShowFileExtensions() => CreateShowFileExtensionsCore(null);

    /// <summary>
    /// Test entry point. Any null delegate throws ArgumentNullException from
    /// CurrentUserPortsForTesting before a tweak is built. The delegates then replace the store's
    /// capture, write, empty-key removal and context reads.
    /// </summary>
    internal static ITweak CreateShowFileExtensionsForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext) =>
        CreateShowFileExtensionsCore(CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// The value is named HideFileExt, and the desired value is 0, while every message calls the
    /// result "on". The written number and the wording are meant to be read in opposite senses, so
    /// keep them paired if either changes.
    /// </summary>
    private static ITweak CreateShowFileExtensionsCore(CurrentUserPreferencePorts ports) =>
        CurrentUserDword(
            ShowFileExtensionsId,
            "Show file extensions",
            "Sets File Explorer’s file-name-extension visibility preference to on. The visible effect is not verified.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "HideFileExt",
            0,
            "The stored file-name-extension visibility preference is already set to on.",
            "The stored file-name-extension visibility preference is not explicitly set to on.",
            "The file-name-extension visibility preference was set to on; the visible effect is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            testPorts: ports);

    /// <summary>
    /// Production path with no ports and no unsupported-reason check, so the tweak is offered on
    /// any build this class runs on.
    /// </summary>
    internal static ITweak CreateShowHiddenFiles() => CreateShowHiddenFilesCore(null);

    /// <summary>
    /// Same delegate contract as the other ForTesting factories. All four delegates must be
    /// non-null, and they are bundled unchanged into a ports record.
    /// </summary>
    internal static ITweak CreateShowHiddenFilesForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext) =>
        CreateShowHiddenFilesCore(CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// Targets only the Hidden value, which is why the description can say the separate
    /// protected-files preference is unchanged. Here the desired value is 1, unlike HideFileExt,
    /// where "on" is 0.
    /// </summary>
    private static ITweak CreateShowHiddenFilesCore(CurrentUserPreferencePorts ports) =>
        CurrentUserDword(
            ShowHiddenFilesId,
            "Show hidden files",
            "Sets File Explorer’s hidden-items visibility preference to on. The separate protected operating-system files preference is unchanged; the visible effect is not verified.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "Hidden",
            1,
            "The stored hidden-items visibility preference is already set to on.",
            "The stored hidden-items visibility preference is not explicitly set to on.",
            "The hidden-items visibility preference was set to on; the visible effect is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            testPorts: ports);

    /// <summary>
    /// Production path with null ports and no unsupported-reason provider.
    /// </summary>
    internal static ITweak CreateOpenExplorerToThisPc() => CreateOpenExplorerToThisPcCore(null);

    /// <summary>
    /// Injects the four store delegates, each checked for null, in place of registry access.
    /// </summary>
    internal static ITweak CreateOpenExplorerToThisPcForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext) =>
        CreateOpenExplorerToThisPcCore(CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// LaunchTo is set to exactly 1. The messages describe any other stored value, including a
    /// missing one, as "not explicitly set".
    /// </summary>
    private static ITweak CreateOpenExplorerToThisPcCore(CurrentUserPreferencePorts ports) =>
        CurrentUserDword(
            OpenExplorerToThisPcId,
            "Open File Explorer to This PC",
            "Sets the File Explorer launch-location preference to This PC. Home, Gallery, Quick Access and shell namespaces are unchanged; the visible effect is not verified.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "LaunchTo",
            1,
            "The stored File Explorer launch-location preference is already set to This PC.",
            "The stored File Explorer launch-location preference is not explicitly set to This PC.",
            "The File Explorer launch-location preference was set to This PC; the visible effect is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            testPorts: ports);

    /// <summary>
    /// Production path with null ports and no unsupported-reason provider.
    /// </summary>
    internal static ITweak CreateShowExplorerFullPath() => CreateShowExplorerFullPathCore(null);

    /// <summary>
    /// Injects the four store delegates, each checked for null, in place of registry access.
    /// </summary>
    internal static ITweak CreateShowExplorerFullPathForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext) =>
        CreateShowExplorerFullPathCore(CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// Unlike most tweaks in this class, this one writes under the CabinetState key, not
    /// Explorer\Advanced. It also adds VersionSensitive to the classification flags.
    /// </summary>
    private static ITweak CreateShowExplorerFullPathCore(CurrentUserPreferencePorts ports) =>
        CurrentUserDword(
            ShowExplorerFullPathId,
            "Show the full path in File Explorer",
            "Sets the File Explorer title-bar full-path preference to on. The visible title-bar effect is not verified.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\CabinetState",
            "FullPath",
            1,
            "The stored File Explorer title-bar full-path preference is already set to on.",
            "The stored File Explorer title-bar full-path preference is not explicitly set to on.",
            "The File Explorer title-bar full-path preference was set to on; the visible effect is not verified.",
            classification: TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
            decision: ProductDecision.Core,
            testPorts: ports);

    /// <summary>
    /// Production path. Passes null ports with the Widgets-specific unsupported-reason provider, so
    /// the support decision is separate from the generic Windows 11 check used by other tweaks.
    /// </summary>
    internal static ITweak CreateHideWidgetsButton() =>
        CreateHideWidgetsButtonCore(null, WindowsQualityOfLifeSupport.GetWidgetsButtonUnsupportedReason);

    /// <summary>
    /// Takes a fifth delegate so tests can control the unsupported reason along with the four store
    /// delegates.
    /// </summary>
    internal static ITweak CreateHideWidgetsButtonForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // The ports are built first, so a null store delegate throws before the provider is
        // checked. A test passing several nulls sees the exception for the first store delegate.
        CurrentUserPreferencePorts ports = CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext);
        // The provider is checked here because the Core method and CurrentUserDword accept a null
        // provider without complaint, since that parameter defaults to null there.
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        return CreateHideWidgetsButtonCore(ports, unsupportedReasonProvider);
    }

    /// <summary>
    /// Ports may be null; CurrentUserDword then falls back to a store with no injected delegates.
    /// The provider is forwarded by name into the unsupportedReasonProvider parameter.
    /// </summary>
    private static ITweak CreateHideWidgetsButtonCore(
        CurrentUserPreferencePorts? ports,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            HideWidgetsButtonId,
            "Hide the Widgets button",
            "Sets the Windows 11 Widgets taskbar button preference to hidden. Packages and dependencies are unchanged; the visible effect is not verified.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "TaskbarDa",
            0,
            "The stored Widgets button preference is already set to hidden.",
            "The stored Widgets button preference is not explicitly set to hidden.",
            "The Widgets button preference was set to hidden; the visible effect is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            unsupportedReasonProvider: unsupportedReasonProvider,
            testPorts: ports);

    /// <summary>
    /// Unlike most production factories, this one builds an explicit store from TaskbarTargets
    /// instead of passing null ports. CurrentUserDword prefers a non-null store, so the key path,
    /// value name and 0 in the Core call never reach the store. TaskbarTargets decides what is read
    /// and written, so both places must name the same value.
    /// </summary>
    internal static ITweak CreateHideTaskViewButton() =>
        CreateHideTaskViewButtonCore(new CurrentUserRegistryPreferenceGroupStore(TaskbarTargets("ShowTaskViewButton")));

    /// <summary>
    /// Tests get the same single-target store shape as production through TaskbarStoreForTesting,
    /// which null-checks all four delegates.
    /// </summary>
    internal static ITweak CreateHideTaskViewButtonForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext) =>
        CreateHideTaskViewButtonCore(TaskbarStoreForTesting(
            "ShowTaskViewButton",
            capture,
            writeValue,
            removeEmptyKey,
            readContext));

    /// <summary>
    /// Takes a ready-made store rather than ports. The single-value arguments here still go into
    /// CurrentUserDword, but the store argument overrides the target list they would otherwise
    /// build.
    /// </summary>
    private static ITweak CreateHideTaskViewButtonCore(CurrentUserRegistryPreferenceGroupStore store) =>
        CurrentUserDword(
            HideTaskViewButtonId,
            "Hide the Task View button",
            "Sets the Task View taskbar button preference to hidden. Win+Tab and virtual-desktop settings are unchanged; the visible effect is not verified.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "ShowTaskViewButton",
            0,
            "The stored Task View button preference is already set to hidden.",
            "The stored Task View button preference is not explicitly set to hidden.",
            "The Task View button preference was set to hidden; the visible effect is not verified.",
            classification: TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
            decision: ProductDecision.Core,
            store: store);

    /// <summary>
    /// Private and without a ForTesting variant or unsupported-reason provider, so it is built only
    /// through CreateAll with no injected delegates. It is the only tweak here whose target is
    /// under the Search key.
    /// </summary>
    private static ITweak CreateHideTaskbarSearch() =>
        CurrentUserDword(
            HideTaskbarSearchId,
            "Hide taskbar Search",
            "Sets the taskbar Search presentation preference to hidden. Search service and Start search settings are unchanged; the visible effect is not verified.",
            @"Software\Microsoft\Windows\CurrentVersion\Search",
            "SearchboxTaskbarMode",
            0,
            "The stored taskbar Search preference is already set to hidden.",
            "The stored taskbar Search preference is not explicitly set to hidden.",
            "The taskbar Search preference was set to hidden; the visible effect is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core);

    /// <summary>
    /// Production path, using the generic Windows 11 unsupported-reason provider, which several
    /// other tweaks here also use.
    /// </summary>
    internal static ITweak CreateLeftAlignTaskbar() =>
        CreateLeftAlignTaskbarCore(null, WindowsQualityOfLifeSupport.GetWindows11UnsupportedReason);

    /// <summary>
    /// Adds an unsupported-reason delegate to the four store delegates so tests can force the
    /// supported or unsupported branch.
    /// </summary>
    internal static ITweak CreateLeftAlignTaskbarForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // The store delegates are validated first, so their ArgumentNullException takes priority
        // over the provider's.
        CurrentUserPreferencePorts ports = CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext);
        // Validated here because nothing downstream rejects a null provider.
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        // Hands the validated ports and provider to the shared Core builder used by the production
        // path.
        return CreateLeftAlignTaskbarCore(ports, unsupportedReasonProvider);
    }

    /// <summary>
    /// This is the only CurrentUserDword call in this class with requiresRestart set to true, so
    /// this tweak's metadata gets Reversibility.SnapshotAndRestart. The provider after it is passed
    /// positionally. C# accepts that only while every preceding named argument sits in its declared
    /// position, so reordering CurrentUserDword's parameters would break this call.
    /// </summary>
    private static ITweak CreateLeftAlignTaskbarCore(
        CurrentUserPreferencePorts? ports,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            LeftAlignTaskbarId,
            "Left-align the taskbar",
            "Sets the Windows 11 taskbar icon-alignment preference to the left. The visible alignment and shell refresh are not verified.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "TaskbarAl",
            0,
            "The stored taskbar icon-alignment preference is already set to left.",
            "The stored taskbar icon-alignment preference is not explicitly set to left.",
            "The taskbar icon-alignment preference was set to left; the visible alignment is not verified.",
            classification: TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
            decision: ProductDecision.Core,
            requiresRestart: true,
            unsupportedReasonProvider,
            testPorts: ports);

    /// <summary>
    /// Production path, using the unsupported-reason provider for modern Start recommendations.
    /// </summary>
    internal static ITweak CreateDisableStartRecommendations() =>
        CreateDisableStartRecommendationsCore(
            null,
            WindowsQualityOfLifeSupport.GetModernStartRecommendationsUnsupportedReason);

    /// <summary>
    /// Adds an unsupported-reason delegate to the four store delegates so tests can control whether
    /// the tweak is offered.
    /// </summary>
    internal static ITweak CreateDisableStartRecommendationsForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // Builds and null-checks the ports before looking at the provider.
        CurrentUserPreferencePorts ports = CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext);
        // Rejects a null provider, which the Core method would otherwise pass on as "no provider".
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        // The same Core builder serves production and tests; only the ports and provider differ.
        return CreateDisableStartRecommendationsCore(ports, unsupportedReasonProvider);
    }

    /// <summary>
    /// Sets Start_IrisRecommendations to 0. Unlike most messages in this class, the applied message
    /// adds no "not verified" clause.
    /// </summary>
    private static ITweak CreateDisableStartRecommendationsCore(
        CurrentUserPreferencePorts? ports,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            DisableStartRecommendationsId,
            "Disable Start recommendations",
            "Sets the current-user Start suggestion preference to off. The visible effect depends on the Windows shell and recommendation providers; other Start recommendations may remain.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "Start_IrisRecommendations",
            0,
            "The current-user Start suggestion preference is already set to off.",
            "The current-user Start suggestion preference is not explicitly set to off.",
            "The current-user Start suggestion preference was set to off.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            unsupportedReasonProvider: unsupportedReasonProvider,
            testPorts: ports);

    /// <summary>
    /// Production path, using the unsupported-reason provider for taskbar End Task.
    /// </summary>
    internal static ITweak CreateEnableTaskbarEndTask() =>
        CreateEnableTaskbarEndTaskCore(
            null,
            WindowsQualityOfLifeSupport.GetTaskbarEndTaskUnsupportedReason);

    /// <summary>
    /// Adds an unsupported-reason delegate to the four store delegates so tests can control whether
    /// the tweak is offered.
    /// </summary>
    internal static ITweak CreateEnableTaskbarEndTaskForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // The store delegates are null-checked first, so their exception wins over a null
        // provider.
        CurrentUserPreferencePorts ports = CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext);
        // Rejects a null provider, which Core would otherwise forward silently.
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        // Forwards the injected ports and provider unchanged.
        return CreateEnableTaskbarEndTaskCore(ports, unsupportedReasonProvider);
    }

    /// <summary>
    /// Its target is in the TaskbarDeveloperSettings subkey beneath Explorer\Advanced, not
    /// Explorer\Advanced itself. The desired value is 1, where most taskbar tweaks here write 0.
    /// </summary>
    private static ITweak CreateEnableTaskbarEndTaskCore(
        CurrentUserPreferencePorts? ports,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            EnableTaskbarEndTaskId,
            "Enable End Task on the taskbar",
            "Sets the taskbar End Task preference to on; menu availability is not verified and this change ends no application. Using End Task can discard unsaved application data.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\TaskbarDeveloperSettings",
            "TaskbarEndTask",
            1,
            "The stored taskbar End Task preference is already set to on.",
            "The stored taskbar End Task preference is not explicitly set to on.",
            "The taskbar End Task preference was set to on; menu availability is not verified.",
            classification: TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
            decision: ProductDecision.Core,
            unsupportedReasonProvider: unsupportedReasonProvider,
            testPorts: ports);

    /// <summary>
    /// Production path, using the generic Windows 11 unsupported-reason provider.
    /// </summary>
    internal static ITweak CreateDisableSnapLayoutsHover() =>
        CreateDisableSnapLayoutsHoverCore(null, WindowsQualityOfLifeSupport.GetWindows11UnsupportedReason);

    /// <summary>
    /// Adds an unsupported-reason delegate to the four store delegates so tests can force either
    /// support branch.
    /// </summary>
    internal static ITweak CreateDisableSnapLayoutsHoverForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // Ports are validated before the provider.
        CurrentUserPreferencePorts ports = CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext);
        // Checked here because nothing downstream rejects a null provider.
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        // Shares Core with the production factory.
        return CreateDisableSnapLayoutsHoverCore(ports, unsupportedReasonProvider);
    }

    /// <summary>
    /// Sets only EnableSnapAssistFlyout to 0, which is why the description says other Snap settings
    /// are unchanged. The Snap bar and Snap Groups tweaks below write their own values.
    /// </summary>
    private static ITweak CreateDisableSnapLayoutsHoverCore(
        CurrentUserPreferencePorts? ports,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            DisableSnapLayoutsHoverId,
            "Disable Snap Layouts on hover",
            "Sets the Snap Layouts maximize-button hover preference to off. Normal window movement and keyboard-snapping settings are unchanged; the visible effect is not verified.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "EnableSnapAssistFlyout",
            0,
            "The stored Snap Layouts hover preference is already set to off.",
            "The stored Snap Layouts hover preference is not explicitly set to off.",
            "The Snap Layouts hover preference was set to off; the visible effect is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            unsupportedReasonProvider: unsupportedReasonProvider,
            testPorts: ports);

    /// <summary>
    /// Private, with no testing variant and no unsupported-reason provider. Its target is under
    /// Control Panel\Desktop, and the desired value is 100, not a 0/1 flag, so its messages state
    /// the number itself.
    /// </summary>
    private static ITweak CreateFullWallpaperQuality() =>
        CurrentUserDword(
            FullWallpaperQualityId,
            "Use full wallpaper quality",
            "Sets the stored JPEG wallpaper import-quality preference to 100. Existing wallpaper files are not modified; output quality is not verified.",
            @"Control Panel\Desktop",
            "JPEGImportQuality",
            100,
            "The stored JPEG wallpaper import-quality preference is already set to 100; output quality is not verified.",
            "The stored JPEG wallpaper import-quality preference is not explicitly set to 100; output quality is not verified.",
            "The stored JPEG wallpaper import-quality preference was set to 100; output quality is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core);

    /// <summary>
    /// Machine-wide, unlike the other local tweaks: it uses a
    /// LocalMachineRegistryPreferenceGroupStore and never passes through CurrentUserDword.
    /// </summary>
    internal static ITweak CreateEnableLongPaths() =>
        CreateEnableLongPathsCore(new LocalMachineRegistryPreferenceGroupStore(LongPathsTargets()));

    /// <summary>
    /// The local-machine store takes only capture, write and key-removal delegates. There is no
    /// context delegate, unlike the current-user testing path.
    /// </summary>
    internal static ITweak CreateEnableLongPathsForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey)
    {
        // The three checks run in parameter order, so the first null argument decides which
        // ArgumentNullException a test sees.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        // Reuses LongPathsTargets, so tests and production describe the same key, value and
        // desired number, while only the access delegates are swapped.
        return CreateEnableLongPathsCore(new LocalMachineRegistryPreferenceGroupStore(LongPathsTargets(), capture, writeValue, removeEmptyKey));
    }

    /// <summary>
    /// Returns a new single-element array on each call, so the production and test stores never
    /// share a target array. The desired value of LongPathsEnabled is 1.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] LongPathsTargets() =>
        new[]
        {
            new LocalMachineRegistryPreferenceTarget(
                @"SYSTEM\CurrentControlSet\Control\FileSystem", "LongPathsEnabled", 1)
        };

    /// <summary>
    /// Builds metadata directly instead of through CurrentUserDword. Reversibility and
    /// RequiresRestart are therefore set here explicitly, not derived from a requiresRestart
    /// argument, and the Evidence strings are specific to this tweak.
    /// </summary>
    private static ITweak CreateEnableLongPathsCore(LocalMachineRegistryPreferenceGroupStore store) =>
        new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = EnableLongPathsId,
                Name = "Enable Win32 long paths",
                Description = "Enables the Windows long-path capability for applications that explicitly declare long-path awareness. Unsupported applications remain limited by their own behavior.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.SnapshotAndRestart,
                RequiresRestart = true,
                Evidence = new[] { "Microsoft Learn: Maximum Path Length Limitation — LongPathsEnabled.", "Cross-source QoL audit: WinUtil, Ultimate, OneClick and supplied scripts." }
            },
            store,
            compliantMessage: "Win32 long-path support is already enabled.",
            applicableMessage: "Win32 long-path support is disabled or not explicitly enabled.",
            appliedMessage: "Win32 long-path support was enabled.");

    /// <summary>
    /// Production path with null ports and no unsupported-reason provider.
    /// </summary>
    internal static ITweak CreateAddControlPanelShortcut() =>
        CreateAddControlPanelShortcutCore(null);

    /// <summary>
    /// Injects the four store delegates, each checked for null. Both targets then go through the
    /// same injected store.
    /// </summary>
    internal static ITweak CreateAddControlPanelShortcutForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext) =>
        CreateAddControlPanelShortcutCore(CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// Uses the multi-target overload of CurrentUserDword with two targets. They use the same value
    /// name and desired value 0, under the NewStartPanel and ClassicStartMenu subkeys. Both go into
    /// one group store, and the messages speak of the two preferences together.
    /// </summary>
    private static ITweak CreateAddControlPanelShortcutCore(CurrentUserPreferencePorts? ports) =>
        CurrentUserDword(
            AddControlPanelShortcutId,
            "Show Control Panel on the desktop",
            "Sets the built-in Control Panel desktop-icon visibility preferences to shown. No .lnk file or registration is changed; the visible effect is not verified.",
            new[]
            {
                new CurrentUserRegistryPreferenceTarget(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel",
                    "{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}",
                    0),
                new CurrentUserRegistryPreferenceTarget(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\ClassicStartMenu",
                    "{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}",
                    0)
            },
            "The stored Control Panel desktop-icon visibility preferences are already set to shown.",
            "The stored Control Panel desktop-icon visibility preferences are not explicitly set to shown.",
            "The Control Panel desktop-icon visibility preferences were set to shown; the visible effect is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            testPorts: ports);

    /// <summary>
    /// Production path, using the unsupported-reason provider specific to classic Alt+Tab.
    /// </summary>
    internal static ITweak CreateClassicAltTab() =>
        CreateClassicAltTabCore(null, WindowsQualityOfLifeSupport.GetClassicAltTabUnsupportedReason);

    /// <summary>
    /// Adds an unsupported-reason delegate so tests can control whether the tweak is offered on a
    /// given build.
    /// </summary>
    internal static ITweak CreateClassicAltTabForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // Builds and null-checks the store delegates before the provider.
        CurrentUserPreferencePorts ports = CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext);
        // Rejects a null provider, which Core would otherwise forward silently.
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        // Same Core builder as production; only the ports and provider differ.
        return CreateClassicAltTabCore(ports, unsupportedReasonProvider);
    }

    /// <summary>
    /// Writes AltTabSettings = 1 under the Explorer key, not Explorer\Advanced. Whether the tweak
    /// is offered depends only on the provider given to the factory.
    /// </summary>
    private static ITweak CreateClassicAltTabCore(
        CurrentUserPreferencePorts? ports,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            ClassicAltTabId,
            "Classic Alt+Tab",
            "Sets the current-user legacy Alt+Tab preference. The visible switcher remains build-dependent and is not verified; MOLDS does not force this preference on Windows 11 24H2/25H2.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer",
            "AltTabSettings",
            1,
            "The stored legacy Alt+Tab preference is already set to enabled; the visible switcher is not verified.",
            "The stored legacy Alt+Tab preference is not set to enabled.",
            "The current-user legacy Alt+Tab preference was set to enabled; the visible switcher is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            unsupportedReasonProvider: unsupportedReasonProvider,
            testPorts: ports);

    /// <summary>
    /// Private, with its own tweak type, WindowsClassicContextMenuTweak. Only metadata is passed,
    /// with no ports, targets or provider, so its registry work is done by that type. Reversibility
    /// is Simple and no restart is flagged.
    /// </summary>
    private static ITweak CreateClassicContextMenu() =>
        new WindowsClassicContextMenuTweak(new TweakMetadata
        {
            Id = ClassicContextMenuId,
            Name = "Classic right-click menu",
            Description = "Configures a Windows 11 compatibility override for the full classic context menu. Availability depends on the Windows build; Explorer may need to reload the preference.",
            Classification = TweakClassification.SafeAndDocumented,
            Decision = ProductDecision.Core,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence = new[] { "Cross-source QoL audit: WinUtil, Ultimate, OneClick, WinSux and supplied scripts.", "Windows 11 compatibility boundary: exact CLSID default-value override with compare-before-restore." }
        });

    /// <summary>
    /// Production path, using the unsupported-reason provider for the legacy Chat button.
    /// </summary>
    internal static ITweak CreateHideLegacyTaskbarChat() =>
        CreateHideLegacyTaskbarChatCore(null, WindowsQualityOfLifeSupport.GetLegacyTaskbarChatUnsupportedReason);

    /// <summary>
    /// Adds an unsupported-reason delegate so tests can control whether the tweak is offered.
    /// </summary>
    internal static ITweak CreateHideLegacyTaskbarChatForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // Store delegates are validated before the provider.
        CurrentUserPreferencePorts ports = CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext);
        // Rejects a null provider, which Core would otherwise forward silently.
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        // Shares Core with production.
        return CreateHideLegacyTaskbarChatCore(ports, unsupportedReasonProvider);
    }

    /// <summary>
    /// Sets TaskbarMn to 0. The messages describe the state as "configured" rather than "set" but
    /// carry the same compare-and-set meaning.
    /// </summary>
    private static ITweak CreateHideLegacyTaskbarChatCore(
        CurrentUserPreferencePorts? ports,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            HideLegacyTaskbarChatId,
            "Hide legacy taskbar Chat",
            "Sets the legacy Chat button preference to hidden on older Windows 11 builds. Teams installation and pins are not changed; visible behavior is not verified.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "TaskbarMn",
            0,
            "The legacy Chat button preference is already configured hidden; visible behavior is not verified.",
            "The legacy Chat button preference is not explicitly configured hidden; visible behavior is not verified.",
            "The legacy Chat button preference was configured hidden; visible behavior is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            unsupportedReasonProvider: unsupportedReasonProvider,
            testPorts: ports);

    /// <summary>
    /// Private, with its own tweak type, WindowsNumLockStartupTweak, built from metadata only. The
    /// metadata sets SnapshotAndRestart and RequiresRestart explicitly because it does not go
    /// through CurrentUserDword.
    /// </summary>
    private static ITweak CreateEnableNumLockStartup() =>
        new WindowsNumLockStartupTweak(new TweakMetadata
        {
            Id = EnableNumLockStartupId,
            Name = "Enable NumLock on startup",
            Description = "Enables the Windows NumLock default for the current user and the sign-in screen while preserving the other InitialKeyboardIndicators bits. Firmware and Fast Startup can still influence the physical keyboard state.",
            Classification = TweakClassification.SafeAndDocumented,
            Decision = ProductDecision.Core,
            Reversibility = Reversibility.SnapshotAndRestart,
            RequiresRestart = true,
            Evidence = new[] { "Cross-source QoL audit: WinUtil, Maho and supplied scripts.", "Exact-state multi-hive restore: HKCU plus HKEY_USERS\\.DEFAULT only; firmware and Fast Startup remain untouched." }
        });

    /// <summary>
    /// Production path, using the generic Windows 11 unsupported-reason provider.
    /// </summary>
    internal static ITweak CreateShowOnlyWindowsInAltTab() =>
        CreateShowOnlyWindowsInAltTabCore(
            null,
            WindowsQualityOfLifeSupport.GetWindows11UnsupportedReason);

    /// <summary>
    /// Adds an unsupported-reason delegate so tests can control whether the tweak is offered.
    /// </summary>
    internal static ITweak CreateShowOnlyWindowsInAltTabForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // Builds and null-checks the ports first.
        CurrentUserPreferencePorts ports = CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext);
        // Checked here because nothing downstream rejects a null provider.
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        // Shares Core with production.
        return CreateShowOnlyWindowsInAltTabCore(ports, unsupportedReasonProvider);
    }

    /// <summary>
    /// The desired value is 3, not a 0/1 flag, and the messages call only that number "windows
    /// only". Any other stored value makes the tweak applicable.
    /// </summary>
    private static ITweak CreateShowOnlyWindowsInAltTabCore(
        CurrentUserPreferencePorts? ports,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            ShowOnlyWindowsInAltTabId,
            "Show only windows in Alt+Tab",
            "Sets the current-user app-tab visibility preference to windows only. Windows settings, policy and participating apps can affect the result; visible behavior in Alt+Tab and Snap Assist is not verified. This is separate from the legacy Classic Alt+Tab preference.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "MultiTaskingAltTabFilter",
            3,
            "The stored app-tab visibility preference is already set to windows only.",
            "The stored app-tab visibility preference is not set to windows only.",
            "The current-user app-tab visibility preference was set to windows only; the visible effect is not verified.",
            classification: TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
            decision: ProductDecision.Core,
            unsupportedReasonProvider: unsupportedReasonProvider,
            testPorts: ports);

    /// <summary>
    /// Production path with null ports and no unsupported-reason provider.
    /// </summary>
    internal static ITweak CreateHideRecentFilesAndJumpLists() =>
        CreateHideRecentFilesAndJumpListsCore(null);

    /// <summary>
    /// Injects the four store delegates, each checked for null.
    /// </summary>
    internal static ITweak CreateHideRecentFilesAndJumpListsForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext) =>
        CreateHideRecentFilesAndJumpListsCore(CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// Sets Start_TrackDocs to 0. Its compliant message omits "already", unlike most others here.
    /// </summary>
    private static ITweak CreateHideRecentFilesAndJumpListsCore(CurrentUserPreferencePorts ports) =>
        CurrentUserDword(
            HideRecentFilesAndJumpListsId,
            "Hide recent files and Jump List recommendations",
            "Sets the current-user recent-file display preference to hide recommendations. Visible shell behavior is not verified; usage-history contents are not included in the backup.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "Start_TrackDocs",
            0,
            "The stored recent-file display preference is set to hide recommendations.",
            "The stored recent-file display preference is not explicitly set to hide recommendations; visible shell behavior is not verified.",
            "The recent-file display preference was set to hide recommendations; visible shell behavior is not verified.",
            classification: TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
            decision: ProductDecision.Core,
            testPorts: ports);

    /// <summary>
    /// Combines an explicit TaskbarTargets store with the generic Windows 11 provider. Because the
    /// store is passed, the key and value named in Core serve only as description; the store's
    /// target decides what is written.
    /// </summary>
    internal static ITweak CreateDisableTaskbarAppFlashing() =>
        CreateDisableTaskbarAppFlashingCore(
            new CurrentUserRegistryPreferenceGroupStore(TaskbarTargets("TaskbarFlashing")),
            WindowsQualityOfLifeSupport.GetWindows11UnsupportedReason);

    /// <summary>
    /// Adds an unsupported-reason delegate to the four store delegates, which
    /// TaskbarStoreForTesting checks.
    /// </summary>
    internal static ITweak CreateDisableTaskbarAppFlashingForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // Unlike the other ForTesting factories, this one checks the provider before the store
        // delegates. If both are null, the provider's exception is the one thrown.
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        // The store delegates are validated inside TaskbarStoreForTesting, which must name the
        // same value as the production factory so tests and production share a target.
        return CreateDisableTaskbarAppFlashingCore(
            TaskbarStoreForTesting("TaskbarFlashing", capture, writeValue, removeEmptyKey, readContext),
            unsupportedReasonProvider);
    }

    /// <summary>
    /// Takes both a ready-made store and a provider. The store wins over the single-value arguments
    /// in CurrentUserDword, so TaskbarFlashing must match in both places.
    /// </summary>
    private static ITweak CreateDisableTaskbarAppFlashingCore(
        CurrentUserRegistryPreferenceGroupStore store,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            DisableTaskbarAppFlashingId,
            "Disable taskbar app flashing",
            "Sets the current-user taskbar flashing preference to disabled to reduce attention cues. Visible taskbar behavior is not verified; application notifications use separate settings.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "TaskbarFlashing",
            0,
            "The stored taskbar flashing preference is set to disabled.",
            "The stored taskbar flashing preference is not explicitly disabled; visible taskbar behavior is not verified.",
            "The taskbar flashing preference was set to disabled; visible taskbar behavior is not verified.",
            classification: TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
            decision: ProductDecision.Core,
            unsupportedReasonProvider: unsupportedReasonProvider,
            store: store);

    /// <summary>
    /// Like Task View, this tweak builds an explicit single-target store from TaskbarTargets and
    /// has no unsupported-reason provider.
    /// </summary>
    internal static ITweak CreateDisableTaskbarAppBadges() =>
        CreateDisableTaskbarAppBadgesCore(new CurrentUserRegistryPreferenceGroupStore(TaskbarTargets("TaskbarBadges")));

    /// <summary>
    /// Uses TaskbarStoreForTesting so the test store has the same single TaskbarBadges target at
    /// desired value 0 as production.
    /// </summary>
    internal static ITweak CreateDisableTaskbarAppBadgesForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext) =>
        CreateDisableTaskbarAppBadgesCore(
            TaskbarStoreForTesting("TaskbarBadges", capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// The key, value name and 0 here must stay in step with TaskbarTargets("TaskbarBadges"), since
    /// the passed store decides what is read and written.
    /// </summary>
    private static ITweak CreateDisableTaskbarAppBadgesCore(CurrentUserRegistryPreferenceGroupStore store) =>
        CurrentUserDword(
            DisableTaskbarAppBadgesId,
            "Disable taskbar app badges",
            "Sets the current-user taskbar app badge preference to disabled. Visible badge behavior is not verified; applications and notification settings are unchanged.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "TaskbarBadges",
            0,
            "The stored taskbar app badge preference is set to disabled.",
            "The stored taskbar app badge preference is not explicitly disabled; visible badge behavior is not verified.",
            "The taskbar app badge preference was set to disabled; visible badge behavior is not verified.",
            classification: TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
            decision: ProductDecision.Core,
            store: store);

    /// <summary>
    /// Always targets Explorer\Advanced with desired value 0, so it fits only tweaks that turn a
    /// value in that key to 0. A tweak with another key or number cannot use it.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] TaskbarTargets(string valueName) =>
        new[] { new CurrentUserRegistryPreferenceTarget(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", valueName, 0) };

    /// <summary>
    /// Shared by the Task View, flashing and badges test factories. It builds the same target list
    /// as production, plus injected delegates.
    /// </summary>
    private static CurrentUserRegistryPreferenceGroupStore TaskbarStoreForTesting(
        string valueName,
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        // The delegates are checked in parameter order, so the first null one decides the
        // exception.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        // Passes the context reader too; the local-machine store has no such delegate.
        return new CurrentUserRegistryPreferenceGroupStore(TaskbarTargets(valueName), capture, writeValue, removeEmptyKey, readContext);
    }

    /// <summary>
    /// Production path, using the unsupported-reason provider for battery percentage.
    /// </summary>
    internal static ITweak CreateShowBatteryPercentage() =>
        CreateShowBatteryPercentageCore(null, WindowsQualityOfLifeSupport.GetBatteryPercentageUnsupportedReason);

    /// <summary>
    /// Adds an unsupported-reason delegate so tests can control whether the tweak is offered.
    /// </summary>
    internal static ITweak CreateShowBatteryPercentageForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // Ports are validated before the provider.
        CurrentUserPreferencePorts ports = CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext);
        // Rejects a null provider, which Core would otherwise forward silently.
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        // Shares Core with production.
        return CreateShowBatteryPercentageCore(ports, unsupportedReasonProvider);
    }

    /// <summary>
    /// Sets IsBatteryPercentageEnabled to 1. This is the only applied message in this class that
    /// says "verified" rather than "not verified". It still leaves the visible surface to Windows.
    /// </summary>
    private static ITweak CreateShowBatteryPercentageCore(
        CurrentUserPreferencePorts? ports,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            ShowBatteryPercentageId,
            "Show battery percentage",
            "Enables the supported Windows 11 battery-percentage preference. Windows may still defer the visible taskbar surface through gradual feature rollout.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "IsBatteryPercentageEnabled",
            1,
            "The battery-percentage preference is already enabled; Windows controls whether the visible taskbar surface is available.",
            "The battery-percentage preference is not explicitly configured on; visible taskbar availability is not verified.",
            "The battery-percentage preference was enabled and verified. Windows controls visible taskbar availability and gradual rollout.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            unsupportedReasonProvider: unsupportedReasonProvider,
            testPorts: ports);

    /// <summary>
    /// Production path, using the unsupported-reason provider for the Snap bar.
    /// </summary>
    internal static ITweak CreateDisableSnapBar() =>
        CreateDisableSnapBarCore(null, WindowsQualityOfLifeSupport.GetSnapBarUnsupportedReason);

    /// <summary>
    /// Adds an unsupported-reason delegate so tests can control whether the tweak is offered.
    /// </summary>
    internal static ITweak CreateDisableSnapBarForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // Store delegates are checked before the provider.
        CurrentUserPreferencePorts ports = CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext);
        // Checked here because nothing downstream rejects a null provider.
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        // Shares Core with production.
        return CreateDisableSnapBarCore(ports, unsupportedReasonProvider);
    }

    /// <summary>
    /// Sets EnableSnapBar to 0. It is a separate value from EnableSnapAssistFlyout and
    /// EnableTaskGroups, so each Snap tweak can be applied or restored on its own.
    /// </summary>
    private static ITweak CreateDisableSnapBarCore(
        CurrentUserPreferencePorts? ports,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            DisableSnapBarId,
            "Disable Snap bar when dragging to the top",
            "Sets the top-of-screen Snap bar preference to off. Other Snap settings are not changed; visible behavior depends on Windows.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "EnableSnapBar",
            0,
            "The top-of-screen Snap bar preference is already configured off; visible behavior is not verified.",
            "The top-of-screen Snap bar preference is not explicitly configured off; visible behavior is not verified.",
            "The top-of-screen Snap bar preference was configured off; visible behavior is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            unsupportedReasonProvider: unsupportedReasonProvider,
            testPorts: ports);

    /// <summary>
    /// Production path, using the generic Windows 11 unsupported-reason provider.
    /// </summary>
    internal static ITweak CreateDisableSnapGroups() =>
        CreateDisableSnapGroupsCore(
            null,
            WindowsQualityOfLifeSupport.GetWindows11UnsupportedReason);

    /// <summary>
    /// Adds an unsupported-reason delegate so tests can control whether the tweak is offered.
    /// </summary>
    internal static ITweak CreateDisableSnapGroupsForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> unsupportedReasonProvider)
    {
        // Ports are validated before the provider.
        CurrentUserPreferencePorts ports = CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext);
        // Rejects a null provider, which Core would otherwise forward silently.
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        // Shares Core with production.
        return CreateDisableSnapGroupsCore(ports, unsupportedReasonProvider);
    }

    /// <summary>
    /// Sets EnableTaskGroups to 0 in the same key as the other Snap values, without touching them.
    /// </summary>
    private static ITweak CreateDisableSnapGroupsCore(
        CurrentUserPreferencePorts? ports,
        Func<string> unsupportedReasonProvider) =>
        CurrentUserDword(
            DisableSnapGroupsId,
            "Disable Snap Groups in taskbar and Alt+Tab",
            "Sets the stored Snap Groups preference to off. Other Snap preferences are not changed; visible behavior depends on Windows.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "EnableTaskGroups",
            0,
            "The Snap Groups preference is already configured off; visible behavior is not verified.",
            "The Snap Groups preference is not explicitly configured off; visible behavior is not verified.",
            "The Snap Groups preference was configured off; visible behavior is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            unsupportedReasonProvider: unsupportedReasonProvider,
            testPorts: ports);

    /// <summary>
    /// Production path with null ports and no unsupported-reason provider.
    /// </summary>
    internal static ITweak CreateShowFileTransferDetails() =>
        CreateShowFileTransferDetailsCore(null);

    /// <summary>
    /// Injects the four store delegates, each checked for null.
    /// </summary>
    internal static ITweak CreateShowFileTransferDetailsForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext) =>
        CreateShowFileTransferDetailsCore(CurrentUserPortsForTesting(capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// This target lives under OperationStatusManager, not Explorer\Advanced. It sets
    /// EnthusiastMode to 1.
    /// </summary>
    private static ITweak CreateShowFileTransferDetailsCore(CurrentUserPreferencePorts ports) =>
        CurrentUserDword(
            ShowFileTransferDetailsId,
            "Always show file transfer details",
            "Sets the current-user preference for File Explorer copy and move dialogs to show more details. The visible dialog behavior is not verified.",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\OperationStatusManager",
            "EnthusiastMode",
            1,
            "The stored file-transfer dialog preference is already set to more details.",
            "The stored file-transfer dialog preference is not set to more details.",
            "The current-user file-transfer dialog preference was set to more details; the visible effect is not verified.",
            classification: TweakClassification.SafeAndDocumented,
            decision: ProductDecision.Core,
            testPorts: ports);

    /// <summary>
    /// Single gate for the four current-user test delegates. Passing a null one fails here with
    /// ArgumentNullException, before a store or tweak exists.
    /// </summary>
    private static CurrentUserPreferencePorts CurrentUserPortsForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        // Checked in parameter order, so with several nulls the capture delegate is reported
        // first.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        // The record allows a null ReadContext, but this path never produces one because it was
        // checked above.
        return new CurrentUserPreferencePorts(capture, writeValue, removeEmptyKey, readContext);
    }

    /// <summary>
    /// Convenience overload for the common one-value case. It wraps keyPath, valueName and
    /// desiredValue into a one-element target array and forwards every other argument unchanged. If
    /// a store is passed, the target list built here is not used. The defaults mark a tweak as
    /// version-sensitive, non-restarting and without an unsupported-reason provider unless the
    /// caller overrides them.
    /// </summary>
    private static ITweak CurrentUserDword(
        string id,
        string name,
        string description,
        string keyPath,
        string valueName,
        int desiredValue,
        string compliantMessage,
        string applicableMessage,
        string appliedMessage,
        TweakClassification classification = TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
        ProductDecision decision = ProductDecision.Core,
        bool requiresRestart = false,
        Func<string?>? unsupportedReasonProvider = null,
        CurrentUserRegistryPreferenceGroupStore? store = null,
        CurrentUserPreferencePorts? testPorts = null) =>
        CurrentUserDword(
            id,
            name,
            description,
            new[] { new CurrentUserRegistryPreferenceTarget(keyPath, valueName, desiredValue) },
            compliantMessage,
            applicableMessage,
            appliedMessage,
            classification,
            decision,
            requiresRestart,
            unsupportedReasonProvider,
            store,
            testPorts);

    /// <summary>
    /// Shared builder behind every current-user tweak in this class; the single-value overload and
    /// the Control Panel factory call it directly. It turns a restart flag into both Reversibility
    /// and RequiresRestart, picks or builds the store, and hands everything to
    /// CurrentUserRegistryPreferenceTweak.
    /// </summary>
    private static ITweak CurrentUserDword(
        string id,
        string name,
        string description,
        IReadOnlyCollection<CurrentUserRegistryPreferenceTarget> targets,
        string compliantMessage,
        string applicableMessage,
        string appliedMessage,
        TweakClassification classification = TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
        ProductDecision decision = ProductDecision.Core,
        bool requiresRestart = false,
        Func<string?>? unsupportedReasonProvider = null,
        CurrentUserRegistryPreferenceGroupStore? store = null,
        CurrentUserPreferencePorts? testPorts = null)
    {
        // The Evidence array is fixed, so every tweak built here reports the same two evidence
        // lines. Tweaks that need their own evidence, such as long paths, build their metadata
        // themselves.
        TweakMetadata metadata = new()
        {
            Id = id,
            Name = name,
            Description = description,
            Classification = classification,
            Decision = decision,
            Reversibility = requiresRestart ? Reversibility.SnapshotAndRestart : Reversibility.Simple,
            RequiresRestart = requiresRestart,
            Evidence = new[] { "MOLDS v0.84 QoL line-by-line source audit.", "Windows Settings or current Windows shell preference, with exact-state restore." }
        };

        // Store choice goes in this order: a caller-supplied store always wins, then null ports
        // give a store with targets only, otherwise the injected delegates are wired in. For
        // example, Task View passes a store, so its targets come from TaskbarTargets. Show hidden
        // files in production passes neither, so it gets a store over its single Hidden target.
        return new CurrentUserRegistryPreferenceTweak(
            metadata,
            store ?? (testPorts is null
                ? new CurrentUserRegistryPreferenceGroupStore(targets)
                : new CurrentUserRegistryPreferenceGroupStore(targets, testPorts.Capture, testPorts.WriteValue, testPorts.RemoveEmptyKey, testPorts.ReadContext)),
            compliantMessage,
            applicableMessage,
            appliedMessage,
            unsupportedReasonProvider: unsupportedReasonProvider);
    }

    /// <summary>
    /// Groups the four injected store delegates so Core methods can take one optional argument
    /// instead of four. Only CurrentUserPortsForTesting creates it, and it checks every member for
    /// null, including ReadContext, even though the record marks that member nullable.
    /// </summary>
    private sealed record CurrentUserPreferencePorts(
        Func<CurrentUserRegistryPreferenceState> Capture,
        Action<string, string, RegistryValueSnapshot> WriteValue,
        Action<string> RemoveEmptyKey,
        Func<CurrentUserRegistryPreferenceContext>? ReadContext);
}
