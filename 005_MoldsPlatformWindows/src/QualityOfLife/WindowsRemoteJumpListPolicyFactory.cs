/*
 * Builds the current-user registry tweak that sets the Explorer policy value NoRemoteDestinations
 * to DWORD 1, with fixed metadata and status messages. Both entry paths go through CreateCore.
 * Create wraps the target list in a default store. CreateForTesting builds the same target into a
 * store whose capture, write, empty-key removal and context reads are supplied delegates. The
 * support-reason delegate is passed on without being called; this factory never invokes it.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal static class WindowsRemoteJumpListPolicyFactory
{
    /// <summary>
    /// Passes the shared support helper's remote Jump List check as a method group, so the check is
    /// not run while the tweak is built.
    /// </summary>
    internal static CurrentUserRegistryPreferenceTweak Create()
        => Create(WindowsPrivacyFeaturePolicySupport.GetRemoteJumpListUnavailableReason);

    /// <summary>
    /// Swaps only the support check and keeps the default registry store. A null delegate fails
    /// here with its parameter name rather than later inside the tweak.
    /// </summary>
    internal static CurrentUserRegistryPreferenceTweak Create(Func<string?> unsupportedReasonProvider)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        return CreateCore(new(Targets()), unsupportedReasonProvider);
    }

    /// <summary>
    /// Every delegate is null-checked before the store is built. The store reuses Targets, so the
    /// injected store and the default store address the identical key, value name and data.
    /// </summary>
    internal static CurrentUserRegistryPreferenceTweak CreateForTesting(Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue, Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext, Func<string?> unsupportedReasonProvider)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        return CreateCore(new(Targets(), capture, writeValue, removeEmptyKey, readContext), unsupportedReasonProvider);
    }

    /// <summary>
    /// Returns a new array on each call, so two stores never receive the same array instance. The
    /// single target is DWORD 1, which the evidence text lists as the enabled state.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] Targets()
        => [new(@"Software\Policies\Microsoft\Windows\Explorer", "NoRemoteDestinations", 1)];

    private static CurrentUserRegistryPreferenceTweak CreateCore(CurrentUserRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReasonProvider)
    {
        TweakMetadata metadata = new()
        {
            Id = "qol.exclude-remote-jump-list-items",
            Name = "Exclude remote Jump List items",
            Description = "Configures the user policy to stop tracking remote files in Jump Lists. Explicitly pinned items remain. Network benefit depends on use; no files are deleted.",
            Classification = TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence = [
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-taskbar#noremotedestinations",
                "Official Microsoft Windows11 25H2 ADMXv3: user policy, explicit DWORD1 enabled/DWORD0 disabled. Product scope Windows10/11 and supported editions; CSP transport floor is separate.",
                "Selected configuration only. Existing exact CurrentUser backup/verification and owned compare-before-restore; rendered Jump List consumption not verified."
            ]
        };
        // The three messages cover the configured, not-configured and was-configured wording in
        // that order. The support delegate is passed by name after them.
        return new(metadata, store, "Remote Jump List tracking policy is configured off; pinned entries and rendered behavior are separate.",
            "Remote Jump List tracking policy is not configured off.",
            "The remote Jump List tracking policy was configured off; rendered behavior is not verified.",
            unsupportedReasonProvider: unsupportedReasonProvider);
    }
}
