/*
 * Holds the fixed key, value name and desired string for one per-user screen saver policy
 * candidate, plus a gate that decides whether that candidate is in scope. EvaluateCandidateScope
 * checks three nullable facts in a fixed order and returns the reason for the first one that
 * fails.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

/// <summary>
/// A disabled-policy candidate: HKCU\SOFTWARE\Policies\Microsoft\Windows\Control Panel\Desktop\ScreenSaveActive REG_SZ "0".
/// It neither applies the value directly nor represents a generic policy abstraction.
/// </summary>
public static class ScreenSaverUserPolicyDefinition
{
    public const string Id = "qol.disable-screen-saver-user-policy";
    public const string KeyPath = @"SOFTWARE\Policies\Microsoft\Windows\Control Panel\Desktop";
    public const string ValueName = "ScreenSaveActive";
    public const string DesiredString = "0";
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-controlpaneldisplay#cpl_personalization_enablescreensaver";
    public const string QualificationPendingReason =
        "Screen saver user policy requires fresh account/session/view, policy-consumer and management authority, and native owned restore qualification before activation. No value will be changed.";

    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateCandidateScope(
        bool? isWindowsClient, bool? policyConsumerSupported, bool? managementConflict)
    {
        // Null means unknown and fails just like false, so a null client check returns before the
        // other two inputs are read.
        if (isWindowsClient != true) return new(false,
            "A supported Windows client must be established. No value will be changed.");
        if (policyConsumerSupported != true) return new(false,
            "The selected screen saver policy consumer is absent or unknown. No value will be changed.");
        // Here the passing value is false: both a true and a null managementConflict fail. For
        // example, the inputs (true, true, null) give a non-compatible result with the authority
        // message.
        if (managementConflict is not false) return new(false,
            "Policy management authority is unknown or conflicting. No value will be changed.");
        // Only the inputs (true, true, false) reach this point, and even this success reason
        // states that further qualification is still required.
        return new(true,
            "Selected configuration candidate only; native context, freshness, ownership and qualification remain required. Effective session behavior and a performance benefit are not established.");
    }
}
