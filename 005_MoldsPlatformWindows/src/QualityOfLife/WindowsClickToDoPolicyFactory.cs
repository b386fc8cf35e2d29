/*
 * Builds the machine-scope tweak that sets the DisableClickToDo value under the WindowsAI policy
 * key. Create and CreateForTesting differ only in how the store is built and where the two reason
 * delegates come from. Both pass into CreateCore, which adds fixed metadata and the compliant,
 * applicable and applied messages. Create pairs a fixed qualification message with a support
 * reason that returns null.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal static class WindowsClickToDoPolicyFactory
{
    /// <summary>
    /// Both reasons are passed as delegates rather than strings, so their text is produced only
    /// when the tweak invokes them, not when it is built.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak Create()
    {
        return CreateCore(
            new LocalMachineRegistryPreferenceGroupStore(Targets()),
            () => "Click to Do policy requires target-Windows consumer/build, machine/view and management qualification before activation. No value will be changed.",
            () => null);
    }

    /// <summary>
    /// Takes the store's capture, write and empty-key removal operations plus both reason
    /// delegates, so callers get the same target and metadata without the one-argument store
    /// constructor.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<string> qualificationReason,
        Func<string> supportOrManagementReason)
    {
        // The null checks run before any store is built, so a missing delegate throws
        // ArgumentNullException naming that parameter.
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
    /// There is one target: DisableClickToDo under the WindowsAI policy key, paired with 1, which
    /// the evidence text gives as the DWORD that enables the disable policy. A new array is built
    /// on each call, so no two stores share one.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets()
    {
        return new[]
        {
            new LocalMachineRegistryPreferenceTarget(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI",
                "DisableClickToDo",
                1),
        };
    }

    /// <summary>
    /// The support delegate is forwarded as unsupportedReasonProvider and the qualification
    /// delegate as qualificationUnavailableReasonProvider. Swapping the arguments would report one
    /// kind of reason as the other.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string> qualificationReason,
        Func<string> supportOrManagementReason)
    {
        // Classification ORs the Experimental and VersionSensitive flags, so the tweak carries
        // both at once.
        return new LocalMachineRegistryPreferenceTweak(
            metadata: new TweakMetadata
            {
                Id = "qol.disable-click-to-do-policy",
                Name = "Disable Click to Do entry points",
                Description = "Configures the device policy that makes Click to Do entry points unavailable to users. Does not affect Click to Do inside Recall. Requires the relevant Windows feature; effective behavior is not verified.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence = new[]
                {
                    "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai#disableclicktodo",
                    "https://learn.microsoft.com/en-us/windows/client-management/manage-click-to-do",
                    "Acquired WindowsCopilot.admx: DisableClickToDo, Both scopes, explicit DWORD1 enabled and DWORD0 disabled. MOLDS selects only the machine value. The template support label and current CSP Insider Preview table do not establish a universal stable consumer floor.",
                    "Existing exact local selected-value transaction, backup, verification and owned restore. Configuration restore does not reconstruct Recall content, window state or policy metadata. No performance gain measured. Production activation is unavailable pending native consumer, context and management qualification.",
                },
            },
            store: store,
            compliantMessage: "Click to Do entry points are configured unavailable by device policy; effective behavior is not verified.",
            applicableMessage: "Click to Do entry points are not configured unavailable by device policy.",
            appliedMessage: "The Click to Do device policy was configured off; effective behavior is not verified.",
            unsupportedReasonProvider: supportOrManagementReason,
            qualificationUnavailableReasonProvider: qualificationReason);
    }
}
