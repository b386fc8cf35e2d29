/*
 * Builds the gaming tweaks. Three of them are current-user registry preference tweaks, each
 * pairing fixed metadata and three status messages with a store over fixed registry targets: key
 * path, value name and wanted value. Each of those three has a production factory, which builds
 * the store from the targets alone, and a testing factory, which also hands the store capture,
 * write, key-removal and context delegates after null checks. Both factories feed one Core method,
 * so a tweak's metadata and targets are identical in tests and production. CreateAll gathers the
 * three with a separately defined windowed-optimizations tweak.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Gaming;

internal static class WindowsGamingPreferenceTweaks
{
    /// <summary>
    /// Identifiers placed in each tweak's metadata; other code can look tweaks up by these strings,
    /// so renaming one changes how the tweak is found.
    /// </summary>
    public const string EnableGameModeId = "gaming.enable-game-mode";
    public const string DisableControllerGameBarLaunchId = "gaming.disable-controller-gamebar-launch";
    public const string DisableGameCaptureId = "gaming.disable-game-capture";
    public const string EnableWindowedGameOptimizationsId = "gaming.enable-windowed-game-optimizations";

    /// <summary>
    /// Builds new tweak and store instances on every call; the list order here is the order callers
    /// receive.
    /// </summary>
    public static IReadOnlyList<ITweak> CreateAll()
    {
        return
        [
            CreateEnableGameMode(),
            new WindowsWindowedGameOptimizationsTweak(),
            CreateDisableControllerGameBarLaunch(),
            CreateDisableGameCapture()
        ];
    }

    internal static ITweak CreateEnableGameMode()
    {
        // The production store gets only the targets, with no delegates.
        return CreateEnableGameModeCore(new CurrentUserRegistryPreferenceGroupStore(GameModeTargets()));
    }

    internal static ITweak CreateEnableGameModeForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        // All four delegates are checked up front, so a missing one throws from this factory call
        // instead of surfacing later inside the store.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return CreateEnableGameModeCore(
            new CurrentUserRegistryPreferenceGroupStore(GameModeTargets(), capture, writeValue, removeEmptyKey, readContext));
    }

    /// <summary>
    /// A new array on each call, so no two stores share one target array; the single value wants 1,
    /// meaning enabled.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] GameModeTargets()
    {
        return
        [
            new CurrentUserRegistryPreferenceTarget(
                "Software\\Microsoft\\GameBar",
                "AutoGameModeEnabled",
                1)
        ];
    }

    /// <summary>
    /// Shared by the production and testing factories so both build the same tweak around whichever
    /// store they pass in. The three trailing messages read as already-set, not-set and
    /// just-applied, so their order matters.
    /// </summary>
    private static ITweak CreateEnableGameModeCore(CurrentUserRegistryPreferenceGroupStore store)
    {
        return new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = EnableGameModeId,
                Name = "Enable Windows Game Mode",
                Description = "Enables the current-user Windows Game Mode preference. This verifies the documented Settings state only; game-specific performance still requires measurement.",
                Classification = TweakClassification.Experimental,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "https://learn.microsoft.com/windows/apps/develop/settings/settings-windows-11#gaming-game-bar-game-mode-gaming-shortcuts",
                    "Microsoft documents AutoGameModeEnabled as the Registry-backed Windows 11 Game Mode toggle."
                ]
            },
            store,
            "Windows Game Mode is already enabled for the current user.",
            "Windows Game Mode is disabled or not explicitly enabled for the current user.",
            "Windows Game Mode was enabled for the current user.");
    }

    /// <summary>
    /// Same split as Game Mode: this production factory builds a store from the targets only.
    /// </summary>
    internal static ITweak CreateDisableControllerGameBarLaunch()
    {
        return CreateDisableControllerGameBarLaunchCore(
            new CurrentUserRegistryPreferenceGroupStore(ControllerGameBarLaunchTargets()));
    }

    internal static ITweak CreateDisableControllerGameBarLaunchForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        // Fails fast on any null delegate before the store is built.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return CreateDisableControllerGameBarLaunchCore(
            new CurrentUserRegistryPreferenceGroupStore(
                ControllerGameBarLaunchTargets(),
                capture,
                writeValue,
                removeEmptyKey,
                readContext));
    }

    /// <summary>
    /// One value under the same key as Game Mode, but here 0 is wanted, which turns the controller
    /// launch off.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] ControllerGameBarLaunchTargets()
    {
        return
        [
            new CurrentUserRegistryPreferenceTarget(
                "Software\\Microsoft\\GameBar",
                "UseNexusForGameBarEnabled",
                0)
        ];
    }

    private static ITweak CreateDisableControllerGameBarLaunchCore(CurrentUserRegistryPreferenceGroupStore store)
    {
        // The not-set message also covers a value managed by the OS, not just an explicit allow.
        return new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableControllerGameBarLaunchId,
                Name = "Prevent controllers from opening Xbox Game Bar",
                Description = "Disables the documented preference that allows a controller button to open Xbox Game Bar. The Win+G shortcut and the Game Bar package are not removed.",
                Classification = TweakClassification.Experimental,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "https://learn.microsoft.com/windows/apps/develop/settings/settings-windows-11#gaming-game-bar-game-mode-gaming-shortcuts",
                    "Microsoft documents UseNexusForGameBarEnabled as the controller-open Game Bar toggle."
                ]
            },
            store,
            "Controller-triggered Xbox Game Bar opening is already disabled.",
            "A controller is allowed to open Xbox Game Bar or the preference is OS-managed.",
            "Controller-triggered Xbox Game Bar opening was disabled.");
    }

    /// <summary>
    /// Private, unlike the other two production factories, so inside this class it is reached only
    /// through CreateAll.
    /// </summary>
    private static ITweak CreateDisableGameCapture()
    {
        return CreateDisableGameCaptureCore(
            new CurrentUserRegistryPreferenceGroupStore(GameCaptureTargets()));
    }

    internal static ITweak CreateDisableGameCaptureForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        // Same fail-fast checks as the other testing factories.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return CreateDisableGameCaptureCore(
            new CurrentUserRegistryPreferenceGroupStore(
                GameCaptureTargets(),
                capture,
                writeValue,
                removeEmptyKey,
                readContext));
    }

    /// <summary>
    /// Two values under separate current-user keys, both wanted at 0; the status messages treat
    /// them as one pair that is set only when both are off.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] GameCaptureTargets()
    {
        return
        [
            new CurrentUserRegistryPreferenceTarget(
                "Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR",
                "AppCaptureEnabled",
                0),
            new CurrentUserRegistryPreferenceTarget(
                "System\\GameConfigStore",
                "GameDVR_Enabled",
                0)
        ];
    }

    private static ITweak CreateDisableGameCaptureCore(CurrentUserRegistryPreferenceGroupStore store)
    {
        // Marked Advanced rather than Core, unlike the other two tweaks built here. The evidence
        // cites a project requirement rather than a settings reference.
        return new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableGameCaptureId,
                Name = "Disable Windows game capture",
                Description = "Turns off selected current-user Windows game-capture preferences. Game Bar remains installed. The effect depends on the Windows build; configured preferences do not prove that recording has stopped.",
                Classification = TweakClassification.Experimental,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Supplied project requirement: prevent Windows background game recording while preserving third-party capture tools.",
                    "Windows current-user GameDVR and GameConfigStore capture preferences; verify the visible Captures page after application."
                ]
            },
            store,
            "Selected Windows game-capture preferences are already set to off for the current user.",
            "Selected Windows game-capture preferences are not both explicitly set to off for the current user.",
            "Selected Windows game-capture preferences were set to off for the current user.");
    }
}
