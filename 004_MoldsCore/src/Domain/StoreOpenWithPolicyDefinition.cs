/*
 * Describes a user policy under the Explorer policy key that turns off Store suggestions in Open
 * With, with the value name and the DWORD it should hold. The support check reuses the shared
 * compatibility evaluator and keeps only its verdict. It then swaps the message for one of two
 * fixed texts, each stating the scope it checks.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

public static class StoreOpenWithPolicyDefinition
{
    public const string Id = "qol.disable-store-open-with-suggestions";
    public const string KeyPath = @"Software\Policies\Microsoft\Windows\Explorer";
    public const string ValueName = "NoUseStoreOpenWith";
    public const int DesiredDword = 1;
    public const int ProductMinimumBuild = 22000;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-icm#shellnousestoreopenwith_1";
    /// <summary>
    /// Fixed text that callers can show while activation is held back; it says no value will be
    /// changed.
    /// </summary>
    public const string QualificationPendingReason = "Open With Store policy requires target-Windows, user context, consumer and management qualification before activation. No value will be changed.";
    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(string edition, int build)
    {
        // The floor is the MOLDS product scope, so the build message names the product floor
        // rather than a Microsoft enforcement floor.
        var result = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(edition, build, ProductMinimumBuild, "Open With Store user", null, productBuildFloor: true);
        // Only IsSupported survives from the shared result, so whatever message Evaluate built is
        // thrown away and the two fixed texts are the only possible messages.
        return new WindowsPrivacyFeaturePolicyCompatibilityResult(result.IsSupported, result.IsSupported ? "This edition and build are within the reviewed MOLDS product scope; native qualification and management checks remain required." : "This edition or build is outside the reviewed MOLDS Open With Store scope. This does not establish whether the raw policy is enforced on that system. No value will be changed.");
    }
}
