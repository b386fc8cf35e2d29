/*
 * Produces registry-preference tweaks for two Edge policies. Each one targets a single value under
 * SOFTWARE\Policies\Microsoft\Edge, with the value name and DWORD taken from
 * EdgeBackgroundPolicyDefinition. Create and CreateForTesting differ only in the store and
 * providers they pass to CreateCore. The native path binds a native browser-policy store and a
 * qualification provider returning NativeFamilyQualifications.BrowserContainers. The testing path
 * wires in caller-supplied capture, write, key-removal and context delegates, and leaves
 * qualification at its null default. CreateCore fixes the metadata, the three status messages and
 * a wrapper that vets the support reason.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Builds the two Edge background tweaks, background mode and Startup Boost, each writing a single
/// machine-wide REG_DWORD under the Edge policy key.
/// </summary>
internal static class WindowsEdgeBackgroundPolicyFactory {
  /// <summary>
  /// The list is built in a fixed order, background mode first and Startup Boost second, and each
  /// entry goes through Create separately.
  /// </summary>
  internal static IReadOnlyList<LocalMachineRegistryPreferenceTweak> CreateAll() => [Create(EdgeBackgroundPolicy.BackgroundMode), Create(EdgeBackgroundPolicy.StartupBoost)];

  internal static LocalMachineRegistryPreferenceTweak Create(EdgeBackgroundPolicy policy) {
    EdgeBackgroundPolicyDefinition definition = EdgeBackgroundPolicyDefinition.For(policy);
    // The store gets the same key path literal as Targets. GetEdgeBackgroundUnavailableReason is
    // not called here; the wrapper in CreateCore invokes it only when the tweak asks for its
    // unsupported reason.
    return CreateCore(definition, LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyNativeBound(Targets(definition), "SOFTWARE\\Policies\\Microsoft\\Edge"), BrowserPrivacySupport.GetEdgeBackgroundUnavailableReason, () => NativeFamilyQualifications.BrowserContainers);
  }

  /// <summary>
  /// The definition is looked up before the delegates are null-checked, so that lookup runs first.
  /// No qualification provider is passed, so the resulting tweak gets CreateCore's null default.
  /// </summary>
  internal static LocalMachineRegistryPreferenceTweak CreateForTesting(EdgeBackgroundPolicy policy, Func<LocalMachineRegistryPreferenceState> capture, Action<string, string, RegistryValueSnapshot> write, Action<string> removeEmptyKey, Func<LocalMachineRegistryPreferenceContext> readContext, Func<string> unsupportedReason) {
    EdgeBackgroundPolicyDefinition definition = EdgeBackgroundPolicyDefinition.For(policy);
    ArgumentNullException.ThrowIfNull(capture);
    ArgumentNullException.ThrowIfNull(write);
    ArgumentNullException.ThrowIfNull(removeEmptyKey);
    ArgumentNullException.ThrowIfNull(readContext);
    ArgumentNullException.ThrowIfNull(unsupportedReason);
    return CreateCore(definition, LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyBoundForTesting(Targets(definition), "SOFTWARE\\Policies\\Microsoft\\Edge", capture, write, removeEmptyKey, readContext), unsupportedReason);
  }

  /// <summary>
  /// There is exactly one target: this value name under the Edge policy key, with the definition's
  /// desired DWORD.
  /// </summary>
  private static LocalMachineRegistryPreferenceTarget[] Targets(EdgeBackgroundPolicyDefinition definition) => [
    new("SOFTWARE\\Policies\\Microsoft\\Edge", definition.ValueName, definition.DesiredDword),
  ];

  /// <summary>
  /// The description and evidence text come from the definition's ValueName, Warning, DesiredDword
  /// and EvidenceUrl. The three strings after store are, in order, the matching, non-matching and
  /// stored messages.
  /// </summary>
  private static LocalMachineRegistryPreferenceTweak CreateCore(EdgeBackgroundPolicyDefinition definition, LocalMachineRegistryPreferenceGroupStore store, Func<string> readSupport, Func<string>? qualification = null) => new(new() {
    Id = definition.Id,
    Name = definition.Name,
    Description = $"Stores the Edge {definition.ValueName} policy preference for all users. {definition.Warning} Close and reopen Edge manually; MOLDS does not close it. Effective policy consumption is not verified. Updater, crash reports, energy settings and profile files are unchanged; no performance gain is claimed.",
    Classification = TweakClassification.AdvancedRecovery, Decision = ProductDecision.Core, Reversibility = Reversibility.Simple, RequiresRestart = false,
    Evidence = [
      definition.EvidenceUrl,
      $"Fixed Registry64 preference: {definition.ValueName} REG_DWORD {definition.DesiredDword}, independent of apps.optimize-edge.",
      "Optional stored preference. MOLDS selects the existing reported Edge major88-or-later subset for both controls and acquires every executable from the two declared Program Files locations. This is not a universal minimum for BackgroundModeEnabled or proof of effective browser policy consumption.",
      "Uses the existing contextual typed Registry backup and compare-before-restore pipeline, including absent Microsoft/Edge containers. Restore does not require Edge to remain installed.",
      "The existing browser-family Native context and container-recovery gate remains closed. Complete fake resource ports test software behavior only.",
    ],
  }, store, $"The stored Edge {definition.ValueName} preference matches the requested value; effective browser behavior is not verified.", $"The stored Edge {definition.ValueName} preference does not match the requested value.", $"The Edge {definition.ValueName} preference was stored. Reopen Edge manually; effective browser behavior is not verified.", unsupportedReasonProvider: () => {
    string? result = readSupport();
    // A null reason passes through unchanged. A non-null reason that is empty or whitespace counts
    // as a failed acquisition and throws InvalidDataException instead of being reported. Any other
    // text is returned as the reason, so "   " throws while "Edge not found" is returned.
    if (result is not null && string.IsNullOrWhiteSpace(result)) throw new InvalidDataException("Edge executable and reported-version acquisition was not established.");
    return result;
  }, qualificationUnavailableReasonProvider: qualification);
}
