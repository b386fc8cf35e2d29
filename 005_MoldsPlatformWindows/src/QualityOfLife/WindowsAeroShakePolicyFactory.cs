/*
 * Builds the tweak that sets the current-user policy value NoWindowMinimizingShortcuts under the
 * Explorer policies key to DWORD 1. The production entry and the test entry both feed one shared
 * builder, which attaches fixed metadata and status messages. The test entry builds its store from
 * supplied delegates for capture, write, empty-key removal and context reading, not from the
 * target list alone. The support check is wrapped so that a reason that is non-null but blank is
 * rejected rather than passed on.
 */
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal static class WindowsAeroShakePolicyFactory
{
    /// <summary>
    /// Production path: the store receives only the target list, and the unavailable reason comes
    /// from the Aero Shake check in WindowsPrivacyFeaturePolicySupport.
    /// </summary>
    internal static CurrentUserRegistryPreferenceTweak Create() =>
        CreateCore(
            new CurrentUserRegistryPreferenceGroupStore(Targets()),
            WindowsPrivacyFeaturePolicySupport.GetAeroShakeUnavailableReason);

    internal static CurrentUserRegistryPreferenceTweak CreateForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReason)
    {
        // Each delegate is checked here so that a null fails at once with its parameter name,
        // before any store or tweak is built.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);

        var store = new CurrentUserRegistryPreferenceGroupStore(
            Targets(),
            capture,
            write,
            removeEmptyKey,
            readContext);
        // Both entry points end in CreateCore, so metadata and messages cannot differ between test
        // and production tweaks.
        return CreateCore(store, unsupportedReason);
    }

    /// <summary>
    /// A fresh array is built on each call, so stores never share one target list. The single
    /// target requires the value to read DWORD 1.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] Targets() =>
    [
        new(
            "Software\\Policies\\Microsoft\\Windows\\Explorer",
            "NoWindowMinimizingShortcuts",
            1)
    ];

    private static CurrentUserRegistryPreferenceTweak CreateCore(
        CurrentUserRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReasonProvider)
    {
        var metadata = new Core.Domain.TweakMetadata
        {
            Id = "qol.disable-aero-shake-policy",
            Name = "Disable Aero Shake policy",
            Description =
                "Configures the user policy to prevent minimizing or restoring other windows by shaking the active window. Other Snap features are separate. Gesture behavior is not verified; no performance gain is claimed.",
            Classification = Core.Domain.TweakClassification.Experimental | Core.Domain.TweakClassification.VersionSensitive,
            Decision = Core.Domain.ProductDecision.Advanced,
            Reversibility = Core.Domain.Reversibility.Simple,
            RequiresRestart = false,
            Evidence =
            [
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-desktop#nowindowminimizingshortcuts",
                "Acquired Desktop.admx: user NoWindowMinimizingShortcuts policy, explicit DWORD1 enabled and DWORD0 disabled. Direct GP support and CSP delivery floors are distinct.",
                "Uses the existing current-user exact selected-value backup, runtime verification and owned compare-before-restore. Support is checked against the reviewed Windows build and edition scope. Restoring configuration does not restore window positions or prove gesture behavior.",
            ],
        };

        // The provider is wrapped in a lambda, so validation runs each time the tweak asks for
        // support and not once at construction.
        return new CurrentUserRegistryPreferenceTweak(
            metadata,
            store,
            compliantMessage:
                "Aero Shake user policy is configured disabled; gesture behavior is not verified.",
            applicableMessage: "Aero Shake user policy is not configured disabled.",
            appliedMessage:
                "Aero Shake user policy was configured disabled; gesture behavior is not verified.",
            unsupportedReasonProvider: () => ReadSupportReason(unsupportedReasonProvider));
    }

    private static string? ReadSupportReason(Func<string?> read)
    {
        var reason = read();
        // A null reason passes through unchanged. A non-null reason must contain visible text: ""
        // or "   " throws, while "Build too old" is returned as given.
        if (reason is not null && string.IsNullOrWhiteSpace(reason))
        {
            throw new InvalidDataException("Aero Shake user policy support observations are incomplete.");
        }

        return reason;
    }
}
