/*
 * Disables the startup of Windows services whose names match a Google updater definition by
 * writing Start = 4 to each selected Services key, and restores them from a saved original. The
 * public tweak only detects and resolves: ResolveForApply reads the Services inventory, filters it
 * by prefix, checks that the inventory and backend context are unchanged, drops registry-only
 * residue, and returns a Resolved instance bound to those names. ResolveForRestore binds the names
 * a backup declares and can only roll back. Resolved sends each service path to its own scoped
 * backend through SelectedBackend.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Recipes;
using Molds.Platform.Windows.Registry;
using System.Text.Json;

namespace Molds.Platform.Windows.Apps;

public sealed class WindowsGoogleUpdaterStartupTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Chosen once from the scope; supplies the Id, texts, Prefix and the name check used by both
    /// resolve paths.
    /// </summary>
    private readonly GoogleUpdaterStartupDefinition _definition;
    /// <summary>
    /// Called on every ReadNames, so each check reads the Services key names again instead of
    /// reusing an earlier list.
    /// </summary>
    private readonly Func<GoogleUpdaterServiceInventory> _inventory;
    private readonly IMoldsServiceRegistryBackend _backend;
    /// <summary>
    /// Captured per name; RegisteredServiceNames uses its RegistryResidue flag to drop keys that
    /// match the prefix but are not registered services.
    /// </summary>
    private readonly Func<string, Win32ServiceStartupMetadata> _metadata;
    /// <summary>
    /// Returns null when qualified; any non-null string is a blocking reason.
    /// </summary>
    private readonly Func<string?> _qualification;
    /// <summary>
    /// Receives service name, expected scalars, requested start type and token; Resolved wraps it
    /// so a selection recheck runs first during Apply.
    /// </summary>
    private readonly Func<string, ServiceConfigurationScalars, uint, CancellationToken, ServiceStartTypeChangeObservation> _change;

    internal WindowsGoogleUpdaterStartupTweak(
        GoogleUpdaterStartupScope scope,
        Func<GoogleUpdaterServiceInventory> readInventory,
        IMoldsServiceRegistryBackend backend,
        Func<string, Win32ServiceStartupMetadata> captureMetadata,
        Func<string?> qualificationReason,
        Func<string, ServiceConfigurationScalars, uint, CancellationToken, ServiceStartTypeChangeObservation> change)
    {
        _definition = GoogleUpdaterStartupDefinitions.For(scope);
        _inventory = readInventory ?? throw new ArgumentNullException(nameof(readInventory));
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _metadata = captureMetadata ?? throw new ArgumentNullException(nameof(captureMetadata));
        _qualification = qualificationReason ?? throw new ArgumentNullException(nameof(qualificationReason));
        _change = change ?? throw new ArgumentNullException(nameof(change));
        // Id is also what ResolveForRestore compares against a backup's TweakId.
        Metadata = new TweakMetadata
        {
            Id = _definition.Id, Name = _definition.Name,
            Description = $"Sets only the freshly selected matching service startup configuration to Disabled. {_definition.Warning} No stop, restart, task, process, file or credential change is requested. Restore uses only the exact saved service names, not newly discovered updater instances.",
            Decision = ProductDecision.Advanced,
            Classification = TweakClassification.Experimental,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence = ["https://raw.githubusercontent.com/chromium/chromium/main/docs/updater/design_doc.md",
                "Retained Google updater service-name prefixes; complete bounded selection and existing matching Win32 SCM/Registry configuration are required. Service names do not certify publisher or executable identity. The common SCM startup/recovery transport is Native family-qualified once; no per-recipe canary is added."]
        };
    }

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// Order matters: qualification, a first inventory read, the backend context, then a second
    /// read that must equal the first, and only then the residue filter. For example, if X and Y
    /// match and Y is residue, discovered holds both for later rechecks while names holds only X
    /// for writes.
    /// </summary>
    public ITweak ResolveForApply(TweakExecutionContext context, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(context);
        token.ThrowIfCancellationRequested();
        RequireQualified();
        try
        {
            var discovered = ReadNames();
            if (discovered.Length == 0)
                throw new InvalidOperationException("No matching existing updater service was acquired.");
            var environment = _backend.ReadContext();
            RequireSelection(discovered, environment, token);
            var names = RegisteredServiceNames(discovered);
            if (names.Length == 0)
                throw new InvalidOperationException("No matching existing updater service was acquired.");
            return new Resolved(this, discovered, names, environment, true);
        }
        catch (Exception failure) when (failure is not InvalidDataException && AcquisitionFailure(failure))
        {
            throw new InvalidDataException("The complete updater service selection could not be verified; no startup configuration was changed.");
        }
    }

    /// <summary>
    /// Binds the exact service names a saved original declares, not a fresh inventory, so a
    /// restore never reaches an updater instance discovered later. The result can roll back only;
    /// the whole backup is validated against that selection before it is returned.
    /// </summary>
    public ITweak ResolveForRestore(BackupArtifact original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // The trailing backslash makes the prefix test require a separator, so the slice below
        // yields just the service name.
        const string servicesRoot = GoogleUpdaterStartupDefinitions.ServicesRoot + "\\";
        if (original.TweakId != Metadata.Id || original.Metadata is null ||
            !original.Metadata.TryGetValue("serviceDeclaredPaths", out var declared))
            throw new InvalidDataException("The saved updater original does not declare its service selection.");
        string[]? paths;
        try { paths = JsonSerializer.Deserialize<string[]>(declared); }
        catch (JsonException failure) { throw new InvalidDataException("The saved updater service selection is malformed.", failure); }
        // The same bounds as an acquired selection: 1 to 32 distinct Services paths whose names the
        // definition accepts.
        if (paths is null || paths.Length is < 1 or > 32 ||
            paths.Any(path => path is null || !path.StartsWith(servicesRoot, StringComparison.Ordinal)) ||
            paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length)
            throw new InvalidDataException("The saved updater service selection is incomplete.");
        var names = paths.Select(path => path[servicesRoot.Length..]).ToArray();
        if (names.Any(name => !_definition.IsValidServiceName(name)))
            throw new InvalidDataException("The saved updater names do not satisfy the bounded literal service contract.");
        // Saved names serve as both discovered and written names; a null environment and
        // allowForward false mean RequireForward always throws, so this instance can roll back but
        // never capture, verify or apply.
        var resolved = new Resolved(this, names, names, null, false);
        // Called only for its validation; it throws when the backup does not match this selection,
        // and its returned state is discarded.
        resolved.ReadValidatedBackup(original);
        return resolved;
    }

    /// <summary>
    /// Ownership is only described by a Resolved instance, whose targets are fixed.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        throw new InvalidOperationException("Resolve the exact updater selection before checking target ownership.");

    /// <summary>
    /// Expected acquisition failures become Blocked results here instead of exceptions; a full
    /// detection reads the inventory several times, once here and again in ResolveForApply,
    /// RequireSelection and the resolved DetectAsync.
    /// </summary>
    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try {
            // Checked directly so an unqualified platform reports Blocked instead of throwing.
            if (_qualification() is not null) return TweakDetection.Blocked("SCM startup configuration and owned recovery require Native family qualification. No service will be changed.");
            var discovered = ReadNames();
            if (discovered.Length == 0) return TweakDetection.NotApplicable("No matching updater service was found in the complete selection.");
            // Residue-only matches are NotApplicable rather than an error, unlike ResolveForApply,
            // which throws for the same case.
            if (RegisteredServiceNames(discovered).Length == 0)
                return TweakDetection.NotApplicable("Only Registry residue matches the updater prefix; no updater service is registered and nothing is changed.");
            return await ResolveForApply(context, cancellationToken).DetectAsync(context, cancellationToken).ConfigureAwait(false);
        } catch (Exception failure) when (AcquisitionFailure(failure)) {
            return TweakDetection.Blocked("The complete updater service selection could not be verified; no startup configuration was changed.");
        }
    }

    /// <summary>
    /// The unresolved tweak never captures or changes anything; capture throws while the others
    /// return Blocked.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("Resolve the updater selection before capturing its original.");

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
        ValueTask.FromResult(OperationResult.Blocked("Resolve the updater selection before Apply."));

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
        ValueTask.FromResult(OperationResult.Blocked("An immutable updater selection is required for verification."));

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken) =>
        ValueTask.FromResult(OperationResult.Blocked("Resolve the verified saved updater original before recovery."));

    private void RequireQualified()
    {
        if (_qualification() is not null)
            throw new InvalidOperationException("SCM startup configuration and owned recovery require Native family qualification. No service will be changed.");
    }

    /// <summary>
    /// Rules enforced: at most 16,384 names, each non-blank, at most 256 characters, without
    /// surrounding spaces, not "." or "..", without control characters or slashes, and unique
    /// ignoring case. An empty match returns an empty array, leaving callers to decide.
    /// </summary>
    private string[] ReadNames()
    {
        var inventory = _inventory();
        if (inventory is null || !inventory.RootExisted || !inventory.Complete || inventory.Names is null ||
            inventory.Names.Count > 16_384)
            throw new InvalidDataException("The complete bounded Services inventory is required.");
        var all = inventory.Names.ToArray();
        if (all.Any(name => string.IsNullOrWhiteSpace(name) || name.Length > 256 ||
                name != name.Trim() || name is "." or ".." || name.Any(c => char.IsControl(c) || c is '/' or '\\')) ||
            all.Distinct(StringComparer.OrdinalIgnoreCase).Count() != all.Length)
            throw new InvalidDataException("The Services inventory contains incomplete or duplicate names.");
        // The prefix matches ignoring case, and the ordinal sort makes two reads of the same
        // inventory produce the same sequence for RequireSelection.
        var selected = all.Where(name => name.StartsWith(_definition.Prefix, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal).ToArray();
        // More than 32 matches, or any match the definition rejects, fails the whole selection
        // rather than trimming it.
        if (selected.Length > 32 || selected.Any(name => !_definition.IsValidServiceName(name)))
            throw new InvalidDataException("The selected updater names do not satisfy the bounded literal service contract.");
        return selected;
    }

    private string[] RegisteredServiceNames(string[] names)
    {
        // Each name triggers its own metadata capture, so repeated calls capture again.
        return names.Where(name => !_metadata(name).RegistryResidue).ToArray();
    }

    /// <summary>
    /// A blank or null environment always fails, which is another reason a restore-bound selection
    /// cannot pass this check.
    /// </summary>
    private void RequireSelection(string[] expected, string? environment, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        RequireQualified();
        if (!ReadNames().SequenceEqual(expected, StringComparer.Ordinal))
            throw new InvalidDataException("The updater service selection changed; acquire a new selection before Apply.");
        if (string.IsNullOrWhiteSpace(environment) || _backend.ReadContext() != environment)
            throw new InvalidDataException("The updater Registry execution context changed.");
    }

    /// <summary>
    /// Cancellation and InvalidOperationException are not listed, so callers filtering on this let
    /// them propagate.
    /// </summary>
    private static bool AcquisitionFailure(Exception exception)
    {
        return exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException;
    }

    /// <summary>
    /// Holds one fixed selection and delegates all registry work to an inner dynamic registry tweak
    /// whose only target paths are the selected Services keys.
    /// </summary>
    private sealed class Resolved : ITweak, IMutationTargetSource, IResourceMutationEvidenceParticipant
    {
        private readonly WindowsGoogleUpdaterStartupTweak _owner;
        private readonly string[] _discovered;
        private readonly string[] _names;
        private readonly string? _environment;
        /// <summary>
        /// True only when built by ResolveForApply.
        /// </summary>
        private readonly bool _allowForward;
        private readonly MoldsDynamicMachineRegistryTweak _inner;
        /// <summary>
        /// True only while the inner Apply runs; the change delegate rechecks the selection only
        /// then.
        /// </summary>
        private bool _forward;
        /// <summary>
        /// Set by a successful capture and consumed by the next Apply attempt, so each Apply needs
        /// a fresh original.
        /// </summary>
        private bool _prepared;

        internal Resolved(
            WindowsGoogleUpdaterStartupTweak owner,
            string[] discovered,
            string[] names,
            string? environment,
            bool allowForward)
        {
            _owner = owner;
            // Copies are kept so later changes to the caller's arrays do not alter the bound
            // selection.
            _discovered = discovered.ToArray();
            _names = names.ToArray();
            _environment = environment;
            _allowForward = allowForward;
            // Names are already distinct ignoring case, so Add never meets a duplicate path here.
            var backends = new Dictionary<string, IMoldsServiceRegistryBackend>(StringComparer.Ordinal);
            foreach (var name in _names)
            {
                var path = $"SYSTEM\\CurrentControlSet\\Services\\{name}";
                var selection = new Win32ServiceStartupSelection(
                    owner.Metadata.Id, name, path,
                    "SCM startup configuration and owned recovery require Native family qualification. No service will be changed.");
                // The lambda captures name, so each scoped backend reads metadata only for its own
                // service.
                backends.Add(path, new ScopedWin32ServiceStartupBackend(owner._backend, () => owner._metadata(name), owner._qualification, Win32ServiceStartupScope.WindowsSearch,
                    (selected, expected, requested, token) => {
                        // Rollback and other calls reach the transport without this recheck; only
                        // an active Apply rechecks.
                        if (_forward) owner.RequireSelection(_discovered, _environment, token);
                        return owner._change(selected, expected, requested, token);
                    }, selection));
            }
            // The single value is the Start DWORD set to 4, written only under the paths in the
            // backends dictionary.
            _inner = new MoldsDynamicMachineRegistryTweak(
                owner.Metadata, () => [..backends.Keys],
                [new MoldsDynamicRegistryValue("Start", RegistryValueKind.DWord, 4)],
                1, MoldsDynamicRegistryTargetSemantics.Generic, _names, new SelectedBackend(backends));
        }

        public TweakMetadata Metadata => _owner.Metadata;
        public bool SupportsResourceMutationEvidence => _inner.SupportsResourceMutationEvidence;
        public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) => _inner.DescribeMutationTargets(context);
        internal MoldsDynamicRegistryState ReadValidatedBackup(BackupArtifact backup) => _inner.ReadValidatedServiceStartupBackup(backup);

        public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
        {
            // A restore-bound instance detects without a recheck, since it has no environment to
            // compare.
            if (_allowForward) RequireForward(cancellationToken);
            return _inner.DetectAsync(context, cancellationToken);
        }

        public async ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        {
            // Cleared first so a failed or cancelled capture leaves Apply blocked.
            _prepared = false;
            RequireForward(cancellationToken);
            var backup = await _inner.CaptureBackupAsync(context, detection, cancellationToken).ConfigureAwait(false);
            _prepared = true;
            return backup;
        }

        public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        {
            if (!_prepared) return OperationResult.Blocked("A fresh original must be captured before this updater Apply attempt.");
            // The flag is consumed before the recheck, so a failed recheck also requires a new
            // capture.
            _prepared = false;
            try { RequireForward(cancellationToken); }
            catch (Exception failure) when (AcquisitionFailure(failure) || failure is InvalidOperationException)
            { return OperationResult.Blocked("The bound updater selection is unavailable or changed; capture a fresh original before another Apply attempt."); }
            // Guards against a second Apply on the same instance while one is running; the finally
            // block always clears the flag.
            if (_forward) throw new InvalidOperationException("The updater operation is already active.");
            _forward = true;
            try { return await _inner.ApplyAsync(context, detection, cancellationToken).ConfigureAwait(false); }
            finally { _forward = false; }
        }

        public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        {
            RequireForward(cancellationToken); return _inner.VerifyAsync(context, detection, cancellationToken);
        }
        /// <summary>
        /// No recheck, so a restore-bound instance can roll back even after the live inventory
        /// changed.
        /// </summary>
        public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken) =>
            _inner.RollbackAsync(context, backup, cancellationToken);

        private void RequireForward(CancellationToken token)
        {
            if (!_allowForward) throw new InvalidOperationException("A recorded recovery selection cannot authorize Apply.");
            _owner.RequireSelection(_discovered, _environment, token);
        }
    }

    /// <summary>
    /// Routes each call by exact ordinal path to the scoped backend built for that service.
    /// </summary>
    private sealed class SelectedBackend(IReadOnlyDictionary<string, IMoldsServiceRegistryBackend> backends)
        : IMoldsServiceRegistryBackend
    {
        /// <summary>
        /// The context is a JSON array of each path with its backend context.
        /// </summary>
        public string ReadContext() => JsonSerializer.Serialize(backends.Select(item => new { item.Key, Context = item.Value.ReadContext() }).ToArray());
        public MoldsDynamicRegistryKeySnapshot Read(string path) => Select(path).Read(path);
        public IMoldsServiceRegistryKey OpenExisting(string path) => Select(path).OpenExisting(path);
        /// <summary>
        /// Any path outside the selection throws instead of reaching a default backend.
        /// </summary>
        private IMoldsServiceRegistryBackend Select(string path) => backends.TryGetValue(path, out var backend) ? backend
            : throw new InvalidDataException("The service path is outside the immutable selection.");
    }
}

public static class WindowsGoogleUpdaterStartupFactory
{
    /// <summary>
    /// Wires native inventory, metadata capture, qualification and the SCM transport; metadata uses
    /// the same Services path form as Resolved.
    /// </summary>
    public static WindowsGoogleUpdaterStartupTweak Create(GoogleUpdaterStartupScope scope)
    {
        var definition = GoogleUpdaterStartupDefinitions.For(scope);
        var backend = new NativeMoldsServiceRegistryBackend();
        return new WindowsGoogleUpdaterStartupTweak(
            scope, ReadNativeInventory, backend,
            name => ScopedWin32ServiceStartupFactory.ReadNativeMetadata(backend, new Win32ServiceStartupSelection(
                definition.Id, name, $"SYSTEM\\CurrentControlSet\\Services\\{name}",
                "SCM startup configuration and owned recovery require Native family qualification. No service will be changed.")),
            () => NativeFamilyQualifications.ScmStartup,
            WindowsServiceStartTypeTransport.Change);
    }

    /// <summary>
    /// Same wiring as Create except callers supply the inventory, backend, metadata and
    /// qualification, and the transport opens services through openService.
    /// </summary>
    internal static WindowsGoogleUpdaterStartupTweak CreateForTesting(
        GoogleUpdaterStartupScope scope,
        Func<GoogleUpdaterServiceInventory> readInventory,
        IMoldsServiceRegistryBackend readOnlyBackend,
        Func<string, Win32ServiceStartupMetadata> captureMetadata,
        Func<string?> qualificationReason,
        Func<string, IServiceStartTypeSession> openService)
    {
        ArgumentNullException.ThrowIfNull(openService);
        return new WindowsGoogleUpdaterStartupTweak(scope, readInventory, readOnlyBackend, captureMetadata,
            qualificationReason, (name, expected, requested, token) => WindowsServiceStartTypeTransport.Change(
                name, expected, requested, openService, token));
    }

    /// <summary>
    /// Requires a 64-bit process, opens the Services key read-only, validates its name binding
    /// before and after, and reads the subkey names twice; any difference between the sorted reads
    /// fails the acquisition.
    /// </summary>
    private static GoogleUpdaterServiceInventory ReadNativeInventory()
    {
        if (!Environment.Is64BitProcess) throw new InvalidDataException("The Registry64 process context is required.");
        const string path = @"SYSTEM\CurrentControlSet\Services";
        using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, false) ??
            throw new InvalidDataException("The Services root could not be acquired.");
        var binding = NativeSystemRegistryNameBinding.Acquire(path, root);
        void Validate() => binding.ValidateServicesRoot(root.Name, NativeRegistryKeyNameReader.Read(root.Handle, CancellationToken.None));
        Validate();
        var before = root.GetSubKeyNames();
        // Checked before the second read so an oversized inventory fails early; ReadNames applies
        // the same bound again.
        if (before.Length > 16_384) throw new InvalidDataException("The Services inventory exceeds its acquisition bound.");
        var after = root.GetSubKeyNames();
        if (!before.Order(StringComparer.Ordinal).SequenceEqual(after.Order(StringComparer.Ordinal), StringComparer.Ordinal))
            throw new InvalidDataException("The Services inventory changed during acquisition.");
        Validate();
        // RootExisted and Complete are true because any failure above throws instead of returning.
        return new GoogleUpdaterServiceInventory(true, true, Array.AsReadOnly(before));
    }
}
