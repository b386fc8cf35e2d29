/*
 * Describes the registry policy that keeps remote items out of Jump Lists. It checks support by
 * handing edition and its 10,240 build floor to the shared evaluator and returns that result
 * directly.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

public static class RemoteJumpListPolicyDefinition
{
    public const string Id = "qol.exclude-remote-jump-list-items";
    public const string KeyPath = @"Software\Policies\Microsoft\Windows\Explorer";
    public const string ValueName = "NoRemoteDestinations";
    public const int DesiredDword = 1;
    public const int MinimumBuild = 10_240;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-taskbar#noremotedestinations";

    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(string? edition, int build)
        => WindowsPrivacyFeaturePolicyCompatibility.Evaluate(edition, build, MinimumBuild, "remote Jump List user policy", null, productBuildFloor: false);
}
