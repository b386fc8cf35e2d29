/*
 * Builds the tweak that sets the single DNSClient policy value EnableMulticast to 0 through the
 * shared local-machine registry preference store. Create binds that store to native registry
 * access and the platform support check. CreateForTesting substitutes injected capture, write,
 * key-removal and context delegates. Both meet in CreateCore, which fixes the metadata and status
 * messages and wraps the support check so that blank reasons throw.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Networking;

// Builds the LLMNR device-policy tweak on the shared local-machine DWORD
// registry preference pipeline.
internal static class WindowsLlmnrPolicyFactory
{
    internal static LocalMachineRegistryPreferenceTweak Create() =>
        CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreateLlmnrNativeBound(Targets()),
            WindowsPrivacyFeaturePolicySupport.GetLlmnrUnavailableReason);

    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot?> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReason)
    {
        // Validating every delegate here makes a null fail when the tweak is built rather than
        // later, during capture or restore.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(
                Targets(), capture, write, removeEmptyKey, readContext),
            unsupportedReason);
    }

    /// <summary>
    /// Exactly one target, with desired value 0; a new array is built on each call, so the two
    /// factories never share an instance.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets() =>
    [new(
        "Software\\Policies\\Microsoft\\Windows NT\\DNSClient",
        "EnableMulticast",
        0)];

    /// <summary>
    /// The support provider is wrapped in a lambda, so ReadSupportReason runs its validation each
    /// time the tweak asks, not once at construction.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReasonProvider) =>
        new(
            new()
            {
                Id = "network.disable-llmnr-policy",
                Name = "Disable LLMNR name resolution",
                Description =
                    "Configures the device LLMNR policy to off for all adapters. " +
                    "Names that rely on local multicast fallback may stop resolving. " +
                    "DNS, mDNS and NetBIOS are separate. Effective traffic, existing " +
                    "connections and latency gains are not verified.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence =
                [
                    "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-dnsclient#turn_off_multicast",
                    "https://learn.microsoft.com/en-us/azure/osconfig/server2025machineconfigdoc",
                    "The Microsoft client policy maps Turn_Off_Multicast to EnableMulticast; its Server 2025 baseline corroborates the REG_DWORD 0 encoding. Server evidence alone is not client runtime qualification.",
                    "Reuses the existing exact typed local-machine backup, verification and owned compare-before-restore pipeline for this value only. Restoring its stored value does not restore DNS caches, network sessions or external policy authority.",
                    "Reviewed Windows build and edition support is checked before forward operations. Native acquisition requires the existing selected policy leaf and Registry64 context. No network reconnection, service restart, policy refresh or reboot is performed automatically.",
                ],
            },
            store,
            "The device LLMNR policy is configured off; effective name resolution is not verified.",
            "The device LLMNR policy is not configured off; runtime name resolution is separate.",
            "The device LLMNR policy was configured off; effective name resolution is not verified.",
            unsupportedReasonProvider: () => ReadSupportReason(unsupportedReasonProvider));

    /// <summary>
    /// A null result means supported and a non-blank string is a reason. An empty or whitespace
    /// string is treated as malformed and throws: "" throws, while null is returned as is.
    /// </summary>
    private static string? ReadSupportReason(Func<string?> read)
    {
        var reason = read();
        if (reason is not null && string.IsNullOrWhiteSpace(reason))
            throw new InvalidDataException("LLMNR device policy support observations are incomplete.");
        return reason;
    }
}
