/*
 * Builds a current-user string-valued registry tweak that writes the text "0" to ScreenSaveActive
 * under the Control Panel Desktop policy key. Unlike the DWORD factories, it forwards two reason
 * delegates to the tweak: one for support or management and one for qualification. In Create, the
 * qualification delegate always returns the same fixed message saying no value will be changed.
 * The support delegate derives its message from ScreenSaverUserPolicyDefinition. CreateForTesting
 * lets callers supply both reasons and all of the store's registry delegates.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal static class WindowsScreenSaverUserPolicyFactory
{
    /// <summary>
    /// Both lambdas are deferred, so nothing runs until the tweak calls them. The second lambda
    /// calls EvaluateCandidateScope with all three arguments null and returns only its Message,
    /// re-evaluating on every call.
    /// </summary>
    internal static CurrentUserRegistryStringPreferenceTweak Create()
        => CreateCore(new(Targets()), () => "Screen saver user policy requires fresh account/session/view, policy-consumer and management authority, and native owned restore qualification before activation. No value will be changed.",
            () => ScreenSaverUserPolicyDefinition.EvaluateCandidateScope(null, null, null).Message);

    internal static CurrentUserRegistryStringPreferenceTweak CreateForTesting(Func<CurrentUserRegistryStringPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write, Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext, Func<string> qualificationReason,
        Func<string?> supportOrManagementReason)
    {
        // Checks all six delegates, two per line, before the store exists, so a missing one fails
        // at construction with its own parameter name.
        ArgumentNullException.ThrowIfNull(capture); ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey); ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(qualificationReason); ArgumentNullException.ThrowIfNull(supportOrManagementReason);
        return CreateCore(new(Targets(), capture, write, removeEmptyKey, readContext), qualificationReason, supportOrManagementReason);
    }

    /// <summary>
    /// The data is the string "0", not a number. The string target type keeps it as text, which
    /// matches the evidence note that this policy serializes 1 and 0 as REG_SZ text.
    /// </summary>
    private static CurrentUserRegistryStringPreferenceTarget[] Targets() =>
        [new(@"SOFTWARE\Policies\Microsoft\Windows\Control Panel\Desktop", "ScreenSaveActive", "0")];

    /// <summary>
    /// Watch the argument mapping. supportOrManagementReason feeds unsupportedReasonProvider, and
    /// qualificationReason feeds qualificationUnavailableReasonProvider. Swapping the two would
    /// attach each message to the other kind of block.
    /// </summary>
    private static CurrentUserRegistryStringPreferenceTweak CreateCore(CurrentUserRegistryStringPreferenceGroupStore store,
        Func<string> qualificationReason, Func<string?> supportOrManagementReason) => new(
        new()
        {
            Id = "qol.disable-screen-saver-user-policy", Name = "Disable screen saver user policy",
            Description = "Configures the current-user policy to prevent the screen saver. May affect a lock workflow that depends on the screen saver; independent Windows locking is separate. Effective session behavior is not verified.",
            Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
            Decision = ProductDecision.Advanced, Reversibility = Reversibility.Simple, RequiresRestart = false,
            Evidence = [
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-controlpaneldisplay#cpl_personalization_enablescreensaver",
                "Reviewed official ControlPanelDisplay ADMX: User CPL_Personalization_EnableScreenSaver serializes ScreenSaveActive as REG_SZ text 1 when enabled and text 0 when disabled. The selected recipe writes only policy text 0, not the local preference.",
                "Exact current-user value kind, data, absence and account/session/view are preserved by the existing transaction backend. Restore is the saved original, not deleting policy as an assumed Enable action.",
                "Native policy consumption, management authority and owned recovery remain unqualified. No refresh, sign-out, locking change or performance gain is claimed."
            ]
        },
        store, "The screen saver user policy is configured to prevent the screen saver; effective session behavior is not verified.",
        "The screen saver user policy is not configured to the selected disabled state.",
        "The screen saver user policy was configured to prevent the screen saver; effective session behavior is not verified.",
        unsupportedReasonProvider: supportOrManagementReason, qualificationUnavailableReasonProvider: qualificationReason);
}
