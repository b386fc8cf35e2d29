/*
 * Holds the fixed registry location, desired DWORD and evidence text for one policy candidate that
 * turns off multicast name resolution. It also passes edition and build through the shared
 * privacy-feature compatibility check. Nothing here writes to the Registry.
 */
namespace Molds.Core.Domain;

using Microsoft.Win32;
using Molds.Core.Privacy;

/// <summary>Single narrowly scoped Local Group Policy candidate; it is never activated from this seam.</summary>
public static class LlmnrPolicyDefinition
{
    public const string Id = "network.disable-llmnr-policy";
    public const string KeyPath = @"Software\Policies\Microsoft\Windows NT\DNSClient";
    public const string ValueName = "EnableMulticast";
    public const int DesiredDword = 0;
    public const int MinimumBuild = 22000;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-dnsclient#turn_off_multicast";
    public const string EncodingEvidenceUrl = "https://learn.microsoft.com/en-us/azure/osconfig/server2025machineconfigdoc";
    public const string QualificationPendingReason = "LLMNR policy activation requires target-Windows qualification of policy authority, Registry view, name-resolution effects and owned restore.";

    /// <summary>
    /// Delegates to the shared compatibility evaluator with this candidate's minimum build of 22000
    /// and its display label, so every edition rule comes from that evaluator.
    /// </summary>
    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(string? edition, int build)
        => WindowsPrivacyFeaturePolicyCompatibility.Evaluate(edition, build, MinimumBuild, "LLMNR device policy");
}
