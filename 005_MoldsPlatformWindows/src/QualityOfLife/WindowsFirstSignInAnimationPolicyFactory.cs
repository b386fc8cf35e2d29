/*
 * Builds the machine-scope tweak that sets EnableFirstLogonAnimation to 0 under the Policies
 * System key. Create uses the one-argument store constructor, a fixed qualification message and a
 * support reason of null. CreateForTesting supplies capture, write and empty-key removal delegates
 * instead. Both pass through CreateCore, which adds metadata, the three status messages and the
 * two reason providers.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal static class WindowsFirstSignInAnimationPolicyFactory
{
    /// <summary>
    /// The qualification text lists client, edition, build, machine, view and management checks and
    /// says no value will be changed. The support delegate returns null.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak Create()
    {
        return CreateCore(
            new LocalMachineRegistryPreferenceGroupStore(Targets()),
            () => "First-sign-in policy requires target-Windows client, edition/build, machine/view and management qualification before activation. No value will be changed.",
            () => null);
    }

    /// <summary>
    /// Takes the store operations and both reason delegates, so callers can exercise this target
    /// and metadata with their own read and write behavior.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<string> qualificationReason,
        Func<string> supportOrManagementReason)
    {
        // Each delegate is checked before the store is built, so a null one throws
        // ArgumentNullException naming its parameter.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(supportOrManagementReason);

        return CreateCore(
            new LocalMachineRegistryPreferenceGroupStore(Targets(), capture, write, removeEmptyKey),
            qualificationReason,
            supportOrManagementReason);
    }

    /// <summary>
    /// There is one target, EnableFirstLogonAnimation with value 0, which the evidence text says
    /// disables the first-sign-in experience. A new array is built on each call.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets()
    {
        return
        [
            new LocalMachineRegistryPreferenceTarget("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableFirstLogonAnimation", 0),
        ];
    }

    /// <summary>
    /// The parameters are nullable-returning delegates, so the non-nullable delegates from
    /// CreateForTesting and the null-returning lambda from Create both fit. The support delegate
    /// goes to unsupportedReasonProvider and the qualification delegate to
    /// qualificationUnavailableReasonProvider.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> qualificationReason,
        Func<string?> supportOrManagementReason)
    {
        // Unlike the Click to Do and cloud-search tweaks, this one is classed SafeAndDocumented
        // rather than Experimental, still combined with VersionSensitive.
        return new LocalMachineRegistryPreferenceTweak(
            metadata: new TweakMetadata
            {
                Id = "qol.disable-first-sign-in-animation-policy",
                Name = "Disable first-sign-in animation",
                Description = "Optional device policy for the first sign-in of new users. Also suppresses the Microsoft account services opt-in prompt. Does not disable all Windows animations or speed up every sign-in. Effective behavior is not verified.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence = new[]
                {
                    "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowslogon#enablefirstlogonanimation",
                    "WindowsLogon CSP maps Logon.admx EnableFirstLogonAnimation to the selected machine value; DWORD0 disables the first-sign-in experience. The unconfigured experience depends on the user/setup context.",
                    "Existing exact selected-value backup, verification and owned compare-before-restore. Restoring configuration does not replay setup, prompts or an already completed first sign-in. Production activation remains unavailable pending target-Windows qualification. No performance gain measured.",
                },
            },
            store: store,
            compliantMessage: "First-sign-in animation and services prompt are configured off by device policy; effective behavior is not verified.",
            applicableMessage: "The first-sign-in device policy is not configured off.",
            appliedMessage: "The first-sign-in device policy was configured off; effective behavior is not verified.",
            unsupportedReasonProvider: supportOrManagementReason,
            qualificationUnavailableReasonProvider: qualificationReason);
    }
}
