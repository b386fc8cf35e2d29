/*
 * Builds machine-policy candidates that each store one DWORD under the Chrome policies key. Create
 * binds the native store and qualification gate, CreateForTesting swaps in injected store
 * delegates, and both hand off to CreateCore for metadata, messages and the unsupported-reason
 * check. The key path literal is repeated in Create, CreateForTesting and Targets. All three must
 * name the same key for the group store and its target to line up.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Apps;

/// <summary>Creates the reversible machine policies that allow selected Chrome preferences.</summary>
internal static class WindowsChromeBackgroundPolicyFactory
{
    /// <summary>Creates the rendering and background-running policy pair defaults.</summary>
    internal static IReadOnlyList<LocalMachineRegistryPreferenceTweak> CreateAll() =>
        [Create(ChromeBackgroundPolicy.IntensiveWakeUpThrottling), Create(ChromeBackgroundPolicy.BackgroundMode)];

    /// <summary>Creates one Chrome background policy preference.</summary>
    internal static LocalMachineRegistryPreferenceTweak Create(ChromeBackgroundPolicy policy)
    {
        // The definition supplies the value name, DWORD, decision, warning and evidence link for
        // the chosen policy.
        var definition = ChromeBackgroundPolicyDefinition.For(policy);
        // The group holds a single target, so the stored preference is one value rather than a
        // pair.
        var store = LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyNativeBound(
            Targets(definition), "SOFTWARE\\Policies\\Google\\Chrome");
        // Every policy here uses the same background support reader whichever member is created.
        // Only this native path adds the BrowserContainers qualification gate.
        return CreateCore(
            definition,
            store,
            BrowserPrivacySupport.GetChromeBackgroundUnavailableReason,
            qualification: () => NativeFamilyQualifications.BrowserContainers);
    }

    /// <summary>Creates one policy with a deterministic complete-group store.</summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        ChromeBackgroundPolicy policy,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReason)
    {
        var definition = ChromeBackgroundPolicyDefinition.For(policy);
        // Null delegates are rejected before the store is built, so the tweak never holds a
        // missing port.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        // Uses the same key path and target as production; only capture, write, empty-key removal
        // and context reading are replaced.
        var store = LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyBoundForTesting(
            Targets(definition), "SOFTWARE\\Policies\\Google\\Chrome",
            capture, write, removeEmptyKey, readContext);
        return CreateCore(definition, store, unsupportedReason);
    }

    /// <summary>
    /// Exactly one target per policy, pairing the definition's value name with its desired DWORD.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets(ChromeBackgroundPolicyDefinition definition) =>
        [new("SOFTWARE\\Policies\\Google\\Chrome", definition.ValueName, definition.DesiredDword)];

    /// <summary>
    /// The decision comes from the definition rather than a fixed value. No
    /// detectionMessageProvider is passed, unlike the memory-saver pair.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        ChromeBackgroundPolicyDefinition definition,
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> readSupport,
        Func<string?>? qualification = null)
    {
        var metadata = new TweakMetadata
        {
            Id = definition.Id,
            Name = definition.Name,
            Description =
                $"Stores the Chrome {definition.ValueName} policy preference for all users. {definition.Warning} " +
                "Close and reopen Chrome manually; MOLDS does not close it. Effective policy consumption is " +
                "not verified. Updates, tasks, services and profile files are unchanged; no performance gain is claimed.",
            Classification = TweakClassification.Privacy,
            Decision = definition.Decision,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence =
            [
                definition.EvidenceUrl,
                $"Fixed Registry64 preference: {definition.ValueName} REG_DWORD {definition.DesiredDword}, independent of apps.optimize-chrome.",
                "MOLDS selects a reported Chrome major85-or-later subset for both controls and acquires every selected executable from Program Files, " +
                    "Program Files (x86) and LocalAppData. This is not a universal minimum for BackgroundModeEnabled, which is documented from Chrome19. " +
                    "Channel, management status and effective runtime consumption are not certified.",
                "Intensive wake-up throttling concerns background renderer timers; stored Registry equality does not prove the behavior of already-running or future renderers.",
                "Uses the existing contextual typed Registry backup and compare-before-restore pipeline, including absent Google/Chrome containers. " +
                    "Restore does not require Chrome to remain installed.",
                "The existing browser-family Native context and container-recovery gate remains closed. Complete fake resource ports test software behavior only."
            ]
        };
        return new LocalMachineRegistryPreferenceTweak(
            metadata,
            store,
            compliantMessage: $"The stored Chrome {definition.ValueName} preference matches the requested value; effective browser behavior is not verified.",
            applicableMessage: $"The stored Chrome {definition.ValueName} preference does not match the requested value.",
            appliedMessage: $"The Chrome {definition.ValueName} preference was stored. Reopen Chrome manually; effective browser behavior is not verified.",
            unsupportedReasonProvider: () =>
            {
                var unavailable = readSupport();
                // A null reason means supported. Empty or whitespace text throws
                // InvalidDataException, and any other text is returned as the reason.
                if (unavailable is not null && string.IsNullOrWhiteSpace(unavailable))
                    throw new InvalidDataException("Chrome executable and reported-version acquisition was not established.");
                return unavailable;
            },
            qualificationUnavailableReasonProvider: qualification);
    }
}
