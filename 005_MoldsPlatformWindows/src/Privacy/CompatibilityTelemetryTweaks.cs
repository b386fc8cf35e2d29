/*
 * Decides whether activity-history policies apply on this machine. It reads the edition and build
 * number from the registry and passes them, with the minimum build and policy name, to the shared
 * compatibility evaluator. It returns null when the policy is supported and the evaluator's
 * message otherwise. The file also declares a record that pairs a tweak with its display name and
 * control count.
 */
using System.Globalization;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Privacy;

namespace Molds.Platform.Windows.Privacy;

internal static class WindowsActivityHistoryPolicySupport
{
    private const string CurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    public static string? GetActivityFeedUnavailableReason()
    {
        return GetUnavailableReason(16299, "Activity Feed");
    }

    public static string? GetTimelineUnavailableReason()
    {
        return GetUnavailableReason(17134, "User Activity publishing/upload");
    }

    private static string? GetUnavailableReason(int minimumBuild, string policyName)
    {
        using var keyCurrentVersion = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CurrentVersionPath, writable: false);
        var edition = keyCurrentVersion?.GetValue("EditionID", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        var currentBuildValue = keyCurrentVersion?.GetValue("CurrentBuildNumber", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
        // A missing key, a missing value or a non-numeric value gives build 0, which is passed to
        // the evaluator unchanged.
        var currentBuild = int.TryParse(currentBuildValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedCurrentBuild)
            ? parsedCurrentBuild
            : 0;
        var result = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(edition, currentBuild, minimumBuild, policyName);
        return result.IsSupported ? null : result.Message;
    }
}

internal sealed record AdsSuggestionsComponentDefinition(
    ITweak Tweak,
    string DisplayName,
    int ControlCount);
