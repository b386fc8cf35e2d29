/*
 * Decides whether two Windows diagnostic-data policies can be used on this machine by reading the
 * edition ID and build number from the registry and testing the build first and then the edition.
 * Each public check reads that identity and passes it to an internal overload that takes explicit
 * values and returns null when supported or a reason text otherwise. A separate check reports
 * whether the device-name policy value is missing from the machine policy key.
 */
using System.Globalization;
using Microsoft.Win32;
using Molds.Core.Privacy;

namespace Molds.Platform.Windows.Privacy;

internal static class WindowsAdvancedTelemetrySupport
{
    private const string CurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    public static string? GetDiagnosticCollectionLimitsUnavailableReason()
    {
        var (editionId, build) = ReadWindowsIdentity();

        return GetDiagnosticCollectionLimitsUnavailableReason(editionId, build);
    }

    /// <summary>
    /// Build is tested before edition, so build 19045 gets the build reason whatever its edition,
    /// while build 22621 on an unsupported edition gets the edition reason.
    /// </summary>
    internal static string? GetDiagnosticCollectionLimitsUnavailableReason(string? editionId, int build)
    {
        if (build < 22000)
        {
            return
                "The documented diagnostic log and dump collection limits require Windows 11 build 22000 or later. " +
                "This protection group will be preserved as unavailable.";
        }

        if (!IsSupportedPolicyEdition(editionId, build, 22000))
        {
            return
                $"The documented diagnostic log and dump collection limits are not supported on Windows edition '{editionId ?? "Unknown"}'. " +
                "No unsupported policy value will be written.";
        }

        return null;
    }

    public static string? GetDeviceNameDiagnosticDataUnavailableReason()
    {
        var (editionId, build) = ReadWindowsIdentity();

        return GetDeviceNameDiagnosticDataUnavailableReason(editionId, build);
    }

    /// <summary>
    /// Same order as the collection-limits check, with 17763 as the floor: build 17000 gets the
    /// build reason, and build 19045 on an unsupported edition gets the edition reason.
    /// </summary>
    internal static string? GetDeviceNameDiagnosticDataUnavailableReason(string? editionId, int build)
    {
        if (build < 17763)
        {
            return
                "The documented device-name diagnostic-data policy requires Windows 10 build 17763 or later. " +
                "This protection group will be preserved as unavailable.";
        }

        if (!IsSupportedPolicyEdition(
                editionId,
                build,
                17763))
        {
            return
                $"The documented device-name diagnostic-data policy is not supported on Windows edition '{editionId ?? "Unknown"}'. " +
                "No unsupported policy value will be written.";
        }

        return null;
    }

    /// <summary>
    /// A missing key counts as absent; value names match case-insensitively and the value's data is
    /// never read.
    /// </summary>
    public static bool IsDeviceNameDiagnosticDataPolicyAbsent()
    {
        using var policy = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
            writable: false);

        return policy is null ||
               !policy.GetValueNames().Contains(
                   "AllowDeviceNameInDiagnosticData",
                   StringComparer.OrdinalIgnoreCase);
    }

    private static (string? EditionId, int Build) ReadWindowsIdentity()
    {
        using var currentVersion = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CurrentVersionPath, writable: false);
        // A value stored as anything other than a string becomes a null edition.
        var editionId = currentVersion?.GetValue("EditionID", null, RegistryValueOptions.DoNotExpandEnvironmentNames)
            as string;
        var buildText = currentVersion?.GetValue(
            "CurrentBuildNumber",
            null,
            RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
        // A missing key, missing value or non-numeric text yields build 0, which fails every
        // minimum-build test above.
        var build = int.TryParse(buildText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

        return (editionId, build);
    }

    private static bool IsSupportedPolicyEdition(string? editionId, int build, int minimumBuild)
    {
        return WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            editionId,
            build,
            minimumBuild,
            "diagnostic collection").IsSupported;
    }
}
