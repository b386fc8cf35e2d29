/*
 * Describes the registry policy that hides recently added apps and checks target support by
 * passing its 19,041 build floor to the shared compatibility evaluator. No further condition is
 * applied, so the evaluator's result is returned as is.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

public static class RecentlyAddedAppsPolicyDefinition
{
    public const string Id = "qol.hide-recently-added-apps-policy";
    public const string KeyPath = @"Software\Policies\Microsoft\Windows\Explorer";
    public const string ValueName = "HideRecentlyAddedApps";
    public const int DesiredDword = 1;
    public const int MinimumBuild = 19_041;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-start#hiderecentlyaddedapps";
    public const string QualificationPendingReason = "Recently added apps policy activation requires target-Windows qualification of policy consumption and owned restore.";

    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(string? edition, int build)
        => WindowsPrivacyFeaturePolicyCompatibility.Evaluate(edition, build, MinimumBuild, "Recently added apps device policy", null, productBuildFloor: false);
}
