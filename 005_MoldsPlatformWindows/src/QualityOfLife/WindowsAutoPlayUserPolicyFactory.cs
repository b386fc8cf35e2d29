/*
 * Produces one current-user registry policy tweak per AutoPlay mode. Each tweak sets a single
 * DWORD whose key, value name and desired value come from that mode's definition. Create and
 * CreateForTesting both resolve the definition and pass it, with a store, to a common builder. The
 * test path builds that store from its own capture, write, removal and context delegates. The
 * builder copies identity text from the definition, adds shared classification and messages, and
 * wraps the support check so that a non-null blank reason throws.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal static class WindowsAutoPlayUserPolicyFactory
{
    /// <summary>
    /// The order is AllDriveTypes, NonVolumeDevices, AutorunCommands. Each call builds its own
    /// definition lookup, store and tweak.
    /// </summary>
    internal static IReadOnlyList<ITweak> CreateAll() =>
    [
        Create(AutoPlayUserPolicy.AllDriveTypes),
        Create(AutoPlayUserPolicy.NonVolumeDevices),
        Create(AutoPlayUserPolicy.AutorunCommands),
    ];

    /// <summary>
    /// The same support check, GetAutoPlayUserPolicyUnavailableReason, serves every mode, so
    /// support does not vary by mode here.
    /// </summary>
    internal static CurrentUserRegistryPreferenceTweak Create(AutoPlayUserPolicy mode)
    {
        var definition = AutoPlayUserPolicyDefinitions.Get(mode);
        return CreateCore(
            definition,
            new CurrentUserRegistryPreferenceGroupStore(Targets(definition)),
            WindowsPrivacyFeaturePolicySupport.GetAutoPlayUserPolicyUnavailableReason);
    }

    internal static CurrentUserRegistryPreferenceTweak CreateForTesting(
        AutoPlayUserPolicy mode,
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReason)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        // The definition is looked up only after the null checks, so a null delegate is reported
        // before any failure from looking up the mode.
        var definition = AutoPlayUserPolicyDefinitions.Get(mode);

        var store = new CurrentUserRegistryPreferenceGroupStore(
            Targets(definition),
            capture,
            write,
            removeEmptyKey,
            readContext);
        return CreateCore(definition, store, unsupportedReason);
    }

    /// <summary>
    /// Exactly one target comes from each definition, so each tweak owns one registry value.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] Targets(
        AutoPlayUserPolicyDefinition definition) =>
    [
        new(definition.KeyPath, definition.ValueName, definition.DesiredDword),
    ];

    private static CurrentUserRegistryPreferenceTweak CreateCore(
        AutoPlayUserPolicyDefinition definition,
        CurrentUserRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReasonProvider)
    {
        // Id, Name and Description vary by mode, while classification, decision, reversibility and
        // the restart flag are the same for all three. The evidence link appends the definition's
        // fragment after "#", so a fragment "x" gives the base URL ending in "#x".
        var metadata = new Core.Domain.TweakMetadata
        {
            Id = definition.Id,
            Name = definition.Name,
            Description = definition.Description,
            Classification = Core.Domain.TweakClassification.Experimental | Core.Domain.TweakClassification.VersionSensitive,
            Decision = Core.Domain.ProductDecision.Advanced,
            Reversibility = Core.Domain.Reversibility.Simple,
            RequiresRestart = false,
            Evidence =
            [
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-autoplay#" +
                definition.EvidenceFragment,
                "Selected official AutoPlay.admx and English labels preserve three distinct resources, explicit scalar choices and User/Computer scopes. CSP XML delivery does not make native values strings.",
                "Current-user selected-value backup, runtime verification and owned compare-before-restore backend reused unchanged. Support is checked against the reviewed Windows build and edition scope. No media is erased or launched; no refresh or performance gain is claimed.",
            ],
        };

        // These messages are shared by every mode and do not name which policy was set.
        return new CurrentUserRegistryPreferenceTweak(
            metadata,
            store,
            compliantMessage:
                "The selected user policy is configured; effective media behavior is not verified.",
            applicableMessage:
                "The selected user policy is not configured to the requested state.",
            appliedMessage:
                "The selected user policy was configured; effective media behavior is not verified.",
            unsupportedReasonProvider: () => ReadSupportReason(unsupportedReasonProvider));
    }

    private static string? ReadSupportReason(Func<string?> read)
    {
        var reason = read();
        // Same rule as the Aero Shake factory: null is returned as is, and an empty or
        // whitespace-only reason throws InvalidDataException.
        if (reason is not null && string.IsNullOrWhiteSpace(reason))
        {
            throw new InvalidDataException("AutoPlay user policy support observations are incomplete.");
        }

        return reason;
    }
}
