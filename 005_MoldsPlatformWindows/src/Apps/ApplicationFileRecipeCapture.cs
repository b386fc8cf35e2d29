/*
 * Builds a backup of an application's file-based optimization targets: INI preference files to
 * rewrite, and paths to move into a per-transaction quarantine folder. For the Brave and Edge
 * recipes it also takes a browser Registry policy capture. The constructor checks that the
 * supplied readers fit the recipe and stores a frozen copy of its definition. Capture selects the
 * level's targets through Select, reads each file and quarantine candidate through the two
 * transports, then calls ValidateSelection to re-read the inputs and confirm nothing moved. Check
 * runs between most steps to honor cancellation and to confirm the account/root scope still
 * matches the one captured at construction.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Molds.Platform.Windows.Apps;

internal sealed class ApplicationFileRecipeCapture
{
    /// <summary>
    /// Roots captured at construction. Check compares them with _currentRoots, and their Context
    /// must match each observed INI file, policy capture and quarantine root.
    /// </summary>
    private readonly ApplicationFileRecipeRoots _roots;
    /// <summary>
    /// Re-reads the roots so Check can detect an account or root change while a capture is in
    /// progress.
    /// </summary>
    private readonly Func<CancellationToken, ApplicationFileRecipeRoots> _currentRoots;
    /// <summary>
    /// Expands declared path patterns against the filesystem using the attribute and enumeration
    /// callbacks, resolving names through the captured roots.
    /// </summary>
    private readonly ApplicationPathPatternReader _paths;
    private readonly IApplicationIniFileResourceTransport _files;
    private readonly IApplicationQuarantineResourceTransport _quarantine;
    /// <summary>
    /// Per-path answer for locale-preserving quarantine targets, used when no OBS locale evidence
    /// is acquired. A null answer or a missing callback makes Select fail.
    /// </summary>
    private readonly Func<string, bool?>? _preserveLocale;
    private readonly ObsStandardProfileSelection? _obsSelection;
    private readonly ObsConfiguredLocaleSelection? _obsLocales;
    /// <summary>
    /// Present only for the Brave and Edge recipes and, per the constructor, always paired with
    /// _fileContextObservation. It yields the Registry policy capture for a level.
    /// </summary>
    private readonly Func<ApplicationOptimizationLevel, ApplicationBrowserPolicyOriginalCapture>? _browserPolicies;
    private readonly Func<CancellationToken, ApplicationNativeReadContextObservation>? _fileContextObservation;
    /// <summary>
    /// Edge-only readers. The constructor requires both for Edge and forbids them for any other id.
    /// </summary>
    private readonly Func<CancellationToken, ApplicationBinaryVersion[]>? _edgeBrowserVersions;
    private readonly Func<bool?>? _edgeAdDomainJoined;

    internal ApplicationOptimizationDefinition Definition { get; }
    internal bool HasObsInstallationSelection => _obsSelection is not null;
    internal bool HasBrowserPolicySelection => _browserPolicies is not null;
    /// <summary>
    /// True only when this instance holds these exact transport objects, compared by reference
    /// rather than by value.
    /// </summary>
    internal bool UsesTransports(IApplicationIniFileResourceTransport files,
        IApplicationQuarantineResourceTransport quarantine) =>
        ReferenceEquals(_files, files) && ReferenceEquals(_quarantine, quarantine);
    /// <summary>
    /// Rejects any set of readers that does not fit the recipe before storing anything, so a
    /// constructed instance has a consistent composition.
    /// </summary>
    internal ApplicationFileRecipeCapture(ApplicationOptimizationDefinition definition,
        ApplicationFileRecipeRoots roots,
        Func<CancellationToken, ApplicationFileRecipeRoots> currentRoots,
        Func<string, FileAttributes> attributes,
        Func<string, IEnumerable<string>> enumerate,
        IApplicationIniFileResourceTransport files,
        IApplicationQuarantineResourceTransport quarantine,
        Func<string, bool?>? preserveLocale = null,
        ObsStandardProfileSelection? obsSelection = null,
        ObsConfiguredLocaleSelection? obsLocales = null,
        Func<ApplicationOptimizationLevel, ApplicationBrowserPolicyOriginalCapture>? browserPolicies = null,
        Func<CancellationToken, ApplicationNativeReadContextObservation>? fileContextObservation = null,
        Func<CancellationToken, ApplicationBinaryVersion[]>? edgeBrowserVersions = null,
        Func<bool?>? edgeAdDomainJoined = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(currentRoots);
        ArgumentNullException.ThrowIfNull(attributes);
        ArgumentNullException.ThrowIfNull(enumerate);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(quarantine);
        // Registry capture and file-context observation must be supplied together or not at all.
        if ((browserPolicies is null) != (fileContextObservation is null))
            throw new InvalidDataException("Mixed policy capture requires both complete Registry and file-context observations.");
        // For Edge, the policy, version and domain-join readers are all required. For any other
        // id, neither Edge reader may be given.
        bool edge = definition.Id == "apps.optimize-edge";
        if (edge
            ? browserPolicies is null || edgeBrowserVersions is null || edgeAdDomainJoined is null
            : edgeBrowserVersions is not null || edgeAdDomainJoined is not null)
            throw new InvalidDataException("Edge capture requires its explicit reported-version and management readers only for the complete mixed Edge recipe.");
        if (browserPolicies is not null &&
            (definition.Id is not "apps.optimize-brave" and not "apps.optimize-edge"))
            throw new InvalidDataException("The mixed browser capture application is not selected.");
        // In the mixed browser case the catalog's own file recipe is fetched so the supplied
        // definition can be checked against it.
        var actual = browserPolicies is not null
            ? WindowsApplicationOptimizationCatalog.FileRecipeDefinition(definition.Id)
            : null;

        // A mixed definition must declare the same Registry, service, task and quarantine targets
        // as the catalog entry, in the same order, and no INI targets.
        if (actual is not null && (
            !definition.RegistryTargets.SequenceEqual(actual.RegistryTargets) ||
            !definition.ServiceTargets.SequenceEqual(actual.ServiceTargets) ||
            !definition.TaskTargets.SequenceEqual(actual.TaskTargets) ||
            !definition.QuarantineTargets.SequenceEqual(actual.QuarantineTargets) ||
            definition.IniTargets.Count != 0))
            throw new InvalidDataException("Mixed browser capture must preserve the actual complete domain declarations.");
        // Because && binds tighter than ||, the scope counts as missing when a file-only
        // definition declares Registry, service or task targets, or when it has no INI and no
        // quarantine target. Example: zero INI targets and one quarantine target pass the second
        // test.
        bool missingScope = actual is null &&
            definition.RegistryTargets.Count + definition.ServiceTargets.Count + definition.TaskTargets.Count != 0 ||
            definition.IniTargets.Count + definition.QuarantineTargets.Count == 0;
        if (!missingScope)
        {
            // The id, which Destination mixes into quarantine names, must be 1..128 characters,
            // each an ASCII letter, a digit, '-', '.' or '_'.
            int length = definition.Id.Length;
            missingScope = length is < 1 or > 128;
        }
        if (missingScope ||
            definition.Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
            throw new InvalidDataException("File capture cannot omit another declared application domain.");
        // Stores a copy whose lists are new read-only arrays, so later changes to the caller's
        // collections cannot alter what is selected.
        Definition = definition with
        {
            InstallEvidencePaths = Array.AsReadOnly(definition.InstallEvidencePaths.ToArray()),
            ProcessNames = Array.AsReadOnly(definition.ProcessNames.ToArray()),
            RegistryTargets = Array.AsReadOnly(definition.RegistryTargets.ToArray()),
            HistoricalRegistryTargets = Array.AsReadOnly(definition.HistoricalRegistryTargets.ToArray()),
            ServiceTargets = Array.AsReadOnly(definition.ServiceTargets.ToArray()),
            TaskTargets = Array.AsReadOnly(definition.TaskTargets.ToArray()),
            IniTargets = Array.AsReadOnly(definition.IniTargets.ToArray()),
            QuarantineTargets = Array.AsReadOnly(definition.QuarantineTargets.ToArray()),
            Evidence = Array.AsReadOnly(definition.Evidence.ToArray())
        };
        // OBS installation selection is accepted only for the OBS recipe. Locale selection needs
        // it because Select passes the OBS observation to the locale reader.
        if (obsSelection is not null && definition.Id != "apps.optimize-obs")
            throw new InvalidDataException("OBS installation evidence cannot qualify another application recipe.");
        if (obsLocales is not null && obsSelection is null)
            throw new InvalidDataException("OBS locale selection requires its explicit installation/account scope.");
        _roots = roots;
        _currentRoots = currentRoots;
        _paths = new(attributes, enumerate, roots.Resolve);
        _files = files;
        _quarantine = quarantine;
        _preserveLocale = preserveLocale;
        _obsSelection = obsSelection;
        _obsLocales = obsLocales;
        _browserPolicies = browserPolicies;
        _fileContextObservation = fileContextObservation;
        _edgeBrowserVersions = edgeBrowserVersions;
        _edgeAdDomainJoined = edgeAdDomainJoined;
    }

    /// <summary>
    /// Accepts one or two version entries, validates a private copy and returns that copy, keeping
    /// the reader's array separate from the result.
    /// </summary>
    internal ApplicationBinaryVersion[] ReadEdgeBrowserVersions(CancellationToken token)
    {
        if (Definition.Id != "apps.optimize-edge" || _edgeBrowserVersions is null)
            throw new InvalidDataException("Edge reported-version acquisition is not composed for this application.");
        token.ThrowIfCancellationRequested();
        var observed = _edgeBrowserVersions(token) ??
            throw new InvalidDataException("Edge reported-version metadata is absent.");
        token.ThrowIfCancellationRequested();
        if (observed.Length is < 1 or > 2)
            throw new InvalidDataException("Edge reported-version metadata exceeds its declared location bound.");
        var copy = observed.ToArray();
        EdgeBrowserPolicyQualification.ValidateCapturedMetadata(copy);
        token.ThrowIfCancellationRequested();
        return copy;
    }

    /// <summary>
    /// Returns the tri-state answer unchanged; both callers treat null as undetermined and fail.
    /// </summary>
    internal bool? ReadEdgeAdDomainJoined()
    {
        if (Definition.Id != "apps.optimize-edge" || _edgeAdDomainJoined is null)
            throw new InvalidDataException("Edge management acquisition is not composed for this application.");
        return _edgeAdDomainJoined();
    }

    /// <summary>
    /// A policy original must have been taken for this level. For Edge it must also carry the Edge
    /// id and the same domain-join fact; for the other browser recipe both fields must be null.
    /// </summary>
    private void ValidatePolicyVariant(ApplicationBrowserPolicyOriginal original,
        ApplicationOptimizationLevel level,
        bool? edgeJoined)
    {
        bool edge = Definition.Id == "apps.optimize-edge";
        if (original.Level != level ||
            original.ApplicationId != (edge ? Definition.Id : null) ||
            original.EdgeAdDomainJoined != (edge ? edgeJoined : null))
            throw new InvalidDataException("The selected browser policy application, level or management fact differs from the file recipe.");
    }

    /// <summary>
    /// Throws on cancellation before and after re-reading the roots, and throws when the current
    /// roots no longer share the captured scope.
    /// </summary>
    private void Check(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!_roots.SameScope(_currentRoots(token)))
            throw new InvalidDataException("Selected application account/root scope changed.");
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Resolves the level's targets into INI files with their merged preference targets, quarantine
    /// paths with a directory flag, and optional OBS locale evidence. Every ordering is
    /// deterministic so ValidateSelection can compare two runs.
    /// </summary>
    private (IReadOnlyList<(string Path, ApplicationIniPreferenceTarget[] Target)> Ini,
        IReadOnlyList<(string Path, bool IsDirectory)> Quarantine,
        ObsConfiguredLocaleEvidence? Locale) Select(ApplicationOptimizationLevel level,
        CancellationToken token, ObsStandardProfileObservation? obs)
    {
        if (!Enum.IsDefined(level))
            throw new InvalidDataException("Application level is unsupported.");
        // Services and tasks are outside this capture, so any such target active at this level
        // makes the level fail instead of being silently skipped.
        if (Definition.ServiceTargets.Any(t => t.MinimumLevel <= level) ||
            Definition.TaskTargets.Any(t => t.MinimumLevel <= level))
            throw new InvalidDataException("This selected level requires the uncomposed service/task domains.");
        Check(token);
        var ini = new Dictionary<string, List<ApplicationIniPreferenceTarget>>(StringComparer.Ordinal);
        // A target applies when its MinimumLevel is at or below the chosen level. Several targets
        // may resolve to one file and are gathered under one ordinal path key.
        foreach (var t in Definition.IniTargets.Where(t => t.MinimumLevel <= level))
        {
            var paths = _paths.Expand(t.PathPattern, token);
            Check(token);
            // Files are edited in place, so a pattern that matches nothing fails instead of being
            // skipped.
            if (paths.Count == 0)
                throw new InvalidDataException("A declared preference file is absent;creation is not qualified.");
            foreach (var p in paths)
            {
                if (!_paths.IsFile(p))
                    throw new InvalidDataException("A declared preference path is not an observed file.");
                if (!ini.TryGetValue(p, out var list)) ini.Add(p, list = []);
                list.Add(t);
            }
        }
        var quarantine = new Dictionary<string, bool>(StringComparer.Ordinal);
        var locales = new HashSet<string>(StringComparer.Ordinal);
        // Quarantine patterns may match nothing; each match is recorded with whether it is a
        // directory.
        foreach (var t in Definition.QuarantineTargets.Where(t => t.MinimumLevel <= level))
        {
            foreach (var p in _paths.Expand(t.PathPattern, token))
            {
                Check(token);
                bool directory = _paths.IsDirectory(p);
                // Locale-preserving targets must name files. Their paths are collected for the
                // preservation decision below.
                if (t.PreserveEnglishLocale)
                {
                    if (directory) throw new InvalidDataException("A locale file pattern resolved to an unqualified directory.");
                    locales.Add(p);
                }
                // TryAdd keeps the first directory flag when two patterns yield the same path.
                quarantine.TryAdd(p, directory);
            }
            Check(token);
        }
        // When there are locale paths and a locale reader, the OBS observation is required and the
        // paths are passed in ordinal order. Without a reader, the null-conditional call skips
        // evaluating both arguments and the evidence is null.
        var localeEvidence = locales.Count == 0 ? null : _obsLocales?.Observe(
            obs ?? throw new InvalidDataException("OBS installation scope is missing."),
            locales.Order(StringComparer.Ordinal).ToArray(), token);
        Check(token);
        foreach (var path in locales)
        {
            // Acquired OBS evidence decides when present; otherwise the per-path callback does.
            var preserve = localeEvidence is null
                ? _preserveLocale?.Invoke(path)
                : ObsConfiguredLocaleSelection.Preserve(localeEvidence, path);
            Check(token);
            if (!preserve.HasValue)
                throw new InvalidDataException("Selected locale preservation has not been acquired for this resource.");
            // A preserved locale file is dropped from the quarantine set and left in place.
            if (preserve.Value) quarantine.Remove(path);
        }
        var quarantinedRows = new List<(string Path, bool IsDirectory)>();
        // Shorter paths sort first, so a directory is kept before its contents, and entries under
        // a kept directory are dropped. Example: C:\A (directory) plus C:\A\x.ini keeps only C:\A,
        // while C:\AB stays because the test needs a trailing backslash.
        foreach (var row in quarantine.OrderBy(r => r.Key.Length).ThenBy(r => r.Key, StringComparer.Ordinal))
            if (!quarantinedRows.Any(parent => parent.IsDirectory &&
                row.Key.StartsWith(parent.Path + "\\", StringComparison.Ordinal)))
                quarantinedRows.Add((row.Key, row.Value));
        // The kept quarantine rows plus the INI files are capped at 64 in total; going over fails
        // rather than truncating.
        if (quarantinedRows.Count + ini.Count > 64)
            throw new InvalidDataException("Complete selected application resources exceed the qualified Core bound;selection was not truncated.");
        // Per file, targets are sorted and grouped by section and key ignoring case, so
        // General/Lang and general/lang count as one preference.
        var selectedIni = ini.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => (p.Key, p.Value
            .OrderBy(t => t.Section, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Key, StringComparer.OrdinalIgnoreCase)
            .GroupBy(t => t.Section + "\0" + t.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Within a group only the targets at the highest MinimumLevel count, and they must
                // all want the same exact value. Example: Lang=en at a lower level and Lang=fr at
                // a higher one yields fr; two top-level targets wanting fr and FR conflict.
                var bounded = g.Where(t => t.MinimumLevel == g.Max(a => a.MinimumLevel)).ToArray();
                if (bounded.Select(t => t.DesiredValue).Distinct(StringComparer.Ordinal).Count() != 1)
                    throw new InvalidDataException("Selected preference declarations conflict.");
                return bounded[0];
            }).ToArray())).ToArray();
        Check(token);
        return (selectedIni, quarantinedRows, localeEvidence);
    }

    /// <summary>
    /// The quarantine path depends only on the transaction, recipe id and source path, which lets
    /// ValidateSelection recompute it and compare it with the backup.
    /// </summary>
    private string Destination(Guid transaction, string source)
    {
        if (transaction == Guid.Empty) throw new InvalidDataException("A fresh source transaction is required.");
        // The leaf is the transaction as 32 hex digits without hyphens, a dot, then a digest of
        // the id and source joined by a NUL.
        string suffix = ApplicationIniFileBinding.Digest(Definition.Id + "\0" + source), leaf = transaction.ToString("N",
            CultureInfo.InvariantCulture) + "." + suffix;
        return Path.Combine(_roots.Root("LOCALAPPDATA"), "MoldsTweaksSuite", "AppQuarantine", leaf);
    }

    internal ApplicationOptimizationBackup Capture(ApplicationOptimizationLevel level, Guid transaction) =>
        Capture(level, transaction, CancellationToken.None);

    /// <summary>
    /// Captures the backup for a level under a non-empty transaction, then validates it at once by
    /// re-running the whole selection.
    /// </summary>
    internal ApplicationOptimizationBackup Capture(ApplicationOptimizationLevel level,
        Guid transaction, CancellationToken token)
    {
        if (transaction == Guid.Empty) throw new InvalidDataException("A fresh source transaction is required.");
        Check(token);
        // OBS installation state is observed once, passed to Select to scope locale evidence, and
        // stored in the backup for later comparison.
        var obs = _obsSelection?.Observe(token);
        Check(token);
        var selected = Select(level, token, obs);
        var ini = new List<ApplicationIniFileSnapshot>();
        var quarantine = new List<ApplicationQuarantineSnapshot>();
        bool edge = Definition.Id == "apps.optimize-edge";
        // Edge version metadata is read at every level, but the domain-join fact only above
        // Balanced, where it must be determinate.
        var edgeVersions = edge ? ReadEdgeBrowserVersions(token) : null;
        if (edge)
            Check(token);
        bool? edgeJoined = null;
        if (edge && level > ApplicationOptimizationLevel.Balanced)
        {
            edgeJoined = ReadEdgeAdDomainJoined();
            Check(token);
            if (edgeJoined is null)
                throw new InvalidDataException("Current Edge updater management support could not be determined.");
        }
        // When a policy reader exists it must yield a capture for this level. The mixed original
        // must then match the level, the Edge facts and the roots' account context.
        var policy = _browserPolicies?.Invoke(level);
        if (_browserPolicies is not null && policy is null)
            throw new InvalidDataException("Selected Registry capture was not composed.");
        var mixed = policy?.CaptureForFiles(_fileContextObservation, token);
        if (mixed is not null) ValidatePolicyVariant(mixed.Registry, level, edgeJoined);
        if (mixed is not null && mixed.FileBefore.FileContext != _roots.Context)
            throw new InvalidDataException("Policy and selected file roots have different observed account contexts.");
        // Destinations are computed before any content is read, with the same Destination call
        // ValidateSelection uses.
        var rows = selected.Quarantine.Select(q => (q.Path, q.IsDirectory,
            Destination(transaction, q.Path))).ToArray();
        Check(token);
        foreach (var (path, targets) in selected.Ini)
        {
            var observed = _files.Observe(path, token);
            Check(token);
            // Each INI file must be observed in the roots' context with content of at most 4 MiB
            // (4L << 20 = 4,194,304 bytes).
            if (observed is null || observed.Context != _roots.Context ||
                observed.Bytes is null || observed.Bytes.Length > 4L << 20)
                throw new InvalidDataException("Selected preference content or context is incomplete.");
            var original = observed.Bytes.ToArray();
            var binding = ApplicationIniFileBinding.BindAcquired(
                observed.Context, path, original, observed.Information);
            // Targets are applied in their sorted order, each SetIniValue call working on the
            // previous result, while the untouched original is kept separately.
            byte[] desired = original;
            foreach (var t in targets)
                desired = WindowsApplicationOptimizationTweak.SetIniValue(desired, t.Section, t.Key, t.DesiredValue);
            // Preferences records each target as Section/Key=Value, for example General/Lang=en.
            ini.Add(new ApplicationIniFileSnapshot
            {
                FilePath = path,
                Preferences = [.. targets.Select(t => $"{t.Section}/{t.Key}={t.DesiredValue}")],
                OriginalBase64 = Convert.ToBase64String(original),
                DesiredBase64 = Convert.ToBase64String(desired),
                FileBinding = binding
            });
        }
        foreach (var (path, directory, quarantinePath) in rows)
        {
            // Directories are read with the default tree limits and files with none. The
            // observation must be complete and echo back the same source, destination and kind.
            var observation = _quarantine.Observe(path, quarantinePath,
                new ApplicationQuarantineReadScope(directory,
                    directory ? ApplicationQuarantineTreeLimits.Default : null), token);
            Check(token);
            if (observation is null || !observation.IsComplete || observation.Original is null ||
                observation.Original.OriginalPath != path ||
                observation.Original.QuarantinePath != quarantinePath ||
                observation.Original.IsDirectory != directory)
                throw new InvalidDataException("Selected quarantine content,namespace or prepared parent is incomplete.");
            var snapshot = ApplicationQuarantineState.FreezeAcquired(observation.Original);
            var root = ApplicationQuarantineState.Root(snapshot);
            // The frozen snapshot's root must carry the same machine and actor hashes as the
            // captured roots.
            if (root.MachineSha256 != _roots.Context.MachineSha256 ||
                root.ActorSha256 != _roots.Context.ActorSha256)
                throw new InvalidDataException("Selected quarantine differs from its account/root context.");
            quarantine.Add(snapshot);
        }
        // Service, task and unreadable-task lists are empty because Select rejects levels that
        // need them.
        var b = new ApplicationOptimizationBackup
        {
            ApplicationId = Definition.Id,
            Level = level,
            Registry = mixed is null ? Array.Empty<ApplicationRegistrySnapshot>() : policy!.Project(mixed.Registry),
            BrowserPolicyOriginal = mixed,
            EdgeBrowserVersions = edgeVersions is null ? null : Array.AsReadOnly(edgeVersions),
            EdgeAdDomainJoined = edgeJoined,
            Services = [],
            Tasks = [],
            UnreadableTaskPaths = [],
            IniFiles = [.. ini],
            Quarantine = [.. quarantine],
            ObsStandardProfile = obs,
            ObsLocaleEvidence = selected.Locale
        };
        ApplicationQuarantineFileOriginal.ValidateAcquiredFileSelection(b.Quarantine, b.IniFiles);
        // Re-reads the inputs; in the mixed case it returns a fresh policy capture taken after all
        // file reads above.
        var after = ValidateSelection(b, transaction, token);
        // The backup keeps the first Registry original but takes FileAfter and
        // RegistryEndedTimestamp from the validation pass, so the policy record spans the file
        // reads.
        return mixed is null || after is null
            ? b
            : b with { BrowserPolicyOriginal = mixed with
            {
                FileAfter = after.FileAfter,
                RegistryEndedTimestamp = after.RegistryEndedTimestamp
            } };
    }

    /// <summary>
    /// Confirms that a backup still matches live state: Edge metadata, the OBS selection, policy
    /// originals, locale evidence and the full path lists re-derived by Select. It returns the new
    /// policy capture in the mixed case and null otherwise.
    /// </summary>
    internal ApplicationBrowserPolicyFileOriginal? ValidateSelection(ApplicationOptimizationBackup backup,
        Guid transaction, CancellationToken token)
    {
        if (backup.ApplicationId != Definition.Id || transaction == Guid.Empty)
            throw new InvalidDataException("Application selection identity differs from its source transaction.");
        Check(token);
        bool? edgeJoined = null;
        // Edge backups must carry valid version metadata equal to a fresh reading. The domain-join
        // fact must match above Balanced and be absent at or below it.
        if (Definition.Id == "apps.optimize-edge")
        {
            if (!Enum.IsDefined(backup.Level) || backup.EdgeBrowserVersions is null)
                throw new InvalidDataException("The selected Edge level or captured reported-version metadata is absent.");
            EdgeBrowserPolicyQualification.ValidateCapturedMetadata(backup.EdgeBrowserVersions);
            var current = ReadEdgeBrowserVersions(token);
            Check(token);
            if (!EdgeBrowserPolicyQualification.SameSelection(backup.EdgeBrowserVersions, current))
                throw new InvalidDataException("The selected Edge browser version changed or was not captured.");
            if (backup.Level > ApplicationOptimizationLevel.Balanced)
            {
                edgeJoined = ReadEdgeAdDomainJoined();
                Check(token);
                if (edgeJoined is null || edgeJoined != backup.EdgeAdDomainJoined)
                    throw new InvalidDataException("Current Edge updater management support changed or was not captured.");
            }
            else if (backup.EdgeAdDomainJoined is not null)
                throw new InvalidDataException("Balanced Edge capture cannot acquire an updater management selection.");
        }
        else if (backup.EdgeBrowserVersions is not null || backup.EdgeAdDomainJoined is not null)
            throw new InvalidDataException("Another application cannot accept Edge version or management metadata.");
        // When an OBS selection is composed, the stored observation must equal a fresh one and
        // still cover the backup's resources.
        var obs = _obsSelection?.Observe(token);
        if (_obsSelection is not null)
        {
            if (backup.ObsStandardProfile is null ||
                !ObsStandardProfileSelection.SameSelection(backup.ObsStandardProfile, obs!))
                throw new InvalidDataException("OBS executable metadata or standard configuration changed before mutation.");
            _obsSelection.ValidateResources(backup.ObsStandardProfile, backup);
            Check(token);
        }
        // Select re-expands every pattern, so added, removed or retyped paths show up in the
        // comparisons below.
        var selected = Select(backup.Level, token, obs);
        ApplicationBrowserPolicyFileOriginal? after = null;
        if (_browserPolicies is not null)
        {
            var policy = _browserPolicies(backup.Level) ??
                throw new InvalidDataException("Selected Registry capture was not composed.");
            var before = backup.BrowserPolicyOriginal ??
                throw new InvalidDataException("Mixed original omitted its acquired Registry scope.");
            ValidatePolicyVariant(before.Registry, backup.Level, edgeJoined);
            policy.ValidateFileOriginal(before);
            // The stored Registry rows must serialize to the same JSON as a fresh projection of
            // the stored original, so a change to either one is caught.
            if (before.FileBefore.FileContext != _roots.Context ||
                JsonSerializer.Serialize(policy.Project(before.Registry)) !=
                    JsonSerializer.Serialize(backup.Registry))
                throw new InvalidDataException("Mixed Registry projection differs from its retained contextual original.");
            // A second capture must report the same Registry context and state as the original,
            // and the same file context as the roots.
            after = policy.CaptureForFiles(_fileContextObservation, token);
            ValidatePolicyVariant(after.Registry, backup.Level, edgeJoined);
            if (after.Registry.Context != before.Registry.Context ||
                after.Registry.StateJson != before.Registry.StateJson ||
                after.FileBefore.FileContext != _roots.Context)
                throw new InvalidDataException("Selected policy original changed while file originals were acquired.");
        }
        else if (backup.BrowserPolicyOriginal is not null || backup.Registry.Count != 0)
            throw new InvalidDataException("File-only capture cannot accept a different resource domain.");
        // With a locale reader, the stored and fresh locale evidence must both be absent, or both
        // be present and equal.
        if (_obsLocales is not null &&
            (backup.ObsLocaleEvidence is null
                ? selected.Locale is not null
                : selected.Locale is null || !ObsConfiguredLocaleSelection.SameSelection(
                    backup.ObsLocaleEvidence, selected.Locale)))
            throw new InvalidDataException("OBS acquired locale configuration or consumer requirements changed before mutation.");
        // INI paths and quarantine triples are compared in order. This works because Select sorts
        // both deterministically and Destination is reproduced from the transaction.
        if (!selected.Ini.Select(i => i.Path).SequenceEqual(
                backup.IniFiles.Select(i => i.FilePath), StringComparer.Ordinal) ||
            !selected.Quarantine.Select(q => (q.Path, q.IsDirectory,
                Destination(transaction, q.Path))).SequenceEqual(
                backup.Quarantine.Select(q => (q.OriginalPath, q.IsDirectory, q.QuarantinePath))))
            throw new InvalidDataException("The complete declared application selection changed before mutation.");
        Check(token);
        return after;
    }
}
