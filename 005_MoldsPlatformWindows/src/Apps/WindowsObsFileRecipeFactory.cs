using System.Diagnostics;
using Molds.Application.Presentation;
using Molds.Core.Contracts;

namespace Molds.Platform.Windows.Apps;

internal static class WindowsObsFileRecipeFactory
{
    /// <summary>
    /// Shown to callers while production composition stays unavailable; Create always returns this
    /// as the native unavailable reason.
    /// </summary>
    internal const string NativeQualificationPendingReason = "OBS file changes are unavailable until the selected context and native recovery transport are qualified.";
    /// <summary>
    /// Returned for every forward availability query from Create, whatever token is passed.
    /// </summary>
    internal const string ConsumerQualificationPendingReason = "The installed OBS consumer, launch mode and locale dependencies have not been qualified.";

    /// <summary>
    /// Builds the production tweak. Both unavailable reasons are fixed strings, so only
    /// ComposeNative is deferred until the tweak asks for it with a token.
    /// </summary>
    internal static WindowsApplicationFileRecipeTweak Create()
    {
        var definition = WindowsApplicationOptimizationCatalog
            .FileRecipeDefinition("apps.optimize-obs");
        return new WindowsApplicationFileRecipeTweak(
            definition,
            () => NativeQualificationPendingReason,
            _ => ConsumerQualificationPendingReason,
            token => ComposeNative(definition, SystemClock.Instance, token));
    }

    // A disposable-directory test fixture supplies this final observation adapter
    // only. Production composition remains unavailable above until native
    // evidence has qualified the complete selected context transport boundary.
    internal static WindowsApplicationFileRecipeTweak CreateForTesting(
        Func<string?> nativeUnavailableReason,
        Func<CancellationToken, string?> forwardUnavailableReason,
        Func<CancellationToken, ApplicationFileRecipeComposition?> compose)
        => new(
            WindowsApplicationOptimizationCatalog.FileRecipeDefinition("apps.optimize-obs"),
            nativeUnavailableReason,
            forwardUnavailableReason,
            compose);

    /// <summary>
    /// Wires the automatic producer's Observe into the configured selection so both share the same
    /// roots, transport, attribute and enumeration delegates. The module observer is optional and
    /// null when omitted.
    /// </summary>
    internal static ObsConfiguredLocaleSelection CreateLocaleSelection(
        ApplicationFileRecipeRoots roots,
        Func<CancellationToken, ApplicationFileRecipeRoots> currentRoots,
        IApplicationIniFileResourceTransport files,
        Func<string, FileAttributes> attributes,
        Func<string, IEnumerable<string>> enumerate,
        Func<CancellationToken, PreferredUiLanguageObservation> preferences,
        Func<string, CancellationToken, ObsModuleLocaleObservation>? module = null)
    {
        var producer = new ObsAutomaticLocaleProducer(
            roots, currentRoots, files, attributes, enumerate, preferences);
        return new ObsConfiguredLocaleSelection(
            roots,
            ObsLocaleConfigurationLayout.UserConfiguration,
            files,
            attributes,
            enumerate,
            producer.Observe,
            module);
    }

    /// <summary>
    /// Builds a read-only review over the native context. Any attempt to open a file for update
    /// throws NotSupportedException instead of writing.
    /// </summary>
    internal static ObsConfigurationReviewObservation ObserveNativeConfigurationReview(
        bool includeLocaleRequirements,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var clock = SystemClock.Instance;
        // Reacquires the native read context on every call, so each session open and consumer
        // check sees the context as it is now, not as it was when roots were first observed.
        ApplicationIniFileContext AcquireCurrentRoots(CancellationToken current)
            => ApplicationNativeReadContextReader.AcquireNative(
                clock, current).FileContext;

        var rootsProducer = ApplicationFileRecipeRootsProducer.Native(clock);
        var roots = rootsProducer.Observe(token);
        // Review is an observation path. It deliberately cannot open either a
        // quarantine destination or a file update transport.
        var files = new ApplicationIniSessionResourceTransport(
            context: AcquireCurrentRoots,
            openRead: (path, current) =>
            {
                current.ThrowIfCancellationRequested();
                return WindowsApplicationPreferenceFileSession.OpenExistingReadOnly(path);
            },
            openUpdate: (_, _) => throw new NotSupportedException(
                "Configuration review has no file update capability."));
        var standard = new ObsStandardProfileSelection(
            roots,
            File.GetAttributes,
            Directory.EnumerateFileSystemEntries,
            (path, current) =>
            {
                current.ThrowIfCancellationRequested();
                // Version data is read between two cancellation checks because the lookup can
                // block on file I/O.
                var info = FileVersionInfo.GetVersionInfo(path);
                current.ThrowIfCancellationRequested();
                // A binary without a file version string yields null instead of a zeroed Version.
                return info.FileVersion is null
                    ? null
                    : new Version(
                        info.FileMajorPart,
                        info.FileMinorPart,
                        info.FileBuildPart,
                        info.FilePrivatePart);
            },
            ObsReviewedConsumerSelection.Native(roots, AcquireCurrentRoots));
        var preferences = WindowsPreferredUiLanguageReader.Native(AcquireCurrentRoots);
        var module = ObsReviewedModuleLocaleSelection.Native(roots, AcquireCurrentRoots);
        // Uses the same factory as ComposeNative, so review and execution build locale evidence in
        // the same way.
        var locales = CreateLocaleSelection(
            roots,
            rootsProducer.Observe,
            files,
            File.GetAttributes,
            Directory.EnumerateFileSystemEntries,
            preferences.Acquire,
            module.Observe);
        return ObserveConfigurationReview(
            roots,
            rootsProducer.Observe,
            standard,
            locales,
            File.GetAttributes,
            Directory.EnumerateFileSystemEntries,
            includeLocaleRequirements,
            token);
    }

    /// <summary>
    /// Performs the complete review against injected delegates so tests can supply their own roots,
    /// selection and file system. Every dependency except the flag and token must be non-null.
    /// </summary>
    internal static ObsConfigurationReviewObservation ObserveConfigurationReview(
        ApplicationFileRecipeRoots roots,
        Func<CancellationToken, ApplicationFileRecipeRoots> currentRoots,
        ObsStandardProfileSelection selection,
        ObsConfiguredLocaleSelection locales,
        Func<string, FileAttributes> attributes,
        Func<string, IEnumerable<string>> enumerate,
        bool includeLocaleRequirements,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(currentRoots);
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(locales);
        ArgumentNullException.ThrowIfNull(attributes);
        ArgumentNullException.ThrowIfNull(enumerate);
        // Throws if roots cannot be reacquired or their scope differs from the roots captured at
        // entry. Cancellation is checked on both sides of the acquisition.
        void CheckRoots()
        {
            token.ThrowIfCancellationRequested();
            var current = currentRoots(token) ??
                          throw new InvalidDataException(
                              "OBS review roots were not acquired.");
            if (!roots.SameScope(current))
                throw new InvalidDataException(
                    "OBS review context or roots changed during acquisition.");
            token.ThrowIfCancellationRequested();
        }

        CheckRoots();
        var selected = selection.Observe(token);
        ObsStandardProfileSelection.Validate(selected);
        // Rejects a selection that came from another context, scope digest or configuration
        // directory, or that lacks a user-configuration consumer, so later steps never mix
        // sources.
        if (selected.Context != roots.Context ||
            selected.RootsDigest != roots.ScopeDigest ||
            selected.ConfigurationDirectory !=
                roots.Resolve(@"%APPDATA%\obs-studio") ||
            selected.ReviewedConsumer is null ||
            selected.ReviewedConsumer.Layout !=
                ObsLocaleConfigurationLayout.UserConfiguration)
            throw new InvalidDataException(
                "The selected standard OBS consumer and configuration were not " +
                "acquired together.");
        var localeReviewState = ObsConfigurationLocaleReviewState.NotRequested;
        var localeDirectoryCount = 0;
        if (includeLocaleRequirements)
        {
            // The advertised reset contract compares this review against the
            // executor's complete fresh localisation observation. Review must
            // therefore evaluate structural-copy and asset locale preservation
            // too. It still owns no destination, journal or file update.
            var paths = new ApplicationPathPatternReader(
                attributes,
                enumerate,
                roots.Resolve);
            var definition =
                WindowsApplicationOptimizationCatalog.FileRecipeDefinition(
                    "apps.optimize-obs");
            // Ordinal set removes duplicate paths when several targets expand to the same file.
            // The bound counts distinct resources, so the 1025th distinct one fails.
            var selectedResources = new HashSet<string>(StringComparer.Ordinal);
            foreach (var target in definition.QuarantineTargets.Where(
                         target => target.PreserveEnglishLocale))
            {
                token.ThrowIfCancellationRequested();
                foreach (var resource in paths.Expand(
                             target.PathPattern, token))
                {
                    if (!paths.IsFile(resource))
                        throw new InvalidDataException(
                            "The selected OBS locale resource is not a regular file.");
                    selectedResources.Add(resource);
                    if (selectedResources.Count > 1024)
                        throw new InvalidDataException(
                            "OBS locale review exceeds its complete selection bound.");
                }
            }
            // Set to no files observed before evaluation. If no preserved locale resource is
            // found, the review reports that instead of observed requirements.
            localeReviewState = ObsConfigurationLocaleReviewState.NoFilesObserved;
            if (selectedResources.Count != 0)
            {
                // Ordinal ordering gives the locale observer the same input sequence regardless of
                // enumeration order.
                var orderedResources = selectedResources
                    .Order(StringComparer.Ordinal)
                    .ToArray();
                // The module producer applies the same exact resource-family
                // comparison as execution. An unpreserved English resource
                // therefore rejects review instead of appearing selectable.
                var evidence = locales.Observe(selected, orderedResources, token);
                ObsConfiguredLocaleSelection.Validate(evidence);
                // The evidence must draw on exactly global.ini and user.ini, no more and no fewer,
                // and must name at least one locale directory.
                var expectedSources = new HashSet<string>(StringComparer.Ordinal)
                {
                    roots.Resolve(@"%APPDATA%\obs-studio\global.ini"),
                    roots.Resolve(@"%APPDATA%\obs-studio\user.ini")
                };
                if (evidence.Context != roots.Context ||
                    evidence.RootsDigest != roots.ScopeDigest ||
                    evidence.Layout !=
                        selected.ReviewedConsumer.Layout ||
                    evidence.ConfigurationFile !=
                        roots.Resolve(@"%APPDATA%\obs-studio\user.ini") ||
                    !expectedSources.SetEquals(evidence.Sources.Select(
                        source => source.Path)) ||
                    evidence.Directories.Count == 0)
                    throw new InvalidDataException(
                        "OBS language dependencies require a different or incomplete " +
                        "configuration selection.");
                // Validation is immediately followed by this final publication
                // with no Molds-owned read, parser or file mutation in between.
                localeReviewState =
                    ObsConfigurationLocaleReviewState.RequirementsObserved;
                localeDirectoryCount = evidence.Directories.Count;
            }
        }
        // The consumer module cannot prove that another process has not changed
        // or removed the image between selection and a later observation. Two
        // successful whole-scope checks after the complete review bound the
        // observation to unchanged root identities, authority and value digest.
        CheckRoots();
        // The first argument is always true here. Any failed check above throws instead of
        // returning a negative observation.
        return new ObsConfigurationReviewObservation(
            true,
            selected.ReportedBinaries.Count,
            localeReviewState,
            localeDirectoryCount);
    }

    /// <summary>
    /// Production composition. Unlike review, it opens update sessions for both settings files and
    /// quarantine, each bound to freshly reacquired native roots.
    /// </summary>
    private static ApplicationFileRecipeComposition ComposeNative(
        ApplicationOptimizationDefinition definition,
        IClock clock,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var rootsProducer = ApplicationFileRecipeRootsProducer.Native(clock);
        var roots = rootsProducer.Observe(token);
        ApplicationIniFileContext AcquireCurrentRoots(CancellationToken current)
            => ApplicationNativeReadContextReader.AcquireNative(clock, current).FileContext;

        // No-follow OpenFile handles remain attached to the selected canonical
        // scope for their complete mediation. Reads observe, updates quarantine,
        // and recovery requires the update path's native write-lock proof.
        var files = new ApplicationIniSessionResourceTransport(
            context: AcquireCurrentRoots,
            openRead: (path, current) =>
            {
                current.ThrowIfCancellationRequested();
                return WindowsApplicationPreferenceFileSession.OpenExistingReadOnly(path);
            },
            openUpdate: (path, current) =>
            {
                current.ThrowIfCancellationRequested();
                return WindowsApplicationPreferenceFileSession.OpenExistingForUpdate(path);
            });

        // Quarantine reads and updates both receive the reacquisition delegate and clock, so every
        // session checks the scope for itself.
        var quarantine = new ApplicationQuarantineSessionResourceTransport(
            context: AcquireCurrentRoots,
            read: (source, destination, scope, current) =>
                ApplicationQuarantineReadSession.OpenNativeReadOnly(
                    source, destination, scope, AcquireCurrentRoots, clock, current),
            update: (source, destination, scope, current) =>
                ApplicationQuarantineUpdateSession.OpenNativeForQualification(
                    source, destination, scope, AcquireCurrentRoots, clock, current));
        // The same version probe as review, so the consumer binaries are recognised identically on
        // both paths.
        var resources = new ObsStandardProfileSelection(
            roots,
            File.GetAttributes,
            Directory.EnumerateFileSystemEntries,
            (path, current) =>
            {
                current.ThrowIfCancellationRequested();
                var info = FileVersionInfo.GetVersionInfo(path);
                current.ThrowIfCancellationRequested();
                return info.FileVersion is null
                    ? null
                    : new Version(
                        info.FileMajorPart,
                        info.FileMinorPart,
                        info.FileBuildPart,
                        info.FilePrivatePart);
            },
            ObsReviewedConsumerSelection.Native(roots, AcquireCurrentRoots));
        var preferencesReader = WindowsPreferredUiLanguageReader.Native(
            AcquireCurrentRoots);
        var moduleLocales = ObsReviewedModuleLocaleSelection.Native(
            roots, AcquireCurrentRoots);
        var localeSelection = CreateLocaleSelection(
            roots,
            rootsProducer.Observe,
            files,
            File.GetAttributes,
            Directory.EnumerateFileSystemEntries,
            preferencesReader.Acquire,
            moduleLocales.Observe);
        // Capture receives the same file and quarantine transports that are returned in the
        // composition below, so capture and later updates go through shared sessions.
        var capture = new ApplicationFileRecipeCapture(
            definition,
            roots,
            rootsProducer.Observe,
            File.GetAttributes,
            Directory.EnumerateFileSystemEntries,
            files,
            quarantine,
            obsSelection: resources,
            obsLocales: localeSelection);
        var processObserver = WindowsApplicationProcessActivityObserver.Native(clock);
        return new ApplicationFileRecipeComposition(
            capture,
            files,
            quarantine,
            processObserver);
    }
}
