/*
 * Fixed registry coordinates for the device cloud-search policy value, and a support check that
 * forwards to the shared edition/build evaluator with MinimumBuild. Unlike the scope checks above,
 * the evaluator's verdict and message are returned unchanged.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

public static class CloudSearchPolicyDefinition
{
    public const string Id = "qol.disable-cloud-search-policy";
    public const string KeyPath = @"SOFTWARE\Policies\Microsoft\Windows\Windows Search";
    public const string ValueName = "AllowCloudSearch";
    public const int DesiredDword = 0;
    /// <summary>
    /// This is used only as the evaluator's build floor in EvaluateSupport.
    /// </summary>
    public const int MinimumBuild = 16299;
    public const string EvidenceUrl =
        "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-search#allowcloudsearch";
    public const string QualificationPendingReason =
        "Cloud-search policy requires target-Windows qualification before activation. No value will be changed.";

    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(
        string? edition, int build) =>
      WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
          edition,
          build,
          MinimumBuild,
          "device cloud-search policy");
}
