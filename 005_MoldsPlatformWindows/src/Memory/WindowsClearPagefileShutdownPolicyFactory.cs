/*
 * Builds the registry tweak that sets the shutdown pagefile-clearing value under the Memory
 * Management key to 0. Create binds a native store, and CreateForTesting binds caller-supplied
 * delegates. Both paths pass the same single target from Targets into CreateCore, which attaches
 * the fixed metadata, status messages and store. The support-reason provider is always wrapped by
 * ReadSupportReason, so a blank reason is rejected each time the tweak asks for it.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;
using System;

namespace Molds.Platform.Windows.Memory;

internal static class WindowsClearPagefileShutdownPolicyFactory
{
    /// <summary>
    /// Production path: the store reads the live registry, and the support reason comes from the
    /// shared privacy policy support checks.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak Create() => CreateCore(
        LocalMachineRegistryPreferenceGroupStore.CreateMemoryManagementNativeBound(Targets()),
        WindowsPrivacyFeaturePolicySupport.GetClearPagefileShutdownUnavailableReason);

    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string> unsupportedReason)
    {
        // These checks throw at creation, so a missing delegate is caught before any store is
        // built.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateCore(LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(
            Targets(), capture, write, removeEmptyKey, readContext), unsupportedReason);
    }

    /// <summary>
    /// Builds a new one-element array on each call. The 0 is the value this tweak manages, matching
    /// the DWORD0 note in the evidence text.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets() => [new(
        @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management",
        "ClearPageFileAtShutdown",
        0)];

    /// <summary>
    /// The three positional strings read as the configured-off, not-configured-off and just-applied
    /// outcomes. Their order must match the tweak constructor's parameters, or the wrong message
    /// would be shown.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string> unsupportedReasonProvider) => new(
            new()
            {
                Id = "memory.disable-pagefile-clearing-at-shutdown-policy",
                Name = "Skip pagefile clearing at shutdown",
                Description =
                    "Disables selected pagefile clearing at normal shutdown; may avoid clearing overhead if it was enabled. "
                    + "Can leave sensitive paged data accessible after shutdown. Does not change paging-file size, dump or encryption settings. "
                    + "Hibernation-file clearing may also be affected; effective behavior is not verified.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive | TweakClassification.Privacy,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence = [
                    "https://learn.microsoft.com/en-us/windows/security/threat-protection/security-policy-settings/shutdown-clear-virtual-memory-pagefile",
                    "https://learn.microsoft.com/en-us/troubleshoot/windows-server/performance/system-shutdown-stops-responding-issues",
                    "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-localpoliciessecurityoptions#shutdown-clearvirtualmemorypagefile",
                    "Selected local security policy DWORD0 only. Device-scope CSP and current Microsoft mapping support configuration semantics;no default is used as an original. Reviewed Windows build and edition support is checked before forward operations;effective domain/MDM authority and shutdown behavior are not verified.",
                    "Exact selected policy backup/verification/owned restore uses acquired machine/account/Registry64/key-name observations in the existing store. Native acquisition requires the existing selected Memory Management leaf;no container is created. Observations are not unique physical identity or management authority. Restoring the value cannot undo retained data,restore erased contents or replay completed shutdowns. No content operation or performance gain is demonstrated.",
                ],
            },
            store,
            "Pagefile clearing is configured off for normal shutdown;effective behavior is not verified.",
            "Pagefile clearing is not configured off for normal shutdown.",
            "The selected shutdown-clearing policy was configured off;effective behavior is not verified.",
            unsupportedReasonProvider: () => ReadSupportReason(unsupportedReasonProvider));

    /// <summary>
    /// Runs the provider on each call rather than caching its result, so a changed support state is
    /// seen on the next query.
    /// </summary>
    private static string ReadSupportReason(Func<string> read)
    {
        string? value = read();
        // Null passes through unchanged and so does a non-blank reason such as "unsupported
        // build". An empty string or "   " throws InvalidDataException instead.
        if (value is not null && string.IsNullOrWhiteSpace(value))
        {
            throw new System.IO.InvalidDataException(
                "Shutdown pagefile-clearing policy support observations are incomplete.");
        }
        // The null-forgiving operator only silences the nullable warning, and null is still
        // returned as read.
        return value!;
    }
}
