using Molds.Core.Privacy;

namespace Molds.Core.Domain;

/// <summary>
/// Values of Microsoft's per-user Explorer policy for Windows 10 build 19041+ and Windows 11:
/// <c>NoWindowMinimizingShortcuts=1</c> disables Aero Shake title-bar minimizing.
/// Do not use the legacy AeroShake value or the HKLM half of the policy pair for a per-user
/// product; do not infer support from UBR, Windows 10 22H2 maintenance, or an Aero Snap key.
/// </summary>
public static class AeroShakePolicyDefinition
{
    public const string Id = "qol.disable-aero-shake-policy";
    public const string KeyPath = @"Software\Policies\Microsoft\Windows\Explorer";
    public const string ValueName = "NoWindowMinimizingShortcuts";
    public const int DesiredDword = 1;
    /// <summary>
    /// Builds below 19041 are rejected by the shared compatibility check; evidence marking a build
    /// as unsupported is treated as conclusive.
    /// </summary>
    public const int MinimumBuild = 19041;
    public const string EvidenceUrl =
        "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-desktop#nowindowminimizingshortcuts";
    public const string QualificationPendingReason =
        "Aero Shake policy activation requires target-Windows qualification of the current-user policy and owned restore.";

    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(
        string? edition,
        int build) =>
        WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            edition,
            build,
            MinimumBuild,
            "Aero Shake user policy",
            null,
            productBuildFloor: false);
}
