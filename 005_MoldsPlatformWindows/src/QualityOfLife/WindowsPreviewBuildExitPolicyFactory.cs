/*
 * Builds the single tweak that requests ManagePreviewBuildsPolicyValue as DWORD 1 under the
 * WindowsUpdate policies key. Create binds a native store, always reports a fixed
 * qualification-unavailable reason, and reports a support reason of null. Of the two test entry
 * points, one builds the store straight from delegates and the other adds a context reader. All
 * three pass a store and two reason providers to CreateCore, which wires them into the tweak.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

/// <summary>
/// Inert native-bound factory for the preview-build exit request.
/// Tests can supply the same store helper without live acquisition.
/// </summary>
internal static class WindowsPreviewBuildExitPolicyFactory
{
    /// <summary>
    /// The qualification provider here returns its message on every call, and the support provider
    /// always returns null.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak Create() =>
        CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreatePreviewBuildExitNativeBound(Targets()),
            qualificationReason: () =>
                "Preview-build exit policy requires fresh edition/build, policy-consumer/management and native owned restore qualification before activation. No value will be changed.",
            supportOrManagementReason: () => null);

    /// <summary>
    /// Builds the store with its public constructor from the delegates. No context reader is
    /// involved, unlike CreateContextBoundForTesting.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<string?> qualificationReason,
        Func<string?> supportOrManagementReason)
    {
        // All five delegates are rejected here when null, before the store is constructed.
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
    /// Same target and metadata as the other entry points, but the store also reads a registry
    /// context through readContext.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak CreateContextBoundForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> qualificationReason,
        Func<string?> supportOrManagementReason)
    {
        // Only the two reason providers are checked here. The store delegates go unchecked to
        // CreateContextBoundForTesting.
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(supportOrManagementReason);

        return CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(
                Targets(),
                capture,
                write,
                removeEmptyKey,
                readContext),
            qualificationReason,
            supportOrManagementReason);
    }

    /// <summary>
    /// One fixed target. The metadata evidence records that the Disabled policy state serializes to
    /// this value as DWORD 1.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets() =>
    [
        new(
            @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
            "ManagePreviewBuildsPolicyValue",
            1),
    ];

    /// <summary>
    /// Both providers are nullable and passed through unchanged. supportOrManagementReason becomes
    /// unsupportedReasonProvider and qualificationReason becomes
    /// qualificationUnavailableReasonProvider, so swapping the arguments would change which check
    /// reports the reason.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?>? qualificationReason,
        Func<string?>? supportOrManagementReason) =>
        new(
            new TweakMetadata
            {
                Id = "qol.stop-preview-builds-after-public-release",
                Name = "Stop preview builds after the next public release",
                Description = "Advanced build-management policy for a supported Windows client. " +
                              "Requests leaving preview builds when the next release is public. " +
                              "Does not immediately downgrade Windows, select a channel, disable " +
                              "security updates or restart the device. Effective update behavior " +
                              "is not verified.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-update#managepreviewbuilds",
                    "Reviewed WindowsUpdate ADMX: ManagePreviewBuilds policy Disabled serializes " +
                    "ManagePreviewBuildsPolicyValue DWORD1. Historical DWORD0 and the separate " +
                    "ManagePreviewBuilds master flag are not reproduced.",
                    "Exact selected-value backup and owned compare-before-restore cover configuration " +
                    "only, not installed builds, completed downloads or Insider enrollment history. " +
                    "No refresh, scan, downgrade or reboot is requested.",
                    "Default activation remains unavailable pending native context, actual policy " +
                    "consumption, management/ownership and exact recovery qualification. No " +
                    "performance benefit measured.",
                ],
            },
            store,
            compliantMessage: "The preview-build exit policy is configured for the next public release; effective update behavior is not verified.",
            applicableMessage: "The preview-build exit policy is not configured for the selected next-public-release request.",
            appliedMessage: "The preview-build exit policy was configured for the next public release; effective update behavior is not verified.",
            unsupportedReasonProvider: supportOrManagementReason,
            qualificationUnavailableReasonProvider: qualificationReason);
}
