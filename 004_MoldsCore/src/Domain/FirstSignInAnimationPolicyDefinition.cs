/*
 * Decides whether the first-sign-in animation policy is even a candidate on a described machine.
 * EvaluateCandidateScope runs three gates in order (client platform, the shared edition/build
 * check with minimum build 18362, then existing management), and the first failure returns with
 * its reason. Passing all three only marks candidate scope.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

public static class FirstSignInAnimationPolicyDefinition
{
    public const string Id = "qol.disable-first-sign-in-animation-policy";
    public const string KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    public const string ValueName = "EnableFirstLogonAnimation";
    public const int DesiredDword = 0;
    public const int DocumentedMinimumBuild = 18362;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowslogon#enablefirstlogonanimation";
    public const string QualificationPendingReason = "First-sign-in policy requires target-Windows client, edition/build, machine/view and management qualification before activation. No value will be changed.";

    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateCandidateScope(
        string edition,
        int build,
        bool? isWindowsClient,
        bool? managedPolicyConflict)
    {
        // A null (unknown) platform is rejected just like a confirmed Server.
        if (isWindowsClient != true)
        {
            return new WindowsPrivacyFeaturePolicyCompatibilityResult(
                false,
                "A supported Windows client must be established; Server or unknown platform is outside this policy's scope. No value will be changed.");
        }

        var compatibility = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            edition,
            build,
            DocumentedMinimumBuild,
            "first-sign-in animation",
            null);
        // The shared helper's result is passed back unchanged, so its own reason reaches the
        // caller.
        if (!compatibility.IsSupported)
        {
            return compatibility;
        }

        // Only an explicit false passes; null is treated as a conflict.
        if (managedPolicyConflict != false)
        {
            return new WindowsPrivacyFeaturePolicyCompatibilityResult(
                false,
                "Existing policy management is conflicting or unknown. No value will be changed.");
        }

        return new WindowsPrivacyFeaturePolicyCompatibilityResult(
            true,
            "Documented first-sign-in policy candidate scope only; native context, management and qualification checks remain required.");
    }
}
