/*
 * Reports why Windows consumer-features policies cannot be used on this machine, returning null
 * when they can. Both public methods read the edition and build from the CurrentVersion key and
 * pass them, with an existing CloudContent policy value rendered as text, to compatibility
 * evaluators. The cloud-optimized-content check first requires the consumer-features check to
 * pass, then applies its own build threshold.
 */
using Molds.Core.Privacy;
using Microsoft.Win32;
using System.Globalization;

namespace Molds.Platform.Windows.Privacy;

internal static class WindowsConsumerFeaturesPolicySupport
{
    private const string CurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string ConsumerPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows\CloudContent";
    private const string ConsumerPolicyValueName = "DisableWindowsConsumerFeatures";

    public static string? GetUnavailableReason()
    {
        var (edition, build) = ReadWindowsVersion();
        // The existing value is passed so the evaluator can account for a policy that is already
        // set; null means the key or value is absent.
        string? policyValue = ReadExistingPolicyValue(ConsumerPolicyValueName);
        WindowsConsumerFeaturesPolicyCompatibilityResult result =
            WindowsConsumerFeaturesPolicyCompatibility.Evaluate(edition, build, policyValue);
        return result.IsSupported ? null : result.Message;
    }

    public static string? GetCloudOptimizedContentUnavailableReason()
    {
        var (edition, build) = ReadWindowsVersion();
        WindowsConsumerFeaturesPolicyCompatibilityResult consumerSupport =
            WindowsConsumerFeaturesPolicyCompatibility.Evaluate(edition, build, existingPolicyValue: null);
        if (!consumerSupport.IsSupported)
        {
            return "The cloud-optimized-content policy is unavailable. " + consumerSupport.Message +
                   " Any existing cloud-optimized-content policy value will remain untouched.";
        }

        WindowsPrivacyFeaturePolicyCompatibilityResult result =
            WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
                edition,
                build,
                minimumBuild: 22000,
                featureLabel: "cloud optimized content",
                existingPolicySummary: ReadExistingPolicyValue("DisableCloudOptimizedContent"));
        return result.IsSupported ? null : result.Message;
    }

    private static (string? Edition, int Build) ReadWindowsVersion()
    {
        using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CurrentVersionPath);
        string? edition = key?.GetValue("EditionID", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        // A missing key or non-numeric build text leaves build at 0, because TryParse sets its out
        // value to 0 on failure, so the evaluators then see build 0.
        _ = int.TryParse(
            key?.GetValue("CurrentBuildNumber", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString(),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int build);
        return (edition, build);
    }

    private static string? ReadExistingPolicyValue(string valueName)
    {
        using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ConsumerPolicyPath);
        // Checking the value names first separates an absent value, reported as null, from one
        // that exists; the comparison ignores case.
        if (key is null || !key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        object? raw = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        RegistryValueKind kind = key.GetValueKind(valueName);
        // A DWORD 1 becomes "DWORD 1"; any other kind is shown as kind and raw value, for example
        // a string value x gives "String x".
        return kind == RegistryValueKind.DWord && raw is int dword ? $"DWORD {dword}" : $"{kind} {raw}";
    }
}
