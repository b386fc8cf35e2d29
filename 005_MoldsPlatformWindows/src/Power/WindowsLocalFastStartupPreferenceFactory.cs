/*
 * Builds the registry-preference tweak that sets the local HiberbootEnabled value under Session
 * Manager\Power, combining fixed metadata with a group store and two reason providers. The
 * production path and both test seams share the same one-value target list and metadata through
 * CreateCore. They differ only in how the store captures values, writes them and removes keys, and
 * in where the qualification and support reasons come from. In production, the support reason
 * comes from a fresh eligibility observation.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Tweaks;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Power;

internal static class WindowsLocalFastStartupPreferenceFactory
{
    /// <summary>
    /// The qualification provider here always returns the same non-null message, while the
    /// unsupported reason comes from a live eligibility observation each time that provider is
    /// called.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak Create()
    {
        return CreateCore(
            LocalMachineRegistryPreferenceGroupStore
                .CreateLocalFastStartupNativeBound(Targets()),
            () => "Local Fast Startup preference requires fresh client/capability, policy " +
                "delegation, native machine/view and owned restore qualification before activation. " +
                "No value will be changed.",
            WindowsLocalFastStartupEligibility.ReadNativeUnavailableReason);
    }

    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<string?> qualificationReason,
        Func<string?> supportOrManagementReason)
    {
        // Null delegates are refused here, so a test fails at construction rather than when the
        // tweak first captures or writes.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(supportOrManagementReason);
        return CreateCore(
            new LocalMachineRegistryPreferenceGroupStore(Targets(), capture, write, removeEmptyKey),
            qualificationReason,
            supportOrManagementReason);
    }

    /// <summary>
    /// Test seam that injects the local machine/view context read between write boundaries.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak CreateContextBoundForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> qualificationReason,
        Func<string?> supportOrManagementReason)
    {
        // The same null guards as CreateForTesting, extended to the context reader that the
        // context-bound store is built with.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(supportOrManagementReason);
        return CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(
                Targets(), capture, write, removeEmptyKey, readContext),
            qualificationReason,
            supportOrManagementReason);
    }

    /// <summary>
    /// A fresh one-element array is built on each call, so stores never share one; only
    /// HiberbootEnabled under the Session Manager power key is targeted, paired with 0.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets() =>
    [
        new(
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Power",
            "HiberbootEnabled",
            0),
    ];

    /// <summary>
    /// Only the store and the two reason providers vary here; the id, texts, classification and
    /// messages are identical for every entry point, and the reason providers are passed on as
    /// delegates rather than evaluated here.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> qualificationReason,
        Func<string?> supportOrManagementReason)
    {
        return new LocalMachineRegistryPreferenceTweak(
                new TweakMetadata
                {
                    Id = "power.disable-local-fast-startup",
                    Name = "Disable local Fast Startup preference",
                    Description = "Optional local preference for later shutdown/startup cycles; " +
                        "may make startup slower. Does not disable hibernation, change the Fast " +
                        "Startup policy or delete the hibernation file. No shutdown or restart is " +
                        "performed; effective boot behavior is not verified.",
                    Classification = TweakClassification.SafeAndDocumented,
                    Decision = ProductDecision.Advanced,
                    Reversibility = Reversibility.Simple,
                    RequiresRestart = false,
                    Evidence =
                    [
                        "https://learn.microsoft.com/windows/configuration/unified-write-filter/hibernate-once-resume-many-horm",
                        "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-admx-wininit#hiberboot",
                        "The documented local HiberbootEnabled DWORD0 request is separate from the ADMX " +
                            "policy with the same value name under Software\\Policies. Disabled/unconfigured " +
                            "policy delegates to the local setting; policy consumption and capability must be " +
                            "established separately.",
                        "Uses existing exact selected-value backup, verification and owned compare-before-restore. " +
                            "Configuration restore cannot recreate a hibernation image or reverse a completed " +
                            "shutdown/startup. Activation remains unavailable pending target-Windows qualification. " +
                            "No performance gain measured.",
                    ],
                },
                store,
                compliantMessage: "The local Fast Startup preference is configured off; effective boot behavior is not verified.",
                applicableMessage: "The local Fast Startup preference is not configured off.",
                appliedMessage: "The local Fast Startup preference was configured off; " +
                    "effective boot behavior is not verified.",
                unsupportedReasonProvider: supportOrManagementReason,
                qualificationUnavailableReasonProvider: qualificationReason);
    }
}
