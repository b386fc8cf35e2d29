/*
 * Builds the registry-backed browser memory-saver candidates. Each candidate combines a preset
 * definition, a two-value group store under the definition's key path, a support reader and
 * generated text into one LocalMachineRegistryPreferenceTweak. Create and CreateForTesting differ
 * only in how the store reaches the registry and whether a qualification gate is attached, and
 * both finish in CreateCore. Targets fixes which values the store captures. DescribeStoredPair
 * later reads those same two values back out of a captured state, so both must agree on the key
 * path and value names.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Apps;

/// <summary>Creates all managed-browser Native candidates.</summary>
internal static class WindowsBrowserBalancedMemoryPolicyFactory
{
    /// <summary>Creates the Chrome, Edge and Brave high-efficiency policies.</summary>
    internal static IReadOnlyList<LocalMachineRegistryPreferenceTweak> CreateAll() =>
        [
            Create(BrowserBalancedMemoryPolicy.Chrome),
            Create(BrowserBalancedMemoryPolicy.Edge),
            Create(BrowserBalancedMemoryPolicy.Brave),
            Create(BrowserBalancedMemoryPolicy.Chrome, BrowserMemoryPreset.Maximum),
            Create(BrowserBalancedMemoryPolicy.Edge, BrowserMemoryPreset.Maximum),
            Create(BrowserBalancedMemoryPolicy.Brave, BrowserMemoryPreset.Maximum)
        ];

    /// <summary>Creates one browser high-efficiency policy candidate.</summary>
    internal static LocalMachineRegistryPreferenceTweak Create(BrowserBalancedMemoryPolicy policy) =>
        Create(policy, BrowserMemoryPreset.Balanced);

    /// <summary>Creates one browser high-efficiency policy candidate for a selected preset.</summary>
    internal static LocalMachineRegistryPreferenceTweak Create(BrowserBalancedMemoryPolicy policy, BrowserMemoryPreset preset)
    {
        // The definition supplies the key path, value names, DWORDs and text that everything below
        // reads. The preset chooses between the Balanced and Maximum pair for the same browser.
        var definition = BrowserBalancedMemoryPolicyDefinition.For(policy, preset);
        // Each browser member maps to its own unavailable-reason reader, and any other enum value
        // throws ArgumentOutOfRangeException, so a new member needs a branch here. The reader is
        // only captured as a delegate, so it runs whenever the tweak asks for its unsupported
        // reason, not at creation.
        Func<string?> readSupport = policy switch
        {
            BrowserBalancedMemoryPolicy.Chrome => BrowserPrivacySupport.GetChromeBalancedMemoryUnavailableReason,
            BrowserBalancedMemoryPolicy.Edge => BrowserPrivacySupport.GetEdgeBalancedEfficiencyUnavailableReason,
            BrowserBalancedMemoryPolicy.Brave => BrowserPrivacySupport.GetBraveUnavailableReason,
            _ => throw new ArgumentOutOfRangeException(nameof(policy))
        };
        // The native-bound store treats the enable and mode targets under one key path as a single
        // group.
        var store = LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyNativeBound(
            Targets(definition), definition.KeyPath);
        // Only this production path attaches the BrowserContainers qualification gate; the test
        // overloads pass none.
        return CreateCore(definition, store, readSupport,
            qualification: () => NativeFamilyQualifications.BrowserContainers);
    }

    /// <summary>Creates one candidate with a deterministic complete-group store.</summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        BrowserBalancedMemoryPolicy policy,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReason) =>
        CreateForTesting(
            policy, BrowserMemoryPreset.Balanced, capture, write, removeEmptyKey,
            readContext, unsupportedReason);

    /// <summary>Creates one candidate and its pair for a selected family and preset.</summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        BrowserBalancedMemoryPolicy policy,
        BrowserMemoryPreset preset,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReason)
    {
        var definition = BrowserBalancedMemoryPolicyDefinition.For(policy, preset);
        // Each injected delegate is rejected when null up front, rather than failing later when
        // the store or tweak first calls it.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        // Uses the same targets and key path as the native store, with capture, write, empty-key
        // removal and context reading replaced by the supplied delegates.
        var store = LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyBoundForTesting(
            Targets(definition), definition.KeyPath, capture, write, removeEmptyKey, readContext);
        // The supplied unsupportedReason goes through the same whitespace check in CreateCore as
        // the production readers.
        return CreateCore(definition, store, unsupportedReason);
    }

    /// <summary>
    /// The order is enable, then mode, and each target pairs a value name with the DWORD requested
    /// for it by the chosen preset.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets(
        BrowserBalancedMemoryPolicyDefinition definition) =>
        [
            new(definition.KeyPath, definition.EnableValueName, definition.EnableDword),
            new(definition.KeyPath, definition.ModeValueName, definition.ModeDword)
        ];

    /// <summary>
    /// Turns a definition and store into a tweak with a fixed Privacy classification, a Core
    /// decision and Simple reversibility, plus messages built from the browser name and preset.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        BrowserBalancedMemoryPolicyDefinition definition,
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> readSupport,
        Func<string?>? qualification = null)
    {
        // The fourth evidence entry is chosen by whether SupportedMajorFloor has a value, and the
        // fifth by whether the id is one of the two Brave ids.
        var metadata = new TweakMetadata
        {
            Id = definition.Id,
            Name = definition.Name,
            Description =
                $"Stores the {definition.BrowserName} {definition.Preset} policy pair for all users. {definition.Warning} " +
                $"Close and reopen {definition.BrowserName} manually; MOLDS does not close it. Effective policy consumption is " +
                "not verified. Updates, tasks, services and profile files are unchanged; no performance gain is claimed.",
            Classification = TweakClassification.Privacy,
            Decision = ProductDecision.Core,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence =
            [
                definition.EnableEvidenceUrl,
                definition.ModeEvidenceUrl,
                $"Fixed Registry64 pair: {definition.EnableValueName} REG_DWORD {definition.EnableDword} and " +
                $"{definition.ModeValueName} REG_DWORD {definition.ModeDword}. Each selected value retains its own typed or absent original.",
                definition.SupportedMajorFloor is { } major
                    ? $"MOLDS selects a reported {definition.BrowserName} major{major}-or-later subset for this pair and acquires every executable " +
                      $"in its declared locations. Reported version scope does not certify policy consumption, channel, management status or runtime savings."
                    : "Brave uses the existing complete selection of executables in Program Files, Program Files (x86) and the current-user application location. " +
                      "No Brave minimum, Chromium-version mapping, channel, policy consumption or runtime savings are inferred.",
                definition.Id is "apps.brave.balanced-memory-saver-policy" or "apps.brave.maximum-memory-saver-policy"
                    ? $"The retained official Brave.admx acquired in source manifest {BrowserBalancedMemoryPolicyDefinition.BraveAdmxSourceManifestArtifactId} " +
                      $"contains the exact HighEfficiencyModeEnabled and {definition.Preset} MemorySaverModeSavings entries checked in observations " +
                      $"{BrowserBalancedMemoryPolicyDefinition.BraveAdmxEnableObservationId} and {BrowserBalancedMemoryPolicyDefinition.BraveAdmxModeObservationId}. " +
                      "This is source evidence, not installed-consumer qualification."
                    : $"The selected enable and {definition.Preset} mode values follow their retained policy definitions; effective consumption remains separate.",
                "The mode value depends on its enable policy. Both selected values are stored and verified together; external policy precedence, site " +
                    "exceptions and running browser behavior remain separate.",
                "Uses the existing contextual Registry backup and compare-before-restore pipeline, including absent browser containers. " +
                    "Restore does not require the browser to remain installed.",
                "The existing browser-family Native context and container-recovery gate remains closed. Complete fake resource ports test software behavior only."
            ]
        };
        // The detection text is delegated to DescribeStoredPair with the captured state and the
        // tweak's match flag.
        return new LocalMachineRegistryPreferenceTweak(
            metadata,
            store,
            compliantMessage: $"The stored {definition.BrowserName} {definition.Preset} policy pair matches the requested values; effective browser behavior is not verified.",
            applicableMessage: $"The stored {definition.BrowserName} {definition.Preset} policy pair does not match the requested values.",
            appliedMessage: $"The {definition.BrowserName} {definition.Preset} policy pair was stored. Reopen the browser manually; effective browser behavior is not verified.",
            unsupportedReasonProvider: () =>
            {
                var unavailable = readSupport();
                // A null reason means supported and is passed through. A non-null reason that is
                // empty or whitespace throws InvalidDataException instead of being reported as a
                // blank reason, and any other text is returned unchanged.
                if (unavailable is not null && string.IsNullOrWhiteSpace(unavailable))
                    throw new InvalidDataException("Browser executable and reported-version acquisition was not established.");
                return unavailable;
            },
            detectionMessageProvider: (state, desired) => DescribeStoredPair(definition, state, desired),
            qualificationUnavailableReasonProvider: qualification);
    }

    /// <summary>
    /// Names the stored pair as Balanced, Maximum, custom, partial or absent from a captured state,
    /// then states whether the request matched.
    /// </summary>
    private static string DescribeStoredPair(
        BrowserBalancedMemoryPolicyDefinition definition,
        LocalMachineRegistryPreferenceState state,
        bool desired)
    {
        // Single requires exactly one captured key matching the key path, ignoring case. A missing
        // or duplicated entry throws InvalidOperationException, so the state must come from a
        // store built with these targets.
        var values = state.Keys.Single(key => string.Equals(
                key.KeyPath, definition.KeyPath, StringComparison.OrdinalIgnoreCase)).Values;
        // The same exactly-one rule applies to each value name, so both entries must be in the
        // state even when the registry value itself is absent.
        var enable = values.Single(value => string.Equals(
                value.ValueName, definition.EnableValueName, StringComparison.OrdinalIgnoreCase)).Snapshot;
        var mode = values.Single(value => string.Equals(
                value.ValueName, definition.ModeValueName, StringComparison.OrdinalIgnoreCase)).Snapshot;
        // A value counts numerically only if it existed and is a DWORD. A same-named value of
        // another kind yields null and falls to "custom pair".
        var enableValue = enable.Existed && enable.Kind == RegistryValueKind.DWord
            ? enable.Value?.DWordValue : null;
        var modeValue = mode.Existed && mode.Kind == RegistryValueKind.DWord
            ? mode.Value?.DWordValue : null;
        // Edge's MemorySaverModeSavings uses Balanced=4 and Maximum=5. Chrome and
        // Brave use Balanced=1 and Maximum=2. The selected values never overlap.
        var edgeModeScheme = definition.KeyPath == "SOFTWARE\\Policies\\Microsoft\\Edge";
        // Outside the Edge key, enable 1 with mode 2 gives "Maximum". On the Edge key, enable 1
        // with mode 4 gives "Balanced", while that same pair elsewhere is "custom pair". If enable
        // exists but mode is absent, the result is "partial pair".
        var currentPreset = enable.Existed && mode.Existed
            ? enableValue == 1 && modeValue == (edgeModeScheme ? 4 : 1)
                ? "Balanced"
                : enableValue == 1 && modeValue == (edgeModeScheme ? 5 : 2)
                    ? "Maximum"
                    : "custom pair"
            : enable.Existed || mode.Existed ? "partial pair" : "both selected values absent";
        // The desired flag is only echoed as text. The label can read Balanced while a Maximum
        // request reports no match.
        return $"Current stored {definition.BrowserName} policy pair: {currentPreset}. Selected request: {definition.Preset}. " +
               (desired ? "The selected request matches the stored pair. " : "The selected request does not match the stored pair. ") +
               "Effective browser behavior and restore ownership are not established by this observation.";
    }
}
