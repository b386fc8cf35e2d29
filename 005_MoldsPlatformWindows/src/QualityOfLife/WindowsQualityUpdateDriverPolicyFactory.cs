using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

/// <summary>
/// Builds the tweak that sets the device policy ExcludeWUDriversInQualityUpdate to 1, so quality
/// updates no longer offer driver packages. Driver updates from other sources are separate.
/// </summary>
internal static class WindowsQualityUpdateDriverPolicyFactory
{
    /// <summary>
    /// Production activation stays unavailable while the definition's qualification is pending;
    /// edition, build and management authority are read live.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak Create() =>
        CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreateQualityUpdateDriverNativeBound(Targets()),
            () => QualityUpdateDriverPolicyDefinition.QualificationPendingReason,
            GetUnsupportedReason);

    /// <summary>
    /// Test factory that builds a context-bound store from the injected delegates. Only the two
    /// reason providers are null-checked here; the store builder receives the rest.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> qualificationReason,
        Func<string?> unsupportedReason)
    {
        // A missing provider throws before any store is built.
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(Targets(), capture, write, removeEmptyKey, readContext),
            qualificationReason,
            unsupportedReason);
    }

    /// <summary>
    /// Exactly one target: the policy value with its desired DWORD.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets() =>
    [
        new(QualityUpdateDriverPolicyDefinition.KeyPath, QualityUpdateDriverPolicyDefinition.ValueName, QualityUpdateDriverPolicyDefinition.DesiredDword),
    ];

    /// <summary>
    /// Null when the edition and build are in scope and device management does not deliver the
    /// same policy; a management-delivered value would override the local one.
    /// </summary>
    private static string? GetUnsupportedReason()
    {
        // Either fact may be null when it could not be read as its exact kind.
        var (edition, build) = WindowsUpdatePolicyEnvironment.ReadEditionAndBuild();
        var managed = WindowsUpdatePolicyEnvironment.IsManagedByDeviceManagement(QualityUpdateDriverPolicyDefinition.ValueName);
        // EvaluateSupport takes "not managed", so the flag is inverted. An unreadable management
        // key stays null rather than counting as unmanaged. For example, managed true is passed as
        // false.
        var support = QualityUpdateDriverPolicyDefinition.EvaluateSupport(edition, build ?? 0, managed is null ? null : !managed.Value);
        // A supported result returns null so forward operations may proceed.
        return support.IsSupported ? null : support.Message;
    }

    /// <summary>
    /// Shared by the production and test factories, so metadata, messages and providers are
    /// identical in both.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> qualificationReason,
        Func<string?> unsupportedReason) =>
        new(
            new TweakMetadata
            {
                Id = QualityUpdateDriverPolicyDefinition.Id,
                Name = "Exclude drivers from quality updates",
                Description = "Configures the device policy that keeps Windows quality updates from including driver packages. Installed drivers are unchanged and driver fixes may be withheld; effective delivery is not verified.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    QualityUpdateDriverPolicyDefinition.EvidenceUrl,
                    "Device policy ExcludeWUDriversInQualityUpdate, DWORD1 excludes drivers from quality updates. Exact selected-value backup, acquired Registry64 context, verification and owned compare-before-restore; restore does not reinstall or roll back drivers.",
                    "Edition, build and device-management authority are checked before forward operations. Production activation remains unavailable pending target-Windows qualification.",
                ],
            },
            store,
            compliantMessage: "The device quality-update driver policy is configured to exclude drivers; effective delivery is not verified.",
            applicableMessage: "The device quality-update driver policy is not configured to exclude drivers.",
            appliedMessage: "The device quality-update driver policy was configured to exclude drivers; effective delivery is not verified.",
            unsupportedReasonProvider: unsupportedReason,
            qualificationUnavailableReasonProvider: qualificationReason);
}
