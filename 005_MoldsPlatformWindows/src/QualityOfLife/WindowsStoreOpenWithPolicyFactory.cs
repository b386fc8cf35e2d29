/*
 * Builds the current-user registry tweak that sets the Explorer policy value NoUseStoreOpenWith to
 * DWORD 1, with fixed metadata and status messages. Create uses a default store and the shared
 * helper's Open With check. CreateForTesting swaps in delegates for capture, write, empty-key
 * removal and context reads. Both paths meet in CreateCore. There, the support delegate is wrapped
 * so every read goes through ReadSupportReason, which throws on a non-null but blank reason
 * instead of forwarding it.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal static class WindowsStoreOpenWithPolicyFactory
{
    /// <summary>
    /// The helper's check is passed as a method group and only runs when the wrapped provider is
    /// called.
    /// </summary>
    internal static CurrentUserRegistryPreferenceTweak Create() => CreateCore(new(Targets()), WindowsPrivacyFeaturePolicySupport.GetStoreOpenWithUnavailableReason);

    /// <summary>
    /// Lets callers supply the store's registry delegates and the support check while keeping the
    /// same target and metadata.
    /// </summary>
    internal static CurrentUserRegistryPreferenceTweak CreateForTesting(Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write, Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext, Func<string?> unsupportedReason)
    {
        // Null-checks every delegate before the store is built, so a missing one fails at
        // construction.
        ArgumentNullException.ThrowIfNull(capture); ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey); ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateCore(new(Targets(), capture, write, removeEmptyKey, readContext), unsupportedReason);
    }

    /// <summary>
    /// Returns a new one-element array per call. The evidence text lists DWORD 1 as enabling this
    /// policy.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] Targets() => [new(@"Software\Policies\Microsoft\Windows\Explorer", "NoUseStoreOpenWith", 1)];

    /// <summary>
    /// Wrapping the provider in a lambda at the end means validation happens on each request from
    /// the tweak, not once here.
    /// </summary>
    private static CurrentUserRegistryPreferenceTweak CreateCore(CurrentUserRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReasonProvider) => new(new()
    {
        Id = "qol.disable-store-open-with-suggestions", Name = "Hide Store suggestions in Open With",
        Description = "Configures the user policy that removes the Store lookup option for unassociated file types and protocols in Open With. Local app selection remains. Does not disable the Store app or change file associations. Rendered behavior is not verified.",
        Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
        Decision = ProductDecision.Advanced, Reversibility = Reversibility.Simple, RequiresRestart = false,
        Evidence = ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-icm#shellnousestoreopenwith_1",
            "Acquired Microsoft ICM.admx and matching help: user NoUseStoreOpenWith DWORD1 enables this policy; DWORD0 disables it. Separate from the older NoInternetOpenWith Web lookup policy.",
            "Selected user policy only. Existing exact backup, account/session/view binding, verification and owned compare-before-restore apply. Reviewed Windows build and edition support is checked before forward operations. No performance gain or rendered effect has been demonstrated."]
    }, store, "The user Open With Store lookup policy is configured off; rendered behavior is not verified.",
        "The user Open With Store lookup policy is not configured off.",
        "The user Open With Store lookup policy was configured off; rendered behavior is not verified.",
        unsupportedReasonProvider: () => ReadSupportReason(unsupportedReasonProvider));

    /// <summary>
    /// Passes null or non-blank text through unchanged and throws InvalidDataException for an empty
    /// or whitespace-only string.
    /// </summary>
    private static string? ReadSupportReason(Func<string?> read)
    {
        string? reason = read();
        // Examples: null returns null, "" throws, and "Edition not reviewed" is returned
        // unchanged. The null test comes first because IsNullOrWhiteSpace is also true for null.
        if (reason is not null && string.IsNullOrWhiteSpace(reason))
        {
            throw new InvalidDataException("Open With Store user policy support observations are incomplete.");
        }
        return reason;
    }
}
