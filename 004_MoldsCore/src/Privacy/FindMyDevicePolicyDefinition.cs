/*
 * Fixes the identity, registry key and value, desired DWORD and build thresholds of the Find My
 * Device privacy policy, and turns inputs into a support verdict and readable status text.
 * EvaluateSupport hands the edition and build to the shared privacy compatibility check.
 * FormatConfiguredState only maps an already-read registry state to a message and changes nothing.
 */
namespace Molds.Core.Privacy;

public static class FindMyDevicePolicyDefinition
{
    public const string Id = "privacy.disable-find-my-device-policy";
    public const string KeyPath = @"SOFTWARE\Policies\Microsoft\FindMyDevice";
    public const string ValueName = "AllowFindMyDevice";
    public const int DesiredDword = 0;
    public const int DocumentedCspMinimumBuild = 15063;
    public const int ProductMinimumBuild = 19041;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-experience#allowfindmydevice";
    public const string RegistryEvidenceUrl = "https://learn.microsoft.com/en-gb/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services#5-find-my-device";
    public const string QualificationPendingReason = "Find My Device policy requires target-Windows context and exact recovery qualification before activation. No setting will be changed.";

    /// <summary>
    /// The check uses ProductMinimumBuild (19041), not DocumentedCspMinimumBuild, along with the
    /// display name and two fixed arguments.
    /// </summary>
    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(string edition, int build)
        => WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            edition,
            build,
            ProductMinimumBuild,
            "Find My Device",
            null,
            true);

    /// <summary>
    /// The checks run in order: a missing value wins over the type flags, then a non-DWORD or null
    /// value, then the number itself. For example, an existing DWORD of 2 yields the
    /// unverified-meaning text.
    /// </summary>
    public static string FormatConfiguredState(bool exists, bool isDword, int? value) => !exists
        ? "Find My Device policy is not configured; feature setup and effective state are separate."
        : !isDword || value is null
            ? "Find My Device policy has non-DWORD or unreadable material; effective behavior is not verified."
            : value.Value switch
            {
                0 => "Find My Device policy is configured to disallow the feature; effective behavior is not verified.",
                1 => "Find My Device policy permits the feature; feature setup and effective state are separate.",
                _ => $"Find My Device policy stores DWORD value {value.Value}; its meaning is unverified."
            };
}
