/*
 * Builds registry preference tweaks that each store one Firefox update policy as a DWORD under the
 * machine-wide Mozilla Firefox policies key. Create pairs a native-bound group store with a
 * support reader based on the Firefox executables and a browser-container qualification.
 * CreateForTesting instead builds the store from injected capture, write, key-removal and context
 * delegates, and passes no qualification. Both paths go through CreateCore, which adds the
 * metadata and the match, mismatch and applied messages, and wraps the support reader.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;
using BrowserPolicy = Molds.Platform.Windows.Registry.LocalMachineRegistryPreferenceGroupStore;
namespace Molds.Platform.Windows.Apps;

internal static class WindowsFirefoxUpdatePolicyFactory {
    /// <summary>
    /// Produces one tweak for each of the three listed policies, in that order. Each entry gets its
    /// own definition and store.
    /// </summary>
    internal static IReadOnlyList<LocalMachineRegistryPreferenceTweak> CreateAll() => [
        Create(FirefoxUpdatePolicy.DisableAppUpdate), Create(FirefoxUpdatePolicy.BackgroundAppUpdate), Create(FirefoxUpdatePolicy.ManualAppUpdateOnly)
    ];

    internal static LocalMachineRegistryPreferenceTweak Create(FirefoxUpdatePolicy policy) {
        // The definition supplies the value name, desired DWORD, id, name, decision, warning and
        // evidence link used throughout the tweak.
        FirefoxUpdatePolicyDefinition definition = FirefoxUpdatePolicyDefinition.For(policy);
        // The policies key path is passed here and again in Targets, so both must name the same
        // key or the target falls outside the store's container.
        return CreateCore(definition, BrowserPolicy.CreateBrowserPolicyNativeBound(Targets(definition), "SOFTWARE\\Policies\\Mozilla\\Firefox"),
            FirefoxTelemetryPolicyEligibility.ReadNativeUpdatePolicyUnavailableReason, () => Platform.Windows.Qualification.NativeFamilyQualifications.BrowserContainers);
    }

    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        FirefoxUpdatePolicy policy,
        Func<LocalMachineRegistryPreferenceState> capture, Action<string, string, RegistryValueSnapshot?> write,
        Action<string> removeEmptyKey, Func<LocalMachineRegistryPreferenceContext> readContext, Func<string> unsupportedReason) {
        FirefoxUpdatePolicyDefinition definition = FirefoxUpdatePolicyDefinition.For(policy);
        // Every injected delegate is checked when the tweak is built, so a missing one fails here
        // rather than when the store or support reader first runs.
        ArgumentNullException.ThrowIfNull(capture); ArgumentNullException.ThrowIfNull(write); ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext); ArgumentNullException.ThrowIfNull(unsupportedReason);
        // The qualification argument is omitted, so the test tweak carries a null qualification
        // provider.
        return CreateCore(definition, BrowserPolicy.CreateBrowserPolicyBoundForTesting(
            Targets(definition), "SOFTWARE\\Policies\\Mozilla\\Firefox", capture, write, removeEmptyKey, readContext), unsupportedReason);
    }

    /// <summary>
    /// A single target: one value under the Firefox policies key, set to the definition's desired
    /// DWORD.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets(FirefoxUpdatePolicyDefinition definition) => [
        new("SOFTWARE\\Policies\\Mozilla\\Firefox", definition.ValueName, definition.DesiredDword)
    ];

    /// <summary>
    /// Restore is not needed when the stored value already matched.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        FirefoxUpdatePolicyDefinition definition, LocalMachineRegistryPreferenceGroupStore store,
        Func<string> readSupport, Func<string>? qualification = null) => new(
        new TweakMetadata {
            Id = definition.Id,
            Name = definition.Name,
            Description = $"Stores the Firefox {definition.ValueName} policy preference for all users. {definition.Warning} Restart Firefox manually; MOLDS does not close it. Effective policy support and consumption are not verified. Tasks, services, profiles and other update policies are unchanged; no performance or security benefit is claimed.",
            Classification = TweakClassification.VersionSensitive,
            Decision = definition.Decision,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence = [definition.EvidenceUrl, $"Fixed Registry64 preference: {definition.ValueName} REG_DWORD {definition.DesiredDword}, independent of apps.optimize-firefox.",
                "Basic executable acquisition is limited to the two declared Program Files Firefox executables and complete reported version tuples. This does not establish channel, edition, an effective supported version or runtime policy consumption; no policy version floor is inferred.",
                "Uses the existing contextual typed Registry backup and compare-before-restore pipeline, including absent Mozilla/Firefox containers. Restore does not require Firefox to remain installed.",
                "The existing browser-family Native context and container-recovery gate remains closed. Complete fake resource ports test software behavior only."]
        }, store,
        $"The stored Firefox {definition.ValueName} preference matches the requested value; effective policy consumption is not verified.",
        $"The stored Firefox {definition.ValueName} preference does not match the requested value.",
        $"The Firefox {definition.ValueName} preference was stored. Restart Firefox manually; effective policy consumption is not verified.",
        unsupportedReasonProvider: () => {
            // The reader has three outcomes. Null passes through unchanged. A non-blank string is
            // returned as the unsupported reason. An empty or whitespace-only string is treated as
            // a failed acquisition and throws, so it can never count as a reason. For example, ""
            // throws InvalidDataException, while null returns null.
            string? support = readSupport();
            if (support is not null && string.IsNullOrWhiteSpace(support))
                throw new InvalidDataException("Firefox executable and reported-version acquisition was not established.");
            return support; }, qualificationUnavailableReasonProvider: qualification);
}
