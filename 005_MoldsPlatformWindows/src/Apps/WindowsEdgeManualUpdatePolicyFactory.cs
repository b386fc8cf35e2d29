/*
 * Builds registry-preference tweaks that store the Edge Update channel-default policy in one of
 * two modes, Manual-only or Disabled. Each writes the DWORD from EdgeManualUpdatePolicyDefinition
 * under the definition's key path. The native Create path picks a mode-specific support check and
 * a browser-container qualification provider. CreateForTesting swaps in caller delegates for the
 * store and the support reason, and omits qualification. CreateCore fixes the metadata, wraps the
 * support reason, and adds a detection message that DescribeStoredValue builds from the captured
 * value, labelled through ModeLabel.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Apps;

internal static class WindowsEdgeManualUpdatePolicyFactory {
  /// <summary>
  /// Manual-only comes first, through the parameterless overload, followed by Disabled.
  /// </summary>
  internal static IReadOnlyList<LocalMachineRegistryPreferenceTweak> CreateAll() => [Create(), Create(EdgeChannelUpdateMode.Disabled)];

  /// <summary>
  /// Manual-only is the mode used when none is given.
  /// </summary>
  internal static LocalMachineRegistryPreferenceTweak Create() => Create(EdgeChannelUpdateMode.ManualOnly);

  internal static LocalMachineRegistryPreferenceTweak Create(EdgeChannelUpdateMode mode) {
    EdgeChannelUpdatePolicySelection definition = EdgeManualUpdatePolicyDefinition.For(mode);
    // ManualOnly binds the parameterless GetUnavailableReason overload as a method group, while
    // Disabled needs a lambda to pass its mode. Any other value reaching this switch throws
    // ArgumentOutOfRangeException, but the definition lookup above runs before it.
    Func<string> support = mode switch {
      EdgeChannelUpdateMode.ManualOnly => EdgeUpdatePolicySupport.GetUnavailableReason,
      EdgeChannelUpdateMode.Disabled => () => EdgeUpdatePolicySupport.GetUnavailableReason(EdgeChannelUpdateMode.Disabled),
      _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };
    // The target and the store both use definition.KeyPath, so the value written and the container
    // the store manages are on the same key.
    return CreateCore(definition, LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyNativeBound(Targets(definition), definition.KeyPath), support, () => NativeFamilyQualifications.BrowserContainers);
  }

  /// <summary>
  /// This overload defaults to Manual-only so that callers which do not pass a mode still work.
  /// </summary>
  internal static LocalMachineRegistryPreferenceTweak CreateForTesting(Func<LocalMachineRegistryPreferenceState> capture, Action<string, string, RegistryValueSnapshot> write, Action<string> removeEmptyKey, Func<LocalMachineRegistryPreferenceContext> readContext, Func<string> unsupportedReason) =>
    CreateForTesting(EdgeChannelUpdateMode.ManualOnly, capture, write, removeEmptyKey, readContext, unsupportedReason);

  /// <summary>
  /// As in Create, the definition is resolved before the delegate null checks. The supplied
  /// unsupportedReason replaces the mode-specific support check, and no qualification provider is
  /// set.
  /// </summary>
  internal static LocalMachineRegistryPreferenceTweak CreateForTesting(EdgeChannelUpdateMode mode, Func<LocalMachineRegistryPreferenceState> capture, Action<string, string, RegistryValueSnapshot> write, Action<string> removeEmptyKey, Func<LocalMachineRegistryPreferenceContext> readContext, Func<string> unsupportedReason) {
    EdgeChannelUpdatePolicySelection definition = EdgeManualUpdatePolicyDefinition.For(mode);
    ArgumentNullException.ThrowIfNull(capture);
    ArgumentNullException.ThrowIfNull(write);
    ArgumentNullException.ThrowIfNull(removeEmptyKey);
    ArgumentNullException.ThrowIfNull(readContext);
    ArgumentNullException.ThrowIfNull(unsupportedReason);
    return CreateCore(definition, LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyBoundForTesting(Targets(definition), definition.KeyPath, capture, write, removeEmptyKey, readContext), unsupportedReason);
  }

  private static LocalMachineRegistryPreferenceTarget[] Targets(EdgeChannelUpdatePolicySelection definition) => [
    new(definition.KeyPath, definition.ValueName, definition.DesiredDword)
  ];

  /// <summary>
  /// The fourth evidence line depends on the mode: Disabled gets the narrower updater note, and any
  /// other mode gets the Manual-only note. The description and messages call ModeLabel, so an
  /// unlisted mode throws while the tweak is being built.
  /// </summary>
  private static LocalMachineRegistryPreferenceTweak CreateCore(EdgeChannelUpdatePolicySelection definition, LocalMachineRegistryPreferenceGroupStore store, Func<string> readSupport, Func<string>? qualification = null) => new(new() {
    Id = definition.Id,
    Name = definition.Name,
    Description = $"Stores the Edge Update channel-default {ModeLabel(definition.Mode)} policy for all users. {definition.Warning} Effective update delivery is not verified. Reopen Edge manually; MOLDS does not close browsers or run the updater. No service, scheduled task, profile or updater file is changed, and no performance gain is claimed.",
    Classification = TweakClassification.AdvancedRecovery, Decision = ProductDecision.Advanced, Reversibility = Reversibility.Simple, RequiresRestart = false,
    Evidence = [
      definition.EvidenceUrl,
      $"Fixed Registry64 preference: SOFTWARE\\Policies\\Microsoft\\EdgeUpdate / UpdateDefault REG_DWORD {definition.DesiredDword}. This is the explicit {ModeLabel(definition.Mode)} request, not an automatic mode change.",
      $"Requires acquired AD-joined state, an Edge executable in either declared Program Files location, and complete reported versions at least {definition.MinimumUpdaterVersion} for every present edgeupdate/edgeupdatem service executable. No browser-version floor, signature, channel or immutable-file identity is inferred.",
      definition.Mode == EdgeChannelUpdateMode.Disabled ? "MOLDS chooses the narrower reported-updater subset 1.3.171.39-or-later for UpdateDefault0 because retained official counterevidence records older coupling to WebView2. This is not a universal policy minimum or proof of WebView2 isolation. See retained edge-update-reference-historical1290 and apps-edge-individual-20261011 adjudication." : "The existing Manual-only2 updater floor1.2.145.5 is unchanged. It does not establish effective manual update availability.",
      "This stores a channel-default preference; per-channel overrides, effective consumption and a working manual update route are not verified. Delayed security fixes are a maintenance tradeoff, not a performance result.",
      "Uses the existing schema2 contextual typed originals and parent/leaf ownership pipeline. Restore does not require Edge, its updater or AD membership to remain present.",
      "The existing browser-family Native context and container-recovery qualification gate remains closed. Fully substituted resource ports establish software behavior only.",
    ]
  }, store, $"The stored Edge Update channel-default preference matches {ModeLabel(definition.Mode)}; effective updater behavior is not verified.", $"The stored Edge Update channel-default preference does not match {ModeLabel(definition.Mode)}.", $"The Edge Update channel-default {ModeLabel(definition.Mode)} preference was stored. Update delivery and effective updater behavior are not verified.", unsupportedReasonProvider: () => {
    string? result = readSupport();
    // This is the same vetting as the other policy factories. Null is passed on, blank text throws
    // InvalidDataException, and any other text becomes the unavailable reason.
    if (result is not null && string.IsNullOrWhiteSpace(result)) throw new InvalidDataException("Edge Update installation and management support was not acquired completely.");
    return result;
  }, detectionMessageProvider: (state, desired) => DescribeStoredValue(definition, state, desired), qualificationUnavailableReasonProvider: qualification);

  /// <summary>
  /// Only the two supported modes map to display text. Any other value throws instead of falling
  /// back to a generic label.
  /// </summary>
  private static string ModeLabel(EdgeChannelUpdateMode mode) => mode switch {
    EdgeChannelUpdateMode.ManualOnly => "Manual-only",
    EdgeChannelUpdateMode.Disabled => "Disabled",
    _ => throw new ArgumentOutOfRangeException(nameof(mode))
  };

  /// <summary>
  /// Single needs exactly one key matching KeyPath and, within it, exactly one value matching
  /// ValueName, both compared case-insensitively. Zero or duplicate matches throw
  /// InvalidOperationException instead of producing a message.
  /// </summary>
  private static string DescribeStoredValue(EdgeChannelUpdatePolicySelection definition, LocalMachineRegistryPreferenceState state, bool desired) {
    RegistryValueSnapshot snapshot = state.Keys.Single(key => string.Equals(key.KeyPath, definition.KeyPath, StringComparison.OrdinalIgnoreCase)).Values.Single(value => string.Equals(value.ValueName, definition.ValueName, StringComparison.OrdinalIgnoreCase)).Snapshot;
    // A number is read only when the value exists as REG_DWORD. A present value of any other kind
    // yields null here.
    int? stored = snapshot.Existed && snapshot.Kind == Microsoft.Win32.RegistryValueKind.DWord ? snapshot.Value?.DWordValue : null;
    // The label reflects only what is stored, not the selected mode. DWORD 2 gives Manual-only and
    // 0 gives Disabled. Anything else that is present, such as DWORD 1 or a string value, gives
    // custom value, and a missing value gives selected value absent. The desired flag picks the
    // match sentence on its own, so a stored 2 with desired false reads Manual-only followed by
    // does not match.
    string label = snapshot.Existed ? stored == 2 ? "Manual-only" : stored == 0 ? "Disabled" : "custom value" : "selected value absent";
    return $"Current stored Edge Update channel-default policy: {label}. Selected request: {ModeLabel(definition.Mode)}. "
      + (desired ? "The selected request matches the stored value. " : "The selected request does not match the stored value. ")
      + "Effective update delivery and restore ownership are not established by this observation.";
  }
}
