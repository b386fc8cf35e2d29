using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Networking;

namespace Molds.Platform.Windows.Registry;

/// <summary>
/// Acquires the Native context of one reviewed HKLM preference selection: hashed machine name,
/// Windows version, architecture, Registry view, the hashed execution and account-domain SIDs,
/// and the hash of the selected keys. A selected-key hash is computed from the reported (Win32)
/// and native (\REGISTRY) names of the opened keys, and every name is checked against its
/// reviewed path first, so a key reached under another name never yields the reviewed hash.
/// </summary>
internal static class NativeLocalMachineRegistryPreferenceContext
{
    /// <summary>
    /// RegistryKey.Name begins with this prefix; the kernel's own name of the same key begins with
    /// NativeMachine.
    /// </summary>
    private const string ReportedMachine = "HKEY_LOCAL_MACHINE\\";
    private const string NativeMachine = "\\REGISTRY\\MACHINE\\";
    /// <summary>
    /// The trailing backslash keeps a path such as SYSTEM\CurrentControlSetX from matching.
    /// </summary>
    private const string CurrentControlSet = "SYSTEM\\CurrentControlSet\\";
    private const string Policies = "SOFTWARE\\Policies";
    private const string MemoryManagement = "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management";
    private const string PowerThrottling = "SYSTEM\\CurrentControlSet\\Control\\Power\\PowerThrottling";
    private const string SessionManagerPower = "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power";
    private const string Tcpip6Parameters = "SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters";
    private const string LanmanWorkstationParameters = "SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters";
    /// <summary>
    /// Mixed-case spellings do not change any hash, because names compare ignoring case and paths
    /// are upper-cased before hashing.
    /// </summary>
    private const string Paint = "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint";
    private const string CloudSearch = "SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search";
    private const string Llmnr = "Software\\Policies\\Microsoft\\Windows NT\\DNSClient";
    private const string FindMyDevice = "SOFTWARE\\Policies\\Microsoft\\FindMyDevice";
    private const string SettingsSync = "Software\\Policies\\Microsoft\\Windows\\SettingSync";
    private const string WindowsUpdate = "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate";
    private const string WsusLeaf = "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU";
    private const string Edge = "SOFTWARE\\Policies\\Microsoft\\Edge";
    private const string EdgeUpdate = "SOFTWARE\\Policies\\Microsoft\\EdgeUpdate";

    /// <summary>The reviewed browser policy leaves, in their canonical spelling.</summary>
    private static readonly string[] BrowserPolicyKeys =
    [
        Edge,
        EdgeUpdate,
        "SOFTWARE\\Policies\\Google\\Chrome",
        "SOFTWARE\\Policies\\Mozilla\\Firefox",
        "SOFTWARE\\Policies\\BraveSoftware\\Brave",
    ];

    /// <summary>
    /// Each acquirer pairs a path with the hash function of that same path; mixing them up fails
    /// name validation.
    /// </summary>
    internal static LocalMachineRegistryPreferenceContext AcquireMemoryManagement() => AcquireKey(MemoryManagement, MemoryManagementKeyHash);
    internal static LocalMachineRegistryPreferenceContext AcquirePowerThrottling() => AcquireKey(PowerThrottling, PowerThrottlingKeyHash);
    internal static LocalMachineRegistryPreferenceContext AcquireSessionManagerPower() => AcquireKey(SessionManagerPower, SessionManagerPowerKeyHash);
    internal static LocalMachineRegistryPreferenceContext AcquireIpv4PreferencePreset() => AcquireKey(Tcpip6Parameters, Ipv4PreferencePresetKeyHash);
    internal static LocalMachineRegistryPreferenceContext AcquireSmbStoredCacheParameters() => AcquireKey(LanmanWorkstationParameters, SmbStoredCacheKeyHash);
    internal static LocalMachineRegistryPreferenceContext AcquirePaint() => AcquireKey(Paint, PaintKeyHash);
    internal static LocalMachineRegistryPreferenceContext AcquireCloudSearch() => AcquireKey(CloudSearch, CloudSearchKeyHash);
    internal static LocalMachineRegistryPreferenceContext AcquireLlmnr() => AcquireKey(Llmnr, LlmnrKeyHash);
    internal static LocalMachineRegistryPreferenceContext AcquireFindMyDevice() => AcquireKey(FindMyDevice, FindMyDeviceKeyHash);
    internal static LocalMachineRegistryPreferenceContext AcquireSettingsSync() => AcquireKey(SettingsSync, SettingsSyncKeyHash);
    internal static LocalMachineRegistryPreferenceContext AcquireWindowsUpdate() => AcquireKey(WindowsUpdate, WindowsUpdateKeyHash);

    /// <summary>
    /// These let a caller recompute a key hash from names observed later and compare it with the
    /// acquired context.
    /// </summary>
    internal static string MemoryManagementKeyHash(string reported, string native) => KeyHash(MemoryManagement, reported, native);
    internal static string PowerThrottlingKeyHash(string reported, string native) => KeyHash(PowerThrottling, reported, native);
    internal static string SessionManagerPowerKeyHash(string reported, string native) => KeyHash(SessionManagerPower, reported, native);
    internal static string Ipv4PreferencePresetKeyHash(string reported, string native) => KeyHash(Tcpip6Parameters, reported, native);
    internal static string SmbStoredCacheKeyHash(string reported, string native) => KeyHash(LanmanWorkstationParameters, reported, native);
    internal static string PaintKeyHash(string reported, string native) => KeyHash(Paint, reported, native);
    internal static string CloudSearchKeyHash(string reported, string native) => KeyHash(CloudSearch, reported, native);
    internal static string LlmnrKeyHash(string reported, string native) => KeyHash(Llmnr, reported, native);
    internal static string FindMyDeviceKeyHash(string reported, string native) => KeyHash(FindMyDevice, reported, native);
    internal static string SettingsSyncKeyHash(string reported, string native) => KeyHash(SettingsSync, reported, native);
    internal static string WindowsUpdateKeyHash(string reported, string native) => KeyHash(WindowsUpdate, reported, native);

    /// <summary>
    /// Hash of one of the three QoS mapping leaves; the path must be one of them and both names
    /// must be its names.
    /// </summary>
    internal static string QosNetworkControlKeyHash(string path, string reported, string native)
    {
        // Checked before hashing, so only the three QoS leaves yield a hash here.
        if (!QosNetworkControlStoredMappingsSelection.IsPath(path))
        {
            throw new InvalidDataException("The QoS key is outside the three selected policy elements.");
        }

        return KeyHash(path, reported, native);
    }

    /// <summary>
    /// The three QoS mapping leaves, each of which must exist; the selection hash covers all three
    /// leaves in their fixed order.
    /// </summary>
    internal static LocalMachineRegistryPreferenceContext AcquireQosNetworkControlStoredMappings()
    {
        // On a 64-bit system the 64-bit view is opened, so a 32-bit process is not redirected to
        // WOW6432Node.
        var view = NativeView();
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        var hashes = new List<string>();
        // The order of Ids() is the hash order; reordering it changes the selection hash.
        foreach (var id in QosNetworkControlStoredMappingsSelection.Ids())
        {
            var path = QosNetworkControlStoredMappingsSelection.Path(id);
            // A missing leaf throws instead of producing a hash of a partial selection.
            using var key = root.OpenSubKey(path, writable: false)
                ?? throw new InvalidDataException("An existing selected QoS policy leaf was not acquired.");
            hashes.Add(QosNetworkControlKeyHash(path, key.Name, NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None)));
        }

        // The same leaves in another order give a different hash. The Selection label keeps this
        // hash apart from other selections.
        return Create(view, Hash(JsonSerializer.Serialize(new { Selection = "QosNetworkControlStoredMappings", Keys = hashes })));
    }

    /// <summary>Canonical spelling of a reviewed browser policy leaf; any other key is refused.</summary>
    internal static string CanonicalBrowserPolicyKey(string policyKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(policyKey);
        // Returns the array's spelling, so any casing from the caller maps to one canonical path.
        // Blank input raises ArgumentException; an unknown key raises InvalidDataException.
        return BrowserPolicyKeys.FirstOrDefault(key => key.Equals(policyKey, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("The browser policy key is outside the reviewed selection.");
    }

    /// <summary>The vendor container directly above a browser policy leaf.</summary>
    internal static string BrowserPolicyParent(string policyKey)
    {
        var canonical = CanonicalBrowserPolicyKey(policyKey);
        // "SOFTWARE\Policies\Google\Chrome" gives "SOFTWARE\Policies\Google"; for Edge the parent
        // is "SOFTWARE\Policies\Microsoft".
        return canonical[..canonical.LastIndexOf('\\')];
    }

    /// <summary>Selection of one browser policy leaf and its vendor parent under the Policies root.</summary>
    internal static string BrowserPolicySelectionHash(string policyKey, string reportedPolicies, string nativePolicies)
    {
        var leaf = CanonicalBrowserPolicyKey(policyKey);
        // Parent first, then leaf; the order is part of the hash.
        return PoliciesSelectionHash("BrowserPolicy", [BrowserPolicyParent(leaf), leaf], reportedPolicies, nativePolicies);
    }

    /// <summary>
    /// Selection of the Edge original: the Microsoft parent and the Edge leaf, with the EdgeUpdate
    /// leaf when the updater value is included.
    /// </summary>
    internal static string EdgePolicyOriginalSelectionHash(bool includeUpdater, string reportedPolicies, string nativePolicies)
        => PoliciesSelectionHash("EdgePolicyOriginal", EdgePolicyOriginalKeys(includeUpdater), reportedPolicies, nativePolicies);

    /// <summary>Selection of the own probe's anchor, parent and leaf under the Policies root.</summary>
    internal static string OwnedBrowserPolicySelectionHash(OwnedBrowserContainerProbePlan plan, string reportedPolicies, string nativePolicies)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The plan's shape is enforced before its paths are hashed.
        plan.RequireShape();
        return PoliciesSelectionHash("OwnedBrowserPolicy", [plan.AnchorPath, plan.ParentPath, plan.LeafPath], reportedPolicies, nativePolicies);
    }

    /// <summary>Selection of the retained WSUS AU leaf under the Policies root.</summary>
    internal static string WsusPolicyReadSelectionHash(string reportedPolicies, string nativePolicies)
        => PoliciesSelectionHash("WsusPolicyRead", [WsusLeaf], reportedPolicies, nativePolicies);

    internal static LocalMachineRegistryPreferenceContext AcquireBrowserPolicy(string policyKey)
    {
        var leaf = CanonicalBrowserPolicyKey(policyKey);
        // Canonicalized before acquiring, so an unknown key fails without opening the registry.
        return AcquirePolicies(names => BrowserPolicySelectionHash(leaf, names.Reported, names.Native));
    }

    /// <summary>The Native context of the retained WSUS AU leaf read, selected under the Policies root.</summary>
    internal static LocalMachineRegistryPreferenceContext AcquireWsusPolicyRead()
        => AcquirePolicies(names => WsusPolicyReadSelectionHash(names.Reported, names.Native));

    internal static LocalMachineRegistryPreferenceContext AcquireEdgePolicyOriginal(bool includeUpdater)
        => AcquirePolicies(names => EdgePolicyOriginalSelectionHash(includeUpdater, names.Reported, names.Native));

    internal static LocalMachineRegistryPreferenceContext AcquireOwnedBrowserPolicy(OwnedBrowserContainerProbePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return AcquirePolicies(names => OwnedBrowserPolicySelectionHash(plan, names.Reported, names.Native));
    }

    /// <summary>The opened key must be the browser leaf or its parent, under its exact names.</summary>
    internal static void ValidateBrowserPolicyKeyName(string policyKey, string path, string reported, string native)
    {
        var leaf = CanonicalBrowserPolicyKey(policyKey);
        // The opened key must be one of the selected paths and carry exactly its own names.
        RequireSelected(path, [BrowserPolicyParent(leaf), leaf]);
        ValidateNames(path, reported, native);
    }

    internal static void ValidateEdgePolicyOriginalKeyName(bool includeUpdater, string path, string reported, string native)
    {
        RequireSelected(path, EdgePolicyOriginalKeys(includeUpdater));
        ValidateNames(path, reported, native);
    }

    internal static void ValidateOwnedBrowserPolicyKeyName(OwnedBrowserContainerProbePlan plan, string path, string reported, string native)
    {
        ArgumentNullException.ThrowIfNull(plan);
        plan.RequireShape();
        RequireSelected(path, [plan.AnchorPath, plan.ParentPath, plan.LeafPath]);
        ValidateNames(path, reported, native);
    }

    /// <summary>The retained WSUS handle must still name the AU leaf.</summary>
    internal static void ValidateWsusPolicyReadLeafName(string reported, string native) => ValidateNames(WsusLeaf, reported, native);

    /// <summary>
    /// A deep copy of a WSUS read state, limited to the AU leaf and its two values, so a caller's
    /// later change to an array cannot alter the retained observation.
    /// </summary>
    internal static LocalMachineRegistryPreferenceState FreezeWsusReadState(LocalMachineRegistryPreferenceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Rules: exactly one key, the AU leaf; exactly the values DetectionFrequencyEnabled and
        // DetectionFrequency, once each ignoring case, each with a snapshot; and no value may
        // exist when the key did not.
        if (state.Keys is not { Count: 1 } keys || keys[0] is not { } key ||
            !key.KeyPath.Equals(WsusLeaf, StringComparison.OrdinalIgnoreCase) || key.Values is null ||
            key.Values.Count != 2 ||
            key.Values.Any(value => value?.Snapshot is null ||
                value.ValueName is not ("DetectionFrequencyEnabled" or "DetectionFrequency")) ||
            key.Values.Select(value => value.ValueName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2 ||
            (!key.KeyExisted && key.Values.Any(value => value.Snapshot.Existed)))
        {
            throw new InvalidDataException("The WSUS read state is outside its selected leaf and values.");
        }

        // Built from new records with the constant leaf path, so the frozen state carries the
        // canonical spelling. The multi-string array is copied with ToArray.
        return new LocalMachineRegistryPreferenceState(
        [
            new LocalMachineRegistryKeyState(
                WsusLeaf,
                key.KeyExisted,
                [.. key.Values.Select(value => new LocalMachineRegistryValueState(
                    value.ValueName,
                    value.Snapshot with
                    {
                        Value = value.Snapshot.Value is null
                            ? null
                            : value.Snapshot.Value with { MultiStringValue = value.Snapshot.Value.MultiStringValue?.ToArray() },
                    }))]),
        ]);
    }

    /// <summary>
    /// The Microsoft parent comes first, then Edge, then EdgeUpdate when it is included; this order
    /// is hashed.
    /// </summary>
    private static string[] EdgePolicyOriginalKeys(bool includeUpdater) =>
        includeUpdater ? [BrowserPolicyParent(Edge), Edge, EdgeUpdate] : [BrowserPolicyParent(Edge), Edge];

    private static void RequireSelected(string path, IEnumerable<string> selected)
    {
        // A null path is refused rather than matched.
        if (path is null || !selected.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The opened key is outside the acquired selection.");
        }
    }

    private static LocalMachineRegistryPreferenceContext AcquireKey(string path, Func<string, string, string> hash)
    {
        var view = NativeView();
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        // A missing key throws, so an absent key never gets a selection hash.
        using var key = root.OpenSubKey(path, writable: false)
            ?? throw new InvalidDataException("The selected preference key does not exist.");
        // Both names are read from the open handle, so the hash reflects the key actually opened,
        // not the path that was asked for.
        var selected = hash(key.Name, NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
        return Create(view, selected);
    }

    private static LocalMachineRegistryPreferenceContext AcquirePolicies(Func<(string Reported, string Native), string> hash)
    {
        // Policy selections refuse a 32-bit system rather than fall back to the 32-bit view.
        if (!Environment.Is64BitOperatingSystem)
        {
            throw new PlatformNotSupportedException("Policy selections are acquired only in the 64-bit Registry view.");
        }

        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var policies = root.OpenSubKey(Policies, writable: false)
            ?? throw new InvalidDataException("The Policies root was not acquired.");
        // Only the Policies root's names go into these hashes; the leaves are checked by the
        // Validate…KeyName methods when they are opened.
        var selected = hash((policies.Name, NativeRegistryKeyNameReader.Read(policies.Handle, CancellationToken.None)));
        return Create(RegistryView.Registry64, selected);
    }

    private static LocalMachineRegistryPreferenceContext Create(RegistryView view, string selectedKeysSha256)
    {
        // The account SIDs are read and validated for every context.
        var accounts = RegistryAccountContextReader.AcquireNative();
        accounts.Validate();
        // The machine name is upper-cased and prefixed before hashing, so its casing does not
        // change the hash. An architecture outside the four listed throws.
        var context = new LocalMachineRegistryPreferenceContext(
            "Native",
            Hash("machine:" + Environment.MachineName.ToUpperInvariant()),
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "X64",
                Architecture.Arm64 => "Arm64",
                Architecture.X86 => "X86",
                Architecture.Arm => "Arm",
                _ => throw new PlatformNotSupportedException("The operating system architecture is not reviewed."),
            },
            view == RegistryView.Registry64 ? LocalMachineRegistryView.Registry64 : LocalMachineRegistryView.Registry32,
            accounts.ExecutionSidSha256,
            accounts.AccountDomainSidSha256,
            selectedKeysSha256);
        // The assembled context is validated before it is returned.
        context.Validate();
        return context;
    }

    private static RegistryView NativeView() =>
        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

    private static string PoliciesSelectionHash(string selection, IReadOnlyList<string> keys, string reportedPolicies, string nativePolicies)
    {
        // The root names are checked here, so every Policies selection requires the exact Policies
        // root.
        ValidateNames(Policies, reportedPolicies, nativePolicies);
        // Root and keys are upper-cased, and the keys keep their given order.
        return Hash(JsonSerializer.Serialize(new
        {
            Selection = selection,
            Root = Policies.ToUpperInvariant(),
            Keys = keys.Select(key => key.ToUpperInvariant()).ToArray(),
        }));
    }

    private static string KeyHash(string path, string reported, string native)
    {
        ValidateNames(path, reported, native);
        // The native name carries the resolved control set, so the same path under ControlSet001
        // and ControlSet002 hashes differently.
        return Hash(JsonSerializer.Serialize(new
        {
            Selection = path.ToUpperInvariant(),
            Reported = reported.ToUpperInvariant(),
            Native = native.ToUpperInvariant(),
        }));
    }

    /// <summary>
    /// The reported name must be the HKLM path. The native name must be the \REGISTRY\MACHINE
    /// path; below CurrentControlSet it names the one control set the link resolves to.
    /// </summary>
    private static void ValidateNames(string path, string reported, string native)
    {
        // Control characters are refused in either name. The reported name must equal
        // HKEY_LOCAL_MACHINE\ plus the path, ignoring case.
        if (string.IsNullOrEmpty(reported) || string.IsNullOrEmpty(native) ||
            reported.Any(char.IsControl) || native.Any(char.IsControl) ||
            !reported.Equals(ReportedMachine + path, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The opened key name differs from its selected path.");
        }

        // CurrentControlSet is a link; the native name shows the control set it resolves to, not
        // the link itself.
        if (path.StartsWith(CurrentControlSet, StringComparison.OrdinalIgnoreCase))
        {
            const string system = NativeMachine + "SYSTEM\\";
            var rest = path[CurrentControlSet.Length..];
            if (!native.StartsWith(system, StringComparison.OrdinalIgnoreCase) ||
                !native.EndsWith("\\" + rest, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The opened key native name differs from its selected path.");
            }

            // For the PowerThrottling path and
            // "\REGISTRY\MACHINE\SYSTEM\ControlSet001\Control\Power\PowerThrottling", rest is
            // "Control\Power\PowerThrottling" and this slice is "ControlSet001".
            var controlSet = native[system.Length..^(rest.Length + 1)];
            // The slice must be "ControlSet" followed by exactly three ASCII digits.
            if (!controlSet.StartsWith("ControlSet", StringComparison.OrdinalIgnoreCase) ||
                controlSet.Length != "ControlSet".Length + 3 ||
                !controlSet["ControlSet".Length..].All(char.IsAsciiDigit))
            {
                throw new InvalidDataException("The opened key resolves outside a numbered control set.");
            }

            return;
        }

        // Outside CurrentControlSet the native name must equal the path exactly, ignoring case.
        if (!native.Equals(NativeMachine + path, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The opened key native name differs from its selected path.");
        }
    }

    /// <summary>
    /// SHA-256 of the UTF-8 text, as 64 upper-case hex characters.
    /// </summary>
    private static string Hash(string material) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
}
