using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// An exact display-class adapter GUID subkey explicitly identified as NVIDIA.
/// <para>
/// Only instances whose current identity fields resolve to an authoritative NVIDIA
/// vendor identity are accepted. Display names and generic vendor labels cannot
/// substitute for this authority.
/// </para>
/// </summary>
/// <param name="KeyPath">Absolute Registry subkey path including the adapter GUID.</param>
/// <param name="KeyName">Four-digit adapter subkey name.</param>
/// <param name="DisplayName">Human-readable adapter/provider label for identifying the authoritative NVIDIA adapter.</param>
/// <param name="DriverVersion">Active driver version; absent while an authoritative NVIDIA adapter has no active driver.</param>
/// <param name="DriverInf">Active signed driver INF; absent while an authoritative NVIDIA adapter has no active driver.</param>
/// <param name="AdapterFingerprint">Stable SHA-256 of immutable adapter identity.</param>
/// <param name="VendorStatus">Short proof of the NVIDIA identity.</param>
internal sealed record NvidiaDisplayAdapterTarget(
    string KeyPath,
    string KeyName,
    string DisplayName,
    string? DriverVersion,
    string? DriverInf,
    string AdapterFingerprint,
    string VendorStatus);

/// <summary>
/// Outcome of exact NVIDIA display-class adapter identification. This type
/// deliberately separates an authoritative empty slate from an inconclusive
/// inventory: a Windows protection/read failure must never be mistaken for
/// proof that every explicit NVIDIA adapter has been hidden.
/// </summary>
/// <param name="IsAuthoritative">True only when every adapter subkey was enumerable, readable and honestly classified.</param>
/// <param name="Targets">Exact NVIDIA adapter subkeys. Never populated for an inconclusive result.</param>
/// <param name="FailureReason">Concrete read/classification failure when no proof exists.</param>
internal sealed record NvidiaDisplayAdapterTargetResolution(
    bool IsAuthoritative,
    IReadOnlyList<NvidiaDisplayAdapterTarget> Targets,
    string FailureReason)
{
    /// <summary>
    /// An authoritative result carries an empty failure reason.
    /// </summary>
    public static NvidiaDisplayAdapterTargetResolution Success(
        IReadOnlyList<NvidiaDisplayAdapterTarget> targets)
        => new(true, targets, string.Empty);

    /// <summary>
    /// An inconclusive result always carries an empty target list, so callers reading Targets alone
    /// see no adapters to change.
    /// </summary>
    public static NvidiaDisplayAdapterTargetResolution Inconclusive(string reason)
        => new(false, Array.Empty<NvidiaDisplayAdapterTarget>(), reason);
}

/// <summary>
/// Resolves the NVIDIA GeForce adapters that currently own the Windows display
/// interface used by HKEY_LOCAL_MACHINE power-policy mutations.
/// </summary>
/// <remarks>
/// <para>
/// Microsoft documents the exact four-digit display-class child keys under
/// SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}.
/// </para>
/// <para>
/// Discovery assigns no ownership merely from a provider, display description, or
/// PCI vendor. Only an authoritative vendor match that is also bound to an NVIDIA
/// device survives. Accepted and restored values must match this structural target
/// plus the bound Registry key path and immutable adapter fingerprint. An ambiguous
/// or unreadable identity set is an inconclusive result rather than an apparently
/// empty safe target list.
/// </para>
/// </remarks>
internal static class WindowsNvidiaDisplayAdapterResolver
{
    /// <summary>
    /// GUID_DEVCLASS_DISPLAY.
    /// </summary>
    public const string DisplayClassPath =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Enumerates exact display-class adapter child keys and classifies them
    /// without relying on NVIDIA-only display names or identity fields alone.
    /// </summary>
    /// <returns>
    /// An authoritative target list or an inconclusive enumeration/classification
    /// result. Callers may proceed only with the authoritative form.
    /// </returns>
    public static NvidiaDisplayAdapterTargetResolution ResolveTargets()
    {
        RegistryKey? displayClass;
        try
        {
            // Only access, security and I/O failures become inconclusive results. Any other
            // exception propagates to the caller.
            displayClass = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DisplayClassPath, writable: false);
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return NvidiaDisplayAdapterTargetResolution.Inconclusive(
                "NVIDIA display-class root could not be read (" + ex.GetType().Name + ").");
        }

        // A missing display-class root, as opposed to an unreadable one, counts as proof that
        // there are no adapters, so it yields an authoritative empty list.
        if (displayClass is null)
            return NvidiaDisplayAdapterTargetResolution.Success([]);

        var identities = new List<string>();
        var targets = new List<NvidiaDisplayAdapterTarget>();
        try
        {
            // Only exact four-digit children such as "0000" or "0001" are adapter instances, so
            // sibling keys like "Properties" are skipped. Ordinal sorting makes the scan order,
            // and so the target order, deterministic.
            identities.AddRange(displayClass.GetSubKeyNames()
                .Where(static name => name.Length == 4 && name.All(char.IsDigit))
                .OrderBy(static name => name, StringComparer.Ordinal));
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // The using block starts only after enumeration, so the key must be disposed here on
            // this early return.
            displayClass.Dispose();
            return NvidiaDisplayAdapterTargetResolution.Inconclusive(
                "NVIDIA display-class subkeys could not be enumerated (" + ex.GetType().Name + ").");
        }

        using (displayClass)
        {
            foreach (var name in identities)
            {
                // Any adapter that cannot be opened, vanishes, or cannot be classified aborts the
                // whole scan. Targets collected so far are dropped, so a partial list is never
                // returned as authoritative.
                var adapter = TryOpenDisplayAdapterSubKey(displayClass, name, out var openFailure);
                try
                {
                    if (openFailure is not null)
                        return NvidiaDisplayAdapterTargetResolution.Inconclusive(openFailure);
                    if (adapter is null)
                    {
                        return NvidiaDisplayAdapterTargetResolution.Inconclusive(
                            "NVIDIA display-class adapter " + name
                            + " disappeared before its identity could be read.");
                    }

                    if (!TryReadAdapterIdentity(
                            adapter,
                            name,
                            out var target,
                            out var isKnownNonNvidia,
                            out var identityFailure))
                        return NvidiaDisplayAdapterTargetResolution.Inconclusive(identityFailure!);

                    // Having no target is only acceptable when the adapter is positively known to
                    // be non-NVIDIA. Anything else makes the inventory inconclusive.
                    if (target is not null)
                        targets.Add(target);
                    else if (!isKnownNonNvidia)
                    {
                        return NvidiaDisplayAdapterTargetResolution.Inconclusive(
                            "NVIDIA display-class adapter " + name + " has ambiguous vendor identity.");
                    }
                }
                finally
                {
                    adapter?.Dispose();
                }
            }
        }

        // Only display-class targets bound to an NVIDIA PCI device remain.
        if (targets.Count == 0)
            return NvidiaDisplayAdapterTargetResolution.Success(targets);

        // The binding check runs only when display-class evidence found at least one NVIDIA
        // target. An empty list needs no binding proof.
        IReadOnlyList<GpuDriverAdapter> bound;
        try { bound = NativeGpuDriverRegistryPort.Instance.ReadAdapters(GpuDriverVendor.Nvidia); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or
                                   System.Security.SecurityException or
                                   IOException or
                                   InvalidDataException)
        {
            return NvidiaDisplayAdapterTargetResolution.Inconclusive(
                "NVIDIA PCI device bindings could not be read (" + ex.GetType().Name + ").");
        }
        // A target survives only if its four-digit key name also appears as the class index of a
        // bound NVIDIA device.
        return NvidiaDisplayAdapterTargetResolution.Success(
            RestrictToBoundNvidiaAdapters(targets, bound));
    }

    /// <summary>Compatibility query used by restore/inspection paths that expect exact key paths.</summary>
    public static IReadOnlyList<string> FindActiveNvidiaAdapterPaths()
        => ResolveTargets().Targets.Select(static target => target.KeyPath).ToArray();

    /// <summary>
    /// Reads an already-open display-class subkey without caller authority and
    /// classifies it. Returns true when a valid target or an honest vendor
    /// exclusion is known; false means the inventory remains inconclusive.
    /// </summary>
    public static bool TryReadAdapterIdentity(
        RegistryKey adapter,
        string name,
        out NvidiaDisplayAdapterTarget? target,
        out bool isKnownNonNvidia,
        out string? failure)
    {
        target = null;
        isKnownNonNvidia = false;
        failure = null;
        string providerName, driverDescription, matchingDevice;
        string driverVersion, driverInf, adapterString;
        try
        {
            providerName = ReadRegistryString(adapter, "ProviderName");
            driverDescription = ReadRegistryString(adapter, "DriverDesc");
            matchingDevice = ReadRegistryString(adapter, "MatchingDeviceId");
            driverVersion = ReadRegistryString(adapter, "DriverVersion");
            driverInf = ReadRegistryString(adapter, "InfPath");
            adapterString = ReadRegistryString(adapter, "HardwareInformation.AdapterString");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            failure = $"NVIDIA display-class adapter {name} identity could not be read ({ex.GetType().Name}).";
            return false;
        }
        var vendorResolution = NvidiaDynamicPstatePolicySemantics.ResolveVendorIdentity(
            providerName, driverDescription, matchingDevice, adapterString);
        if (vendorResolution.Kind == NvidiaDynamicPstateVendorResolutionKind.Nvidia)
        {
            // The display name falls back from description to adapter string to provider, then to
            // a label built from the key name.
            var displayName = FirstNonEmpty(driverDescription, adapterString, providerName,
                "NVIDIA display adapter " + name);
            target = new NvidiaDisplayAdapterTarget(
                DisplayClassPath + "\\" + name,
                name,
                displayName,
                string.IsNullOrWhiteSpace(driverVersion) ? null : driverVersion,
                string.IsNullOrWhiteSpace(driverInf) ? null : driverInf,
                CreateAdapterFingerprint(
                    name, providerName, driverDescription, matchingDevice, driverVersion, driverInf),
                vendorResolution.Status);
            return true;
        }
        if (vendorResolution.Kind == NvidiaDynamicPstateVendorResolutionKind.Inconclusive)
        {
            failure = $"NVIDIA display-class adapter {name} has ambiguous vendor identity: {vendorResolution.Status}.";
            return false;
        }
        // Every vendor resolution that is neither authoritative nor ambiguous is treated as a
        // definite non-NVIDIA exclusion.
        isKnownNonNvidia = true;
        return true;
    }

    /// <summary>
    /// Revalidates the exact resolved NVIDIA adapter Registry key path and immutable
    /// adapter identity before any accepted mutation or final restore.
    /// </summary>
    public static bool ValidateCurrentAdapterFingerprint(
        RegistryKey key,
        string hive,
        string keyPath,
        string valueName,
        int desiredDword,
        string adapterFingerprint,
        string fingerprintOwnerLabel,
        out string failure)
    {
        failure = string.Empty;
        var name = ExtractRegistryKeyName(keyPath);
        // The non-NVIDIA flag is discarded here. A key that is no longer NVIDIA yields a null
        // target and is rejected just below.
        if (!TryReadAdapterIdentity(key, name, out var current, out _, out var identityFailure))
        {
            failure = "current NVIDIA adapter identity could not be verified (" + identityFailure + ")";
            return false;
        }

        if (current is null)
        {
            failure = "current Registry key is not an authoritative NVIDIA adapter target";
            return false;
        }

        // The recomputed path is always DisplayClassPath plus the key name, so the stored path
        // must use that same hive-relative form. Case differences are tolerated.
        if (!string.Equals(current.KeyPath, keyPath, StringComparison.OrdinalIgnoreCase))
        {
            failure = "current NVIDIA adapter path does not match the exact resolved Registry path";
            return false;
        }

        // Both identities share hive, value name and desired DWORD, so in effect only the path and
        // fingerprint can differ between expected and actual.
        var expected = new NvidiaDynamicPstateMutationTargetIdentity(
            hive, keyPath, valueName, desiredDword, adapterFingerprint);
        var actual = new NvidiaDynamicPstateMutationTargetIdentity(
            hive, current.KeyPath, valueName, desiredDword, current.AdapterFingerprint);
        if (NvidiaDynamicPstatePolicySemantics.BackupEntryOwnsCurrentTarget(expected, actual))
            return true;

        // The two known owner labels map to fixed messages. Any other label is embedded verbatim
        // in the message.
        failure = fingerprintOwnerLabel switch
        {
            "resolved NVIDIA adapter" => "current NVIDIA adapter fingerprint does not match the resolved NVIDIA adapter",
            "MOLDS backup" => "current NVIDIA adapter fingerprint does not match the MOLDS backup",
            _ => "current NVIDIA adapter fingerprint does not match the " + fingerprintOwnerLabel,
        };
        return false;
    }

    /// <summary>
    /// Opens a display-class AdapterGUID subkey defensively. Denied access is a
    /// concrete identity-read failure and is not merged with an authoritative empty list.
    /// </summary>
    private static RegistryKey? TryOpenDisplayAdapterSubKey(
        RegistryKey displayClass,
        string name,
        out string? failure)
    {
        failure = null;
        try
        {
            // A null return here means the subkey vanished after enumeration. The caller treats
            // that as inconclusive, not as an absent adapter.
            return displayClass.OpenSubKey(name, writable: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            failure = $"NVIDIA display-class adapter {name} could not be opened before identity was known ({ex.GetType().Name}).";
            return null;
        }
    }
    /// <summary>
    /// A missing value reads as an empty string rather than failing. Multi-strings are joined with
    /// ';', binary data is decoded as UTF-16 with trailing NULs trimmed, and numbers are formatted
    /// in invariant culture so hashes do not vary by locale.
    /// </summary>
    private static string ReadRegistryString(RegistryKey key, string valueName)
    {
        var value = key.GetValue(valueName);
        if (value is string s) return s;
        if (value is string[] a) return string.Join(";", a);
        if (value is byte[] b) return Encoding.Unicode.GetString(b).TrimEnd('\0');
        return value is null ? string.Empty : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static string CreateAdapterFingerprint(
        string keyName,
        string provider,
        string description,
        string matchingDevice,
        string driverVersion,
        string infPath)
    {
        var components = new[]
        {
            keyName,
            provider.Trim(),
            description.Trim(),
            matchingDevice.Trim(),
            driverVersion.Trim(),
            infPath.Trim(),
        };
        var canonical = string.Join("|", components);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed. The fixed label applies only when every value is
    /// blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value))?.Trim()
            ?? "NVIDIA display adapter";

    /// <summary>
    /// Restricts authoritative display-class vendor evidence to adapters actually
    /// bound to NVIDIA by Configuration Manager.
    /// </summary>
    internal static IReadOnlyList<NvidiaDisplayAdapterTarget> RestrictToBoundNvidiaAdapters(
        IEnumerable<NvidiaDisplayAdapterTarget> targets,
        IEnumerable<GpuDriverAdapter> bound)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(bound);

        // Only bound adapters whose matching device ID contains VEN_10DE, compared
        // case-insensitively, contribute class indices. Indices are compared ordinally against the
        // four-digit key names.
        var indices = bound
            .Where(static adapter => adapter.MatchingDeviceId.Contains(
                "VEN_10DE", StringComparison.OrdinalIgnoreCase))
            .Select(static adapter => adapter.ClassIndex)
            .ToHashSet(StringComparer.Ordinal);
        return targets.Where(target => indices.Contains(target.KeyName)).ToArray();
    }

    private static string ExtractRegistryKeyName(string keyPath)
    {
        // Trailing backslashes are removed first, so "...\0001\" still yields "0001". A path with
        // no backslash is returned whole.
        var trimmed = keyPath.TrimEnd('\\');
        var slash = trimmed.LastIndexOf('\\');
        return slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
    }
}
