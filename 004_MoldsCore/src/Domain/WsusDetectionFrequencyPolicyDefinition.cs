/*
 * Defines the constants for the WSUS detection-frequency policy and decides whether a machine
 * falls within its scope. EvaluateCandidateScope works through the conditions in order and returns
 * the first failure as an unsupported scope with a message. A supported result only marks the
 * scope; the messages state that further qualification is still required.
 */
namespace Molds.Core.Domain;

/// <summary>Compatibility outcome before build/edition qualification.</summary>
public sealed record WsusDetectionCandidateScope(bool IsSupported, string Message);

public static class WsusDetectionFrequencyPolicyDefinition
{
    public const string Id = "qol.configure-wsus-detection-20h";
    public const string KeyPath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
    public const string EnabledValueName = "DetectionFrequencyEnabled";
    public const string HoursValueName = "DetectionFrequency";
    public const int EnabledDword = 1;
    public const int SelectedHours = 20;
    public const int ProductMinimumBuild = 19041;
    public const string EvidenceUrl =
        "https://learn.microsoft.com/windows/deployment/update/waas-wu-settings";
    public const string QualificationPendingReason =
        "WSUS detection policy requires fresh Windows/edition, intranet-update, Automatic Updates, management and native owned restore qualification before activation. No value will be changed.";

    /// <summary>
    /// Accepts 1 through 22 inclusive; the selected value of 20 lies inside this range.
    /// </summary>
    public static bool IsValidHours(int hours) => hours is >= 1 and <= 22;

    public static WsusDetectionCandidateScope EvaluateCandidateScope(
        int build,
        bool? isWindowsClient,
        bool? policySupported,
        bool? intranetUpdateServiceEnabled,
        bool? automaticUpdatesEnabled,
        bool? managementConflict)
    {
        // Each nullable input must be known true to pass, so null, meaning unknown, is treated the
        // same as false. Builds below 19041 are rejected here before anything else is considered.
        if (build < ProductMinimumBuild || isWindowsClient != true || policySupported != true)
        {
            return new(
                false,
                "An eligible Windows client and supported policy context must be established. No value will be changed.");
        }

        if (intranetUpdateServiceEnabled != true)
        {
            return new(
                false,
                "The intranet Microsoft update service policy must be known enabled. A stored frequency alone is not eligibility. No value will be changed.");
        }

        if (automaticUpdatesEnabled != true)
        {
            return new(
                false,
                "Automatic Updates must be known enabled; this policy has no effect when it is disabled. No value will be changed.");
        }

        // This check is reversed: only a known false passes. A null conflict value is treated as a
        // conflict, so build 19045 with every other input true but management unknown is still out
        // of scope.
        return managementConflict == false
            ? new(
                true,
                "WSUS policy candidate scope only; fresh native context, ownership and qualification remain required.")
            : new(
                false,
                "Configuration management is conflicting or unknown. No value will be changed.");
    }
}
