/*
 * Builds the current-user registry tweak that sets the Explorer policy value
 * HideRecommendedSection to DWORD 1, with fixed metadata and messages. Create has two overloads.
 * The parameterless one supplies the shared helper's Start Recommended check, and the other
 * accepts any support delegate with the default store. CreateForTesting also replaces the store's
 * capture, write, key removal and context reads. All three paths end in CreateCore with the same
 * Targets.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal static class WindowsStartRecommendedSectionPolicyFactory
{
    /// <summary>
    /// Passes the support check as a method group, so it is not evaluated while the tweak is
    /// constructed.
    /// </summary>
    internal static CurrentUserRegistryPreferenceTweak Create() =>
        Create(WindowsPrivacyFeaturePolicySupport.GetStartRecommendedSectionUnavailableReason);

    /// <summary>
    /// Keeps the default store but lets the caller choose the support check. Null fails immediately
    /// with the parameter name.
    /// </summary>
    internal static CurrentUserRegistryPreferenceTweak Create(Func<string?> unsupportedReasonProvider)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        return CreateCore(new(Targets()), unsupportedReasonProvider);
    }

    /// <summary>
    /// All five delegates are null-checked before the store is created, and the store gets the same
    /// single target as the default path.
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
    /// Allocates a new one-element array per call, so separately built stores never hold the same
    /// array instance.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] Targets()
        => [new(@"Software\Policies\Microsoft\Windows\Explorer", "HideRecommendedSection", 1)];

    /// <summary>
    /// The support delegate is passed through unwrapped, so any string it returns, including a
    /// blank one, reaches the tweak unchanged.
    /// </summary>
    private static CurrentUserRegistryPreferenceTweak CreateCore(CurrentUserRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReasonProvider)
    {
        TweakMetadata metadata = new()
        {
            Id = "qol.hide-start-recommended-section-policy",
            Name = "Hide the Start Recommended section",
            Description = "Configures the user policy that hides Start's Recommended section. Device management may override it; the rendered menu is not verified.",
            Classification = TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence = [
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-start#hiderecommendedsection",
                "User policy only. Exact selected state backup and compare-before-restore use the existing current-user transaction transport."
            ]
        };
        // Messages follow the configured, not-configured and was-configured order used by the
        // other factories in this namespace.
        return new(metadata, store, "The user Recommended-section policy is configured to hidden; rendered Start is not verified.",
            "The user Recommended-section policy is not configured to hidden.",
            "The user Recommended-section policy was configured to hidden; rendered Start is not verified.",
            unsupportedReasonProvider: unsupportedReasonProvider);
    }
}
