/*
 * Builds the machine-scope tweak that sets AllowCloudSearch to 0 under the Windows Search policy
 * key. Unlike the other factories here, it takes a single support reason and passes no
 * qualification provider. Create builds its store through the cloud-search native-bound factory
 * method. CreateForTesting builds a context-bound store from injected capture, write, removal and
 * context delegates. CreateCore wraps the support reason so that a blank answer is rejected each
 * time the tweak asks for it.
 */
using System;
using System.IO;
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal static class WindowsCloudSearchPolicyFactory
{
    /// <summary>
    /// The support reason comes from WindowsPrivacyFeaturePolicySupport and is passed as a method
    /// group, so it is called on each request rather than once here.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak Create()
    {
        return CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreateCloudSearchNativeBound(Targets()),
            WindowsPrivacyFeaturePolicySupport.GetCloudSearchUnavailableReason);
    }

    /// <summary>
    /// The unsupportedReason delegate replaces the privacy support check, and readContext feeds the
    /// context-bound testing store.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string> unsupportedReason)
    {
        // The delegates are validated before the store factory is reached, so a null argument
        // throws ArgumentNullException here.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);

        return CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(
                Targets(),
                capture,
                write,
                removeEmptyKey,
                readContext),
            unsupportedReason);
    }

    /// <summary>
    /// There is one target, AllowCloudSearch with value 0, which the evidence text maps to
    /// disabled. A new array is built per call.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets()
    {
        return
        [
            new LocalMachineRegistryPreferenceTarget("SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search", "AllowCloudSearch", 0),
        ];
    }

    /// <summary>
    /// The provider is passed to the tweak through a lambda, so every time the tweak asks for the
    /// support reason, the lambda calls the original delegate again and checks the result.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReasonProvider)
    {
        return new LocalMachineRegistryPreferenceTweak(
            metadata: new TweakMetadata
            {
                Id = "qol.disable-cloud-search-policy",
                Name = "Disable cloud-search policy",
                Description = "Requests the device policy to exclude cloud sources such as OneDrive and SharePoint from Windows Search. Local indexing, web results and background file sync are separate. Effective search behavior is not verified.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence = new[]
                {
                    "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-search#allowcloudsearch",
                    "Acquired Search.admx maps the device AllowCloudSearch DWORD: 0 disabled, 1 enabled, 2 controlled by user. CSP lists only 0/1; these transports and defaults are not interchangeable.",
                    "Uses the existing local-machine exact snapshot, acquired Registry64 context, verification and owned compare-before-restore pipeline. Native acquisition requires the selected policy leaf to exist; no container is created. Reviewed Windows build and edition support is checked before forward operations. Configuration restore does not recover search history or remote content.",
                },
            },
            store: store,
            compliantMessage: "Cloud-search device policy is configured off; effective search behavior is not verified.",
            applicableMessage: "Cloud-search device policy is not configured off.",
            appliedMessage: "Cloud-search device policy was configured off; effective search behavior is not verified.",
            unsupportedReasonProvider: () => ReadSupportReason(unsupportedReasonProvider));
    }

    /// <summary>
    /// Null passes through as is. Text that is not blank, such as "Unsupported edition", is
    /// returned unchanged. An empty or whitespace-only answer, such as "   ", throws
    /// InvalidDataException, so a blank answer is never returned as a reason.
    /// </summary>
    private static string? ReadSupportReason(Func<string?> read)
    {
        var reason = read();
        if (reason is not null && string.IsNullOrWhiteSpace(reason))
        {
            throw new InvalidDataException("Cloud-search device policy support observations are incomplete.");
        }
        return reason;
    }
}
