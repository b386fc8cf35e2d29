using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Apps;

/// <summary>Creates the Spotify file recipe: selected logs, caches, updater folders and locale packs.</summary>
internal static class WindowsSpotifyFileRecipeFactory
{
    /// <summary>
    /// Returned unconditionally by the native gate in Create, so the file recipe stays unavailable
    /// on this path.
    /// </summary>
    internal const string NativeQualificationPendingReason =
        "Spotify file changes are unavailable until the selected context and native recovery transport are qualified.";

    /// <summary>
    /// Returned for every forward check regardless of the cancellation token.
    /// </summary>
    internal const string ConsumerQualificationPendingReason =
        "The installed Spotify desktop and Store packages, updater, launch and language dependencies have not been qualified.";

    /// <summary>Creates the native-gated file recipe candidate.</summary>
    internal static WindowsApplicationFileRecipeTweak Create()
    {
        // The catalog entry by this id supplies the file targets shared by the native and testing
        // tweaks.
        var definition = WindowsApplicationOptimizationCatalog.FileRecipeDefinition("apps.optimize-spotify");
        return new WindowsApplicationFileRecipeTweak(
            definition,
            nativeUnavailableReason: () => NativeQualificationPendingReason,
            forwardUnavailableReason: _ => ConsumerQualificationPendingReason,
            compose: token => ComposeNative(definition, SystemClock.Instance, token));
    }

    /// <summary>Creates a candidate with deterministic native transports for tests.</summary>
    internal static WindowsApplicationFileRecipeTweak CreateForTesting(
        Func<string?> nativeUnavailableReason,
        Func<CancellationToken, string?> forwardUnavailableReason,
        Func<CancellationToken, ApplicationFileRecipeComposition> compose) =>
        new(WindowsApplicationOptimizationCatalog.FileRecipeDefinition("apps.optimize-spotify"),
            nativeUnavailableReason, forwardUnavailableReason, compose);

    /// <summary>
    /// Builds the native resource graph; the read and update transports each acquire a fresh file
    /// context per call through the same clock.
    /// </summary>
    private static ApplicationFileRecipeComposition ComposeNative(
        ApplicationOptimizationDefinition definition, IClock clock, CancellationToken token)
    {
        // Checked once before discovery, so a cancelled request opens no sessions.
        token.ThrowIfCancellationRequested();
        var discovery = ApplicationFileRecipeRootsProducer.Native(clock);
        // The initial root snapshot; discovery.Observe is also handed to the capture so roots can
        // be observed again later.
        var roots = discovery.Observe(token);
        var iniTransport = new ApplicationIniSessionResourceTransport(
            current => ApplicationNativeReadContextReader.AcquireNative(clock, current).FileContext,
            (path, current) =>
            {
                // Each open checks its own token, since sessions open later than composition under
                // a different token.
                current.ThrowIfCancellationRequested();
                return WindowsApplicationPreferenceFileSession.OpenExistingReadOnly(path);
            },
            (path, current) =>
            {
                current.ThrowIfCancellationRequested();
                return WindowsApplicationPreferenceFileSession.OpenExistingForUpdate(path);
            });
        // Quarantine read and update sessions get their own context acquirer, so each session
        // revalidates the file context itself.
        var quarantineTransport = new ApplicationQuarantineSessionResourceTransport(
            current => ApplicationNativeReadContextReader.AcquireNative(clock, current).FileContext,
            (source, destination, scope, current) => ApplicationQuarantineReadSession.OpenNativeReadOnly(
                source, destination, scope,
                current => ApplicationNativeReadContextReader.AcquireNative(clock, current).FileContext,
                clock, current),
            (source, destination, scope, current) => ApplicationQuarantineUpdateSession.OpenNativeForQualification(
                source, destination, scope,
                current => ApplicationNativeReadContextReader.AcquireNative(clock, current).FileContext,
                clock, current));
        // Attribute and directory enumeration use the real file system directly; the ini and
        // quarantine transports handle the sessions.
        var capture = new ApplicationFileRecipeCapture(
            definition, roots,
            discovery.Observe, File.GetAttributes, Directory.EnumerateFileSystemEntries,
            iniTransport, quarantineTransport);
        var observer = WindowsApplicationProcessActivityObserver.Native(clock);
        return new ApplicationFileRecipeComposition(capture, iniTransport, quarantineTransport, observer);
    }
}
