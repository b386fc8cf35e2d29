/*
 * Builds the registry-preference tweak that targets the Find My Device policy value, either
 * against the real registry or against injected delegates for tests. Both entry points share one
 * target list and CreateCore, which attaches metadata, status messages, a validated support check
 * and a detection-message formatter.
 */
using Molds.Core.Domain;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Privacy;

internal static class WindowsFindMyDevicePolicyFactory
{
    internal static LocalMachineRegistryPreferenceTweak Create()
    {
        // The production store is bound to the native registry for the targets, and support comes
        // from the Find My Device check in WindowsPrivacyFeaturePolicySupport.
        return CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreateFindMyDeviceNativeBound(Targets()),
            WindowsPrivacyFeaturePolicySupport.GetFindMyDeviceUnavailableReason);
    }

    /// <summary>
    /// Replaces registry capture, writes, empty-key removal and context reading with caller
    /// delegates while keeping the same targets and metadata; every delegate is required.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReason)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(
                Targets(),
                capture,
                write,
                removeEmptyKey,
                readContext),
            unsupportedReason);
    }

    /// <summary>
    /// Declares one target, the AllowFindMyDevice value under the FindMyDevice policy key with 0,
    /// and builds a fresh array on every call.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets() =>
    [
        new(
            @"SOFTWARE\Policies\Microsoft\FindMyDevice",
            "AllowFindMyDevice",
            0)
    ];

    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReasonProvider)
    {
        // Id, classification and the reversibility and restart flags describe the tweak; Evidence
        // holds free-text notes that nothing in this method interprets.
        TweakMetadata metadata = new()
        {
            Id = "privacy.disable-find-my-device-policy",
            Name = "Disable Find My Device policy",
            Description = "Requests the device policy to block Find My Device. Lost-device lookup and digitizer last-use location may become unavailable; other location controls remain separate. Effective behavior is not verified.",
            Classification = TweakClassification.Privacy,
            Decision = ProductDecision.Core,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence =
            [
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-experience#allowfindmydevice",
                "https://learn.microsoft.com/en-gb/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services#5-find-my-device",
                "The documented policy uses AllowFindMyDevice DWORD 0/1. Both historical LocationSyncEnabled paths are different resources and are not modified.",
                "Only the saved policy value and type are restored through the existing exact transaction. This cannot recreate missed location history, erase existing cloud data or guarantee lost-device availability.",
                "No restart is requested by this control. Reviewed Windows build and edition support is checked before forward operations. Native acquisition requires the existing selected policy leaf and Registry64 context. Configuration readback does not verify feature setup, management precedence or lost-device availability."
            ]
        };

        return new LocalMachineRegistryPreferenceTweak(
            metadata,
            store,
            "Find My Device policy is configured to disallow the feature; effective behavior is not verified.",
            "Find My Device policy is not configured to disallow the feature; actual feature state is separate.",
            "Find My Device policy was configured to disallow the feature; effective behavior is not verified.",
            unsupportedReasonProvider: () => ReadSupportReason(unsupportedReasonProvider),
            detectionMessageProvider: (state, _) =>
            {
                // Only the first key's first value is read, which matches the single target from
                // Targets; an empty Keys or Values list would throw.
                RegistryValueSnapshot snapshot = state.Keys[0].Values[0].Snapshot;
                // Passes existence, whether the kind is DWORD, and the DWORD data or null, so the
                // formatter can tell an absent value from a non-DWORD one.
                return FindMyDevicePolicyDefinition.FormatConfiguredState(
                    snapshot.Existed,
                    snapshot.Kind == Microsoft.Win32.RegistryValueKind.DWord,
                    snapshot.Value?.DWordValue);
            });
    }

    private static string? ReadSupportReason(Func<string?> read)
    {
        string? result = read();
        // A null result means supported and a normal string is a reason; a non-null but blank
        // result such as "   " is rejected as incomplete data rather than treated as either.
        if (result is not null && string.IsNullOrWhiteSpace(result))
        {
            throw new InvalidDataException("Find My Device policy support observations are incomplete.");
        }

        return result;
    }
}
