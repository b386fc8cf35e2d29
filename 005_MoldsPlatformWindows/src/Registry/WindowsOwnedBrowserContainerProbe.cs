/*
 * Creates one empty registry key under HKEY_LOCAL_MACHINE\SOFTWARE\Policies in the 64-bit view,
 * then checks it, deletes it and confirms that it is gone, as a lifecycle that runs once per plan.
 * Prepare issues a plan, allowing each scenario and each id only once. Create reads and stores the
 * execution context, asks the port for a key it reports as newly created, and wraps it in a
 * session whose close callback sets _closed. ReadIndependentAbsence re-reads the context on both
 * sides of an absence read, and only a precise not-found result sets _absenceConfirmed, which the
 * next Prepare requires. NativePort backs these calls with real handles held in a NativeAnchor for
 * each plan, and the static tree helpers check the three-node snapshots.
 */
namespace Molds.Platform.Windows.Registry;

using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Domain;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsOwnedBrowserContainerProbe {
    /// <summary>
    /// Win32 status codes; 2 and 3 are the only statuses accepted as a precise not-found result
    /// when absence is read.
    /// </summary>
    private const int Success = 0;
    private const int FileNotFound = 2;
    private const int PathNotFound = 3;
    /// <summary>
    /// RegCreateKeyExW reports this disposition when it made a new key; any other disposition is
    /// refused, so an existing key is never taken over.
    /// </summary>
    private const uint RegCreatedNewKey = 1u;
    private const uint ReservedZero = 0u;
    private const uint RegOptionNonVolatile = 0u;
    /// <summary>
    /// Access mask passed to RegCreateKeyExW for the created anchor handle.
    /// </summary>
    private const uint CreateOwnedProbeAccess = 0x2001Fu;
    /// <summary>
    /// Passed as the access argument of RegDeleteKeyExW so the deletion uses the 64-bit registry
    /// view.
    /// </summary>
    private const uint Registry64 = 0x100u;

    /// <summary>
    /// Supplies probe ids; the internal constructor uses Guid.NewGuid, and ForTesting can inject a
    /// deterministic source.
    /// </summary>
    private readonly Func<Guid> _newId;
    private readonly IOwnedBrowserContainerProbePort _port;
    /// <summary>
    /// Neither set is ever cleared, so each id and each scenario can be issued at most once for the
    /// life of this instance.
    /// </summary>
    private readonly HashSet<Guid> _issuedIds = [];
    private readonly HashSet<OwnedBrowserContainerProbeScenario> _issuedScenarios = [];
    /// <summary>
    /// The one current plan; RequirePlan accepts only this exact instance, compared by reference.
    /// </summary>
    private OwnedBrowserContainerProbePlan? _plan;
    /// <summary>
    /// Context captured during Create; ReadIndependentAbsence requires later context reads to equal
    /// it.
    /// </summary>
    private LocalMachineRegistryPreferenceContext? _context;
    /// <summary>
    /// _attempted blocks a second Create, _closed records that the plan selection was closed, and
    /// _absenceConfirmed records a not-found read; Prepare resets all three.
    /// </summary>
    private bool _attempted;
    private bool _closed;
    private bool _absenceConfirmed;

    /// <summary>
    /// Production constructor: random Guid ids and the native registry port.
    /// </summary>
    internal WindowsOwnedBrowserContainerProbe() : this(Guid.NewGuid, new NativePort()) {}

    private WindowsOwnedBrowserContainerProbe(Func<Guid> newId, IOwnedBrowserContainerProbePort port) {
        _newId = newId;
        _port = port;
    }

    /// <summary>
    /// Test entry point that injects the id source and the port, rejecting null for either.
    /// </summary>
    internal static WindowsOwnedBrowserContainerProbe ForTesting(
        Func<Guid> newId,
        IOwnedBrowserContainerProbePort port) {
        ArgumentNullException.ThrowIfNull(newId);
        ArgumentNullException.ThrowIfNull(port);
        return new WindowsOwnedBrowserContainerProbe(newId, port);
    }

    internal OwnedBrowserContainerProbePlan Prepare(OwnedBrowserContainerProbeScenario scenario) {
        if (!Enum.IsDefined(scenario))
            throw new ArgumentOutOfRangeException(nameof(scenario));
        // The first call passes because _plan is null; after that, a new plan needs the previous
        // one closed, its absence confirmed and its cleanup acknowledged by the plan itself.
        if (_plan is not null && (!_closed || !_absenceConfirmed || !_plan.CleanupAcknowledged))
            throw new InvalidOperationException("The previous own-object plan has not completed verified cleanup.");
        // Checked before an id is generated, so a refused scenario consumes no id.
        if (_issuedScenarios.Contains(scenario))
            throw new InvalidOperationException("This fixed own-object scenario was already issued.");
        var plan = new OwnedBrowserContainerProbePlan(_newId(), scenario);
        plan.RequireShape();
        // If an injected id source returns a Guid already seen, this throws before the scenario is
        // recorded, so the scenario can still be issued later.
        if (!_issuedIds.Add(plan.ProbeId))
            throw new InvalidDataException("An own-object nonce cannot be reused.");
        _issuedScenarios.Add(scenario);
        // The flags are reset for the new plan, and _plan is replaced only on return.
        _attempted = false;
        _closed = false;
        _absenceConfirmed = false;
        _context = null;
        return _plan = plan;
    }

    internal OwnedBrowserContainerProbeSession Create(OwnedBrowserContainerProbePlan plan) {
        RequirePlan(plan);
        // _attempted is set before any work, so even a failed attempt cannot be retried; a fresh
        // plan from Prepare is needed.
        if (_attempted)
            throw new InvalidOperationException("An own-object creation attempt cannot be retried or adopted.");
        _attempted = true;
        IDisposable? lifetime = null;
        try {
            // The context is read before creation and kept in _context, which
            // ReadIndependentAbsence later compares against.
            _context = ReadContext(plan);
            var creation = _port.CreateAnchor(plan)
                ?? throw new InvalidDataException("Own anchor creation returned no observation.");
            // The lifetime is taken before the status checks so the catch block can dispose it if
            // a check fails.
            lifetime = creation.Lifetime;
            if (creation.NativeStatus != 0)
                throw new Win32Exception(creation.NativeStatus, "Own anchor creation failed.");
            if (creation.Disposition != RegCreatedNewKey || lifetime is null)
                throw new InvalidDataException("Own anchor creation was not acknowledged NEW; no existing key was adopted.");
            // The context is bound before creation is acknowledged on the plan.
            plan.BindCreationContext(_context);
            plan.AcknowledgeCreation();
            // The session's close callback closes the plan selection and marks this probe closed,
            // which ReadIndependentAbsence requires.
            var session = new OwnedBrowserContainerProbeSession(
                plan,
                _context,
                _port,
                lifetime,
                () => { plan.CloseSelection(); _closed = true; },
                creation.NativeStatus,
                creation.Disposition!.Value);
            // The first capture must show an empty anchor and no parent, leaf or value; anything
            // else means the key was not a fresh empty original.
            var first = session.Capture();
            if (!first.AnchorEmpty || first.ParentExists || first.LeafExists || first.ValueExists)
                throw new InvalidDataException("The newly created own anchor is not an acquired empty original.");
            return session;
        } catch (Exception preparation) {
            plan.CloseSelection();
            _closed = true;
            try { lifetime?.Dispose(); } catch (Exception cleanup) {
                throw new AggregateException("Own anchor preparation and cleanup failed.", preparation, cleanup);
            }
            throw;
        }
    }

    internal OwnedBrowserContainerProbeAbsenceObservation ReadIndependentAbsence(OwnedBrowserContainerProbePlan plan) {
        RequirePlan(plan);
        if (!_attempted || !_closed || _context is null)
            throw new InvalidOperationException("Independent absence requires a closed attempted own-object lifetime.");
        // The context is read before and after the absence read and must match the one from Create
        // each time, which brackets the observation.
        var context = ReadContext(plan);
        if (context != _context)
            throw new InvalidDataException("The own-object execution context changed before absence observation.");
        var observation = _port.ReadAbsence(plan)
            ?? throw new InvalidDataException("Own-object absence was not acquired.");
        if (ReadContext(plan) != context)
            throw new InvalidDataException("The own-object execution context changed during absence observation.");
        // An absence claim is rejected unless the native status is 2 or 3 and no failure is
        // reported.
        if (observation.Absent
            && (observation.NativeStatus is not (FileNotFound or PathNotFound)
                || observation.Failure is not null))
            throw new InvalidDataException("Own-object absence has no precise not-found acquisition.");
        // A present key returns its observation without throwing, but leaves _absenceConfirmed
        // false, so Prepare stays blocked.
        _absenceConfirmed = observation.Absent
                            && observation.Failure is null
                            && observation.NativeStatus is FileNotFound or PathNotFound;
        return observation;
    }

    /// <summary>
    /// Wraps the port read: a null result throws, and every context must pass RequireContext.
    /// </summary>
    private LocalMachineRegistryPreferenceContext ReadContext(OwnedBrowserContainerProbePlan plan) {
        var context = _port.ReadContext(plan)
            ?? throw new InvalidDataException("The own-object context was not acquired.");
        RequireContext(plan, context);
        return context;
    }

    private void RequirePlan(OwnedBrowserContainerProbePlan plan) {
        // A plan with equal contents but a different instance is rejected.
        if (!ReferenceEquals(_plan, plan))
            throw new InvalidDataException("The plan was not issued by this own-object probe.");
        plan.RequireShape();
    }

    /// <summary>
    /// The context must validate, use the Registry64 view, and carry a selected-keys hash equal to
    /// the one computed for this plan from the Win32 and native forms of the Policies path.
    /// </summary>
    internal static void RequireContext(
        OwnedBrowserContainerProbePlan plan,
        LocalMachineRegistryPreferenceContext context) {
        context.Validate();
        if (context.View != LocalMachineRegistryView.Registry64
            || context.SelectedKeysSha256 != NativeLocalMachineRegistryPreferenceContext
                .OwnedBrowserPolicySelectionHash(
                    plan,
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies",
                    @"\REGISTRY\MACHINE\SOFTWARE\Policies"))
            throw new InvalidDataException("The own-object context is outside its acquired Registry64 selection.");
    }

    internal static void ValidateTree(
        OwnedBrowserContainerProbePlan plan,
        OwnedBrowserContainerProbeTree? tree) {
        // Exactly three nodes are required; together with the checks below, each of the anchor,
        // parent and leaf paths then appears exactly once.
        if (tree?.Nodes is not { Count: 3 })
            throw new InvalidDataException("The complete own-object tree was not acquired.");
        string[] expected =
            [plan.AnchorPath, plan.ParentPath, plan.LeafPath];
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in tree.Nodes) {
            // Each node must match one expected path case-insensitively, must not repeat an
            // earlier path, and must carry non-null name lists with no null or case-insensitively
            // duplicated entries.
            if (node is null
                || !expected.Contains(node.KeyPath, StringComparer.OrdinalIgnoreCase)
                || !paths.Add(node.KeyPath)
                || node.ValueNames is null
                || node.SubKeyNames is null
                || node.ValueNames.Any(name => name is null)
                || node.SubKeyNames.Any(name => name is null)
                || node.ValueNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != node.ValueNames.Count
                || node.SubKeyNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != node.SubKeyNames.Count)
                throw new InvalidDataException("The own-object tree has missing, repeated or foreign observations.");
            // An absent node must report no names and empty lists.
            if (!node.Exists) {
                if (node.ReportedName is not null
                    || node.NativeName is not null
                    || node.ValueNames.Count != 0
                    || node.SubKeyNames.Count != 0)
                    throw new InvalidDataException("An absent own container has contradictory observations.");
                continue;
            }
            // A present node's .NET name and native name must both be its key path under the
            // HKEY_LOCAL_MACHINE and \REGISTRY\MACHINE prefixes.
            if (!string.Equals(node.ReportedName, @"HKEY_LOCAL_MACHINE\" + node.KeyPath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(node.NativeName, @"\REGISTRY\MACHINE\" + node.KeyPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("An own container name differs from its selected Registry64 path.");
            // The anchor may only hold a "Vendor" subkey and the parent only a "Policy" subkey,
            // neither with values; the leaf may hold no subkeys and only values named
            // plan.ValueName.
            bool leaf = node.KeyPath.Equals(plan.LeafPath, StringComparison.OrdinalIgnoreCase);
            string expectedChild = node.KeyPath.Equals(plan.AnchorPath, StringComparison.OrdinalIgnoreCase)
                ? "Vendor"
                : "Policy";
            if (leaf
                ? node.SubKeyNames.Count != 0
                  || node.ValueNames.Any(name => !name.Equals(plan.ValueName, StringComparison.OrdinalIgnoreCase))
                : node.ValueNames.Count != 0
                  || node.SubKeyNames.Any(name => !name.Equals(expectedChild, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Unexpected own-container content was preserved.");
        }
        // Single cannot fail here, because the uniqueness checks above already held.
        var anchor = tree.Nodes.Single(node => node.KeyPath.Equals(plan.AnchorPath, StringComparison.OrdinalIgnoreCase));
        var parent = tree.Nodes.Single(node => node.KeyPath.Equals(plan.ParentPath, StringComparison.OrdinalIgnoreCase));
        var leafNode = tree.Nodes.Single(node => node.KeyPath.Equals(plan.LeafPath, StringComparison.OrdinalIgnoreCase));
        // The anchor must exist; the parent must exist exactly when the anchor lists one subkey,
        // and the leaf exactly when the parent lists one. For example, an anchor listing "Vendor"
        // with an absent parent gives true != false and throws.
        if (!anchor.Exists
            || anchor.SubKeyNames.Count == 1 != parent.Exists
            || parent.SubKeyNames.Count == 1 != leafNode.Exists)
            throw new InvalidDataException("The own-container hierarchy is incomplete or contradictory.");
    }

    /// <summary>
    /// Nodes are sorted by path, but name order inside a node is kept in the serialized text, which
    /// is why ReadNode and FreezeTree sort the names.
    /// </summary>
    internal static string TreeHash(OwnedBrowserContainerProbeTree tree) =>
        OwnedBrowserContainerProbePlan.Hash(System.Text.Json.JsonSerializer.Serialize(
            tree.Nodes.OrderBy(node => node.KeyPath, StringComparer.OrdinalIgnoreCase)));

    /// <summary>
    /// Validates, then copies each node with its value and subkey names sorted case-insensitively,
    /// giving a snapshot whose hash can be compared with a later ReadTree.
    /// </summary>
    internal static OwnedBrowserContainerProbeTree FreezeTree(
        OwnedBrowserContainerProbePlan plan,
        OwnedBrowserContainerProbeTree tree) {
        ValidateTree(plan, tree);
        return new([
            .. tree.Nodes.Select(node => node with {
                ValueNames = [.. node.ValueNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)],
                SubKeyNames = [.. node.SubKeyNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)]
            })
        ]);
    }

    /// <summary>
    /// Real port: keeps one NativeAnchor per plan, and the anchor's dispose callback removes its
    /// entry.
    /// </summary>
    private sealed class NativePort : IOwnedBrowserContainerProbePort {
        private readonly Dictionary<OwnedBrowserContainerProbePlan, NativeAnchor> _anchors = [];

        public LocalMachineRegistryPreferenceContext ReadContext(OwnedBrowserContainerProbePlan plan) {
            var context = NativeLocalMachineRegistryPreferenceContext.AcquireOwnedBrowserPolicy(plan);
            // While the anchor is held and not deleted, each context read also validates the live
            // tree.
            if (_anchors.TryGetValue(plan, out var anchor) && !anchor.Deleted)
                ValidateTree(plan, ReadTree(plan));
            return context;
        }

        public OwnedBrowserContainerProbeAnchorCreation CreateAnchor(OwnedBrowserContainerProbePlan plan) {
            // The NativeAnchor constructor performs the creation and throws on failure, so
            // reaching the return means status 0 and a new key. Add throws if this plan already
            // has an anchor.
            var anchor = new NativeAnchor(plan, () => _anchors.Remove(plan));
            _anchors.Add(plan, anchor);
            return new(Success, RegCreatedNewKey, anchor);
        }

        /// <summary>
        /// The store re-reads the context, and with it the tree, through the callback passed here.
        /// </summary>
        public LocalMachineRegistryPreferenceGroupStore CreateStore(
            OwnedBrowserContainerProbePlan plan,
            int desiredDword) => LocalMachineRegistryPreferenceGroupStore.CreateOwnedBrowserProbeNativeBound(
                plan,
                desiredDword,
                () => ReadContext(plan));

        public OwnedBrowserContainerProbeTree ReadTree(OwnedBrowserContainerProbePlan plan) {
            if (!_anchors.TryGetValue(plan, out var anchor) || anchor.Deleted)
                throw new InvalidDataException("The own anchor lifetime is unavailable.");
            // Retention is checked before and after the three reads, so the snapshot is bracketed
            // by checks on the held handle.
            anchor.RequireRetained();
            using var controlRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            var nodes = new[] { plan.AnchorPath, plan.ParentPath, plan.LeafPath }
                .Select(path => ReadNode(controlRoot, path, plan))
                .ToArray();
            anchor.RequireRetained();
            return new OwnedBrowserContainerProbeTree(nodes);
        }

        private static OwnedBrowserContainerProbeNode ReadNode(
            RegistryKey controlRoot,
            string path,
            OwnedBrowserContainerProbePlan plan) {
            using var key = NativeRegistryKeyNameReader.OpenReadOnly(controlRoot, path, RegistryView.Registry64);
            // A missing key becomes a node with Exists false, null names and empty lists, matching
            // what ValidateTree expects of an absent node.
            if (key is null)
                return new OwnedBrowserContainerProbeNode(
                    path,
                    false,
                    null,
                    null,
                    [],
                    []);
            bool leaf = path.Equals(plan.LeafPath, StringComparison.OrdinalIgnoreCase);
            int valueCount = key.ValueCount;
            int subKeyCount = key.SubKeyCount;
            // Scope limits: the leaf may have at most one value and no subkeys; the other keys no
            // values and at most one subkey.
            if (valueCount > (leaf ? 1 : 0) || subKeyCount > (leaf ? 0 : 1))
                throw new InvalidDataException("Unexpected own-container content exceeds the fixed probe scope.");
            var values = key.GetValueNames().Order(StringComparer.OrdinalIgnoreCase).ToArray();
            var subKeys = key.GetSubKeyNames().Order(StringComparer.OrdinalIgnoreCase).ToArray();
            // Names and counts are read again and compared, so any change during the read is
            // refused.
            if (values.Length != valueCount
                || subKeys.Length != subKeyCount
                || key.ValueCount != valueCount
                || key.SubKeyCount != subKeyCount)
                throw new InvalidDataException("The own-container metadata changed while it was acquired.");
            // The reported name comes from RegistryKey.Name and the native name from the open
            // handle; ValidateTree compares both against the path.
            return new OwnedBrowserContainerProbeNode(
                path,
                true,
                key.Name,
                NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None),
                values,
                subKeys);
        }

        public OwnedBrowserContainerProbeDeleteObservation DeleteAnchor(
            OwnedBrowserContainerProbePlan plan,
            OwnedBrowserContainerProbeTree expected,
            Action entered,
            CancellationToken token) {
            token.ThrowIfCancellationRequested();
            var current = ReadTree(plan);
            ValidateTree(plan, current);
            // Deletion is refused without an exception unless the tree hash equals the expected
            // one, parent and leaf are absent, and the anchor is empty. Key paths are compared
            // ordinally here.
            if (TreeHash(current) != TreeHash(expected)
                || current.Nodes.Any(node => node.KeyPath != plan.AnchorPath && node.Exists)
                || current.Nodes.Single(node => node.KeyPath == plan.AnchorPath) is not { ValueNames.Count: 0, SubKeyNames.Count: 0 })
                return new OwnedBrowserContainerProbeDeleteObservation(
                    false,
                    false,
                    null,
                    "The own anchor changed or is not empty.");
            // Retention is checked again, and cancellation is checked last, before entered(); once
            // entered runs, the delete is not cancelled.
            var anchor = _anchors[plan];
            anchor.RequireRetained();
            token.ThrowIfCancellationRequested();
            entered();
            // Deletes by the last path segment relative to the held Policies handle; for example,
            // SOFTWARE\Policies\Probe passes "Probe".
            int status = RegDeleteKeyExW(
                anchor.PolicyHandle,
                plan.AnchorPath[(plan.AnchorPath.LastIndexOf('\\') + 1)..],
                Registry64,
                0);
            // Deleted is set only after success, so later ReadTree and RequireRetained calls
            // refuse this anchor.
            if (status != Success)
                throw new Win32Exception(status, "Own empty-anchor removal failed.");
            anchor.Deleted = true;
            return new OwnedBrowserContainerProbeDeleteObservation(true, true, status, null);
        }

        public OwnedBrowserContainerProbeAbsenceObservation ReadAbsence(OwnedBrowserContainerProbePlan plan) {
            using var controlRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = NativeRegistryKeyNameReader.OpenReadOnly(
                controlRoot,
                plan.AnchorPath,
                RegistryView.Registry64,
                out int status);
            // Absent means the read-only open returned no key; the open status is passed through,
            // and the failure is always null here.
            return new OwnedBrowserContainerProbeAbsenceObservation(key is null, status, null);
        }
    }

    /// <summary>
    /// Holds the 64-bit base key, the writable Policies key and the created anchor; creation
    /// happens in the constructor, and the port sets Deleted.
    /// </summary>
    private sealed class NativeAnchor : IDisposable {
        private readonly OwnedBrowserContainerProbePlan _plan;
        private readonly Action _closed;
        private RegistryKey? _root;
        private RegistryKey? _policies;
        private RegistryKey? _created;
        private bool _disposed;
        internal bool Deleted;
        /// <summary>
        /// Throws only when the Policies key was never opened.
        /// </summary>
        internal SafeRegistryHandle PolicyHandle =>
            _policies?.Handle ?? throw new ObjectDisposedException(nameof(NativeAnchor));

        internal NativeAnchor(OwnedBrowserContainerProbePlan plan, Action closed) {
            _plan = plan;
            _closed = closed;
            plan.RequireShape();
            try {
                // Requires a 64-bit process on a 64-bit OS running Windows 10 build 19041 or
                // later.
                if (!Environment.Is64BitProcess
                    || !Environment.Is64BitOperatingSystem
                    || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
                    throw new PlatformNotSupportedException(
                        "The own-container probe requires the reviewed 64-bit Windows platform.");
                _root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                _policies = _root.OpenSubKey(@"SOFTWARE\Policies", true)
                    ?? throw new InvalidDataException("The existing Policies setup anchor was not acquired.");
                NativeLocalMachineRegistryPreferenceContext.OwnedBrowserPolicySelectionHash(
                    plan,
                    _policies.Name,
                    NativeRegistryKeyNameReader.Read(_policies.Handle, CancellationToken.None));
                // Creates only the last segment of the anchor path, relative to the Policies
                // handle.
                int status = RegCreateKeyExW(
                    _policies.Handle,
                    plan.AnchorPath[(plan.AnchorPath.LastIndexOf('\\') + 1)..],
                    ReservedZero,
                    null,
                    RegOptionNonVolatile,
                    CreateOwnedProbeAccess,
                    IntPtr.Zero,
                    out var handle,
                    out uint disposition);
                // On success the handle belongs to the RegistryKey, and the local is set to null
                // so the finally block leaves it open; on any failure, finally closes the raw
                // handle.
                try {
                    if (status != Success)
                        throw new Win32Exception(status, "Own anchor creation failed.");
                    if (handle is null || handle.IsInvalid || handle.IsClosed
                        || disposition != RegCreatedNewKey)
                        throw new InvalidDataException("The own anchor was not confirmed newly created; no existing key was adopted.");
                    _created = RegistryKey.FromHandle(handle, RegistryView.Registry64);
                    handle = null;
                } finally {
                    handle?.Dispose();
                }
                // A fresh anchor must have neither values nor subkeys.
                RequireRetained();
                if (_created.ValueCount != 0 || _created.SubKeyCount != 0)
                    throw new InvalidDataException("The newly created own anchor contains unexpected content.");
            } catch (Exception preparation) {
                // Dispose also runs the removal callback, but the port has not yet added this
                // anchor to its map, so that removal finds nothing.
                try { Dispose(); } catch (Exception cleanup) {
                    throw new AggregateException("Own anchor creation and handle cleanup failed.", preparation, cleanup);
                }
                throw;
            }
        }

        internal void RequireRetained() {
            // Requires an open, undeleted created key whose native name is the plan's anchor path,
            // with no values, at most one subkey, and counts that stay the same across both reads.
            if (_disposed || _created is null || Deleted)
                throw new InvalidDataException("The own anchor creator lifetime is closed.");
            if (!NativeRegistryKeyNameReader.Read(_created.Handle, CancellationToken.None)
                    .Equals(@"\REGISTRY\MACHINE\" + _plan.AnchorPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The retained own anchor has another native name.");
            int valueCount = _created.ValueCount;
            int subKeyCount = _created.SubKeyCount;
            if (valueCount != 0 || subKeyCount > 1)
                throw new InvalidDataException("Unexpected retained own-anchor contents were preserved.");
            if (_created.GetValueNames().Length != valueCount
                || _created.GetSubKeyNames().Length != subKeyCount
                || _created.ValueCount != valueCount
                || _created.SubKeyCount != subKeyCount)
                throw new InvalidDataException("The retained own-anchor metadata changed during acquisition.");
        }

        /// <summary>
        /// Idempotent. Each key is closed in turn even if an earlier close throws, and the callback
        /// runs regardless; one failure is rethrown with its original stack, while several are
        /// aggregated.
        /// </summary>
        public void Dispose() {
            if (_disposed)
                return;
            _disposed = true;
            List<Exception> failures = [];
            foreach (var key in new[] { _created, _policies, _root })
                try { key?.Dispose(); } catch (Exception failure) { failures.Add(failure); }
            _closed();
            if (failures.Count == 1)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
            if (failures.Count > 1)
                throw new AggregateException("Own anchor handles did not all close cleanly.", failures);
        }
    }

    /// <summary>
    /// Returns a Win32 status and outputs the new handle together with whether the key was created
    /// or opened.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int RegCreateKeyExW(
        SafeRegistryHandle key,
        string subKey,
        uint reserved,
        string? keyClass,
        uint options,
        uint access,
        IntPtr securityAttributes,
        out SafeRegistryHandle result,
        out uint disposition);

    /// <summary>
    /// Deletes the named subkey of the given key; the access argument selects the registry view.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int RegDeleteKeyExW(
        SafeRegistryHandle key,
        string subKey,
        uint access,
        uint reserved);
}
