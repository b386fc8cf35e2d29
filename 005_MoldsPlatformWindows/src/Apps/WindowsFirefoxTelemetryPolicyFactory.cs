/*
 * Builds one registry-preference tweak that sets the Firefox DisableTelemetry policy to DWORD 1
 * under SOFTWARE\Policies\Mozilla\Firefox for all users. Create binds a native browser-policy
 * store, the native eligibility check and a browser-container qualification provider.
 * CreateForTesting substitutes caller delegates for the store and the eligibility check, and
 * leaves qualification null. CreateCore fixes the id, metadata and status messages, and adds the
 * wrapper that vets the eligibility reason.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Apps;

internal static class WindowsFirefoxTelemetryPolicyFactory {
  /// <summary>
  /// The key path literal matches the one in Targets. Eligibility is read through the wrapper in
  /// CreateCore only when the tweak asks for its unsupported reason.
  /// </summary>
  internal static LocalMachineRegistryPreferenceTweak Create() => CreateCore(LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyNativeBound(Targets(), "SOFTWARE\\Policies\\Mozilla\\Firefox"), FirefoxTelemetryPolicyEligibility.ReadNativeUnavailableReason, () => NativeFamilyQualifications.BrowserContainers);

  /// <summary>
  /// Every delegate is null-checked before the store is built, so a missing delegate fails here
  /// rather than on first use.
  /// </summary>
  internal static LocalMachineRegistryPreferenceTweak CreateForTesting(Func<LocalMachineRegistryPreferenceState> capture, Action<string, string, RegistryValueSnapshot> write, Action<string> removeEmptyKey, Func<LocalMachineRegistryPreferenceContext> readContext, Func<string> unsupportedReason) {
    ArgumentNullException.ThrowIfNull(capture);
    ArgumentNullException.ThrowIfNull(write);
    ArgumentNullException.ThrowIfNull(removeEmptyKey);
    ArgumentNullException.ThrowIfNull(readContext);
    ArgumentNullException.ThrowIfNull(unsupportedReason);
    return CreateCore(LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyBoundForTesting(Targets(), "SOFTWARE\\Policies\\Mozilla\\Firefox", capture, write, removeEmptyKey, readContext), unsupportedReason);
  }

  /// <summary>
  /// This single target, DisableTelemetry with desired DWORD 1, is the only value handed to the
  /// store.
  /// </summary>
  private static LocalMachineRegistryPreferenceTarget[] Targets() => [
    new("SOFTWARE\\Policies\\Mozilla\\Firefox", "DisableTelemetry", 1)
  ];

  /// <summary>
  /// The id is a literal, so Create and CreateForTesting both produce tweaks with the same id.
  /// </summary>
  private static LocalMachineRegistryPreferenceTweak CreateCore(LocalMachineRegistryPreferenceGroupStore store, Func<string> readSupport, Func<string>? qualification = null) => new(new() {
    Id = "apps.firefox.disable-telemetry-policy",
    Name = "Disable Firefox telemetry (policy only)",
    Description = "Sets the Firefox telemetry policy for all users. Restart Firefox to consume the change; MOLDS does not close it. Mozilla advises against disabling telemetry. Updates, tasks, services and profile files are unchanged; browser behavior and performance gains are not verified.",
    Classification = TweakClassification.AdvancedRecovery, Decision = ProductDecision.Core, Reversibility = Reversibility.Simple, RequiresRestart = false,
    Evidence = [
      "https://firefox-admin-docs.mozilla.org/reference/policies/disabletelemetry/",
      "Supported subset: reported Firefox major version 83 or later from the two declared Program Files executables. This includes the documented additional local telemetry-storage restriction; no earlier ESR/channel support is inferred.",
      "Optional privacy preference. Registry64 DisableTelemetry REG_DWORD 1 is selected independently of apps.optimize-firefox. No FPS, latency, signer, effective telemetry or runtime policy-consumption claim is made.",
      "Uses the existing contextual typed Registry backup and compare-before-restore pipeline, including absent Mozilla/Firefox containers. Restore does not require Firefox to remain installed.",
      "The existing browser-family Native context and container-recovery gate remains closed. Software tests with all resource ports replaced do not qualify that transport.",
    ]
  }, store, "The Firefox telemetry policy is configured disabled; runtime consumption is not verified.", "The Firefox telemetry policy is not configured disabled.", "The Firefox telemetry policy was configured disabled. Restart Firefox; runtime consumption is not verified.", unsupportedReasonProvider: () => {
    string? result = readSupport();
    // A null reason passes through. Empty or whitespace text throws InvalidDataException, and any
    // other text is returned as the unavailable reason.
    if (result is not null && string.IsNullOrWhiteSpace(result)) throw new InvalidDataException("Firefox telemetry policy eligibility was not established.");
    return result;
  }, qualificationUnavailableReasonProvider: qualification);
}
