/*
 * Keeps a fixed set of local-machine Registry DWORD targets: it captures their keys and values
 * into a state record, then validates, fingerprints and parses such states. It writes desired
 * DWORDs only after the live state matches an expected one, and restores captured values unless
 * something else changed them. Factories bind the store either to caller delegates for capture,
 * write and key removal, or to direct Registry access plus a context acquisition. The NativeBound
 * factories restrict which targets they accept. With a context bound, EnsureContext re-acquires it
 * around reads and writes, and ValidateOpenedKey checks the names of opened keys. The SMB, QoS and
 * WSUS writers do one compare-then-write and report each stage in a result record.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Networking;

namespace Molds.Platform.Windows.Registry;

internal sealed partial class LocalMachineRegistryPreferenceGroupStore
{
    /// <summary>
    /// Validated targets sorted by KeyPath, then ValueName, ignoring case; each key/value pair is
    /// unique ignoring case. This order sets the write order in Apply and the value order inside
    /// each captured key.
    /// </summary>
    private readonly IReadOnlyList<LocalMachineRegistryPreferenceTarget> _targets;
    /// <summary>
    /// One entry per distinct key path, in the same sorted order. Browser-policy and Edge stores
    /// prepend a value-less parent entry, so index 0 is that parent; Capture, Validate and the
    /// parent/leaf existence checks rely on this layout.
    /// </summary>
    private readonly IReadOnlyList<SelectedKey> _selectedKeys;
    /// <summary>
    /// Set only for browser-policy and owned-probe stores. When non-null, keys open through the
    /// 64-bit root, WriteValue may create the leaf, DescribeOwnershipTargets adds container
    /// identities, and Validate enforces the parent/leaf existence rule.
    /// </summary>
    private readonly string? _browserPolicyKey;
    private readonly OwnedBrowserContainerProbePlan? _ownedBrowserProbe;
    /// <summary>
    /// Non-null marks an Edge store whose mutating members throw; the value records whether the
    /// EdgeUpdate target is part of the five-target form.
    /// </summary>
    private readonly bool? _edgePolicyOriginalIncludeUpdater;
    /// <summary>
    /// The three delegates are either all null, so real Registry calls are used, or all set; the
    /// public constructor rejects any mix.
    /// </summary>
    private readonly Func<LocalMachineRegistryPreferenceState>? _capture;
    private readonly Action<string, string, RegistryValueSnapshot>? _writeValue;
    private readonly Action<string>? _removeEmptyKey;
    /// <summary>
    /// Context acquisition; null means HasContext is false and every expected context passed in
    /// must also be null.
    /// </summary>
    private readonly Func<LocalMachineRegistryPreferenceContext>? _readContext;
    /// <summary>
    /// Not readonly because the WSUS factories assign these after construction; a non-null writer
    /// sends WriteSelectedValue to WriteWsusRetained.
    /// </summary>
    private Func<string, LocalMachineRegistryView, IWsusPolicyWriteHandle?>? _wsusOpenForWrite;
    private Func<WsusPolicyReadObservation>? _wsusAcquireNative;

    public LocalMachineRegistryPreferenceGroupStore(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets,
        Func<LocalMachineRegistryPreferenceState>? capture = null,
        Action<string, string, RegistryValueSnapshot>? writeValue = null,
        Action<string>? removeEmptyKey = null)
    {
        // Count is read once and then checked against what enumeration yields, so a collection
        // whose enumeration disagrees with its Count is rejected instead of silently trusted.
        ArgumentNullException.ThrowIfNull(targets);
        var count = targets.Count;
        if (count <= 0)
        {
            throw new ArgumentException(
                "At least one Registry preference target is required.",
                nameof(targets));
        }

        var validated = new List<LocalMachineRegistryPreferenceTarget>();
        foreach (var target in targets)
        {
            // Stops as soon as enumeration yields more than Count items; the check after the loop
            // catches the opposite case of fewer items. Example: Count 2 with three yielded items
            // fails on the third.
            if (validated.Count == count)
            {
                throw new ArgumentException(
                    "The actual Registry target selection exceeds its declared coverage.",
                    nameof(targets));
            }
            if (target is null)
            {
                throw new ArgumentException(
                    "The Registry target selection contains a missing target.",
                    nameof(targets));
            }

            ArgumentException.ThrowIfNullOrWhiteSpace(target.KeyPath, "target.KeyPath");
            ArgumentException.ThrowIfNullOrWhiteSpace(target.ValueName, "target.ValueName");
            validated.Add(target);
        }
        if (validated.Count != count)
        {
            throw new ArgumentException(
                "The Registry target selection does not cover its declared members.",
                nameof(targets));
        }

        // Duplicates are found on the joined "KeyPath\ValueName" text ignoring case, so
        // "Software\X" + "Y" and "SOFTWARE\x" + "y" count as the same target.
        var duplicate = validated
            .GroupBy(
                target => $"{target.KeyPath}\\{target.ValueName}",
                StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new ArgumentException(
                $"The Registry preference target '{duplicate.Key}' is duplicated.",
                nameof(targets));
        }

        // Sorting makes the store independent of the caller's order; GroupBy then keeps
        // first-appearance order, so the selected keys come out sorted too.
        _targets = [.. validated
            .OrderBy(target => target.KeyPath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(target => target.ValueName, StringComparer.OrdinalIgnoreCase)];
        _selectedKeys = _targets.GroupBy(target => target.KeyPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => new SelectedKey(group.Key, [.. group]))
            .ToArray();
        // Example: passing capture and writeValue but no removeEmptyKey fails here, because
        // Restore would then mix delegates with real Registry key deletion.
        if ((capture is null) != (writeValue is null) ||
            (capture is null) != (removeEmptyKey is null))
        {
            throw new ArgumentException(
                "Synthetic preference transport must replace all Registry operations together.");
        }
        _capture = capture;
        _writeValue = writeValue;
        _removeEmptyKey = removeEmptyKey;
    }

    /// <summary>
    /// Extends the public constructor with a context source and one of three optional modes: the
    /// read-only Edge selection, a named browser policy leaf, or an owned browser probe plan.
    /// </summary>
    private LocalMachineRegistryPreferenceGroupStore(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets,
        Func<LocalMachineRegistryPreferenceState>? capture,
        Action<string, string, RegistryValueSnapshot>? writeValue,
        Action<string>? removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        string? browserPolicyKey = null,
        bool edgePolicyOriginal = false,
        OwnedBrowserContainerProbePlan? ownedBrowserProbe = null)
        : this(targets, capture, writeValue, removeEmptyKey)
    {
        _readContext = readContext;
        _ownedBrowserProbe = ownedBrowserProbe;
        // The Edge mode must have no browser key and all three delegates, and returns before the
        // browser-key logic so that _browserPolicyKey stays null.
        if (edgePolicyOriginal)
        {
            if (browserPolicyKey is not null || capture is null || writeValue is null ||
                removeEmptyKey is null)
            {
                throw new InvalidDataException(
                    "The Edge original requires a complete substituted read-only transport.");
            }
            _edgePolicyOriginalIncludeUpdater = ValidateEdgePolicyOriginalTargets();
            // Prepends the parent of the Edge policy key with no values, so Capture records
            // whether that parent exists and Validate can reject an existing leaf under an absent
            // parent.
            _selectedKeys = [new SelectedKey(
                    NativeLocalMachineRegistryPreferenceContext.BrowserPolicyParent("SOFTWARE\\Policies\\Microsoft\\Edge"),
                    []),
                .. _selectedKeys];
            return;
        }
        if (ownedBrowserProbe is not null)
        {
            // The plan must already hold a created selection before the store is bound to it;
            // ReadContext repeats this check on every acquisition.
            ownedBrowserProbe.RequireCreatedSelection();
        }
        // Neither a browser key nor a probe: a plain context-bound store, done.
        if (browserPolicyKey is null && ownedBrowserProbe is null) return;
        // A probe plan's LeafPath takes precedence; otherwise the supplied key is canonicalised,
        // so later comparisons use one spelling.
        _browserPolicyKey = ownedBrowserProbe?.LeafPath
            ?? NativeLocalMachineRegistryPreferenceContext.CanonicalBrowserPolicyKey(browserPolicyKey!);
        // The targets must all live in exactly one key, and that key must be the declared leaf; a
        // second key or a different leaf fails.
        if (_selectedKeys.Count != 1 ||
            !_selectedKeys[0].Path.Equals(_browserPolicyKey, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The browser policy store must select exactly its declared leaf.");
        // Final layout is [parent, leaf], which Validate reads by index when checking that an
        // existing leaf has an existing parent.
        _selectedKeys = [new SelectedKey(ownedBrowserProbe?.ParentPath ?? NativeLocalMachineRegistryPreferenceContext.BrowserPolicyParent(_browserPolicyKey), []), _selectedKeys[0]];
    }

    /// <summary>
    /// Edge variant bound to direct Registry reads; passing false is rejected, so only the true
    /// form exists.
    /// </summary>
    private LocalMachineRegistryPreferenceGroupStore(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets,
        bool edgePolicyOriginalNative)
        : this(targets, null, null, null)
    {
        if (!edgePolicyOriginalNative) throw new InvalidDataException(
            "The selected Native original variant is not supported.");
        var includeUpdater = ValidateEdgePolicyOriginalTargets();
        _edgePolicyOriginalIncludeUpdater = includeUpdater;
        _selectedKeys = [new SelectedKey(
                NativeLocalMachineRegistryPreferenceContext.BrowserPolicyParent("SOFTWARE\\Policies\\Microsoft\\Edge"),
                []),
            .. _selectedKeys];
        // The lambda captures the local includeUpdater, so each acquisition asks for the four- or
        // five-key Edge selection fixed at construction.
        _readContext = () => NativeLocalMachineRegistryPreferenceContext.AcquireEdgePolicyOriginal(includeUpdater);
    }

    internal static LocalMachineRegistryPreferenceGroupStore CreateEdgePolicyOriginalNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets) =>
        new(targets, true);

    /// <summary>
    /// The key is canonicalised once and shared by the acquisition lambda and the constructor, so
    /// both sides agree on the leaf path.
    /// </summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateBrowserPolicyNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets,
        string policyKey)
    {
        var selected = NativeLocalMachineRegistryPreferenceContext.CanonicalBrowserPolicyKey(policyKey);
        return new LocalMachineRegistryPreferenceGroupStore(targets, null, null, null,
            () => NativeLocalMachineRegistryPreferenceContext.AcquireBrowserPolicy(selected), selected,
            false, null);
    }

    /// <summary>
    /// Same browser-policy binding as the native factory, but every Registry operation and the
    /// context source come from the caller, and none may be null.
    /// </summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateBrowserPolicyBoundForTesting(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets,
        string policyKey,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return new(targets, capture, write, removeEmptyKey, readContext, policyKey, false,
            null);
    }

    /// <summary>
    /// The single target is derived from the plan, so callers cannot add others; the caller
    /// supplies the context source.
    /// </summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateOwnedBrowserProbeNativeBound(
        OwnedBrowserContainerProbePlan plan,
        int desiredDword,
        Func<LocalMachineRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(readContext);
        return new([.. OwnedBrowserProbeTargets(plan, desiredDword)], null, null, null, readContext,
            null, false, plan);
    }

    internal static LocalMachineRegistryPreferenceGroupStore CreateOwnedBrowserProbeBoundForTesting(
        OwnedBrowserContainerProbePlan plan,
        int desiredDword,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return new([.. OwnedBrowserProbeTargets(plan, desiredDword)], capture, write,
            removeEmptyKey, readContext, null, false, plan);
    }

    /// <summary>
    /// Builds the owned-probe target: one DWORD at the plan's leaf and value name.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] OwnedBrowserProbeTargets(
        OwnedBrowserContainerProbePlan plan, int desiredDword)
    {
        ArgumentNullException.ThrowIfNull(plan);
        plan.RequireCreatedSelection();
        // Only 1 and 17 are accepted; for example, desiredDword 2 throws before any store exists.
        if (desiredDword is not (1 or 17))
            throw new InvalidDataException(
                "The own browser-container selection is outside its two fixed stages.");
        return [new(plan.LeafPath, plan.ValueName, desiredDword)];
    }

    /// <summary>
    /// Read-only Edge binding: the write and key-removal delegates only throw, which also satisfies
    /// the rule that all three delegates are supplied together.
    /// </summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateEdgePolicyOriginalBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets,
        Func<LocalMachineRegistryPreferenceState> capture,
        Func<LocalMachineRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(readContext);
        return new(targets, capture,
            (_, _, _) => throw new NotSupportedException(
                "Edge selected-original capture has no write capability."),
            _ => throw new NotSupportedException(
                "Edge selected-original capture has no key-cleanup capability."),
            readContext, null, true);
    }

    internal bool IsEdgePolicyOriginalBound =>
        _edgePolicyOriginalIncludeUpdater is not null;

    /// <summary>
    /// Called first by every mutating member, so an Edge store fails before reading or writing
    /// anything.
    /// </summary>
    private void RejectEdgeOriginalMutation()
    {
        if (_edgePolicyOriginalIncludeUpdater is not null)
            throw new NotSupportedException(
                "Edge selected-original capture has no mutation capability.");
    }

    /// <summary>
    /// Checks that the targets are exactly the Edge selection and returns whether the EdgeUpdate
    /// value is included.
    /// </summary>
    private bool ValidateEdgePolicyOriginalTargets()
    {
        // Four targets are the Edge values alone; five add EdgeUpdate's UpdateDefault. With the
        // four required names checked below, the count leaves no room for extras.
        if (_targets.Count is not (4 or 5))
            throw new InvalidDataException(
                "The Edge original must cover exactly its four or five selected policy resources.");
        var actual = _targets.ToDictionary(
            target => $"{target.KeyPath}|{target.ValueName}",
            target => target.DesiredDword, StringComparer.OrdinalIgnoreCase);
        const string edge = "SOFTWARE\\Policies\\Microsoft\\Edge";
        // Required payloads: BackgroundModeEnabled 0, StartupBoostEnabled 0, EfficiencyModeEnabled
        // 1 and EfficiencyMode 4 or 5; any missing name or other value throws.
        if (!actual.TryGetValue($"{edge}|BackgroundModeEnabled", out var background) ||
            background is not 0 ||
            !actual.TryGetValue($"{edge}|StartupBoostEnabled", out var startup) ||
            startup is not 0 ||
            !actual.TryGetValue($"{edge}|EfficiencyModeEnabled", out var efficiencyModeEnabled) ||
            efficiencyModeEnabled is not 1 ||
            !actual.TryGetValue($"{edge}|EfficiencyMode", out var efficiencyMode) ||
            efficiencyMode is not (4 or 5))
            throw new InvalidDataException(
                "The Edge original has a foreign or incomplete browser selection.");
        var includeUpdater = _targets.Count == 5;
        // UpdateDefault is tied to EfficiencyMode: 4 requires 2 and 5 requires 0. Example: five
        // targets with EfficiencyMode 5 and UpdateDefault 2 throw.
        if (includeUpdater && (!actual.TryGetValue(
                    "SOFTWARE\\Policies\\Microsoft\\EdgeUpdate|UpdateDefault",
                    out var updater) ||
                updater != (efficiencyMode == 4 ? 2 : 0)))
            throw new InvalidDataException(
                "The Edge original has another updater policy selection.");
        return includeUpdater;
    }

    /// <summary>
    /// Binds every operation to caller delegates plus a context source, with no target restrictions
    /// beyond the constructor's; the WSUS factories build on it.
    /// </summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateContextBoundForTesting(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return new(targets, capture, write, removeEmptyKey, readContext);
    }

    /// <summary>One privately selected Memory Management transport.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateMemoryManagementNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        // Each single-target native factory below follows one pattern: construct with null
        // delegates and a key-specific context acquisition, then require exactly one target with a
        // fixed key path, value name and desired DWORD.
        var store = new LocalMachineRegistryPreferenceGroupStore(
            targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquireMemoryManagement);
        // Checked on the sorted store targets, after the constructor has already rejected nulls,
        // blanks and duplicates.
        if (store._targets.Count != 1) throw new InvalidDataException(
            "Native contextual preference transport requires its exact single target.");
        var target = store._targets[0];
        if (!target.KeyPath.Equals(
                "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management",
                StringComparison.OrdinalIgnoreCase) ||
            !target.ValueName.Equals("ClearPageFileAtShutdown",
                StringComparison.OrdinalIgnoreCase) ||
            target.DesiredDword != 0)
            throw new InvalidDataException(
                "Native contextual preference transport is outside its reviewed selection.");
        return store;
    }

    /// <summary>One privately selected UserPresence QoS transport.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateUserPresenceQosNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        var store = new LocalMachineRegistryPreferenceGroupStore(targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquirePowerThrottling);
        if (store._targets.Count != 1) throw new InvalidDataException(
            "Native UserPresence QoS transport requires its exact single target.");
        var target = store._targets[0];
        if (!target.KeyPath.Equals("SYSTEM\\CurrentControlSet\\Control\\Power\\PowerThrottling",
                StringComparison.OrdinalIgnoreCase) ||
            !target.ValueName.Equals("DisableUserPresenceQos",
                StringComparison.OrdinalIgnoreCase) || target.DesiredDword != 1)
            throw new InvalidDataException(
                "Native UserPresence QoS transport is outside its reviewed selection.");
        return store;
    }

    /// <summary>One privately selected local Fast Startup Disabled transport.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateLocalFastStartupNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        var store = new LocalMachineRegistryPreferenceGroupStore(targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquireSessionManagerPower);
        if (store._targets.Count != 1) throw new InvalidDataException(
            "Native local Fast Startup transport requires its exact single target.");
        var target = store._targets[0];
        if (!target.KeyPath.Equals("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power",
                StringComparison.OrdinalIgnoreCase) ||
            !target.ValueName.Equals("HiberbootEnabled",
                StringComparison.OrdinalIgnoreCase) || target.DesiredDword != 0)
            throw new InvalidDataException(
                "Native local Fast Startup transport is outside its reviewed selection.");
        return store;
    }

    /// <summary>One privately selected IPv4-preference preset.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateIpv4PreferencePresetNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        var store = new LocalMachineRegistryPreferenceGroupStore(targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquireIpv4PreferencePreset);
        if (store._targets.Count != 1) throw new InvalidDataException(
            "Native IPv4 preference transport requires its exact single target.");
        var target = store._targets[0];
        if (!target.KeyPath.Equals("SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters",
                StringComparison.OrdinalIgnoreCase) ||
            !target.ValueName.Equals("DisabledComponents",
                StringComparison.OrdinalIgnoreCase) ||
            target.DesiredDword != 0x20)
            throw new InvalidDataException(
                "Native IPv4 preference transport is outside its reviewed exact preset.");
        return store;
    }

    /// <summary>One explicit SMB stored client cache selection.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateSmbStoredCacheNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        var store = new LocalMachineRegistryPreferenceGroupStore(
            targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquireSmbStoredCacheParameters);
        // Three targets, all in the LanmanWorkstation Parameters key; since value names are unique
        // there, the dictionary below cannot collide.
        if (store._targets.Count != 3 || store._targets.Any(target =>
                !target.KeyPath.Equals("SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(
                "Native SMB stored cache transport requires exactly three values in its existing Parameters key.");
        var targetsByValue = store._targets.ToDictionary(target => target.ValueName,
            StringComparer.OrdinalIgnoreCase);
        // Each of the three named caches must be present with a desired count of at least 1, which
        // also makes the uint casts below non-negative.
        if (!targetsByValue.TryGetValue("FileInfoCacheEntriesMax", out var fileInfo) ||
            !targetsByValue.TryGetValue("DirectoryCacheEntriesMax", out var directories) ||
            !targetsByValue.TryGetValue("FileNotFoundCacheEntriesMax", out var fileNotFound) ||
            fileInfo.DesiredDword is < 1 || directories.DesiredDword is < 1 ||
            fileNotFound.DesiredDword is < 1)
            throw new InvalidDataException(
                "Native SMB stored cache targets are outside the explicit reviewed selection.");
        // Construction plus Validate applies SmbClientStoredCacheRequest's own limits to the three
        // counts; a failure there throws before the store is returned.
        new SmbClientStoredCacheRequest(
            (uint)fileInfo.DesiredDword, (uint)directories.DesiredDword,
            (uint)fileNotFound.DesiredDword).Validate();
        return store;
    }

    /// <summary>One privately selected Paint policy transport.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreatePaintNativeBound(
        PaintAiPolicy policy, IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        // The value name comes from the PaintAiPolicy definition, so one factory serves each Paint
        // policy while the key and the desired 1 stay fixed.
        var definition = PaintAiPolicyDefinitions.Get(policy);
        var store = new LocalMachineRegistryPreferenceGroupStore(targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquirePaint);
        if (store._targets.Count != 1) throw new InvalidDataException(
            "Native Paint transport requires its exact single policy target.");
        var target = store._targets[0];
        if (!target.KeyPath.Equals("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint", StringComparison.OrdinalIgnoreCase) ||
            !target.ValueName.Equals(definition.ValueName, StringComparison.OrdinalIgnoreCase) ||
            target.DesiredDword != 1)
            throw new InvalidDataException(
                "Native Paint transport is outside its reviewed individual policy selection.");
        return store;
    }

    /// <summary>One privately selected cloud-search policy transport.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateCloudSearchNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        var store = new LocalMachineRegistryPreferenceGroupStore(targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquireCloudSearch);
        if (store._targets.Count != 1) throw new InvalidDataException(
            "Native cloud-search transport requires its exact single target.");
        var target = store._targets[0];
        if (!target.KeyPath.Equals("SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search", StringComparison.OrdinalIgnoreCase) ||
            !target.ValueName.Equals("AllowCloudSearch", StringComparison.OrdinalIgnoreCase) ||
            target.DesiredDword != 0)
            throw new InvalidDataException(
                "Native cloud-search transport is outside its reviewed selection.");
        return store;
    }

    /// <summary>One privately selected LLMNR policy transport.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateLlmnrNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        var store = new LocalMachineRegistryPreferenceGroupStore(targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquireLlmnr);
        if (store._targets.Count != 1) throw new InvalidDataException(
            "Native LLMNR transport requires its exact single target.");
        var target = store._targets[0];
        if (!target.KeyPath.Equals("Software\\Policies\\Microsoft\\Windows NT\\DNSClient", StringComparison.OrdinalIgnoreCase) ||
            !target.ValueName.Equals("EnableMulticast", StringComparison.OrdinalIgnoreCase) || target.DesiredDword != 0)
            throw new InvalidDataException(
                "Native LLMNR transport is outside its reviewed selection.");
        return store;
    }

    /// <summary>One privately selected Find My Device policy transport.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateFindMyDeviceNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        var store = new LocalMachineRegistryPreferenceGroupStore(targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquireFindMyDevice);
        if (store._targets.Count != 1) throw new InvalidDataException(
            "Native Find My Device transport requires its exact single target.");
        var target = store._targets[0];
        if (!target.KeyPath.Equals("SOFTWARE\\Policies\\Microsoft\\FindMyDevice", StringComparison.OrdinalIgnoreCase) ||
            !target.ValueName.Equals("AllowFindMyDevice", StringComparison.OrdinalIgnoreCase) ||
            target.DesiredDword != 0)
            throw new InvalidDataException(
                "Native Find My Device transport is outside its reviewed selection.");
        return store;
    }

    /// <summary>One privately selected settings-sync policy transport.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateSettingsSyncNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        var store = new LocalMachineRegistryPreferenceGroupStore(targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquireSettingsSync);
        // Both values must sit in the SettingSync key; with names unique there, the pair must be
        // exactly DisableSettingSync 2 and DisableSettingSyncUserOverride 1.
        if (store._targets.Count != 2 || store._targets.Any(target =>
                !target.KeyPath.Equals("Software\\Policies\\Microsoft\\Windows\\SettingSync", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(
                "Native settings-sync transport requires its exact pair in one selected key.");
        var targetsByValue = store._targets.ToDictionary(target => target.ValueName,
            StringComparer.OrdinalIgnoreCase);
        if (!targetsByValue.TryGetValue("DisableSettingSync", out var disable) ||
            disable.DesiredDword != 2 ||
            !targetsByValue.TryGetValue("DisableSettingSyncUserOverride", out var overrideTarget) ||
            overrideTarget.DesiredDword != 1)
            throw new InvalidDataException(
                "Native settings-sync transport is outside its reviewed enforced pair.");
        return store;
    }

    internal static LocalMachineRegistryPreferenceGroupStore CreateQualityUpdateDriverNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        // Shares AcquireWindowsUpdate with the preview-build factory; the two differ only in the
        // accepted value name.
        var store = new LocalMachineRegistryPreferenceGroupStore(targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquireWindowsUpdate);
        if (store._targets.Count != 1)
            throw new InvalidDataException("Native quality-update driver transport requires its exact single target.");
        var target = store._targets[0];
        if (!target.KeyPath.Equals("SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate", StringComparison.OrdinalIgnoreCase) ||
            !target.ValueName.Equals("ExcludeWUDriversInQualityUpdate", StringComparison.OrdinalIgnoreCase) ||
            target.DesiredDword != 1)
            throw new InvalidDataException("Native quality-update driver transport is outside its reviewed selection.");
        return store;
    }

    internal static LocalMachineRegistryPreferenceGroupStore CreatePreviewBuildExitNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        var store = new LocalMachineRegistryPreferenceGroupStore(
            targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquireWindowsUpdate);
        if (store._targets.Count != 1)
            throw new InvalidDataException(
                "Native preview-build exit transport requires its exact single target.");
        var target = store._targets[0];
        if (!target.KeyPath.Equals(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate",
                StringComparison.OrdinalIgnoreCase) ||
            !target.ValueName.Equals(
                "ManagePreviewBuildsPolicyValue",
                StringComparison.OrdinalIgnoreCase) ||
            target.DesiredDword != 1)
            throw new InvalidDataException(
                "Native preview-build exit transport is outside its reviewed selection.");
        return store;
    }

    /// <summary>An exact snapshot has its data in the one field its kind uses, or none when absent.</summary>
    internal static void ValidateSnapshot(RegistryValueSnapshot snapshot) =>
        ExactRegistryValueStore.ValidateSnapshot(snapshot);

    /// <summary>The shared Native WSUS observation; a store without the WSUS binding has none.</summary>
    private WsusPolicyReadObservation AcquireNativeWsusObservation() =>
        (_wsusAcquireNative ?? throw new InvalidOperationException("The store has no Native WSUS binding."))()
        ?? throw new InvalidDataException("The Native WSUS observation was not acquired.");

    /// <summary>
    /// True for every context-bound store; EnsureContext uses it to require that callers pass a
    /// context exactly when one is bound.
    /// </summary>
    internal bool HasContext => _readContext is not null;
    internal bool IsOwnedBrowserProbeBound(OwnedBrowserContainerProbePlan plan) =>
        ReferenceEquals(_ownedBrowserProbe, plan);

    /// <summary>
    /// Acquires a fresh context and checks it against this store's mode; returns null only for
    /// stores without a context source.
    /// </summary>
    internal LocalMachineRegistryPreferenceContext? ReadContext()
    {
        _ownedBrowserProbe?.RequireCreatedSelection();
        // A bound source that returns null is an error, unlike an unbound store, whose null is
        // expected.
        var context = _readContext?.Invoke();
        if (_readContext is not null && context is null)
            throw new InvalidDataException(
                "Machine preference context acquisition returned no observation.");
        context?.Validate();
        if (_ownedBrowserProbe is not null)
            _ownedBrowserProbe.RequireCreationContext(context);
        // Edge stores must see the 64-bit view and a selection hash built from the same
        // includeUpdater choice, so a four-key context cannot pass for a five-key store.
        if (_edgePolicyOriginalIncludeUpdater is { } updater && context is not null &&
            (context.View != LocalMachineRegistryView.Registry64 ||
             context.SelectedKeysSha256 !=
             NativeLocalMachineRegistryPreferenceContext.EdgePolicyOriginalSelectionHash(updater,
                 "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies",
                 "\\REGISTRY\\MACHINE\\SOFTWARE\\Policies")))
            throw new InvalidDataException(
                "The acquired Edge original context has the wrong view or selected keys.");
        // Browser stores compare against a hash of the declared leaf, or of the probe plan when
        // one is bound, again requiring the 64-bit view.
        if (_browserPolicyKey is not null && context is not null &&
            (context.View != LocalMachineRegistryView.Registry64 ||
             context.SelectedKeysSha256 != (_ownedBrowserProbe is null
                 ? NativeLocalMachineRegistryPreferenceContext.BrowserPolicySelectionHash(
                     _browserPolicyKey,
                     "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies",
                     "\\REGISTRY\\MACHINE\\SOFTWARE\\Policies")
                 : NativeLocalMachineRegistryPreferenceContext.OwnedBrowserPolicySelectionHash(
                     _ownedBrowserProbe,
                     "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies",
                     "\\REGISTRY\\MACHINE\\SOFTWARE\\Policies"))))
            throw new InvalidDataException(
                "The acquired browser policy context has the wrong view or key scope.");
        return context;
    }

    /// <summary>
    /// Guards every operation: a context must be passed exactly when the store has one, and a fresh
    /// acquisition must equal it. Each call re-runs acquisition and ReadContext's checks.
    /// </summary>
    internal void EnsureContext(LocalMachineRegistryPreferenceContext? expected)
    {
        if (HasContext != (expected is not null))
            throw new InvalidDataException("The preference transport and original context do not match.");
        if (expected is not null && ReadContext() != expected)
            throw new InvalidDataException("Machine preference context differs from the acquired original.");
    }

    /// <summary>
    /// Runs EnsureContext, then, only under a Native context, checks the opened key's reported and
    /// native names against the mode or path-specific expectation. Other contexts get EnsureContext
    /// alone.
    /// </summary>
    private void ValidateOpenedKey(
        RegistryKey? key,
        string path,
        LocalMachineRegistryPreferenceContext? context)
    {
        EnsureContext(context);
        if (context is not null && context.Transport == "Native")
        {
            // QoS paths use their own check, which also rejects an absent key.
            if (QosNetworkControlStoredMappingsSelection.IsPath(path))
            {
                ValidateQosNetworkControlOpenedKey(key, path);
                return;
            }
            // For Edge and browser stores an absent key is allowed, since Capture records key
            // absence; only an opened key's names are checked.
            if (_edgePolicyOriginalIncludeUpdater is { } updater)
            {
                if (key is not null)
                    NativeLocalMachineRegistryPreferenceContext.ValidateEdgePolicyOriginalKeyName(
                        updater, path, key.Name,
                        NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
                return;
            }
            if (_browserPolicyKey is not null)
            {
                if (key is not null)
                {
                    var actual = NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None);
                    if (_ownedBrowserProbe is null)
                        NativeLocalMachineRegistryPreferenceContext.ValidateBrowserPolicyKeyName(
                            _browserPolicyKey, path, key.Name, actual);
                    else NativeLocalMachineRegistryPreferenceContext.ValidateOwnedBrowserPolicyKeyName(
                        _ownedBrowserProbe, path, key.Name, actual);
                }
                return;
            }
            // The remaining native paths must exist; each maps to a path-specific hash of the
            // reported and native names.
            if (key is null) throw new InvalidDataException(
                "Opened preference key differs from the acquired name context.");
            string actualHash;
            if (path.Equals("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management",
                    StringComparison.OrdinalIgnoreCase))
                actualHash = NativeLocalMachineRegistryPreferenceContext.MemoryManagementKeyHash(
                    key.Name, NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            else if (path.Equals("SYSTEM\\CurrentControlSet\\Control\\Power\\PowerThrottling",
                         StringComparison.OrdinalIgnoreCase))
                actualHash = NativeLocalMachineRegistryPreferenceContext.PowerThrottlingKeyHash(
                    key.Name, NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            else if (path.Equals("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power",
                         StringComparison.OrdinalIgnoreCase))
                actualHash = NativeLocalMachineRegistryPreferenceContext.SessionManagerPowerKeyHash(
                    key.Name, NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            else if (path.Equals("SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters",
                         StringComparison.OrdinalIgnoreCase))
                actualHash = NativeLocalMachineRegistryPreferenceContext.Ipv4PreferencePresetKeyHash(
                    key.Name, NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            else if (path.Equals("SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters",
                         StringComparison.OrdinalIgnoreCase))
                actualHash = NativeLocalMachineRegistryPreferenceContext.SmbStoredCacheKeyHash(
                    key.Name, NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            else if (path.Equals("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint", StringComparison.OrdinalIgnoreCase))
                actualHash = NativeLocalMachineRegistryPreferenceContext.PaintKeyHash(key.Name,
                    NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            else if (path.Equals("SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search", StringComparison.OrdinalIgnoreCase))
                actualHash = NativeLocalMachineRegistryPreferenceContext.CloudSearchKeyHash(key.Name,
                    NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            else if (path.Equals("Software\\Policies\\Microsoft\\Windows NT\\DNSClient", StringComparison.OrdinalIgnoreCase))
                actualHash = NativeLocalMachineRegistryPreferenceContext.LlmnrKeyHash(key.Name,
                    NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            else if (path.Equals("SOFTWARE\\Policies\\Microsoft\\FindMyDevice", StringComparison.OrdinalIgnoreCase))
                actualHash = NativeLocalMachineRegistryPreferenceContext.FindMyDeviceKeyHash(key.Name,
                    NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            else if (path.Equals("Software\\Policies\\Microsoft\\Windows\\SettingSync", StringComparison.OrdinalIgnoreCase))
                actualHash = NativeLocalMachineRegistryPreferenceContext.SettingsSyncKeyHash(key.Name,
                    NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            else if (path.Equals("SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate", StringComparison.OrdinalIgnoreCase))
                actualHash = NativeLocalMachineRegistryPreferenceContext.WindowsUpdateKeyHash(key.Name,
                    NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            else throw new InvalidDataException("Opened preference key is outside the reviewed native selections.");
            // The per-path hash must equal the context's SelectedKeysSha256, so a key opened under
            // a different name than the one acquired is rejected.
            if (actualHash != context.SelectedKeysSha256) throw new InvalidDataException(
                "Opened preference key differs from the acquired name context.");
        }
    }

    /// <summary>The exact backup's string identities, evaluated with the logical view.</summary>
    public IReadOnlyCollection<MutationTarget> DescribeTargets()
        => _targets.Select(target => MutationTarget.RegistryValue("HKLM", target.KeyPath, target.ValueName)).ToArray();

    /// <summary>
    /// Browser stores also claim the parent and leaf containers, since WriteValue may create them
    /// and Restore may delete them.
    /// </summary>
    internal IReadOnlyCollection<MutationTarget> DescribeOwnershipTargets()
    {
        if (_browserPolicyKey is not null)
        {
            var identities = DescribeTargets()
                .Concat(_selectedKeys.Select(key =>
                    MutationTarget.RegistryContainer(key.Path)))
                .ToArray();
            return identities;
        }
        return DescribeTargets();
    }

    /// <summary>
    /// Requires both delegates and validates the context, but the snapshot comes from
    /// captureChecked, the round-trip-checked capture.
    /// </summary>
    internal static RegistryValueSnapshot CaptureSelectedRegistryValue(
        LocalMachineRegistryPreferenceContext? context,
        Func<RegistryValueSnapshot> captureTyped,
        Func<RegistryValueSnapshot> captureChecked)
    {
        ArgumentNullException.ThrowIfNull(captureTyped);
        ArgumentNullException.ThrowIfNull(captureChecked);
        context?.Validate();
        return captureChecked();
    }

    /// <summary>
    /// Builds a validated state for all selected keys by the first matching path: a WSUS
    /// observation, the capture delegate, or direct Registry reads.
    /// </summary>
    public LocalMachineRegistryPreferenceState Capture(
        LocalMachineRegistryPreferenceContext? context = null)
    {
        EnsureContext(context);
        // The observation carries its own context, which must equal the one passed in; a null
        // context is rejected here.
        if (_wsusAcquireNative is not null)
        {
            var observation = AcquireNativeWsusObservation();
            if (context is null || observation.Context != context)
                throw new InvalidDataException(
                    "The selected WSUS values were acquired under a different context.");
            var validated = Validate(observation.State);
            EnsureContext(context);
            return validated;
        }
        if (_capture is not null)
        {
            var synthetic = Validate(_capture());
            EnsureContext(context);
            return synthetic;
        }

        // Direct path: each selected key is opened read-only, and the opened key is checked before
        // and after its values are read, so a change during the reads is detected.
        var keys = new List<LocalMachineRegistryKeyState>();
        foreach (var selectedKey in _selectedKeys)
        {
            using var key = OpenReadOnly(selectedKey.Path, context);
            ValidateOpenedKey(key, selectedKey.Path, context);
            // When the key is absent, every value is recorded as absent without a read; a
            // value-less parent entry records only whether the key exists.
            var values = selectedKey.Values.Select(target => new LocalMachineRegistryValueState(
                target.ValueName,
                key is null ? new RegistryValueSnapshot(false, null, null) :
                    CaptureSelectedRegistryValue(context,
                        () => ExactRegistryValueStore.Capture(key, target.ValueName),
                        () => ExactRegistryValueStore.CaptureRoundTripChecked(key, target.ValueName)))).ToArray();
            keys.Add(new LocalMachineRegistryKeyState(selectedKey.Path, key is not null, values));
            ValidateOpenedKey(key, selectedKey.Path, context);
        }
        EnsureContext(context);
        return Validate(new LocalMachineRegistryPreferenceState(keys));
    }

    public LocalMachineRegistryPreferenceState Validate(LocalMachineRegistryPreferenceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Rebuilds a state in this store's order and casing, after checking that the input covers
        // exactly the selected keys and their values.
        if (state.Keys is null || state.Keys.Count != _selectedKeys.Count)
            throw new InvalidDataException("The preference snapshot does not cover the exact selected keys.");
        var keyStates = new Dictionary<string, LocalMachineRegistryKeyState>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in state.Keys)
            if (key is null || string.IsNullOrWhiteSpace(key.KeyPath) || key.Values is null ||
                !keyStates.TryAdd(key.KeyPath, key))
                throw new InvalidDataException("The preference snapshot contains incomplete or duplicate keys.");

        List<LocalMachineRegistryKeyState> validated = [];
        foreach (var selectedKey in _selectedKeys)
        {
            // Each selected key must appear with exactly as many values as it has targets;
            // together with the uniqueness check below, extra or missing names are caught.
            if (!keyStates.TryGetValue(selectedKey.Path, out var keyState) ||
                keyState.Values.Count != selectedKey.Values.Length)
                throw new InvalidDataException(
                    "The preference snapshot contains missing or additional targets.");
            var observed = new Dictionary<string, RegistryValueSnapshot>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in keyState.Values)
            {
                if (value is null || string.IsNullOrWhiteSpace(value.ValueName) || value.Snapshot is null ||
                    !observed.TryAdd(value.ValueName, value.Snapshot))
                    throw new InvalidDataException("The preference snapshot contains incomplete or duplicate values.");
                ValidateSnapshot(value.Snapshot);
                // A key recorded as absent cannot hold a value recorded as existing.
                if (!keyState.KeyExisted && value.Snapshot.Existed)
                    throw new InvalidDataException("An absent key cannot contain an existing value.");
            }

            // Output paths and value names come from the store, not the input, and multi-string
            // arrays are copied, so the result does not share arrays with the input.
            validated.Add(new LocalMachineRegistryKeyState(
                selectedKey.Path,
                keyState.KeyExisted,
                [.. selectedKey.Values.Select(target =>
                {
                    var snapshot = observed[target.ValueName];
                    return new LocalMachineRegistryValueState(target.ValueName, snapshot with
                    {
                        Value = snapshot.Value is null ? null : snapshot.Value with
                        {
                            MultiStringValue = snapshot.Value.MultiStringValue?.ToArray()
                        }
                    });
                })]));
        }
        // Browser layout [parent, leaf]: an existing leaf under an absent parent is contradictory.
        if (_browserPolicyKey is not null && !validated[0].KeyExisted && validated[1].KeyExisted)
            throw new InvalidDataException(
                "An existing browser policy leaf cannot have an acquired absent vendor parent.");
        // For Edge stores, an absent parent must mean that none of the keys after it exists.
        if (_edgePolicyOriginalIncludeUpdater is not null && !validated[0].KeyExisted &&
            validated.Skip(1).Any(key => key.KeyExisted))
            throw new InvalidDataException(
                "An existing Edge policy leaf cannot have an acquired absent Microsoft parent.");
        return new LocalMachineRegistryPreferenceState(validated);
    }

    /// <summary>
    /// Hashes the JSON of the validated state, so inputs differing only in key order or path/name
    /// casing give the same hex SHA-256 digest.
    /// </summary>
    public string Fingerprint(LocalMachineRegistryPreferenceState state) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(Validate(state)))));

    /// <summary>
    /// Checks the JSON shape strictly before deserialising: every object must have exactly its
    /// expected field names, so unknown, missing or duplicate fields fail early.
    /// </summary>
    public LocalMachineRegistryPreferenceState Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        RequireFields(document.RootElement, "Keys");
        if (document.RootElement.GetProperty("Keys").ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The preference keys are incomplete.");
        foreach (var key in document.RootElement.GetProperty("Keys").EnumerateArray())
        {
            RequireFields(key, "KeyPath", "KeyExisted", "Values");
            if (key.GetProperty("KeyExisted").ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                key.GetProperty("Values").ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("The preference key existence or values are incomplete.");
            foreach (var value in key.GetProperty("Values").EnumerateArray())
            {
                RequireFields(value, "ValueName", "Snapshot");
                var snapshot = value.GetProperty("Snapshot");
                RequireFields(snapshot, "Existed", "Kind", "Value");
                if (snapshot.GetProperty("Existed").ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new InvalidDataException("The preference value existence was not acquired.");
                var captured = snapshot.GetProperty("Value");
                // A present Value must carry all five payload fields; example: an object without
                // BinaryBase64 throws "missing fields".
                if (captured.ValueKind is not JsonValueKind.Null)
                    RequireFields(
                        captured,
                        "StringValue",
                        "DWordValue",
                        "QWordValue",
                        "MultiStringValue",
                        "BinaryBase64");
            }
        }
        // After the shape checks, the deserialised state still goes through Validate, so the keys
        // and values must match this store's targets.
        var parsed = JsonSerializer.Deserialize<LocalMachineRegistryPreferenceState>(json)
            ?? throw new InvalidDataException("The preference backup could not be read.");
        return Validate(parsed);
    }

    /// <summary>
    /// Accepts only an object whose property names are all in names, compared ordinally, each once.
    /// The final count check then requires every name to be present.
    /// </summary>
    private static void RequireFields(JsonElement item, params string[] names)
    {
        if (item.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("A preference backup object is incomplete.");
        var names_found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in item.EnumerateObject())
            if (!names.Contains(property.Name, StringComparer.Ordinal) ||
                !names_found.Add(property.Name))
                throw new InvalidDataException(
                    "A preference backup contains unexpected or duplicate fields.");
        if (names_found.Count != names.Length)
            throw new InvalidDataException("The preference backup contains missing fields.");
    }

    /// <summary>
    /// True only when every target exists as a DWORD equal to its DesiredDword; value-less parent
    /// entries do not affect the result.
    /// </summary>
    public bool IsDesired(LocalMachineRegistryPreferenceState state)
    {
        state = Validate(state);
        var captured = state.Keys.SelectMany(key => key.Values.Select(value =>
                new { Key = key.KeyPath, Value = value }))
            .ToDictionary(
                pair => $"{pair.Key}\\{pair.Value.ValueName}",
                pair => pair.Value.Snapshot,
                StringComparer.OrdinalIgnoreCase);
        // Every exact selected value must independently read as its payload.
        return _targets.All(target =>
        {
            var address = $"{target.KeyPath}\\{target.ValueName}";
            return captured.TryGetValue(address, out var selected) &&
                   selected.Existed &&
                   selected.Kind == RegistryValueKind.DWord &&
                   selected.Value?.DWordValue == target.DesiredDword;
        });
    }

    /// <summary>
    /// A copy, so callers cannot change the store's list.
    /// </summary>
    internal IReadOnlyList<LocalMachineRegistryPreferenceTarget> SelectedTargets => [.. _targets];

    internal RegistryValueSnapshot CaptureSelectedValue(string valueName,
        LocalMachineRegistryPreferenceContext? context)
    {
        // Single matches by value name alone and throws when none or several targets share it, as
        // with the QoS targets, which share ServiceTypeNetworkControl; those use
        // QosNetworkControlTarget instead.
        var target = _targets.Single(t => t.ValueName.Equals(valueName, StringComparison.Ordinal));
        return CaptureValue(target.KeyPath, target.ValueName, context);
    }

    /// <summary>
    /// Compare-then-write for one target: returns (false, current) when the live value differs from
    /// expected, else writes replacement and returns (true, null).
    /// </summary>
    internal LocalMachineRegistryPreferenceWriteResult WriteSelectedValue(
        string valueName, RegistryValueSnapshot expected, RegistryValueSnapshot replacement,
        LocalMachineRegistryPreferenceContext? context, CancellationToken token)
    {
        RejectEdgeOriginalMutation();
        var target = _targets.Single(t => t.ValueName.Equals(valueName, StringComparison.Ordinal));
        ValidateSnapshot(expected);
        ValidateSnapshot(replacement);
        token.ThrowIfCancellationRequested();
        if (_wsusOpenForWrite is not null)
            return WriteWsusRetained(target, expected, replacement, context, token);
        var current = CaptureValue(target.KeyPath, target.ValueName, context);
        if (!SnapshotsEqual(current, expected)) return new(false, current);
        token.ThrowIfCancellationRequested();
        WriteValue(target.KeyPath, target.ValueName, replacement, context, token);
        return new(true, null);
    }

    /// <summary>
    /// Asynchronous compare-then-write for one of three SMB cache values, limited to DWORD or
    /// absent snapshots. Failures are reported in the result rather than thrown, once the compare
    /// has passed.
    /// </summary>
    internal async ValueTask<LocalMachineRegistryPreferenceWriteResult>
        WriteSelectedSmbStoredCacheValueAsync(
            string valueName, RegistryValueSnapshot expected, RegistryValueSnapshot replacement,
            LocalMachineRegistryPreferenceContext? context,
            Func<ValueTask> confirmBeforeSetter, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(confirmBeforeSetter);
        var target = _targets.Single(t => t.ValueName.Equals(valueName, StringComparison.Ordinal));
        if (!target.KeyPath.Equals(
                "SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters",
                StringComparison.OrdinalIgnoreCase) ||
            valueName is not ("FileInfoCacheEntriesMax" or "DirectoryCacheEntriesMax" or "FileNotFoundCacheEntriesMax"))
            throw new InvalidDataException(
                "The SMB selected writer is outside its exact reviewed values.");
        ValidateSnapshot(expected);
        ValidateSnapshot(replacement);
        if ((expected.Existed && expected.Kind != RegistryValueKind.DWord) ||
            (replacement.Existed && replacement.Kind != RegistryValueKind.DWord))
            throw new InvalidDataException(
                "Only acquired DWORD or value absence is supported by the SMB stored writer.");
        token.ThrowIfCancellationRequested();
        // A mismatch returns before any key is opened for writing or the callback runs.
        var current = CaptureValue(target.KeyPath, target.ValueName, context);
        if (!SnapshotsEqual(current, expected)) return new(false, current);

        RegistryKey? root = null;
        RegistryKey? key = null;
        Exception? operationFailure = null;
        Exception? cleanupFailure = null;
        bool setterDispatchStarted = false;
        bool flushReturned = false;
        try
        {
            // Exceptions from here on, including a missing Parameters key, which is never created,
            // become OperationFailure in the result.
            EnsureContext(context);
            if (_writeValue is null)
            {
                root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                key = root.OpenSubKey(target.KeyPath, writable: true)
                    ?? throw new InvalidDataException(
                        "The existing SMB Parameters key was not acquired; creation is not admitted.");
                ValidateOpenedKey(key, target.KeyPath, context);
            }
            // The caller's confirmation runs after the key is opened and checked but before the
            // write; a failure or cancellation here leaves SetterDispatchStarted false.
            await confirmBeforeSetter().ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            setterDispatchStarted = true;
            if (_writeValue is not null) _writeValue(
                target.KeyPath, target.ValueName, replacement);
            else ExactRegistryValueStore.Restore(key!, target.ValueName, replacement);
            // Becomes true once the write call returns, before Flush runs; with the write delegate
            // no key is opened, so no Flush occurs.
            flushReturned = true;
            key?.Flush();
            EnsureContext(context);
        }
        catch (Exception caught)
        {
            operationFailure = caught;
        }
        finally
        {
            try { key?.Dispose(); } catch (Exception caught) { cleanupFailure = caught; }
            try { root?.Dispose(); }
            catch (Exception caught)
            {
                // A failure disposing the key and one disposing the root are kept together in one
                // AggregateException.
                cleanupFailure = cleanupFailure is null ? caught :
                    new AggregateException(cleanupFailure, caught);
            }
        }
        return new(flushReturned, null)
        {
            SetterDispatchStarted = setterDispatchStarted,
            OperationFailure = operationFailure,
            CleanupFailure = cleanupFailure
        };
    }

    /// <summary>
    /// Writes each target's desired DWORD, but only after the whole live state fingerprints equal
    /// to expected and each target still equals its expected snapshot just before its write.
    /// </summary>
    public void Apply(LocalMachineRegistryPreferenceState expected,
        CancellationToken cancellationToken = default,
        LocalMachineRegistryPreferenceContext? context = null)
    {
        RejectEdgeOriginalMutation();
        cancellationToken.ThrowIfCancellationRequested();
        expected = Validate(expected);
        // Never grant the first setter a partially current authorization.
        if (!Matches(expected, context))
            throw new InvalidOperationException("The preference state changed before the first write.");
        cancellationToken.ThrowIfCancellationRequested();

        // Targets are handled in sorted order; a change to a later target after an earlier write
        // still throws, so Apply can stop partway.
        foreach (var target in _targets)
        {
            var expectedValue = expected.Keys.Single(k =>
                    k.KeyPath.Equals(target.KeyPath, StringComparison.OrdinalIgnoreCase))
                .Values.Single(v => v.ValueName.Equals(target.ValueName,
                    StringComparison.OrdinalIgnoreCase)).Snapshot;
            var current = CaptureValue(target.KeyPath, target.ValueName, context);
            if (!SnapshotsEqual(current, expectedValue))
                throw new InvalidOperationException("A preference target changed before its write.");
            cancellationToken.ThrowIfCancellationRequested();
            // Targets already at their desired value are not written.
            var desired = ExactRegistryValueStore.CreateExistingSnapshot(
                RegistryValueKind.DWord, target.DesiredDword);
            // The just-captured current bytes compare equal without another whole-state pass.
            if (!SnapshotsEqual(current, desired))
                WriteValue(target.KeyPath, target.ValueName, desired, context, cancellationToken);
        }
    }

    /// <summary>
    /// Adds to retired the identity of every value whose current snapshot matches neither the
    /// original nor the desired DWORD, so Restore will not touch it.
    /// </summary>
    internal void RetireRestoreConflicts(
        LocalMachineRegistryPreferenceState original,
        LocalMachineRegistryPreferenceState current,
        ISet<string> retired)
    {
        original = Validate(original);
        current = Validate(current);
        foreach (var key in original.Keys)
            foreach (var value in key.Values)
            {
                var currentSnapshot = current.Keys.Single(k =>
                        k.KeyPath.Equals(key.KeyPath, StringComparison.OrdinalIgnoreCase))
                    .Values.Single(v => v.ValueName.Equals(value.ValueName,
                        StringComparison.OrdinalIgnoreCase)).Snapshot;
                var target = _targets.Single(t =>
                    t.KeyPath.Equals(key.KeyPath, StringComparison.OrdinalIgnoreCase) &&
                    t.ValueName.Equals(value.ValueName, StringComparison.OrdinalIgnoreCase));
                // Example: original absent, desired 0, current 5 gives retired; current 0 or
                // absent does not.
                if (!SnapshotsEqual(currentSnapshot, value.Snapshot) &&
                    !SnapshotsEqual(currentSnapshot,
                        ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.DWord,
                            target.DesiredDword)))
                    retired.Add(MutationTarget.RegistryValue(
                        "HKLM", key.KeyPath, value.ValueName).Identity);
            }
    }

    /// <summary>
    /// Puts values back to the captured state, collecting failures per value so that the other
    /// targets are still attempted, then removes keys that were absent and are now empty.
    /// </summary>
    public void Restore(LocalMachineRegistryPreferenceState state,
        LocalMachineRegistryPreferenceContext? context = null,
        ISet<string>? retiredTargetValues = null)
    {
        RejectEdgeOriginalMutation();
        EnsureContext(context);
        state = Validate(state);
        var failures = new List<Exception>();
        // Reverse order handles leaves before their parents, so an absent parent can be emptied of
        // a removed leaf before its own removal is tried.
        foreach (var keyState in state.Keys.Reverse())
        {
            var startingFailures = failures.Count;
            foreach (var value in keyState.Values.Reverse())
            {
                try
                {
                    var current = CaptureValue(keyState.KeyPath, value.ValueName, context);
                    // Values already equal to the captured snapshot need no write.
                    if (SnapshotsEqual(current, value.Snapshot)) continue;
                    var targetIdentity = MutationTarget.RegistryValue(
                        "HKLM", keyState.KeyPath, value.ValueName).Identity;
                    // A value retired by RetireRestoreConflicts or an earlier Restore fails here
                    // without being written.
                    if (retiredTargetValues?.Contains(targetIdentity) == true)
                        throw new InvalidOperationException(
                            "This backup has already observed a conflicting external value; its local Restore authority remains retired.");
                    var target = _targets.Single(t =>
                        t.KeyPath.Equals(keyState.KeyPath, StringComparison.OrdinalIgnoreCase) &&
                        t.ValueName.Equals(value.ValueName, StringComparison.OrdinalIgnoreCase));
                    // Only a value still at the desired DWORD is overwritten; anything else is
                    // treated as a newer external change, marked retired and left in place.
                    if (!SnapshotsEqual(current,
                            ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.DWord,
                                target.DesiredDword)))
                    {
                        // Never supersede a non-target or differently valued resource.
                        retiredTargetValues?.Add(targetIdentity);
                        throw new InvalidOperationException(
                            "A newer external preference was preserved; exact restoration remains incomplete.");
                    }
                    WriteValue(keyState.KeyPath, value.ValueName, value.Snapshot, context);
                }
                catch (Exception caught)
                {
                    // The failure is kept and the loop moves on to the next value.
                    failures.Add(caught);
                }
            }

            // Do not claim an absent key while its captured value/key restoration failed.
            if (!keyState.KeyExisted && failures.Count == startingFailures &&
                !keyState.Values.Any(value =>
                    retiredTargetValues?.Contains(
                        MutationTarget.RegistryValue("HKLM", keyState.KeyPath,
                            value.ValueName).Identity) == true))
            {
                // Key removal is tried only for a key captured as absent, with no new failures and
                // no retired values in this key; failures in earlier keys do not block it.
                try
                {
                    EnsureContext(context);
                    // The removal delegate decides emptiness itself; the direct branches below
                    // delete only when IsKeyEmpty is true.
                    if (_removeEmptyKey is not null)
                    {
                        _removeEmptyKey(keyState.KeyPath);
                        EnsureContext(context);
                    }
                    else if (_browserPolicyKey is not null)
                    {
                        // Browser keys are deleted through the 64-bit root; missing keys are
                        // ignored by the false argument.
                        if (IsKeyEmpty(keyState.KeyPath, context))
                        {
                            using var root = RegistryKey.OpenBaseKey(
                                RegistryHive.LocalMachine, RegistryView.Registry64);
                            EnsureContext(context);
                            root.DeleteSubKey(keyState.KeyPath, false);
                            EnsureContext(context);
                        }
                    }
                    else
                    {
                        // Any other context-bound store cannot remove a key, so a captured-absent
                        // key there ends as a failure.
                        if (context is not null)
                            throw new InvalidDataException(
                                "Native contextual transport cannot remove its required existing container.");
                        if (IsKeyEmpty(keyState.KeyPath, context))
                            global::Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(
                                keyState.KeyPath, throwOnMissingSubKey: false);
                    }
                }
                catch (Exception caught)
                {
                    failures.Add(caught);
                }
            }
        }

        // All collected failures surface together after every key has been attempted.
        if (failures.Count != 0)
        {
            throw new AggregateException(
                "Preference restoration was incomplete; other selected targets were still attempted.",
                failures);
        }
    }

    /// <summary>
    /// Compares a fresh capture with expected by fingerprint, so order and casing differences do
    /// not matter but any snapshot difference does.
    /// </summary>
    public bool Matches(LocalMachineRegistryPreferenceState expected,
        LocalMachineRegistryPreferenceContext? context = null) =>
        string.Equals(Fingerprint(Capture(context)), Fingerprint(expected), StringComparison.Ordinal);

    /// <summary>Only this transaction's exact targets, ignoring companion values 
    /// outside the selected policy.</summary>
    public bool TargetValuesMatch(LocalMachineRegistryPreferenceState expected) =>
        TargetValuesMatch(Capture(), expected);

    /// <summary>
    /// Like TargetValuesMatch, but retired identities count as matching, and key existence is
    /// checked per value, so a value-less parent key is not compared.
    /// </summary>
    internal bool TargetValuesMatchExcept(
        LocalMachineRegistryPreferenceState current,
        LocalMachineRegistryPreferenceState expected,
        ISet<string> retired)
    {
        expected = Validate(expected);
        current = Validate(current);
        return expected.Keys.All(key =>
        {
            var currentKey = current.Keys.Single(k =>
                k.KeyPath.Equals(key.KeyPath, StringComparison.OrdinalIgnoreCase));
            return key.Values.All(value =>
                retired.Contains(MutationTarget.RegistryValue("HKLM", key.KeyPath,
                    value.ValueName).Identity) ||
                ((!key.KeyExisted || currentKey.KeyExisted) && SnapshotsEqual(
                    value.Snapshot,
                    currentKey.Values.Single(v => v.ValueName.Equals(value.ValueName,
                        StringComparison.OrdinalIgnoreCase)).Snapshot)));
        });
    }

    /// <summary>Compares the exact observed concrete selected sub-paths.</summary>
    public bool TargetValuesMatch(
        LocalMachineRegistryPreferenceState current,
        LocalMachineRegistryPreferenceState expected)
    {
        expected = Validate(expected);
        current = Validate(current);
        return expected.Keys.All(key =>
        {
            var currentKey = current.Keys.Single(k =>
                k.KeyPath.Equals(key.KeyPath, StringComparison.OrdinalIgnoreCase));
            // Unlike TargetValuesMatchExcept, key existence is checked even for value-less
            // parents; example: expected parent existing, current parent absent gives false here.
            return (!key.KeyExisted || currentKey.KeyExisted) && key.Values.All(value =>
                SnapshotsEqual(
                    value.Snapshot,
                    currentKey.Values.Single(v => v.ValueName.Equals(
                        value.ValueName, StringComparison.OrdinalIgnoreCase)).Snapshot));
        });
    }

    /// <summary>
    /// Renders each value as "HKLM\path\name=payload" joined by ';', without validating; a payload
    /// is the DWORD number, "absent", "invalid-dword" or "Kind:non-DWORD".
    /// </summary>
    public string Format(LocalMachineRegistryPreferenceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return string.Join(";", state.Keys.SelectMany(key => key.Values.Select(value =>
        {
            var captured = value.Snapshot;
            var payload = !captured.Existed ? "absent" :
                captured.Kind == RegistryValueKind.DWord
                    ? captured.Value?.DWordValue?.ToString() ?? "invalid-dword"
                    : $"{captured.Kind}:non-DWORD";
            return $"HKLM\\{key.KeyPath}\\{value.ValueName}={payload}";
        })));
    }

    /// <summary>
    /// Chooses how a key is opened read-only; every branch returns null when the key is missing.
    /// </summary>
    private RegistryKey? OpenReadOnly(string path, LocalMachineRegistryPreferenceContext? context)
    {
        // Under a Native context, Paint, Tcpip6 and LanmanWorkstation paths open directly through
        // the 64-bit root after a context check.
        if (context is not null && context.Transport == "Native" &&
            path.Equals("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint", StringComparison.OrdinalIgnoreCase))
        {
            EnsureContext(context);
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            return root.OpenSubKey(path, writable: false);
        }
        if (context is not null && context.Transport == "Native" &&
            (path.Equals("SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters",
                 StringComparison.OrdinalIgnoreCase) ||
             path.Equals("SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters",
                 StringComparison.OrdinalIgnoreCase)))
        {
            EnsureContext(context);
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            return root.OpenSubKey(path, writable: false);
        }
        // Other listed native paths, and all browser and Edge stores, open through
        // NativeRegistryKeyNameReader on the 64-bit root.
        var nativeQosPath = context is not null && context.Transport == "Native" && (
            QosNetworkControlStoredMappingsSelection.IsPath(path) ||
            path.Equals("SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search",
                StringComparison.OrdinalIgnoreCase) ||
            path.Equals("Software\\Policies\\Microsoft\\Windows NT\\DNSClient",
                StringComparison.OrdinalIgnoreCase) ||
            path.Equals("SOFTWARE\\Policies\\Microsoft\\FindMyDevice",
                StringComparison.OrdinalIgnoreCase) ||
            path.Equals("Software\\Policies\\Microsoft\\Windows\\SettingSync",
                StringComparison.OrdinalIgnoreCase) ||
            path.Equals("SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate",
                StringComparison.OrdinalIgnoreCase));
        // Everything else, including non-native contexts and the other single-key native paths,
        // uses Registry.LocalMachine.
        if (_browserPolicyKey is null && _edgePolicyOriginalIncludeUpdater is null &&
            !nativeQosPath) return global::Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, writable: false);
        EnsureContext(context);
        using var browserRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return NativeRegistryKeyNameReader.OpenReadOnly(
            browserRoot, path, RegistryView.Registry64);
    }

    /// <summary>
    /// A missing key counts as not empty, so Restore does not try to delete it; the key is checked
    /// before and after its counts are read.
    /// </summary>
    private bool IsKeyEmpty(
        string keyPath,
        LocalMachineRegistryPreferenceContext? context)
    {
        using var key = OpenReadOnly(keyPath, context);
        ValidateOpenedKey(key, keyPath, context);
        var empty = key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;
        ValidateOpenedKey(key, keyPath, context);
        return empty;
    }

    /// <summary>
    /// Reads one value's snapshot; with the capture delegate, a whole Capture is taken and the
    /// matching entry is picked out.
    /// </summary>
    private RegistryValueSnapshot CaptureValue(
        string keyPath,
        string valueName,
        LocalMachineRegistryPreferenceContext? context = null)
    {
        if (_capture is not null)
        {
            return Capture(context).Keys.Single(k =>
                k.KeyPath.Equals(keyPath, StringComparison.OrdinalIgnoreCase))
                .Values.Single(v => v.ValueName.Equals(valueName, StringComparison.OrdinalIgnoreCase)).Snapshot;
        }
        EnsureContext(context);
        using var key = OpenReadOnly(keyPath, context);
        ValidateOpenedKey(key, keyPath, context);
        // An absent key yields an absent snapshot without a value read.
        var snapshot = key is null ? new RegistryValueSnapshot(false, null, null) :
            CaptureSelectedRegistryValue(
                context,
                () => ExactRegistryValueStore.Capture(key, valueName),
                () => ExactRegistryValueStore.CaptureRoundTripChecked(key, valueName));
        ValidateOpenedKey(key, keyPath, context);
        return snapshot;
    }

    /// <summary>
    /// Writes one snapshot through the write delegate or the Registry, checking context before and
    /// after.
    /// </summary>
    private void WriteValue(
        string keyPath,
        string valueName,
        RegistryValueSnapshot snapshot,
        LocalMachineRegistryPreferenceContext? context = null,
        CancellationToken cancellationToken = default)
    {
        RejectEdgeOriginalMutation();
        EnsureContext(context);
        cancellationToken.ThrowIfCancellationRequested();
        if (_writeValue is not null)
        {
            _writeValue(keyPath, valueName, snapshot);
            EnsureContext(context);
            return;
        }
        // The 64-bit root is used for browser stores and, under a Native context, for the seven
        // listed paths; all other cases use Registry.LocalMachine.
        using var root = _browserPolicyKey is null && (context is null ||
                context.Transport != "Native" ||
                (!keyPath.Equals("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint", StringComparison.OrdinalIgnoreCase) &&
                 !keyPath.Equals("SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search", StringComparison.OrdinalIgnoreCase) &&
                 !keyPath.Equals("Software\\Policies\\Microsoft\\Windows NT\\DNSClient",
                     StringComparison.OrdinalIgnoreCase) &&
                 !keyPath.Equals("SOFTWARE\\Policies\\Microsoft\\FindMyDevice",
                     StringComparison.OrdinalIgnoreCase) &&
                 !keyPath.Equals("Software\\Policies\\Microsoft\\Windows\\SettingSync",
                     StringComparison.OrdinalIgnoreCase) &&
                 !keyPath.Equals("SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate",
                     StringComparison.OrdinalIgnoreCase) &&
                 !keyPath.Equals("SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters",
                     StringComparison.OrdinalIgnoreCase))) ? null :
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        var selectedRoot = root ?? global::Microsoft.Win32.Registry.LocalMachine;
        // A key is created only when writing an existing value with no context or in a browser
        // store; other context-bound stores only open existing keys.
        using var key = snapshot.Existed &&
            (context is null || _browserPolicyKey is not null) ?
            selectedRoot.CreateSubKey(keyPath, true) :
            selectedRoot.OpenSubKey(keyPath, true);
        ValidateOpenedKey(key, keyPath, context);
        // A missing key with an absent snapshot needs nothing; a missing key with an existing
        // snapshot cannot be written.
        if (key is null)
        {
            if (!snapshot.Existed) return;
            throw new InvalidOperationException("The local-machine Registry key could not be opened.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Flushes after the write and re-checks the key names, so a swapped key is reported after
        // the fact.
        ExactRegistryValueStore.Restore(key, valueName, snapshot);
        key.Flush();
        ValidateOpenedKey(key, keyPath, context);
    }

    /// <summary>
    /// Equality is ordinal equality of the JSON text of both snapshots, so kind, existence and
    /// every payload field must match.
    /// </summary>
    private static bool SnapshotsEqual(RegistryValueSnapshot left, RegistryValueSnapshot right) =>
        string.Equals(
            JsonSerializer.Serialize(left),
            JsonSerializer.Serialize(right),
            StringComparison.Ordinal);

    /// <summary>The legal 64-bit stored mapping target set only.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateQosNetworkControlNativeBound(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets)
    {
        var store = new LocalMachineRegistryPreferenceGroupStore(
            targets, null, null, null,
            NativeLocalMachineRegistryPreferenceContext.AcquireQosNetworkControlStoredMappings);
        // The three targets must each resolve by id through QosNetworkControlTarget, whose Single
        // throws when a path has no target or several.
        if (store._targets.Count != 3)
            throw new InvalidDataException(
                "QoS stored mappings require exactly three selected key/value addresses.");
        foreach (var id in QosNetworkControlStoredMappingsSelection.Ids())
        {
            var target = store.QosNetworkControlTarget(id);
            // Layer2Priority accepts 0–7, other ids 0–63; example: 40 is accepted for another id
            // but rejected for Layer2Priority.
            if (target.DesiredDword < 0 || target.DesiredDword > (id == "Layer2Priority" ? 7 : 63))
                throw new InvalidDataException(
                    "The explicit QoS stored mapping is outside its documented domain.");
        }
        return store;
    }

    /// <summary>
    /// Selects by key path for the id and the fixed value name, because all QoS targets share that
    /// value name.
    /// </summary>
    private LocalMachineRegistryPreferenceTarget QosNetworkControlTarget(string id) =>
        _targets.Single(target =>
            target.KeyPath.Equals(QosNetworkControlStoredMappingsSelection.Path(id), StringComparison.OrdinalIgnoreCase) &&
            target.ValueName.Equals("ServiceTypeNetworkControl", StringComparison.Ordinal));

    internal RegistryValueSnapshot CaptureSelectedQosNetworkControlValue(
        string id, LocalMachineRegistryPreferenceContext? context)
    {
        var target = QosNetworkControlTarget(id);
        return CaptureValue(target.KeyPath, target.ValueName, context);
    }

    /// <summary>
    /// Unlike the other native paths, a missing QoS key is an error here; the reported and native
    /// names go to QosNetworkControlKeyHash.
    /// </summary>
    private void ValidateQosNetworkControlOpenedKey(RegistryKey? key, string path)
    {
        if (key is null)
            throw new InvalidDataException("An existing selected QoS policy leaf was not acquired.");
        NativeLocalMachineRegistryPreferenceContext.QosNetworkControlKeyHash(
            path, key.Name, NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
    }

    /// <summary>One exact Native DWORD or value-absence write.</summary>
    internal async ValueTask<LocalMachineRegistryPreferenceWriteResult>
        WriteSelectedQosNetworkControlValueAsync(
            string id, RegistryValueSnapshot expected, RegistryValueSnapshot replacement,
            LocalMachineRegistryPreferenceContext? context,
            Func<ValueTask> confirmBeforeSetter, CancellationToken token)
    {
        // Mirrors the SMB writer for one QoS id: DWORD or absent only, compare first, existing key
        // only, confirmation before the write, outcomes in the result.
        ArgumentNullException.ThrowIfNull(confirmBeforeSetter);
        var target = QosNetworkControlTarget(id);
        ValidateSnapshot(expected);
        ValidateSnapshot(replacement);
        if ((expected.Existed && expected.Kind != RegistryValueKind.DWord) ||
            (replacement.Existed && replacement.Kind != RegistryValueKind.DWord))
            throw new InvalidDataException(
                "The selected QoS writer supports exact DWORD bits or acquired value absence only.");
        token.ThrowIfCancellationRequested();
        var observed = CaptureValue(target.KeyPath, target.ValueName, context);
        if (!SnapshotsEqual(observed, expected)) return new(false, observed);

        RegistryKey? root = null;
        RegistryKey? key = null;
        Exception? operationFailure = null;
        Exception? cleanupFailure = null;
        var setterDispatchStarted = false;
        var flushReturned = false;
        try
        {
            EnsureContext(context);
            if (_writeValue is null)
            {
                root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                key = root.OpenSubKey(target.KeyPath, writable: true)
                    ?? throw new InvalidDataException(
                        "The existing QoS policy leaf was not acquired; creation is not admitted.");
                ValidateOpenedKey(key, target.KeyPath, context);
            }
            await confirmBeforeSetter().ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            setterDispatchStarted = true;
            if (_writeValue is null)
                ExactRegistryValueStore.Restore(key!, target.ValueName, replacement);
            else _writeValue(target.KeyPath, target.ValueName, replacement);
            // Set once the write returns and before Flush, matching the SMB writer.
            flushReturned = true;
            key?.Flush();
            EnsureContext(context);
        }
        catch (Exception caught)
        {
            operationFailure = caught;
        }
        finally
        {
            try { key?.Dispose(); } catch (Exception caught) { cleanupFailure = caught; }
            try { root?.Dispose(); }
            catch (Exception caught)
            {
                cleanupFailure = cleanupFailure is null ? caught :
                    new AggregateException(cleanupFailure, caught);
            }
        }
        return new(flushReturned, null)
        {
            SetterDispatchStarted = setterDispatchStarted,
            OperationFailure = operationFailure,
            CleanupFailure = cleanupFailure
        };
    }


    /// <summary>Whether the selected WSUS Native binding was supplied.</summary>
    internal bool HasNativeWsusBinding => _wsusAcquireNative is not null && _wsusOpenForWrite is not null;

    /// <summary>Package the shared Native WSUS observer.</summary>
    internal static LocalMachineRegistryPreferenceGroupStore CreateWsusNativeBound(
        Func<WsusPolicyReadObservation> acquire,
        Func<string, LocalMachineRegistryView, IWsusPolicyWriteHandle?> openExisting)
    {
        // Builds on the context-bound factory with the two AU targets, DetectionFrequencyEnabled 1
        // and DetectionFrequency 20, then attaches the WSUS reader and writer.
        ArgumentNullException.ThrowIfNull(acquire);
        ArgumentNullException.ThrowIfNull(openExisting);
        LocalMachineRegistryPreferenceGroupStore? store = null;
        // The delegates only throw: Capture checks the WSUS reader before _capture, and
        // WriteSelectedValue goes to WriteWsusRetained. The context lambda refers to store, which
        // works because the constructor does not call readContext.
        store = CreateContextBoundForTesting(
            new[]
            {
                new LocalMachineRegistryPreferenceTarget(
                    "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU",
                    "DetectionFrequencyEnabled", 1),
                new LocalMachineRegistryPreferenceTarget(
                    "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU",
                    "DetectionFrequency", 20)
            },
            () => throw new InvalidOperationException("The acquired Native WSUS observation was not used."),
            (_, _, _) => throw new InvalidOperationException("The retained Native WSUS writer was not used."),
            _ => throw new InvalidOperationException("Native WSUS operations never remove key containers."),
            () => store!.AcquireNativeWsusObservation().Context);
        // Assigned after construction, which is why these fields are not readonly;
        // HasNativeWsusBinding needs both.
        store._wsusAcquireNative = acquire;
        store._wsusOpenForWrite = openExisting;
        return store;
    }

    internal static LocalMachineRegistryPreferenceGroupStore CreateWsusRetainedForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string, LocalMachineRegistryView, IWsusPolicyWriteHandle?> openExisting)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(openExisting);
        var store = CreateContextBoundForTesting(
            new[]
            {
                new LocalMachineRegistryPreferenceTarget(
                    "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU",
                    "DetectionFrequencyEnabled", 1),
                new LocalMachineRegistryPreferenceTarget(
                    "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU",
                    "DetectionFrequency", 20)
            },
            capture,
            (_, _, _) => throw new InvalidOperationException("The retained selected writer was not used."),
            _ => throw new InvalidOperationException("Retained WSUS operations never remove key containers."),
            readContext);
        // Only the writer is attached; capture and context come from the caller, so Capture uses
        // the capture delegate.
        store._wsusOpenForWrite = openExisting;
        return store;
    }

    /// <summary>One retained owner provides capture, validation, and exact restore.</summary>
    private LocalMachineRegistryPreferenceWriteResult WriteWsusRetained(
        LocalMachineRegistryPreferenceTarget target,
        RegistryValueSnapshot expected, RegistryValueSnapshot replacement,
        LocalMachineRegistryPreferenceContext? context, CancellationToken token)
    {
        // Validates and copies both snapshots so that later changes to the caller's arrays cannot
        // affect the comparison.
        expected = FreezeWsusWriteValue(expected);
        replacement = FreezeWsusWriteValue(replacement);
        // A context is required here; the key and value names are compared ordinally with case.
        context!.Validate();
        if (context.View != LocalMachineRegistryView.Registry64 ||
            target.KeyPath != "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU" ||
            target.ValueName is not ("DetectionFrequencyEnabled" or "DetectionFrequency"))
            throw new InvalidDataException(
                "Retained WSUS writes require the exact selected view and value.");
        if (context.Transport == "Native" && context.SelectedKeysSha256 !=
            NativeLocalMachineRegistryPreferenceContext.WsusPolicyReadSelectionHash(
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies",
                "\\REGISTRY\\MACHINE\\SOFTWARE\\Policies"))
            throw new InvalidDataException(
                "The Native WSUS logical selection does not match the reviewed branch.");

        IWsusPolicyWriteHandle? key = null;
        // Re-checked around every handle operation: cancellation, context, handle still usable,
        // and leaf name, with cancellation and context checked again afterwards.
        void Guard()
        {
            token.ThrowIfCancellationRequested();
            EnsureContext(context);
            if (key is null || !key.IsUsable)
                throw new InvalidDataException(
                    "The retained WSUS write object is no longer usable.");
            NativeLocalMachineRegistryPreferenceContext.ValidateWsusPolicyReadLeafName(
                key.ReportedName, key.ReadNativeName(token));
            if (!key.IsUsable)
                throw new InvalidDataException(
                    "The retained WSUS write object was lost.");
            token.ThrowIfCancellationRequested();
            EnsureContext(context);
        }

        RegistryValueSnapshot? current = null;
        RegistryValueSnapshot? observedAfterSetter = null;
        Exception? operationFailure = null;
        Exception? cleanupFailure = null;
        var setterDispatchStarted = false;
        var writeReturned = false;
        var flushReturned = false;
        try
        {
            token.ThrowIfCancellationRequested();
            EnsureContext(context);
            // The writer opens only an existing leaf; null becomes an error recorded as
            // OperationFailure.
            key = _wsusOpenForWrite!(target.KeyPath, context.View)
                ?? throw new InvalidDataException(
                    "An existing WSUS leaf was not acquired; creation is not admitted.");
            Guard();
            var preCurrent = FreezeWsusWriteValue(key.CaptureValue(target.ValueName, token));
            Guard();
            // On mismatch the current value is returned and nothing is written.
            if (!SnapshotsEqual(preCurrent, expected))
            {
                current = preCurrent;
            }
            else
            {
                token.ThrowIfCancellationRequested();
                Guard();
                // Set just before the write call, so a failure inside it is still reported as
                // dispatched.
                setterDispatchStarted = true;
                key.WriteValue(target.ValueName, replacement, token);
                writeReturned = true;
                // A Flush failure is recorded without skipping the post-write read below.
                try
                {
                    key.Flush(token);
                    flushReturned = true;
                }
                catch (Exception caught)
                {
                    operationFailure = caught;
                }
                // After cancellation no post-write read is made, and cancellation is reported only
                // if nothing else failed.
                if (token.IsCancellationRequested)
                    operationFailure ??= new OperationCanceledException(token);
                else
                {
                    try
                    {
                        Guard();
                        // The value read after the write is reported as it is and is not compared
                        // with replacement here.
                        var postCurrent = FreezeWsusWriteValue(
                            key.CaptureValue(target.ValueName, token));
                        Guard();
                        // Equality is proof only; it never promotes a commit to staged.
                        observedAfterSetter = postCurrent;
                    }
                    catch (Exception caught)
                    {
                        operationFailure = Combine(operationFailure, caught);
                    }
                }
            }
        }
        catch (Exception caught)
        {
            operationFailure = Combine(operationFailure, caught);
        }
        finally
        {
            if (key is not null)
            {
                try
                {
                    key.Dispose();
                }
                catch (Exception caught)
                {
                    cleanupFailure = caught;
                }
            }
        }
        // The first argument is whether the write returned; current is non-null only for a compare
        // mismatch.
        return new(writeReturned, current)
        {
            SetterDispatchStarted = setterDispatchStarted,
            FlushReturned = flushReturned,
            ObservedAfterSetter = observedAfterSetter,
            OperationFailure = operationFailure,
            CleanupFailure = cleanupFailure
        };
    }

    /// <summary>
    /// Validates the snapshot, then copies it with a fresh multi-string array.
    /// </summary>
    private static RegistryValueSnapshot FreezeWsusWriteValue(RegistryValueSnapshot snapshot)
    {
        ValidateSnapshot(snapshot);
        return snapshot with
        {
            Value = snapshot.Value is null
                ? null
                : snapshot.Value with
                {
                    MultiStringValue = snapshot.Value.MultiStringValue?.ToArray()
                }
        };
    }

    /// <summary>
    /// Keeps both failures when one is already recorded.
    /// </summary>
    private static Exception Combine(Exception? first, Exception second) =>
        first is null
            ? second
            : new AggregateException("Retained WSUS operation failures.", first, second);

    /// <summary>
    /// Opens the AU leaf for query and set only on a 64-bit process and OS, in the 64-bit view;
    /// returns null when the leaf is missing and never creates it.
    /// </summary>
    internal static IWsusPolicyWriteHandle? OpenWsusExistingNativeForWrite(
        string path,
        LocalMachineRegistryView view)
    {
        if (path != "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU" ||
            view != LocalMachineRegistryView.Registry64 ||
            !Environment.Is64BitProcess || !Environment.Is64BitOperatingSystem)
            throw new InvalidDataException(
                "The Native WSUS writer is outside its exact 64-bit selection.");
        var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        try
        {
            var key = root.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree,
                System.Security.AccessControl.RegistryRights.QueryValues |
                System.Security.AccessControl.RegistryRights.SetValue);
            // The handle takes over both the key and the root; the other paths below dispose the
            // root here.
            if (key is not null) return new NativeWsusWriteHandle(key, root);
        }
        catch (Exception caught)
        {
            // When the open throws, the root is disposed and the open failure rethrown, or both
            // failures are wrapped if disposal also fails.
            try { root.Dispose(); }
            catch (Exception cleanup) { throw new AggregateException(
                "Native WSUS open and root cleanup failed.", caught, cleanup); }
            throw;
        }
        root.Dispose();
        return null;
    }

    /// <summary>
    /// A key path with its targets in sorted order; parent entries have an empty array.
    /// </summary>
    private sealed record SelectedKey(string Path, LocalMachineRegistryPreferenceTarget[] Values);

    /// <summary>
    /// Holds the AU key and its root and limits reads and writes to the two WSUS value names.
    /// </summary>
    private sealed class NativeWsusWriteHandle : IWsusPolicyWriteHandle
    {
        private RegistryKey _key;
        private RegistryKey _root;
        public NativeWsusWriteHandle(RegistryKey key, RegistryKey root)
        {
            _key = key;
            _root = root;
        }
        /// <summary>
        /// False once the key handle is closed or invalid; Guard checks this before and after
        /// reading the native name.
        /// </summary>
        public bool IsUsable => !_key.Handle.IsClosed && !_key.Handle.IsInvalid;
        public string ReportedName => _key.Name;
        public string ReadNativeName(CancellationToken token) =>
            NativeRegistryKeyNameReader.Read(_key.Handle, token);
        /// <summary>
        /// Cancellation is checked before and after the round-trip-checked read.
        /// </summary>
        public RegistryValueSnapshot CaptureValue(string name, CancellationToken token)
        {
            RequireSelected(name);
            token.ThrowIfCancellationRequested();
            var value = ExactRegistryValueStore.CaptureRoundTripChecked(_key, name);
            token.ThrowIfCancellationRequested();
            return value;
        }
        public void WriteValue(string name, RegistryValueSnapshot replacement, CancellationToken token)
        {
            RequireSelected(name);
            LocalMachineRegistryPreferenceGroupStore.ValidateSnapshot(replacement);
            token.ThrowIfCancellationRequested();
            ExactRegistryValueStore.Restore(_key, name, replacement);
        }
        public void Flush(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            _key.Flush();
            token.ThrowIfCancellationRequested();
        }
        /// <summary>
        /// Disposes the key, then the root, whether or not the key fails.
        /// </summary>
        public void Dispose()
        {
            Exception? failure = null;
            try { _key.Dispose(); } catch (Exception caught) { failure = caught; }
            try { _root.Dispose(); }
            catch (Exception caught)
            {
                // When both fail they are wrapped together; when only the root fails its exception
                // is rethrown.
                if (failure is not null)
                    throw new AggregateException(
                        "Native WSUS leaf and root cleanup failed.", failure, caught);
                throw;
            }
            // A key failure alone is rethrown with its original stack trace.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
        /// <summary>
        /// Only DetectionFrequencyEnabled and DetectionFrequency are allowed, compared with case.
        /// </summary>
        private static void RequireSelected(string name)
        {
            if (name is not ("DetectionFrequencyEnabled" or "DetectionFrequency"))
                throw new InvalidDataException(
                    "The Native WSUS operation selected an undeclared value.");
        }
    }
}
