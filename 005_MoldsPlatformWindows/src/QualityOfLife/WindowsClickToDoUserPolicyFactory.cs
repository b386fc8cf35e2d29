/*
 * Builds the current-user counterpart of the Click to Do tweak, targeting the same WindowsAI
 * policy path and DisableClickToDo value through a current-user store. Create uses the store's
 * one-argument constructor, a fixed qualification message and a support reason of null.
 * CreateForTesting adds a readContext delegate to the injected store operations. Both routes end
 * in CreateCore, which attaches a distinct Id, user-worded messages and the two reason providers.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal static class WindowsClickToDoUserPolicyFactory
{
    /// <summary>
    /// The qualification text lists account, SID, session and view checks, which the machine-scope
    /// version does not list. Each reason stays a delegate, so it is evaluated only on request.
    /// </summary>
    internal static CurrentUserRegistryPreferenceTweak Create()
    {
        return CreateCore(
            new CurrentUserRegistryPreferenceGroupStore(Targets()),
            () => "Click to Do policy requires target-Windows consumer/build, account/SID/session/view and management qualification before activation. No value will be changed.",
            () => null);
    }

    /// <summary>
    /// Compared with the machine-scope factory, this needs a readContext delegate, which is handed
    /// to the store alongside capture, write and empty-key removal.
    /// </summary>
    internal static CurrentUserRegistryPreferenceTweak CreateForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string> qualificationReason,
        Func<string> supportOrManagementReason)
    {
        // All six delegates are checked before the store exists, so a null argument fails here
        // with ArgumentNullException naming that parameter, not inside the store.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(supportOrManagementReason);

        return CreateCore(
            new CurrentUserRegistryPreferenceGroupStore(Targets(), capture, write, removeEmptyKey, readContext),
            qualificationReason,
            supportOrManagementReason);
    }

    /// <summary>
    /// This uses the same key path, value name and value 1 as the device tweak, but as a
    /// current-user target, so the hive comes from the store type rather than the path string. A
    /// fresh array is returned on each call.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] Targets()
    {
        return new[]
        {
            new CurrentUserRegistryPreferenceTarget(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI",
                "DisableClickToDo",
                1),
        };
    }

    /// <summary>
    /// The store and both delegates are forwarded unchanged. The support delegate becomes
    /// unsupportedReasonProvider and the qualification delegate becomes
    /// qualificationUnavailableReasonProvider.
    /// </summary>
    private static CurrentUserRegistryPreferenceTweak CreateCore(
        CurrentUserRegistryPreferenceGroupStore store,
        Func<string> qualificationReason,
        Func<string> supportOrManagementReason)
    {
        // The Id differs from the device tweak's Id only by the user segment, so the two Click to
        // Do tweaks can exist side by side.
        return new CurrentUserRegistryPreferenceTweak(
            metadata: new TweakMetadata
            {
                Id = "qol.disable-click-to-do-user-policy",
                Name = "Disable Click to Do for this user",
                Description = "Configures the current-user Click to Do policy. Device and managed policies may also apply; effective precedence and rendered behavior are not verified. Does not change Click to Do inside Recall or erase Recall content.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence = new[]
                {
                    "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai#disableclicktodo",
                    "https://learn.microsoft.com/en-us/windows/client-management/manage-click-to-do",
                    "Acquired WindowsCopilot.admx declares DisableClickToDo class Both; DWORD1 enables the disable policy. Current CSP and management guide list both User and Device scope. CSP applicability remains Insider Preview; a stable consumer floor is not established.",
                    "Selected user policy only. Existing exact backup, account/session/view binding, verification and owned compare-before-restore apply. No performance gain or rendered effect has been demonstrated. Production activation remains unavailable pending target-Windows qualification.",
                },
            },
            store: store,
            compliantMessage: "Click to Do is configured off for this user; effective behavior is not verified.",
            applicableMessage: "Click to Do is not configured off for this user.",
            appliedMessage: "Click to Do was configured off for this user; effective behavior is not verified.",
            unsupportedReasonProvider: supportOrManagementReason,
            qualificationUnavailableReasonProvider: qualificationReason);
    }
}
