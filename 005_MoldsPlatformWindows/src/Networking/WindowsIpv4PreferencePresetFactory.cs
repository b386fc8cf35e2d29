/*
 * Builds the global IPv4-preference tweak, which sets one machine registry value,
 * DisabledComponents under the Tcpip6 parameters key, to exactly 32, the 0x20 preset named in the
 * metadata. Create binds the store to the native registry and to a support check based on the OS
 * version and Windows client role. CreateForTesting swaps in caller-supplied capture, write,
 * key-removal, context and support delegates. Both paths go through CreateCore, which attaches the
 * metadata and messages and wraps the support reason in a check for blank values.
 */
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Networking;

internal static class WindowsIpv4PreferencePresetFactory
{
    internal static LocalMachineRegistryPreferenceTweak Create()
        => CreateCore(LocalMachineRegistryPreferenceGroupStore.CreateIpv4PreferencePresetNativeBound(Targets()), GetUnsupportedReason);

    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        System.Func<LocalMachineRegistryPreferenceState> capture,
        System.Action<string, string, RegistryValueSnapshot> write,
        System.Action<string> removeEmptyKey,
        System.Func<LocalMachineRegistryPreferenceContext> readContext,
        System.Func<string?> unsupportedReason)
    {
        // Each injected delegate is checked up front, so a missing one fails at construction and
        // not partway through an apply.
        System.ArgumentNullException.ThrowIfNull(capture);
        System.ArgumentNullException.ThrowIfNull(write);
        System.ArgumentNullException.ThrowIfNull(removeEmptyKey);
        System.ArgumentNullException.ThrowIfNull(readContext);
        System.ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateCore(LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(Targets(), capture, write, removeEmptyKey, readContext), unsupportedReason);
    }

    /// <summary>
    /// A new one-element array is returned on each call, so no store can alter another store's
    /// target list.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets() => [new(
        @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents", 32)];

    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        System.Func<string?> unsupportedReasonProvider)
        => new(new TweakMetadata
    {
        Id = "network.prefer-ipv4-global-preset",
        Name = "Prefer IPv4 over IPv6 (global preset)",
        Description = "Replaces the global IPv6 component bitmap with exactly 0x20 to request IPv4 preference. " +
            "This clears other flags and may re-enable IPv6 components after restart. IPv6-dependent applications, " +
            "VPNs and tunnels may behave differently. Adapter bindings, active prefix precedence and a performance " +
            "benefit are not verified. No restart is performed automatically.",
        Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
        Decision = ProductDecision.Advanced,
        Reversibility = Reversibility.Simple,
        RequiresRestart = true,
        Evidence =
        [
            "https://learn.microsoft.com/en-us/troubleshoot/windows-server/networking/configure-ipv6-in-windows",
            "Microsoft documents DisabledComponents REG_DWORD 0x20 for IPv4 preference. This product selects exactly 0x20; it does not OR " +
                "the bit into the original or apply the historical composite 0x32.",
            "Replacing the whole bitmap clears other component-disable requests and may re-enable IPv6 components after restart. A configured " +
                "value does not prove active routes, effective prefix precedence, connectivity or workload benefit; IPv6 adapter bindings are a " +
                "different resource.",
            "Reuses exact selected-value backup, schema2 machine/view/name context, configuration verification and compare-before-restore. No " +
                "container is created or removed by the Native selection, and no reboot or network refresh is performed automatically.",
            "Forward operations admit only the acquired value absence or DWORD originals using documented low-byte flags. Unknown types and " +
                "unsupported bits are preserved. Windows client role and the existing platform baseline are checked separately; management " +
                "authority and effective networking are not inferred from generic typed recovery.",
            "Context hashes identify acquired logical observations, not a unique physical machine or key lifetime. No Native mutation, reboot behavior " +
                "or owned recovery qualification is claimed by substituted software ports."
        ],
    }, store,
        compliantMessage: "The global bitmap is configured to exactly 0x20; effective IPv4 preference is not verified.",
        applicableMessage: "The global bitmap is not configured to the exact IPv4 preference preset 0x20.",
        appliedMessage: "The global bitmap was configured to exactly 0x20; a restart is required for the documented effect and is not performed automatically.",
        unsupportedReasonProvider: () => ReadSupportReason(unsupportedReasonProvider));

    /// <summary>
    /// Null means supported, and a nonblank string is the reason for not supporting the tweak.
    /// Empty or whitespace text counts as an incomplete observation and throws, so a blank reason
    /// can never pass as either answer.
    /// </summary>
    private static string? ReadSupportReason(System.Func<string?> read)
    {
        var reason = read();
        if (reason is not null && string.IsNullOrWhiteSpace(reason))
            throw new System.IO.InvalidDataException("IPv4 preference preset support observations are incomplete.");
        return reason;
    }

    private static string? GetUnsupportedReason()
    {
        // Checks the build first, so the product role is read only on a baseline build or later.
        if (!System.OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            return "The IPv4 preference preset requires the Windows client platform baseline build 19041 or later.";
        var role = Interop.WindowsProductRoleReader.ObserveNative();
        return GetUnsupportedReason(role.IsWindowsClient, System.Environment.OSVersion.Version);
    }

    internal static string? GetUnsupportedReason(bool? isWindowsClient, System.Version windowsVersion)
    {
        // A missing or impossible version is an acquisition failure, not an unsupported platform.
        // For example, Major 0 throws instead of returning a reason.
        if (windowsVersion is null || windowsVersion.Major <= 0 || windowsVersion.Build < 0)
            throw new System.IO.InvalidDataException("IPv4 preference preset Windows version was not acquired.");
        // The baseline test comes before the role test, so an older build such as 10.0.18363
        // returns the baseline reason even when the role is unknown. A four-part 10.0.19041.0
        // compares as not lower than 10.0.19041, so it passes.
        if (windowsVersion < new System.Version(10, 0, 19041))
            return "The IPv4 preference preset requires the Windows client platform baseline build 19041 or later.";
        // An unknown role throws only on supported builds. For example, 10.0.22631 with a false
        // role returns the out-of-scope reason, and with a true role returns null, meaning
        // supported.
        if (isWindowsClient is null)
            throw new System.IO.InvalidDataException("IPv4 preference preset Windows client role was not acquired.");
        return isWindowsClient == true ? null : "The IPv4 preference preset is outside the reviewed Windows client scope; no setting will be changed.";
    }
}
