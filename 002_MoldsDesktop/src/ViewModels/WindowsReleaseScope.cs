namespace Molds.Desktop.ViewModels;

// MOLDS's optimizers and inspectors target Windows 10 and Windows 11. A small set of Windows 11-only tweaks
// is still shown on a Windows 10 machine, but tagged as Windows 11-only so the owner knows why a one-click
// tweak does nothing there.
public static class WindowsReleaseScope
{
    public const int Windows10MinimumBuild = 19041;
    // The first Windows 11 public build. Every Windows 10 release is earlier.
    public const int Windows11MinimumBuild = 22000;

    public const string RequiresWindows11Label = "Requires Windows 11";

    // One-click tweaks (by node id) that depend on a Windows 11-only surface and are a no-op anywhere else.
    public static IReadOnlySet<string> Windows11OnlyIds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "qol.classic-context-menu",
        "qol.left-align-taskbar",
        "qol.hide-widgets-button",
        "qol.hide-taskbar-chat",
        "qol.disable-snap-layouts-hover",
        "qol.disable-snap-bar",
        "qol.disable-snap-groups",
        "qol.disable-start-recommendations",
        "qol.hide-start-recommended-section-policy",
        "qol.enable-taskbar-end-task",
        "qol.show-only-windows-alt-tab",
        "qol.disable-taskbar-app-flashing",
        "qol.show-battery-percentage",
        "qol.disable-click-to-do-policy",
        "qol.disable-click-to-do-user-policy",
        "gaming.enable-windowed-game-optimizations",
        "molds.advanced.global-timer-resolution-requests",
        "molds.appearance.hide-gallery",
        "molds.appearance.hide-home",
        "molds.privacy.disable-recall-snapshots",
        "molds.services.windows-ai",
    };

    /// <summary>
    /// Builds below Windows10MinimumBuild count as neither Windows 10 nor supported, so a machine
    /// at build 18363 gives false from both IsWindows10 and IsSupported.
    /// </summary>
    public static bool IsWindows10(int build) => build >= Windows10MinimumBuild && build < Windows11MinimumBuild;

    public static bool IsSupported(int build) => build >= Windows10MinimumBuild;

    // The badge text for a one-click tweak that a Windows 10 machine gets as a no-op, or null when the tweak
    // applies there, when the machine runs Windows 11, or when the build is unknown.
    public static string? RequirementLabel(string id, int build) =>
        build > 0 && build < Windows11MinimumBuild && Windows11OnlyIds.Contains(id) ? RequiresWindows11Label : null;

    // "Windows 10" or "Windows 11" from the NT build number.
    public static string ReleaseName(int build) => build >= Windows11MinimumBuild ? "Windows 11" : "Windows 10";
}
