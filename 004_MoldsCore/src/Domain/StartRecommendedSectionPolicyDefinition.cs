/*
 * Holds the registry key, value name and DWORD that hide the Start Recommended section as a
 * policy. Support checks go to the shared compatibility evaluator with build 22621 as the floor.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

public static class StartRecommendedSectionPolicyDefinition
{
    public const string Id = "qol.hide-start-recommended-section-policy";
    public const string KeyPath = @"Software\Policies\Microsoft\Windows\Explorer";
    public const string ValueName = "HideRecommendedSection";
    public const int DesiredDword = 1;
    public const int MinimumBuild = 22621;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-start#hiderecommendedsection";
    /// <summary>
    /// The shared evaluator's result comes back unchanged, labelled "Start Recommended section".
    /// </summary>
    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(string? editionId, int build) => WindowsPrivacyFeaturePolicyCompatibility.Evaluate(editionId, build, MinimumBuild, "Start Recommended section");
}
