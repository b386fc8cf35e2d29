/*
 * Creates the Edge file-recipe tweak for the apps.optimize-edge catalog definition and composes
 * its native resources only on demand. Create gives the tweak fixed unavailable reasons, a compose
 * delegate that runs ComposeNative with the system clock, and a factory for a
 * WindowsApplicationOptimizationTweak passed as the legacy restore. CreateForTesting accepts all
 * of these from the caller instead. ComposeNative wires up INI, quarantine and browser-policy
 * transports and a version reader, and each of them reacquires the native read context per call.
 * CaptureSelectedEdgePolicyLevel picks the Edge policy original for a given optimization level.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using System.IO;

namespace Molds.Platform.Windows.Apps;

internal static class WindowsEdgeMixedRecipeFactory {
  /// <summary>
  /// The delegates that Create supplies return these two strings unconditionally, whatever the
  /// machine state.
  /// </summary>
  internal const string NativeQualificationPendingReason = "Edge policy and file changes are unavailable until the selected context, existing-key and file recovery transports are qualified.";
  internal const string ConsumerQualificationPendingReason = "The installed Edge browser, updater, launch and policy consumer dependencies have not been qualified.";

  internal static WindowsApplicationFileRecipeTweak Create() {
    ApplicationOptimizationDefinition definition = WindowsApplicationOptimizationCatalog.FileRecipeDefinition("apps.optimize-edge");
    // ComposeNative does not run here. It runs only when the tweak invokes the compose delegate,
    // and it uses the token the tweak passes.
    return new(definition, () => NativeQualificationPendingReason, _ => ConsumerQualificationPendingReason, token => ComposeNative(definition, SystemClock.Instance, token), () => new WindowsApplicationOptimizationTweak(definition));
  }

  internal static WindowsApplicationFileRecipeTweak CreateForTesting(Func<string> nativeUnavailableReason, Func<CancellationToken, string> forwardUnavailableReason, Func<CancellationToken, ApplicationFileRecipeComposition> compose, Func<ITweak>? legacyRestore = null) =>
    new(WindowsApplicationOptimizationCatalog.FileRecipeDefinition("apps.optimize-edge"), nativeUnavailableReason, forwardUnavailableReason, compose, legacyRestore);

  private static ApplicationFileRecipeComposition ComposeNative(ApplicationOptimizationDefinition definition, IClock clock, CancellationToken token) {
    // Cancellation is checked before any roots are observed or transports are built.
    token.ThrowIfCancellationRequested();
    ApplicationFileRecipeRootsProducer rootsProducer = ApplicationFileRecipeRootsProducer.Native(clock);
    // Roots are observed once here for the path reader below. The producer's Observe method is
    // also passed on, so the composition can observe the roots again later.
    ApplicationFileRecipeRoots roots = rootsProducer.Observe(token);
    // Every transport callback reacquires the native file context with its own token instead of
    // reusing a context captured at composition time.
    ApplicationIniSessionResourceTransport iniTransport = new(
      currentToken => ApplicationNativeReadContextReader.AcquireNative(clock, currentToken).FileContext,
      (path, currentToken) => {
        currentToken.ThrowIfCancellationRequested();
        return WindowsApplicationPreferenceFileSession.OpenExistingReadOnly(path);
      },
      (path, currentToken) => {
        currentToken.ThrowIfCancellationRequested();
        return WindowsApplicationPreferenceFileSession.OpenExistingForUpdate(path);
      });
    ApplicationQuarantineSessionResourceTransport quarantineTransport = new(
      currentToken => ApplicationNativeReadContextReader.AcquireNative(clock, currentToken).FileContext,
      (source, destination, scope, currentToken) => ApplicationQuarantineReadSession.OpenNativeReadOnly(source, destination, scope, contextToken => ApplicationNativeReadContextReader.AcquireNative(clock, contextToken).FileContext, clock, currentToken),
      (source, destination, scope, currentToken) => ApplicationQuarantineUpdateSession.OpenNativeForQualification(source, destination, scope, contextToken => ApplicationNativeReadContextReader.AcquireNative(clock, contextToken).FileContext, clock, currentToken));
    // Path patterns resolve against the roots observed above, using live file attributes and live
    // directory listings.
    ApplicationPathPatternReader pathPatternReader = new(File.GetAttributes, Directory.EnumerateFileSystemEntries, roots.Resolve);
    EdgeBrowserPolicyQualification versionReader = new(pathPatternReader, EdgeBrowserPolicyQualification.ReadReportedFileVersion);
    ApplicationBrowserPolicyResourceTransport policyTransport = new(
      (level, currentToken) => {
        currentToken.ThrowIfCancellationRequested();
        ApplicationBrowserPolicyOriginalCapture original = CaptureSelectedEdgePolicyLevel(level);
        currentToken.ThrowIfCancellationRequested();
        return original.CaptureForFiles(contextToken => ApplicationNativeReadContextReader.AcquireNative(clock, contextToken), currentToken);
      },
      WindowsExistingBrowserPolicyValueSession.OpenEdge,
      WindowsBrowserPolicyContainerSession.OpenEdge);
    // The same iniTransport and quarantineTransport instances go to both the inner definition and
    // the outer composition. The version reader reads the definition's install evidence paths each
    // time it is called.
    return new(new(definition, roots, rootsProducer.Observe, File.GetAttributes, Directory.EnumerateFileSystemEntries, iniTransport, quarantineTransport, null, null, null, level => CaptureSelectedEdgePolicyLevel(level),
      currentToken => ApplicationNativeReadContextReader.AcquireNative(clock, currentToken),
      currentToken => versionReader.Read(definition.InstallEvidencePaths, currentToken),
      CurrentEdgeAdDomainJoined), iniTransport, quarantineTransport, WindowsApplicationProcessActivityObserver.Native(clock), policyTransport);
  }

  /// <summary>
  /// The domain-join state is read fresh on every call, and a null result is returned as is.
  /// </summary>
  private static bool? CurrentEdgeAdDomainJoined() => WindowsApplicationOptimizationTweak.ReadFreshEdgeAdDomainJoined();

  private static ApplicationBrowserPolicyOriginalCapture CaptureSelectedEdgePolicyLevel(ApplicationOptimizationLevel level) {
    // Enum.IsDefined rejects integer casts outside the enum, such as
    // (ApplicationOptimizationLevel)99, so no default level is ever substituted.
    if (!Enum.IsDefined(level)) throw new InvalidDataException("The Edge policy level is invalid; no default selection was acquired.");
    // AD join state is read only above Balanced; Balanced passes null, so its capture does not
    // depend on domain membership.
    bool? adDomainJoined = level > ApplicationOptimizationLevel.Balanced ? CurrentEdgeAdDomainJoined() : null;
    return ApplicationBrowserPolicyOriginalCapture.EdgeForSelectedOriginal(level, adDomainJoined, LocalMachineRegistryPreferenceGroupStore.CreateEdgePolicyOriginalNativeBound);
  }
}
