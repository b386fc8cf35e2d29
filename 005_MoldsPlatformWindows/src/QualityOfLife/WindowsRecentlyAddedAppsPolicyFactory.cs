using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

/// <summary>
/// Builds the tweak that sets the device policy HideRecentlyAddedApps to 1, hiding the Recently
/// added list of Start for every user of the device.
/// </summary>
internal static class WindowsRecentlyAddedAppsPolicyFactory
{
    /// <summary>
    /// Production activation stays unavailable while the definition's qualification is pending;
    /// the reviewed Windows build and edition support is read live.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak Create() =>
        CreateCore(
            new LocalMachineRegistryPreferenceGroupStore(Targets()),
            () => RecentlyAddedAppsPolicyDefinition.QualificationPendingReason,
            WindowsPrivacyFeaturePolicySupport.GetRecentlyAddedAppsUnavailableReason);

    /// <summary>
    /// Test factory with a plain store, not a context-bound one. Every delegate is checked here
    /// because nothing else checks them before use.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<string?> qualificationReason,
        Func<string?> unsupportedReason)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateCore(
            new LocalMachineRegistryPreferenceGroupStore(Targets(), capture, write, removeEmptyKey),
            qualificationReason,
            unsupportedReason);
    }

    /// <summary>
    /// Exactly one target: the policy value with its desired DWORD.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets() =>
    [
        new(RecentlyAddedAppsPolicyDefinition.KeyPath, RecentlyAddedAppsPolicyDefinition.ValueName, RecentlyAddedAppsPolicyDefinition.DesiredDword),
    ];

    /// <summary>
    /// The unsupported reason is routed through ReadReason, so blank text throws instead of being
    /// shown. Shared by both factories so metadata and messages match.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> qualificationReason,
        Func<string?> unsupportedReason) =>
        new(
            new TweakMetadata
            {
                Id = RecentlyAddedAppsPolicyDefinition.Id,
                Name = "Hide Recently added apps in Start",
                Description = "Configures the device policy that hides the Recently added list of Start for every user. Installed applications are unchanged; the rendered menu is not verified.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    RecentlyAddedAppsPolicyDefinition.EvidenceUrl,
                    "Device policy HideRecentlyAddedApps, DWORD1 hides the list. Exact selected-value backup, verification and owned compare-before-restore; restore does not reinstall or re-pin applications.",
                    "Reviewed Windows build and edition support is checked before forward operations. Production activation remains unavailable pending target-Windows qualification.",
                ],
            },
            store,
            compliantMessage: "The device Recently added apps policy is configured to hidden; the rendered Start menu is not verified.",
            applicableMessage: "The device Recently added apps policy is not configured to hidden.",
            appliedMessage: "The device Recently added apps policy was configured to hidden; the rendered Start menu is not verified.",
            unsupportedReasonProvider: () => ReadReason(unsupportedReason),
            qualificationUnavailableReasonProvider: qualificationReason);

    /// <summary>A blank reason is a broken observation, not an answer, and throws.</summary>
    private static string? ReadReason(Func<string?> read)
    {
        // The supplier is called on every query, so support is never cached.
        var reason = read();
        // Null means supported. Empty or whitespace-only text throws InvalidDataException, instead
        // of being shown as a blank reason or mistaken for support.
        if (reason is not null && string.IsNullOrWhiteSpace(reason))
            throw new InvalidDataException("Recently added apps device policy support observations are incomplete.");
        return reason;
    }
}
