using System.Globalization;

namespace Molds.Core.Cleanup;

/// <summary>
/// The cleanup locations MOLDS offers, in the order they are scanned and cleaned, and the byte
/// sizes shown for them. Files written in the last day are kept, so nothing a program is still
/// using is listed.
/// </summary>
public static class CleanupDefinitions
{
    /// <summary>
    /// Files written within this one day are not listed.
    /// </summary>
    private static readonly TimeSpan RecentFiles = TimeSpan.FromDays(1);

    /// <summary>
    /// The last argument marks the folders under the Windows directory and ProgramData, which need
    /// an elevated process.
    /// </summary>
    public static IReadOnlyList<CleanupTargetDefinition> All { get; } =
    [
        new("cleanup.user-temp", "Temporary files",
            "Files programs left in this user's temporary folder.",
            "Programs recreate the temporary files they still need.",
            [@"%LOCALAPPDATA%\Temp"], RecentFiles, false),
        new("cleanup.windows-temp", "Windows temporary files",
            "Files Windows and installers left in the Windows temporary folder.",
            "Windows recreates the temporary files it still needs.",
            [@"%SystemRoot%\Temp"], RecentFiles, true),
        new("cleanup.directx-shader-cache", "DirectX shader cache",
            "Compiled shaders DirectX keeps for games and apps.",
            "Games compile their shaders again on the next start, which can stutter briefly.",
            [@"%LOCALAPPDATA%\D3DSCache"], RecentFiles, false),
        new("cleanup.nvidia-shader-cache", "NVIDIA shader cache",
            "Compiled shaders the NVIDIA driver keeps for games.",
            "Games compile their shaders again on the next start, which can stutter briefly.",
            [@"%LOCALAPPDATA%\NVIDIA\DXCache", @"%LOCALAPPDATA%\NVIDIA\GLCache"], RecentFiles, false),
        new("cleanup.amd-shader-cache", "AMD shader cache",
            "Compiled shaders the AMD driver keeps for games.",
            "Games compile their shaders again on the next start, which can stutter briefly.",
            [@"%LOCALAPPDATA%\AMD\DxCache", @"%LOCALAPPDATA%\AMD\DxcCache", @"%LOCALAPPDATA%\AMD\GLCache", @"%LOCALAPPDATA%\AMD\VkCache"],
            RecentFiles, false),
        new("cleanup.windows-update-cache", "Windows Update downloads",
            "Update packages Windows Update has already downloaded.",
            "An update that is not installed yet is downloaded again.",
            [@"%SystemRoot%\SoftwareDistribution\Download"], RecentFiles, true),
        new("cleanup.delivery-optimization-cache", "Delivery Optimization cache",
            "Update pieces Windows keeps to share with other PCs.",
            "Other PCs can no longer fetch these update pieces from this one.",
            [@"%SystemRoot%\ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"],
            RecentFiles, true),
        new("cleanup.error-reports", "Error reports",
            "Crash and problem reports Windows has stored.",
            "Reports not yet sent to Microsoft are lost, and past problems can no longer be looked up.",
            [@"%ProgramData%\Microsoft\Windows\WER\ReportArchive", @"%ProgramData%\Microsoft\Windows\WER\ReportQueue"],
            RecentFiles, true),
    ];

    /// <summary>A byte count in binary units with at most one decimal, such as "512 B" or "1.5 GB".</summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        // A negative count is shown as "0 B".
        var value = (double)Math.Max(0, bytes);
        var unit = 0;
        // Stops at TB, so anything larger stays in TB, for example "2048 TB".
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Below 1024 the count is a whole number, as in "1023 B". Above that it is rounded after
        // the unit is chosen, so 1536 gives "1.5 KB" but 1,048,575 gives "1024 KB". The invariant
        // culture always uses a dot.
        return unit == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{(long)value} {units[0]}")
            : string.Create(CultureInfo.InvariantCulture, $"{value:0.#} {units[unit]}");
    }
}
