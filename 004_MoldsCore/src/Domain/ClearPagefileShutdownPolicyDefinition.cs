/*
 * Holds fixed registry coordinates and reference strings for a machine memory-management value,
 * plus a scope check that wraps the shared edition/build evaluator. EvaluateProductScope keeps the
 * evaluator's verdict but replaces its message with one of two fixed texts, so callers never see
 * the evaluator's own wording.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

public static class ClearPagefileShutdownPolicyDefinition
{
    public const string Id = "memory.disable-pagefile-clearing-at-shutdown-policy";
    public const string KeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    public const string ValueName = "ClearPageFileAtShutdown";
    public const int DesiredDword = 0;
    /// <summary>
    /// Passed to the shared evaluator as the build floor; how builds near it are judged is decided
    /// there.
    /// </summary>
    public const int ProductMinimumBuild = 19041;
    public const string EvidenceUrl =
        "https://learn.microsoft.com/en-us/windows/security/threat-protection/security-policy-settings/shutdown-clear-virtual-memory-pagefile";
    public const string MappingUrl =
        "https://learn.microsoft.com/en-us/troubleshoot/windows-server/performance/system-shutdown-stops-responding-issues";
    public const string CspUrl =
        "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-localpoliciessecurityoptions#shutdown-clearvirtualmemorypagefile";
    public const string QualificationPendingReason =
        "Pagefile-clearing policy needs native client/consumer,management authority,machine/view and exact owned recovery qualification. No value will be changed.";

    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateProductScope(
        string? edition, int build)
    {
        var raw = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(edition, build, ProductMinimumBuild,
          "shutdown pagefile-clearing");
        // Only IsSupported is carried over from the raw result. Even on success, the message still
        // lists native consumer, management and recovery qualification as remaining, so a true
        // result is a scope verdict and not a go-ahead to write the value.
        return new(raw.IsSupported, raw.IsSupported
            ? "Within the reviewed Windows client product scope;native consumer,management and exact owned recovery qualification remain required."
            : "Outside the reviewed Windows client product scope. This does not prove raw policy enforcement or its absence. No value will be changed.");
    }
}
