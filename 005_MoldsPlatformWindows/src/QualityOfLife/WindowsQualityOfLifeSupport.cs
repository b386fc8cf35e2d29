namespace Molds.Platform.Windows.QualityOfLife;

/// <summary>
/// Windows build gates of the shell preferences that exist only on some Windows releases. Each
/// check returns null when the running build offers the preference, and otherwise the reason shown
/// instead of changing it.
/// </summary>
internal static class WindowsQualityOfLifeSupport
{
    private const int Windows11 = 22000;
    private const int Windows11Version22H2 = 22621;
    private const int Windows11Version23H2 = 22631;
    private const int Windows11Version24H2 = 26100;

    internal static string? GetWindows11UnsupportedReason() => GetWindows11UnsupportedReason(CurrentVersion());

    internal static string? GetWidgetsButtonUnsupportedReason() => GetWidgetsButtonUnsupportedReason(CurrentVersion());

    internal static string? GetModernStartRecommendationsUnsupportedReason() => GetModernStartRecommendationsUnsupportedReason(CurrentVersion());

    internal static string? GetTaskbarEndTaskUnsupportedReason() => GetTaskbarEndTaskUnsupportedReason(CurrentVersion());

    internal static string? GetClassicAltTabUnsupportedReason() => GetClassicAltTabUnsupportedReason(CurrentVersion());

    internal static string? GetLegacyTaskbarChatUnsupportedReason() => GetLegacyTaskbarChatUnsupportedReason(CurrentVersion());

    internal static string? GetBatteryPercentageUnsupportedReason() => GetBatteryPercentageUnsupportedReason(CurrentVersion());

    internal static string? GetSnapBarUnsupportedReason() => GetSnapBarUnsupportedReason(CurrentVersion());

    internal static string? GetWindows11UnsupportedReason(Version version) =>
        AtLeast(version, Windows11) ? null : "This preference is available on Windows 11 only; no setting will be changed.";

    internal static string? GetWidgetsButtonUnsupportedReason(Version version) =>
        AtLeast(version, Windows11) ? null : "The Widgets taskbar button exists on Windows 11 only; no setting will be changed.";

    internal static string? GetModernStartRecommendationsUnsupportedReason(Version version) =>
        AtLeast(version, Windows11Version22H2) ? null : "The Start suggestion preference requires Windows 11 version 22H2 or later; no setting will be changed.";

    internal static string? GetTaskbarEndTaskUnsupportedReason(Version version) =>
        AtLeast(version, Windows11Version23H2) ? null : "The taskbar End Task preference requires Windows 11 version 23H2 or later; no setting will be changed.";

    /// <summary>The legacy switcher preference is offered up to Windows 11 23H2 and not forced later.</summary>
    internal static string? GetClassicAltTabUnsupportedReason(Version version) =>
        !AtLeast(version, Windows11Version24H2) ? null : "MOLDS does not force the legacy Alt+Tab preference on Windows 11 24H2 or later; no setting will be changed.";

    /// <summary>Chat is a taskbar button of the Windows 11 releases before 23H2 only.</summary>
    internal static string? GetLegacyTaskbarChatUnsupportedReason(Version version) =>
        AtLeast(version, Windows11) && !AtLeast(version, Windows11Version23H2)
            ? null
            : "The legacy Chat button exists only on Windows 11 releases before 23H2; no setting will be changed.";

    internal static string? GetBatteryPercentageUnsupportedReason(Version version) =>
        AtLeast(version, Windows11Version24H2) ? null : "The battery-percentage preference requires Windows 11 version 24H2 or later; no setting will be changed.";

    internal static string? GetSnapBarUnsupportedReason(Version version) =>
        AtLeast(version, Windows11Version22H2) ? null : "The top-of-screen Snap bar requires Windows 11 version 22H2 or later; no setting will be changed.";

    private static Version CurrentVersion() => Environment.OSVersion.Version;

    /// <summary>Windows 10 and 11 share major version 10; the build number tells the release.</summary>
    private static bool AtLeast(Version version, int build)
    {
        ArgumentNullException.ThrowIfNull(version);
        return version.Major > 10 || (version.Major == 10 && version.Build >= build);
    }
}
