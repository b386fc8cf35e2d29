/*
 * Builds the privacy tweak catalogue as ITweak objects, each pairing a TweakMetadata record with a
 * Registry preference group store that lists the exact values it owns and the value each should
 * hold. Current-user consent strings, current-user DWORD preferences and local-machine policy
 * DWORDs each get their own store and tweak type. Optional delegates add machine-policy detection,
 * edition or build gating, restore preflight checks and custom detection text. Most settings use a
 * trio of factories: a public one wiring the default store, a ForTesting one wiring
 * caller-supplied capture, write, key-removal and context delegates, and a private Core holding
 * the shared metadata and messages. CreateAll assembles the full ordered list, starting with the
 * current-user part from CreateMaximumAppPrivacyComponents.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Privacy preferences and policies whose effects must not be overstated: a
/// ConsentStore value exposes applicable user actions but does not prove that
/// every app behavior has changed.
/// </summary>
internal static class WindowsPrivacyPreferenceTweaks
{
    /// <summary>
    /// Parent key for the per-capability consent subkeys. CreateCapabilityDeny appends a backslash
    /// and the capability key, so "location" targets ConsentStore\location, whose string value
    /// named Value is compared with and set to Deny.
    /// </summary>
    private const string ConsentStoreRoot =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

    /// <summary>
    /// Ids of the twelve consent-deny controls built by CreateCapabilityDenyComponents.
    /// CreateCapabilityDenyById and the ForTesting lookup match these case-insensitively, and
    /// because all twelve strings differ, SingleOrDefault never finds two matches.
    /// </summary>
    public const string DenyLocationId = "privacy.deny-app-location";
    public const string DenyAccountInfoId = "privacy.deny-app-account-info";
    public const string DenyContactsId = "privacy.deny-app-contacts";
    public const string DenyCalendarId = "privacy.deny-app-calendar";
    public const string DenyCallHistoryId = "privacy.deny-app-call-history";
    public const string DenyPhoneCallsId = "privacy.deny-app-phone-calls";
    public const string DenyEmailId = "privacy.deny-app-email";
    public const string DenyMessagingId = "privacy.deny-app-messaging";
    public const string DenyTasksId = "privacy.deny-app-tasks";
    public const string DenyRadiosId = "privacy.deny-app-radio-control";
    public const string DenyAppDiagnosticsId = "privacy.deny-app-diagnostics";
    public const string DenyVoiceActivationId = "privacy.deny-app-voice-activation";
    /// <summary>
    /// Id of the online speech tweak. It is the first preference component appended after the
    /// consent list in CreateMaximumAppPrivacyComponents.
    /// </summary>
    public const string DisableOnlineSpeechId = "privacy.disable-online-speech";
    /// <summary>
    /// Key path and value name of the online speech DWORD. OnlineSpeechTargets pairs them with
    /// desired value 0. They are internal rather than private, so other code in the assembly can
    /// name the same Registry location.
    /// </summary>
    internal const string OnlineSpeechKeyPath = @"Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy";
    internal const string OnlineSpeechValueName = "HasAccepted";
    /// <summary>
    /// Ids of the six remaining current-user preference tweaks in the maximum app-privacy set. Each
    /// is assigned in that tweak's Core metadata.
    /// </summary>
    public const string DisableInputPersonalizationId = "privacy.disable-inking-typing-personalization";
    public const string DisableAdvertisingId = "privacy.disable-advertising-id";
    public const string DisableInputTipCollectionId = "privacy.disable-input-tip-collection";
    public const string DisablePersonalizationPrivacyAcceptanceId = "privacy.disable-personalization-privacy-acceptance";
    public const string DisableAppLaunchTrackingId = "privacy.disable-app-launch-tracking";
    public const string DisableWebsiteLanguagePersonalizationId = "privacy.disable-website-language-personalization";
    /// <summary>
    /// Explorer Advanced key and the Start_TrackProgs value name. AppLaunchTrackingTargets reads
    /// both and pairs them with desired DWORD 0.
    /// </summary>
    internal const string AppLaunchTrackingKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    internal const string AppLaunchTrackingValueName = "Start_TrackProgs";
    /// <summary>
    /// International user-profile key and opt-out value name. WebsiteLanguagePersonalizationTargets
    /// pairs them with desired DWORD 1, because for an opt-out flag 1 is the private state rather
    /// than 0.
    /// </summary>
    internal const string WebsiteLanguagePersonalizationKeyPath = @"Control Panel\International\User Profile";
    internal const string WebsiteLanguagePersonalizationValueName = "HttpAcceptLanguageOptOut";
    /// <summary>
    /// Ids of the local-machine policy tweaks and of the tailored-experiences preference.
    /// RestrictDiagnosticDataId also seeds the Id of the diagnostic-limits tweak through a string
    /// Replace.
    /// </summary>
    public const string DisableDeviceLocationId = "privacy.disable-device-location";
    public const string DisableCrossDeviceExperiencesId = "privacy.disable-cross-device-experiences";
    public const string DisableClipboardHistoryId = "privacy.disable-clipboard-history";
    public const string DisableTailoredExperiencesId = "privacy.disable-tailored-experiences";
    public const string DisableActivityFeedId = "privacy.disable-activity-feed";
    public const string DisableTimelineSyncId = "privacy.disable-timeline-sync";
    public const string DisableWindowsCeipId = "privacy.disable-windows-ceip";
    public const string RestrictDiagnosticDataId = "privacy.restrict-diagnostic-data";
    public const string DisableWindowsErrorReportingId = "privacy.disable-windows-error-reporting";
    public const string DisableFeedbackHubId = "privacy.disable-feedback-hub";
    public const string DisableWindowsConsumerFeaturesId = "privacy.disable-windows-consumer-features";
    /// <summary>
    /// Key and value name of the consumer-features policy. WindowsConsumerFeaturesPolicyTargets and
    /// the identity check in CreateWindowsConsumerFeaturesPolicyCore both read these constants, so
    /// editing them moves the target and the check together.
    /// </summary>
    internal const string ConsumerFeaturesPolicyKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\CloudContent";
    internal const string ConsumerFeaturesPolicyValueName = "DisableWindowsConsumerFeatures";
    /// <summary>
    /// Id of the Remote Assistance policy tweak. Its store owns two DWORDs under the Terminal
    /// Services policy key.
    /// </summary>
    public const string DisableRemoteAssistanceId = "privacy.disable-remote-assistance";

    /// <summary>
    /// Creates every privacy tweak: the maximum app-privacy components followed
    /// by the diagnostic, device-policy and audit tweaks.
    /// </summary>
    public static IReadOnlyList<ITweak> CreateAll()
    {
        // The consent and preference components are built first and spread at the head of the
        // list, so their relative order matches CreateMaximumAppPrivacyComponents exactly.
        IReadOnlyList<ITweak> maximumComponents = CreateMaximumAppPrivacyComponents();
        // The spread contributes 19 tweaks (12 consent denies plus 7 preferences), and 24 more
        // entries follow, 43 in all. List order is the order callers receive. Several entries come
        // from other classes (ads, browser, Find My Device, telemetry audits), so their stores and
        // gating are defined there, not here.
        return
        [
            .. maximumComponents,
            new WindowsMaximumAppPrivacyTweak(),
            CreateDisableTailoredExperiences(),
            CreateDisableActivityFeed(),
            CreateDisableTimelineSynchronization(),
            CreateDisableWindowsCeip(),
            CreateRestrictDiagnosticData(),
            CreateDisableWindowsErrorReporting(),
            CreateDisableFeedbackHub(),
            CreateWindowsConsumerFeaturesComponent(),
            WindowsAdsSuggestionsTweak.CreateCurrentUserModule(),
            new WindowsAdsSuggestionsTweak(),
            new WindowsBrowserPrivacyTweak(),
            CreateDisableDeviceLocation(),
            WindowsFindMyDevicePolicyFactory.Create(),
            CreateDisableCrossDeviceExperiences(),
            CreateDisableClipboardHistory(),
            CreateDisableRemoteAssistance(),
            CreateAdvancedTelemetryDeviceNameExclusion(),
            CreateLimitAdvancedDiagnosticCollection(),
            new WindowsAdvancedTelemetryTweak(),
            new WindowsCompatibilityTelemetryLockdownTweak(),
            new WindowsCompatibilityTelemetryAuditTweak(),
            new WindowsAdvancedDiagnosticsAuditTweak(),
            new WindowsPrivacyInfrastructureAuditTweak(),
        ];
    }

    /// <summary>
    /// Creates the current-user app-consent and privacy preference tweaks.
    /// Effective app access must still be verified separately.
    /// </summary>
    internal static IReadOnlyList<ITweak> CreateMaximumAppPrivacyComponents()
    {
        // Twelve consent-deny tweaks built with production stores, because no testing ports are
        // passed. The seven current-user DWORD preference tweaks follow, giving 19 entries in a
        // fixed order.
        IReadOnlyList<ITweak> consentModules = CreateCapabilityDenyComponents();
        return
        [
            .. consentModules,
            CreateDisableOnlineSpeech(),
            CreateDisableInputPersonalization(),
            CreateDisableAdvertisingIdentifier(),
            CreateDisableInputTipCollection(),
            CreateDisablePersonalizationPrivacyAcceptance(),
            CreateDisableAppLaunchTracking(),
            CreateDisableWebsiteLanguagePersonalization(),
        ];
    }
    /// <summary>
    /// Returns a newly built list of the twelve consent-deny tweaks on every call, so each caller
    /// gets its own store instances rather than shared ones.
    /// </summary>
    internal static IReadOnlyList<ITweak> CreateCapabilityDenyDefinitions()
        => CreateCapabilityDenyComponents();

    /// <summary>
    /// Finds one consent-deny tweak by Id, ignoring case, so "PRIVACY.DENY-APP-LOCATION" resolves
    /// the location control.
    /// </summary>
    internal static ITweak CreateCapabilityDenyById(string id)
    {
        // Null, empty or whitespace ids throw here, before any tweak is constructed.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // All twelve tweaks are created on each lookup and the non-matching ones are discarded. An
        // unknown id makes SingleOrDefault return null, and the coalesce turns that into an
        // ArgumentException naming id.
        return CreateCapabilityDenyDefinitions()
            .SingleOrDefault(tweak => tweak.Metadata.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException(
                "The selected app capability is not in the reviewed twelve-control inventory.",
                nameof(id));
    }

    /// <summary>
    /// Builds one consent-deny tweak whose string store uses the caller's capture, write,
    /// key-removal and context delegates. externalDesired and unsupportedReason replace every
    /// policy provider, including the dedicated location and voice-activation ones, because testing
    /// ports win the coalesce chain in CreateCapabilityDeny.
    /// </summary>
    internal static ITweak CreateCapabilityDenyForTesting(
        string id,
        Func<CurrentUserRegistryStringPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<bool> externalDesired,
        Func<string> unsupportedReason)
    {
        // Every argument is checked before anything is built, so the CapabilityDenyPorts record
        // below never holds a null delegate and the coalesce chain never falls past the ports.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(externalDesired);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        // All twelve tweaks receive the same ports. The Id match then keeps one and throws the
        // same unknown-id error as CreateCapabilityDenyById.
        return CreateCapabilityDenyComponents(new CapabilityDenyPorts(
                capture, writeValue, removeEmptyKey, readContext, externalDesired, unsupportedReason))
            .SingleOrDefault(tweak => tweak.Metadata.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException(
                "The selected app capability is not in the reviewed twelve-control inventory.",
                nameof(id));
    }

    /// <summary>
    /// Declares the twelve consent controls in a fixed order, each with a ConsentStore subkey name,
    /// a machine policy value name and requireSupportedMachinePolicy set to true. Only location and
    /// voice activation pass dedicated external-policy and blocking-reason providers, which take
    /// precedence over the generic policy-name lookups unless testing ports are present.
    /// </summary>
    private static IReadOnlyList<ITweak> CreateCapabilityDenyComponents(
        CapabilityDenyPorts? testingPorts = null)
    {
        // Each description says effective access is not verified, because the tweak reads and
        // writes only the consent string and detects machine force-deny policies without enforcing
        // them.
        return
        [
            CreateCapabilityDeny(
                DenyLocationId,
                "Deny app location access",
                "location",
                "Configures the current-user location consent preference to Deny. Effective app access is not verified; location-dependent and Wi-Fi information APIs may be affected.",
                "LetAppsAccessLocation", requireSupportedMachinePolicy: true,
                selectedExternalPolicyProvider: WindowsAppPrivacyPolicySupport.IsLocationForceDeny,
                selectedBlockingReasonProvider: WindowsAppPrivacyPolicySupport.GetLocationPolicyBlockingReason,
                testingPorts: testingPorts),
            CreateCapabilityDeny(
                DenyAccountInfoId,
                "Deny app account-information access",
                "userAccountInformation",
                "Configures the current-user account-information consent preference to Deny. Effective app access is not verified; account sign-in and previously shared data are separate.",
                "LetAppsAccessAccountInfo", requireSupportedMachinePolicy: true, testingPorts: testingPorts),
            CreateCapabilityDeny(
                DenyContactsId,
                "Deny app contacts access",
                "contacts",
                "Configures the current-user contacts consent preference to Deny. Effective app access is not verified; contact data and earlier sharing are outside this restore.",
                "LetAppsAccessContacts", requireSupportedMachinePolicy: true, testingPorts: testingPorts),
            CreateCapabilityDeny(
                DenyCalendarId,
                "Deny app calendar access",
                "appointments",
                "Configures the current-user calendar consent preference to Deny. Effective app access is not verified; calendar data and earlier sharing are outside this restore.",
                "LetAppsAccessCalendar", requireSupportedMachinePolicy: true, testingPorts: testingPorts),
            CreateCapabilityDeny(
                DenyCallHistoryId,
                "Deny app call-history access",
                "phoneCallHistory",
                "Configures the current-user call-history consent preference to Deny. Effective app access is not verified; stored history and earlier sharing are outside this restore.",
                "LetAppsAccessCallHistory", requireSupportedMachinePolicy: true, testingPorts: testingPorts),
            CreateCapabilityDeny(
                DenyPhoneCallsId,
                "Deny app phone-call access",
                "phoneCall",
                "Configures the current-user phone-call consent preference to Deny. Effective app access is not verified; desktop and web calling are separate.",
                "LetAppsAccessPhone", requireSupportedMachinePolicy: true, testingPorts: testingPorts),
            CreateCapabilityDeny(
                DenyEmailId,
                "Deny app email access",
                "email",
                "Configures the current-user email consent preference to Deny. Effective app access is not verified; email contents, accounts and earlier sharing are outside this restore.",
                "LetAppsAccessEmail", requireSupportedMachinePolicy: true, testingPorts: testingPorts),
            CreateCapabilityDeny(
                DenyMessagingId,
                "Deny app messaging access",
                "chat",
                "Configures the current-user messaging consent preference to Deny. Effective app access is not verified; desktop and web messaging are separate.",
                "LetAppsAccessMessaging", requireSupportedMachinePolicy: true, testingPorts: testingPorts),
            CreateCapabilityDeny(
                DenyTasksId,
                "Deny app tasks access",
                "userDataTasks",
                "Configures the current-user task-data consent preference to Deny. Effective app access is not verified; this does not disable Task Scheduler.",
                "LetAppsAccessTasks", requireSupportedMachinePolicy: true, testingPorts: testingPorts),
            CreateCapabilityDeny(
                DenyRadiosId,
                "Deny app radio-control access",
                "radios",
                "Configures the current-user radio-control consent preference to Deny. Effective app access is not verified; this does not switch Bluetooth or Wi-Fi off.",
                "LetAppsAccessRadios", requireSupportedMachinePolicy: true, testingPorts: testingPorts),
            CreateCapabilityDeny(
                DenyAppDiagnosticsId,
                "Deny app diagnostic-information access",
                "appDiagnostics",
                "Configures the current-user app-diagnostics consent preference to Deny. Effective access to other apps' information is not verified; Windows diagnostic-data submission is separate.",
                "LetAppsGetDiagnosticInfo", requireSupportedMachinePolicy: true, testingPorts: testingPorts),
            CreateCapabilityDeny(
                DenyVoiceActivationId,
                "Deny app voice activation",
                "voiceActivation",
                "Configures the current-user voice-activation consent preference to Deny. Effective activation is not verified; microphone permission and online speech are separate.",
                "LetAppsActivateWithVoice", requireSupportedMachinePolicy: true,
                selectedExternalPolicyProvider: WindowsAppPrivacyPolicySupport.IsVoiceForceDeny,
                selectedBlockingReasonProvider: WindowsAppPrivacyPolicySupport.GetVoicePolicyBlockingReason,
                testingPorts: testingPorts),
        ];
    }

    /// <summary>
    /// The Advanced Options Telemetry entry points reuse the existing reviewed
    /// modules unchanged.
    /// </summary>
    internal static ITweak CreateAdvancedTelemetryTailoredExperiences()
        => CreateDisableTailoredExperiences();

    /// <summary>
    /// Like the other Advanced Options aliases, returns a new instance from the same factory that
    /// CreateAll uses. It therefore carries the same Id and owns the same Registry value as the
    /// catalogue entry.
    /// </summary>
    internal static ITweak CreateAdvancedTelemetryActivityFeed()
        => CreateDisableActivityFeed();

    /// <summary>
    /// Same Timeline tweak, including the Activity Feed external check that reads the live
    /// local-machine Registry on each evaluation.
    /// </summary>
    internal static ITweak CreateAdvancedTelemetryTimelineSynchronization()
        => CreateDisableTimelineSynchronization();

    /// <summary>
    /// Same CEIP tweak, keeping its policy detection and restore preflight delegates.
    /// </summary>
    internal static ITweak CreateAdvancedTelemetryWindowsCeip()
        => CreateDisableWindowsCeip();

    /// <summary>
    /// Same AllowTelemetry tweak with desired value 1. An existing 0 still counts as desired
    /// through its off-policy external check.
    /// </summary>
    internal static ITweak CreateAdvancedTelemetryDiagnosticData()
        => CreateRestrictDiagnosticData();

    /// <summary>
    /// Same error-reporting tweak with its Internet Communication policy check, restore preflight
    /// and custom detection message.
    /// </summary>
    internal static ITweak CreateAdvancedTelemetryWindowsErrorReporting()
        => CreateDisableWindowsErrorReporting();

    /// <summary>
    /// Feedback requests map onto the feedback-notification policy tweak rather than onto a
    /// separate store.
    /// </summary>
    internal static ITweak CreateAdvancedTelemetryFeedbackRequests()
        => CreateDisableFeedbackHub();

    /// <summary>
    /// Wires the device-name policy target to two support helpers. One supplies the reason Apply is
    /// unavailable on this machine. The other reports whether the policy value is absent, and the
    /// tweak receives it as its external desired check.
    /// </summary>
    internal static ITweak CreateAdvancedTelemetryDeviceNameExclusion()
    {
        return CreateAdvancedTelemetryDeviceNameExclusionCore(
            new LocalMachineRegistryPreferenceGroupStore(
                AdvancedTelemetryDeviceNameTargets()),
            WindowsAdvancedTelemetrySupport.GetDeviceNameDiagnosticDataUnavailableReason,
            WindowsAdvancedTelemetrySupport.IsDeviceNameDiagnosticDataPolicyAbsent);
    }

    /// <summary>
    /// Variant with caller-supplied store delegates. The two providers are checked here and the
    /// three store delegates inside SelectedMachinePreferenceStoreForTesting, so any null argument
    /// throws before a tweak exists.
    /// </summary>
    internal static ITweak CreateAdvancedTelemetryDeviceNameExclusionForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason,
        Func<bool> externalDesired)
    {
        // unsupportedReason is checked before externalDesired, so when both are null the exception
        // names unsupportedReason.
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        ArgumentNullException.ThrowIfNull(externalDesired);
        return CreateAdvancedTelemetryDeviceNameExclusionCore(
            SelectedMachinePreferenceStoreForTesting(
                AdvancedTelemetryDeviceNameTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason,
            externalDesired);
    }

    /// <summary>
    /// One policy DWORD under DataCollection with desired value 0. A new array is built per call,
    /// so separate tweaks never share one target array.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] AdvancedTelemetryDeviceNameTargets() => new[]
    {
        new LocalMachineRegistryPreferenceTarget(
            @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
            "AllowDeviceNameInDiagnosticData",
            0),
    };

    /// <summary>
    /// Shared body for both device-name factories. Because externalDesired reports an absent
    /// policy, an unconfigured machine can count as desired without any write, in line with the
    /// description. An explicit non-zero value leaves the tweak applicable.
    /// </summary>
    private static ITweak CreateAdvancedTelemetryDeviceNameExclusionCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string> unsupportedReason,
        Func<bool> externalDesired)
    {
        // Unlike most tweaks here, the Id is a string literal rather than one of the public
        // constants, so lookups by constant will not find it.
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = "privacy.advanced-telemetry.device-name",
                Name = "Exclude device name from diagnostic data",
                Description =
                    "Disables the documented policy that permits the Windows device name to be included in diagnostic data. An unconfigured policy is already privacy-preserving and receives no speculative Registry write.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft documents AllowDeviceNameInDiagnosticData for supported Pro, Enterprise, Education, and IoT Enterprise editions from Windows 10 build 17763.",
                    "Disabled or not configured means the device name is not sent as part of Windows diagnostic data.",
                    "MOLDS therefore writes DWORD 0 only when an explicit non-private value exists, and preserves the exact previous key existence, Registry type, and value for restore."
                ]
            },
            store,
            "The device name is already excluded from Windows diagnostic data by an absent or disabled supported policy.",
            "The supported device-name diagnostic-data policy explicitly allows the device name or contains a non-compliant representation.",
            "The device name was excluded from Windows diagnostic data by the documented policy.",
            isDesiredByExternalControl: externalDesired,
            unsupportedReasonProvider: unsupportedReason);
    }

    /// <summary>
    /// Production diagnostic-limits tweak. Only an unsupported-reason provider is passed, with no
    /// external desired check, so desired state depends on the two owned DWORDs as judged by the
    /// store.
    /// </summary>
    internal static ITweak CreateLimitAdvancedDiagnosticCollection()
    {
        return CreateLimitAdvancedDiagnosticCollectionCore(
            new LocalMachineRegistryPreferenceGroupStore(
                AdvancedDiagnosticCollectionTargets()),
            WindowsAdvancedTelemetrySupport.GetDiagnosticCollectionLimitsUnavailableReason);
    }

    /// <summary>
    /// Variant with caller-supplied store delegates. Only unsupportedReason is checked here; the
    /// helper checks the store delegates.
    /// </summary>
    internal static ITweak CreateLimitAdvancedDiagnosticCollectionForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateLimitAdvancedDiagnosticCollectionCore(
            SelectedMachinePreferenceStoreForTesting(
                AdvancedDiagnosticCollectionTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason);
    }

    /// <summary>
    /// Two DWORDs in the same DataCollection key, each with desired value 1. Grouping them in one
    /// store makes detection, Apply and restore treat them as a unit, so one unset value leaves the
    /// whole group applicable, as the applicable message states.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] AdvancedDiagnosticCollectionTargets() => new[]
    {
        new LocalMachineRegistryPreferenceTarget(
            @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
            "LimitDiagnosticLogCollection",
            1),
        new LocalMachineRegistryPreferenceTarget(
            @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
            "LimitDumpCollection",
            1),
    };

    /// <summary>
    /// The Id is derived from RestrictDiagnosticDataId: "privacy.restrict-diagnostic-data" becomes
    /// "privacy.advanced-telemetry.diagnostic-limits". If that constant's suffix changed, Replace
    /// would find no match and return the restrict-data Id unchanged, giving two tweaks the same
    /// Id.
    /// </summary>
    private static ITweak CreateLimitAdvancedDiagnosticCollectionCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string> unsupportedReason)
    {
        // Classification, decision and reversibility match the other documented machine-policy
        // tweaks. The evidence text records that previous existence, type and value of both DWORDs
        // are kept for grouped restore.
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = RestrictDiagnosticDataId.Replace(
                    "restrict-diagnostic-data", "advanced-telemetry.diagnostic-limits"),
                Name = "Limit additional diagnostic log and dump collection",
                Description =
                    "Applies the documented Windows 11 policies that limit diagnostic log and crash-dump collection when those policies are supported by the detected Windows edition. Unsupported editions are left untouched.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft documents separate Windows 11 policies for limiting diagnostic log collection and limiting dump collection.",
                    "MOLDS gates these policies by the documented Windows build and edition boundary instead of writing unsupported values.",
                    "The exact previous existence, Registry type, and value of both policy DWORDs are preserved for grouped restore."
                ]
            },
            store,
            "Additional diagnostic log and dump collection is already limited by the supported Windows policies.",
            "At least one supported diagnostic log or dump collection limit is not configured.",
            "Additional diagnostic log and dump collection was limited by the supported Windows policies.",
            unsupportedReasonProvider: unsupportedReason);
    }

    /// <summary>
    /// Applies the exact current-user consent value. Machine force-deny policies
    /// are only detected, so each control keeps its explicit effective-status
    /// caveat instead of implying enforcement.
    /// </summary>
    private static ITweak CreateCapabilityDeny(
        string id,
        string name,
        string capabilityKey,
        string description,
        string? policyValueName = null,
        bool requireSupportedMachinePolicy = false,
        Func<bool>? selectedExternalPolicyProvider = null,
        Func<string>? selectedBlockingReasonProvider = null,
        CapabilityDenyPorts? testingPorts = null)
    {
        // One string target per capability: the key is ConsentStoreRoot plus a backslash and the
        // capability key, the value name is Value, and the desired data is Deny. For "contacts"
        // that is ConsentStore\contacts with Value = Deny.
        CurrentUserRegistryStringPreferenceTarget[] targets =
        [
            new CurrentUserRegistryStringPreferenceTarget(
                ConsentStoreRoot + @"\" + capabilityKey, "Value", "Deny"),
        ];
        // Without ports the store uses its default Registry access. With ports, every capture,
        // write, empty-key removal and context read goes through the supplied delegates instead.
        CurrentUserRegistryStringPreferenceGroupStore store =
            testingPorts is null
            ? new CurrentUserRegistryStringPreferenceGroupStore(targets)
            : new CurrentUserRegistryStringPreferenceGroupStore(
                targets,
                testingPorts.Capture,
                testingPorts.WriteValue,
                testingPorts.RemoveEmptyKey,
                testingPorts.ReadContext);

        // Classification is Privacy alone, without SafeAndDocumented, and the three evidence lines
        // are shared word for word by all twelve consent controls.
        var metadata = new TweakMetadata
        {
            Id = id,
            Name = name,
            Description = description,
            Classification = TweakClassification.Privacy,
            Decision = ProductDecision.Core,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence =
            [
                "Windows exposes user-controlled app capability permissions in Privacy & security settings.",
                "Microsoft App Privacy policy documentation identifies the corresponding capability family.",
                "MOLDS applies only the current-user consent value and preserves its exact previous representation."
            ]
        };

        // The message texts are generic when requireSupportedMachinePolicy is true and otherwise
        // prefixed with the tweak name, for example "Deny app contacts access is already
        // configured…". External-desired and unsupported-reason providers are taken from the
        // testing port first, then the dedicated provider, then a lambda over policyValueName.
        // That lambda uses the supported-policy variant when requireSupportedMachinePolicy is
        // true. With no policy name, both remain null.
        return new CurrentUserRegistryStringPreferenceTweak(
            metadata,
            store,
            requireSupportedMachinePolicy
                ? "Selected current-user consent preference is configured to Deny or a supported machine policy is configured to deny access; effective app access is not verified."
                : name + " is already configured for the current user or enforced by a force-deny machine policy.",
            requireSupportedMachinePolicy
                ? "Selected current-user consent preference is not configured to Deny; effective app access is not verified."
                : name + " is allowed, prompt-controlled, or not explicitly denied for the current user.",
            requireSupportedMachinePolicy
                ? "Selected current-user consent preference was configured to Deny; effective app access is not verified."
                : name + " was configured for the current user.",
            isDesiredByExternalControl: testingPorts?.ExternalDesired
                ?? selectedExternalPolicyProvider
                ?? (policyValueName is null ? null : requireSupportedMachinePolicy
                    ? () => WindowsAppPrivacyPolicySupport.IsForceDenyForSupportedPolicy(policyValueName)
                    : () => WindowsAppPrivacyPolicySupport.IsForceDeny(policyValueName)),
            unsupportedReasonProvider: testingPorts?.UnsupportedReason
                ?? selectedBlockingReasonProvider
                ?? (policyValueName is null ? null : requireSupportedMachinePolicy
                    ? () => WindowsAppPrivacyPolicySupport.GetSupportedPolicyBlockingReason(policyValueName)
                    : () => WindowsAppPrivacyPolicySupport.GetBlockingReason(policyValueName)));
    }

    /// <summary>
    /// Production online speech tweak. The default store reads and writes the single HasAccepted
    /// DWORD.
    /// </summary>
    internal static ITweak CreateDisableOnlineSpeech()
    {
        return CreateDisableOnlineSpeechCore(
            new CurrentUserRegistryPreferenceGroupStore(OnlineSpeechTargets()));
    }

    /// <summary>
    /// Checks its four delegates inline rather than through SelectedUserPreferenceStoreForTesting.
    /// The resulting store is constructed with the same five arguments either way.
    /// </summary>
    internal static ITweak CreateDisableOnlineSpeechForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return CreateDisableOnlineSpeechCore(new CurrentUserRegistryPreferenceGroupStore(
            OnlineSpeechTargets(), capture, writeValue, removeEmptyKey, readContext));
    }

    /// <summary>
    /// HasAccepted with desired value 0, meaning online speech has not been accepted. It is the
    /// only target, so detection depends on this one value.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] OnlineSpeechTargets() => new CurrentUserRegistryPreferenceTarget[]
    {
        new(OnlineSpeechKeyPath, OnlineSpeechValueName, 0),
    };

    /// <summary>
    /// Messages are passed by name. No external control or unsupported-reason provider is supplied,
    /// so this class gives the tweak no policy override or edition gate.
    /// </summary>
    private static ITweak CreateDisableOnlineSpeechCore(CurrentUserRegistryPreferenceGroupStore store)
    {
        return new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableOnlineSpeechId,
                Name = "Disable online speech recognition",
                Description = "Disables the current-user online speech recognition preference. Offline speech and microphone access are separate settings.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft Enterprise connections guidance documents OnlineSpeechPrivacy HasAccepted=DWORD0; this readback verifies the selected preference, not every speech consumer. https://learn.microsoft.com/en-us/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services#186-speech",
                    "This does not revoke microphone access and does not disable every offline speech feature."
                ]
            },
            store,
            compliantMessage: "The current-user online speech recognition preference is already configured off.",
            applicableMessage: "The current-user online speech recognition preference is not explicitly configured off.",
            appliedMessage: "The current-user online speech recognition preference was set to off.");
    }


    /// <summary>
    /// Production input-personalization tweak over three DWORDs in two keys.
    /// </summary>
    internal static ITweak CreateDisableInputPersonalization()
    {
        return CreateDisableInputPersonalizationCore(
            new CurrentUserRegistryPreferenceGroupStore(DisableInputPersonalizationTargets()));
    }

    /// <summary>
    /// Store delegates go through SelectedUserPreferenceStoreForTesting, which performs the null
    /// checks in a fixed order.
    /// </summary>
    internal static ITweak CreateDisableInputPersonalizationForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
        => CreateDisableInputPersonalizationCore(SelectedUserPreferenceStoreForTesting(
            DisableInputPersonalizationTargets(),
            capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// Two restrict flags under InputPersonalization are desired at 1 and HarvestContacts is
    /// desired at 0. "Off" is 1 for the restrict flags and 0 for harvesting. A state where only two
    /// of the three match is still not compliant, as the applicable message says.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] DisableInputPersonalizationTargets() => new CurrentUserRegistryPreferenceTarget[]
    {
        new(@"Software\Microsoft\InputPersonalization", "RestrictImplicitInkCollection", 1),
        new(@"Software\Microsoft\InputPersonalization", "RestrictImplicitTextCollection", 1),
        new(@"Software\Microsoft\InputPersonalization\TrainedDataStore", "HarvestContacts", 0),
    };

    /// <summary>
    /// Classification is Privacy without SafeAndDocumented. The messages speak of the selected
    /// preferences, because the store verifies only these three values and not the resulting input
    /// behavior.
    /// </summary>
    private static ITweak CreateDisableInputPersonalizationCore(CurrentUserRegistryPreferenceGroupStore store)
    {
        return new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableInputPersonalizationId,
                Name = "Disable inking and typing personalization",
                Description = "Sets selected current-user inking, typing and contact-harvesting preferences to off; effective behavior depends on Windows.",
                Classification = TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Windows provides separate privacy controls for inking, typing, and speech data.",
                    "The selected current-user values are preserved exactly for rollback."
                ]
            },
            store,
            "The selected inking and typing personalization preferences are already configured off.",
            "At least one selected inking or typing personalization preference is not explicitly configured off; effective behavior is not verified.",
            "The selected inking and typing personalization preferences were configured off.");
    }


    /// <summary>
    /// Production advertising-ID tweak over one current-user DWORD.
    /// </summary>
    internal static ITweak CreateDisableAdvertisingIdentifier()
    {
        return CreateDisableAdvertisingIdentifierCore(
            new CurrentUserRegistryPreferenceGroupStore(DisableAdvertisingIdentifierTargets()));
    }

    /// <summary>
    /// Store delegates are validated by SelectedUserPreferenceStoreForTesting before the store is
    /// built.
    /// </summary>
    internal static ITweak CreateDisableAdvertisingIdentifierForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
        => CreateDisableAdvertisingIdentifierCore(SelectedUserPreferenceStoreForTesting(
            DisableAdvertisingIdentifierTargets(),
            capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// AdvertisingInfo Enabled with desired value 0. Restoring it brings back the stored preference
    /// only, as the evidence notes, not an earlier identifier.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] DisableAdvertisingIdentifierTargets() => new CurrentUserRegistryPreferenceTarget[]
    {
        new(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0),
    };

    /// <summary>
    /// Decision is Excluded, unlike every other component returned by
    /// CreateMaximumAppPrivacyComponents, yet that method still includes it. Whatever Excluded
    /// changes is decided by code that reads TweakMetadata.
    /// </summary>
    private static ITweak CreateDisableAdvertisingIdentifierCore(CurrentUserRegistryPreferenceGroupStore store)
    {
        return new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableAdvertisingId,
                Name = "Disable the current-user advertising ID",
                Description = "Sets the current-user Advertising ID preference to off; effective behavior depends on Windows.",
                Classification = TweakClassification.Privacy,
                Decision = ProductDecision.Excluded,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft documents the Windows Advertising ID privacy feature and its advertising scope. https://support.microsoft.com/en-us/windows/privacy/general-privacy-settings-in-windows",
                    "Registry restore recovers the preference, not a previous Advertising ID; the cited policy source does not establish this current-user binding. https://learn.microsoft.com/en-us/uwp/api/windows.system.userprofile.advertisingmanager.advertisingid"
                ]
            },
            store,
            "The current-user Advertising ID preference is already configured off.",
            "The current-user Advertising ID preference is not explicitly configured off; effective behavior is not verified.",
            "The current-user Advertising ID preference was configured off.");
    }


    /// <summary>
    /// Production text-input improvement tweak over one current-user DWORD.
    /// </summary>
    internal static ITweak CreateDisableInputTipCollection()
    {
        return CreateDisableInputTipCollectionCore(
            new CurrentUserRegistryPreferenceGroupStore(DisableInputTipCollectionTargets()));
    }

    /// <summary>
    /// Store delegates are validated by SelectedUserPreferenceStoreForTesting.
    /// </summary>
    internal static ITweak CreateDisableInputTipCollectionForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
        => CreateDisableInputTipCollectionCore(SelectedUserPreferenceStoreForTesting(
            DisableInputTipCollectionTargets(),
            capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// TIPC Enabled with desired value 0, the only owned value for this tweak.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] DisableInputTipCollectionTargets()
        => new CurrentUserRegistryPreferenceTarget[]
    {
        new(@"Software\Microsoft\Input\TIPC", "Enabled", 0),
    };

    /// <summary>
    /// Classification is Privacy alone. The evidence states that keyboard, microphone, language and
    /// accessibility input are not touched, which holds because the store owns just this one value.
    /// </summary>
    private static ITweak CreateDisableInputTipCollectionCore(
        CurrentUserRegistryPreferenceGroupStore store)
    {
        return new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableInputTipCollectionId,
                Name = "Disable text-input improvement collection",
                Description = "Sets the current-user text-input improvement preference to off; effective collection behavior is not verified.",
                Classification = TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "The supplied WinUtil telemetry profile targets the current-user Input\\TIPC Enabled value.",
                    "MOLDS keeps this setting inside Maximum App Privacy, preserves its exact previous Registry representation, and does not disable keyboard, microphone, language, or accessibility input."
                ]
            },
            store,
            "The current-user text-input improvement preference is already configured off.",
            "The current-user text-input improvement preference is not explicitly configured off; effective collection behavior is not verified.",
            "The current-user text-input improvement preference was configured off.");
    }

    /// <summary>
    /// Production personalization privacy-acceptance tweak over one current-user DWORD.
    /// </summary>
    internal static ITweak CreateDisablePersonalizationPrivacyAcceptance()
    {
        return CreateDisablePersonalizationPrivacyAcceptanceCore(
            new CurrentUserRegistryPreferenceGroupStore(DisablePersonalizationPrivacyAcceptanceTargets()));
    }

    /// <summary>
    /// Store delegates are validated by SelectedUserPreferenceStoreForTesting.
    /// </summary>
    internal static ITweak CreateDisablePersonalizationPrivacyAcceptanceForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
        => CreateDisablePersonalizationPrivacyAcceptanceCore(SelectedUserPreferenceStoreForTesting(
            DisablePersonalizationPrivacyAcceptanceTargets(),
            capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// AcceptedPrivacyPolicy under Personalization\Settings with desired value 0.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] DisablePersonalizationPrivacyAcceptanceTargets()
        => new CurrentUserRegistryPreferenceTarget[]
    {
        new(@"Software\Microsoft\Personalization\Settings", "AcceptedPrivacyPolicy", 0),
    };

    /// <summary>
    /// The evidence describes an exact snapshot with compare-before-restore instead of writing a
    /// fixed undo value. The messages avoid claiming effective behavior for the same reason.
    /// </summary>
    private static ITweak CreateDisablePersonalizationPrivacyAcceptanceCore(
        CurrentUserRegistryPreferenceGroupStore store)
    {
        return new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisablePersonalizationPrivacyAcceptanceId,
                Name = "Disable input-personalization privacy acceptance",
                Description = "Sets the current-user personalization privacy-acceptance preference to off. This does not revoke app permissions.",
                Classification = TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "The supplied WinUtil telemetry profile targets Personalization\\Settings AcceptedPrivacyPolicy.",
                    "MOLDS uses an exact current-user snapshot and compare-before-restore instead of a fixed-value undo."
                ]
            },
            store,
            "The current-user personalization privacy-acceptance preference is already configured off.",
            "The current-user personalization privacy-acceptance preference is not explicitly configured off; effective behavior is not verified.",
            "The current-user personalization privacy-acceptance preference was configured off.");
    }

    /// <summary>
    /// Production app-launch tracking tweak, built on the shared key and value-name constants.
    /// </summary>
    internal static ITweak CreateDisableAppLaunchTracking()
    {
        return CreateDisableAppLaunchTrackingCore(
            new CurrentUserRegistryPreferenceGroupStore(AppLaunchTrackingTargets()));
    }

    /// <summary>
    /// Checks its four delegates inline before constructing the store directly.
    /// </summary>
    internal static ITweak CreateDisableAppLaunchTrackingForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return CreateDisableAppLaunchTrackingCore(new CurrentUserRegistryPreferenceGroupStore(
            AppLaunchTrackingTargets(), capture, writeValue, removeEmptyKey, readContext));
    }

    /// <summary>
    /// Start_TrackProgs with desired value 0, taken from the class constants so the path and name
    /// are defined in one place.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] AppLaunchTrackingTargets() => new CurrentUserRegistryPreferenceTarget[]
    {
        new(AppLaunchTrackingKeyPath, AppLaunchTrackingValueName, 0),
    };

    /// <summary>
    /// SafeAndDocumented plus Privacy. The applied message repeats that consumer behavior was not
    /// verified, because only the DWORD is read back.
    /// </summary>
    private static ITweak CreateDisableAppLaunchTrackingCore(CurrentUserRegistryPreferenceGroupStore store)
    {
        return new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableAppLaunchTrackingId,
                Name = "Disable app-launch tracking for Start",
                Description = "Sets the current-user app-launch tracking preference to off for Start and search personalization. Most-used app suggestions may change; effective consumer behavior is not verified. Applications remain launchable normally.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Windows documents app-launch-based Start and search personalization as a user privacy choice. https://support.microsoft.com/en-us/windows/privacy/general-privacy-settings-in-windows",
                    "Microsoft historical MS-GPPREF StartMenuVista table maps Explorer\\Advanced Start_TrackProgs; modern consumer behavior is not independently read here. https://learn.microsoft.com/en-us/openspecs/windows_protocols/ms-gppref/1d9120b4-aa9d-4ea8-89b7-cb64f79b83d5",
                    "MOLDS changes only that current-user DWORD and restores its exact saved representation; separate policy and usage history are outside this value backup."
                ]
            },
            store,
            "The current-user app-launch tracking preference is already set to off; effective consumer behavior is not verified.",
            "The current-user app-launch tracking preference is not explicitly set to off.",
            "The current-user app-launch tracking preference was set to off; effective consumer behavior was not verified.");
    }

    /// <summary>
    /// Production website language-list tweak over the HttpAcceptLanguageOptOut DWORD.
    /// </summary>
    internal static ITweak CreateDisableWebsiteLanguagePersonalization()
    {
        return CreateDisableWebsiteLanguagePersonalizationCore(
            new CurrentUserRegistryPreferenceGroupStore(WebsiteLanguagePersonalizationTargets()));
    }

    /// <summary>
    /// Checks its four delegates inline, like the app-launch and online speech variants.
    /// </summary>
    internal static ITweak CreateDisableWebsiteLanguagePersonalizationForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return CreateDisableWebsiteLanguagePersonalizationCore(new CurrentUserRegistryPreferenceGroupStore(
            WebsiteLanguagePersonalizationTargets(), capture, writeValue, removeEmptyKey, readContext));
    }

    /// <summary>
    /// Opt-out flag with desired value 1. An absent value or a 0 leaves the tweak applicable.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] WebsiteLanguagePersonalizationTargets() =>
        new CurrentUserRegistryPreferenceTarget[]
    {
        new(WebsiteLanguagePersonalizationKeyPath, WebsiteLanguagePersonalizationValueName, 1),
    };

    /// <summary>
    /// The messages name DWORD 1 explicitly, since for this opt-out value 1 is the private state
    /// and "off" would be misleading.
    /// </summary>
    private static ITweak CreateDisableWebsiteLanguagePersonalizationCore(
        CurrentUserRegistryPreferenceGroupStore store)
    {
        return new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableWebsiteLanguagePersonalizationId,
                Name = "Disable website language-list personalization",
                Description = "Sets the current-user preference to opt out of website language-list personalization. Browser language settings remain separate; their effective headers are not verified. Installed languages and keyboard layouts remain unchanged.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft documents HttpAcceptLanguageOptOut under the current-user international profile as the opt-out for website access to the language list.",
                    "The supplied Ultimate privacy inventory targets the same current-user DWORD.",
                    "MOLDS changes only HttpAcceptLanguageOptOut and preserves its exact previous Registry representation; display language, installed language packs, keyboard layouts, and regional format remain unchanged."
                ]
            },
            store,
            "The current-user language-list opt-out preference is stored as DWORD 1.",
            "The current-user language-list opt-out preference is not stored as DWORD 1.",
            "The current-user language-list opt-out preference was set to DWORD 1.");
    }

    /// <summary>
    /// Shared helper for the current-user ForTesting factories. It validates the four delegates,
    /// reporting a null capture first, then write, key removal and context, and builds a DWORD
    /// group store around the given targets.
    /// </summary>
    private static CurrentUserRegistryPreferenceGroupStore SelectedUserPreferenceStoreForTesting(
        IReadOnlyCollection<CurrentUserRegistryPreferenceTarget> targets,
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return new CurrentUserRegistryPreferenceGroupStore(
            targets, capture, writeValue, removeEmptyKey, readContext);
    }

    /// <summary>
    /// Owns only the documented location policy value and restores only its
    /// exact previous Registry representation.
    /// </summary>
    internal static ITweak CreateDisableDeviceLocation()
    {
        // Production device-location tweak gated by the privacy feature support helper's
        // unavailable-reason provider.
        return CreateDisableDeviceLocationCore(
            new LocalMachineRegistryPreferenceGroupStore(DeviceLocationTargets()),
            WindowsPrivacyFeaturePolicySupport.GetDeviceLocationUnavailableReason);
    }

    /// <summary>
    /// unsupportedReason is checked here; the helper checks the store delegates.
    /// </summary>
    internal static ITweak CreateDisableDeviceLocationForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateDisableDeviceLocationCore(
            SelectedMachinePreferenceStoreForTesting(
                DeviceLocationTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason);
    }

    /// <summary>
    /// DisableLocation under the LocationAndSensors policy key with desired value 1, a policy
    /// switch where 1 blocks location.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] DeviceLocationTargets() => new LocalMachineRegistryPreferenceTarget[]
    {
        new(@"SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors",
            "DisableLocation", 1),
    };

    /// <summary>
    /// unsupportedReason is typed nullable, but both callers in this class pass a provider. The
    /// evidence lists the location recipes left out, such as service shutdown and direct
    /// ConsentStore machine writes.
    /// </summary>
    private static ITweak CreateDisableDeviceLocationCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string>? unsupportedReason)
    {
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableDeviceLocationId,
                Name = "Disable device location",
                Description = "Configures the documented Windows policy to block device location on supported editions. Location-aware apps and features may be affected; other technologies can still estimate location. Changes only this policy, not services, sensors, radios, map updates, or stored location data.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft maps the documented Turn off location policy to SOFTWARE\\Policies\\Microsoft\\Windows\\LocationAndSensors\\DisableLocation.",
                    "The supplied WinUtil, OneClick, Ultimate, and reference inventories expose broader location-disabling recipes; MOLDS deliberately uses only the documented policy and rejects service shutdown, sensor override, direct ConsentStore machine writes, and Maps mutation.",
                    "MOLDS applies DWORD 1 only on documented supported editions and preserves the exact previous key existence, value existence, Registry type, and value for compare-before-restore."
                ]
            },
            store,
            "The Windows Turn off location policy is already set to on; effective location access is not verified.",
            "The Windows Turn off location policy is not set to on.",
            "The Windows Turn off location policy was set to on; effective location access was not verified.",
            unsupportedReasonProvider: unsupportedReason);
    }
    /// <summary>
    /// Production cross-device tweak over three System policy DWORDs, gated by the privacy feature
    /// support helper.
    /// </summary>
    internal static ITweak CreateDisableCrossDeviceExperiences()
    {
        return CreateDisableCrossDeviceExperiencesCore(
            new LocalMachineRegistryPreferenceGroupStore(CrossDeviceExperiencesTargets()),
            WindowsPrivacyFeaturePolicySupport.GetCrossDeviceExperiencesUnavailableReason);
    }

    /// <summary>
    /// unsupportedReason is checked here; the helper checks the store delegates.
    /// </summary>
    internal static ITweak CreateDisableCrossDeviceExperiencesForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateDisableCrossDeviceExperiencesCore(
            SelectedMachinePreferenceStoreForTesting(
                CrossDeviceExperiencesTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason);
    }

    /// <summary>
    /// Three values in the same System policy key, each with desired value 0. All three must match
    /// for the group to be compliant.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] CrossDeviceExperiencesTargets() => new LocalMachineRegistryPreferenceTarget[]
    {
        new(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableCdp", 0),
        new(@"SOFTWARE\Policies\Microsoft\Windows\System", "AllowCrossDeviceClipboard", 0),
        new(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableMmx", 0),
    };

    /// <summary>
    /// RequiresRestart is true here, the only tweak in this class that sets it. The applied message
    /// mentions the restart for the same reason.
    /// </summary>
    private static ITweak CreateDisableCrossDeviceExperiencesCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string>? unsupportedReason)
    {
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableCrossDeviceExperiencesId,
                Name = "Disable cross-device experiences",
                Description = "Configures three documented policies to block shared experiences, cross-device clipboard synchronization, and Phone-PC linking on supported editions. Restart is required for relevant effects. Linked phones may need reconnection after policy restore; eligible managed-device settings backup may stop. No packages, network hardware, or local clipboard history are changed.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = true,
                Evidence =
                [
                    "Microsoft documents EnableCdp under SOFTWARE\\Policies\\Microsoft\\Windows\\System for cross-device experiences.",
                    "Microsoft documents AllowCrossDeviceClipboard and EnableMmx under the same supported policy boundary for cloud clipboard synchronization and Phone-PC linking.",
                    "The supplied Ultimate and OneClick inventories include undocumented current-user CDP values, feature overrides, and CrossDevice package removal. MOLDS rejects those methods and applies only the three documented policy DWORDs.",
                    "MOLDS preserves the exact previous representation of every owned value and does not uninstall Phone Link, remove packages, clear local clipboard history, or alter network hardware. Windows may remove this PC from linked-phone device lists as the documented consequence of disabling Phone-PC linking."
                ]
            },
            store,
            "The three documented cross-device policy values are already set to off; effective feature state is not verified.",
            "At least one documented cross-device policy value is not set to off.",
            "The three documented cross-device policy values were set to off; restart is required for relevant effects.",
            unsupportedReasonProvider: unsupportedReason);
    }
    /// <summary>
    /// Production clipboard-history tweak over one System policy DWORD.
    /// </summary>
    internal static ITweak CreateDisableClipboardHistory()
    {
        return CreateDisableClipboardHistoryCore(
            new LocalMachineRegistryPreferenceGroupStore(ClipboardHistoryTargets()),
            WindowsPrivacyFeaturePolicySupport.GetClipboardHistoryUnavailableReason);
    }

    /// <summary>
    /// unsupportedReason is checked here; the helper checks the store delegates.
    /// </summary>
    internal static ITweak CreateDisableClipboardHistoryForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateDisableClipboardHistoryCore(
            SelectedMachinePreferenceStoreForTesting(
                ClipboardHistoryTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason);
    }

    /// <summary>
    /// AllowClipboardHistory with desired value 0. It shares the System policy key with the
    /// cross-device and activity values but is owned by its own store.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] ClipboardHistoryTargets() => new LocalMachineRegistryPreferenceTarget[]
    {
        new(@"SOFTWARE\Policies\Microsoft\Windows\System", "AllowClipboardHistory",
            0),
    };

    /// <summary>
    /// The messages stop at the policy configuration. Clipboard contents and consumer state are
    /// neither read nor restored by this tweak.
    /// </summary>
    private static ITweak CreateDisableClipboardHistoryCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string>? unsupportedReason)
    {
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableClipboardHistoryId,
                Name = "Disable clipboard history",
                Description = "Configures the device policy to block clipboard history. Restore covers only the policy value, not saved, pinned or cloud contents; effective app behavior is not verified.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft maps AllowClipboardHistory to HKLM\\Software\\Policies\\Microsoft\\Windows\\System. Device-scoped supported editions start at build17763; MOLDS uses its Windows 11 build22000 floor. https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-experience#allowclipboardhistory",
                    "Microsoft documents immediate policy activation. MOLDS verifies the selected Registry configuration, not every clipboard consumer or current-user history state.",
                    "The reviewed recovery model owns only the exact policy configuration. It does not recover saved, pinned or cloud clipboard contents or infer that disabling this policy deletes or preserves them. No clipboard content API is used."
                ]
            },
            store,
            "The clipboard-history policy is configured to block history; effective clipboard state is not verified.",
            "The clipboard-history policy is not configured to block history.",
            "The clipboard-history policy was configured to block history; clipboard contents and effective app state were not verified.",
            unsupportedReasonProvider: unsupportedReason);
    }

    /// <summary>
    /// Machine counterpart of SelectedUserPreferenceStoreForTesting. It takes no context delegate,
    /// because the local-machine store is built from targets, capture, write and key removal only.
    /// </summary>
    private static LocalMachineRegistryPreferenceGroupStore SelectedMachinePreferenceStoreForTesting(
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        return new LocalMachineRegistryPreferenceGroupStore(
            targets, capture, writeValue, removeEmptyKey);
    }
    /// <summary>
    /// Production tailored-experiences tweak. It is a current-user preference, yet CreateAll lists
    /// it after the maximum set rather than inside it.
    /// </summary>
    internal static ITweak CreateDisableTailoredExperiences()
    {
        return CreateDisableTailoredExperiencesCore(
            new CurrentUserRegistryPreferenceGroupStore(
                DisableTailoredExperiencesTargets()));
    }

    /// <summary>
    /// Store delegates are validated by SelectedUserPreferenceStoreForTesting.
    /// </summary>
    internal static ITweak CreateDisableTailoredExperiencesForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
        => CreateDisableTailoredExperiencesCore(SelectedUserPreferenceStoreForTesting(
            DisableTailoredExperiencesTargets(),
            capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// TailoredExperiencesWithDiagnosticDataEnabled under the current-user Privacy key with desired
    /// value 0.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] DisableTailoredExperiencesTargets() => new CurrentUserRegistryPreferenceTarget[]
    {
        new(@"Software\Microsoft\Windows\CurrentVersion\Privacy",
            "TailoredExperiencesWithDiagnosticDataEnabled", 0),
    };

    /// <summary>
    /// Decision is Excluded and Classification is Privacy alone. The evidence notes that the
    /// diagnostic-data level and the Cloud Content user policy are outside this value.
    /// </summary>
    private static ITweak CreateDisableTailoredExperiencesCore(
        CurrentUserRegistryPreferenceGroupStore store)
    {
        return new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableTailoredExperiencesId,
                Name = "Disable tailored experiences from diagnostic data",
                Description = "Sets the current-user tailored-experiences preference to off. Windows support varies by version.",
                Classification = TweakClassification.Privacy,
                Decision = ProductDecision.Excluded,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft documents tailored-experiences settings and their replacement by Personalized offers; the selected preference consumer is not independently read here. https://support.microsoft.com/en-us/windows/privacy/diagnostics-feedback-and-privacy-in-windows",
                    "This preference does not change the diagnostic-data level or the separate Cloud Content user policy. Microsoft says recommendations and offers may remain. https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-experience#allowtailoredexperienceswithdiagnosticdata"
                ]
            },
            store,
            "The current-user tailored-experiences preference is already configured off.",
            "The current-user tailored-experiences preference is not explicitly configured off.",
            "The current-user tailored-experiences preference was set to off.");
    }


    /// <summary>
    /// Changes only documented device policy and deliberately does not stop
    /// Connected User Experiences and Telemetry or invoke other services.
    /// </summary>
    internal static ITweak CreateDisableActivityFeed()
    {
        // Production Activity Feed tweak gated by the activity-history support helper.
        return CreateDisableActivityFeedCore(
            new LocalMachineRegistryPreferenceGroupStore(ActivityFeedTargets()),
            WindowsActivityHistoryPolicySupport.GetActivityFeedUnavailableReason);
    }

    /// <summary>
    /// unsupportedReason is checked here; the helper checks the store delegates.
    /// </summary>
    internal static ITweak CreateDisableActivityFeedForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateDisableActivityFeedCore(
            SelectedMachinePreferenceStoreForTesting(
                ActivityFeedTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason);
    }

    /// <summary>
    /// EnableActivityFeed with desired value 0. This is the same value that IsActivityFeedDisabled
    /// reads for the Timeline tweak's external check.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] ActivityFeedTargets() => new LocalMachineRegistryPreferenceTarget[]
    {
        new(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableActivityFeed",
            0),
    };

    /// <summary>
    /// Messages are passed by name. No external control is supplied, so compliance rests only on
    /// this one DWORD.
    /// </summary>
    private static ITweak CreateDisableActivityFeedCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string>? unsupportedReason)
    {
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableActivityFeedId,
                Name = "Disable Windows Activity Feed",
                Description = "Disables the documented device policy that allows Windows"
                    + " User Activities to be published to Activity Feed. Existing"
                    + " activity history is not deleted. Current Windows builds may not"
                    + " expose the same Activity History controls in Settings. Microsoft"
                    + " documents a compatibility impact for Windows Backup for"
                    + " organizations; an impact on personal Windows Backup on unmanaged"
                    + " consumer devices has not been established. Windows may show the"
                    + " related setting as managed because this is a device policy.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft documents EnableActivityFeed and its exact local-machine"
                    + " Registry policy path. MOLDS gates by the documented minimum Windows"
                    + " build and verifies the resulting DWORD instead of assuming that"
                    + " Windows Home ignores the path.",
                    "Microsoft deprecated the option to send activity history to Microsoft"
                    + " on updated Windows 11 22H2 and 23H2 builds, so current Windows"
                    + " versions may not expose the same Activity History controls in"
                    + " Settings.",
                    "Microsoft Windows Backup for organizations guidance states that"
                    + " EnableActivityFeed, PublishUserActivities, and UploadUserActivities"
                    + " must not be disabled for that organizational backup experience to"
                    + " work as expected.",
                    "Microsoft has not documented the same dependency for personal Windows"
                    + " Backup on unmanaged consumer devices.",
                    "The policy change is documented as immediate and does not delete"
                    + " existing activity history. MOLDS verifies the exact Registry state"
                    + " rather than relying on a Settings toggle that may be absent on a"
                    + " particular build.",
                    "Windows may label the related activity-history setting as managed"
                    + " because the documented control is device-scoped.",
                    "MOLDS changes only the exact local-machine DWORD and preserves its"
                    + " previous existence, type, and value.",
                ],
            },
            store,
            compliantMessage: "Windows Activity Feed is already disabled by the audited device policy.",
            applicableMessage: "Windows Activity Feed is enabled or not explicitly disabled by the audited device policy.",
            appliedMessage: "Windows Activity Feed was disabled by the audited device policy.",
            unsupportedReasonProvider: unsupportedReason);
    }

    /// <summary>
    /// Owns the two user-activity publishing and upload policy values. A
    /// separately disabled Activity Feed policy counts as desired, while the
    /// detection message still reports whether the pair itself is configured off.
    /// </summary>
    internal static ITweak CreateDisableTimelineSynchronization()
    {
        // The production Timeline tweak passes IsActivityFeedDisabled as its external check. A
        // DWORD 0 in EnableActivityFeed therefore makes the pair count as desired even while the
        // publish and upload values are unset.
        return CreateDisableTimelineSynchronizationCore(
            new LocalMachineRegistryPreferenceGroupStore(TimelineSynchronizationTargets()),
            WindowsActivityHistoryPolicySupport.GetTimelineUnavailableReason,
            IsActivityFeedDisabled);
    }

    /// <summary>
    /// Variant where isActivityFeedDisabled is a caller delegate, so the Activity Feed side can be
    /// set independently of the owned values.
    /// </summary>
    internal static ITweak CreateDisableTimelineSynchronizationForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason,
        Func<bool> isActivityFeedDisabled)
    {
        // Both extra delegates are checked before the store helper runs its own checks.
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        ArgumentNullException.ThrowIfNull(isActivityFeedDisabled);
        return CreateDisableTimelineSynchronizationCore(
            SelectedMachinePreferenceStoreForTesting(
                TimelineSynchronizationTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason,
            isActivityFeedDisabled);
    }

    /// <summary>
    /// PublishUserActivities and UploadUserActivities, both with desired value 0 in the System
    /// policy key. The group is compliant only when both match.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] TimelineSynchronizationTargets() => new LocalMachineRegistryPreferenceTarget[]
    {
        new(@"SOFTWARE\Policies\Microsoft\Windows\System", "PublishUserActivities",
            0),
        new(@"SOFTWARE\Policies\Microsoft\Windows\System", "UploadUserActivities",
            0),
    };

    /// <summary>
    /// unsupportedReason is nullable in the signature, but isActivityFeedDisabled is required and
    /// is passed straight through as the external desired check.
    /// </summary>
    private static ITweak CreateDisableTimelineSynchronizationCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string>? unsupportedReason,
        Func<bool> isActivityFeedDisabled)
    {
        // The detection lambda captures this same store and checks the pair first. Example:
        // Publish=0 and Upload unset, with the boolean argument true because Activity Feed is off,
        // gives the "separate device policy" text. With Publish=0 and Upload=0, the pair message
        // wins regardless of the boolean.
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableTimelineSyncId,
                Name = "Disable Timeline tracking",
                Description = "Disables the documented device policies that allow"
                    + " Windows User Activities to be published and uploaded. Timeline"
                    + " cloud roaming is retired on modern Windows, and existing activity"
                    + " history is not deleted. Current Windows builds may not expose the"
                    + " same Activity History controls in Settings. Microsoft documents a"
                    + " compatibility impact for Windows Backup for organizations; an"
                    + " impact on personal Windows Backup on unmanaged consumer devices"
                    + " has not been established. Windows may show the related settings"
                    + " as managed because these are device policies.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft documents PublishUserActivities and UploadUserActivities and"
                    + " their exact local-machine Registry policy path. MOLDS gates by the"
                    + " documented minimum Windows build and verifies both DWORDs instead"
                    + " of assuming that Windows Home ignores them.",
                    "Timeline is retired in Windows 11 and the option to send activity"
                    + " history to Microsoft was deprecated on updated Windows 11 22H2 and"
                    + " 23H2 builds; this remains a compatibility control for the"
                    + " documented User Activity policy paths.",
                    "Microsoft Windows Backup for organizations guidance states that"
                    + " EnableActivityFeed, PublishUserActivities, and UploadUserActivities"
                    + " must not be disabled for that organizational backup experience to"
                    + " work as expected.",
                    "Microsoft has not documented the same dependency for personal Windows"
                    + " Backup on unmanaged consumer devices.",
                    "Both policy changes are documented as immediate, but the visible"
                    + " Activity History Settings surface is build-dependent. Deleting"
                    + " existing User Activities is a separate operation.",
                    "Windows may label the related activity-history settings as managed"
                    + " because the documented controls are device-scoped.",
                    "MOLDS groups only these two related DWORDs and restores their exact"
                    + " previous representation.",
                ],
            },
            store,
            compliantMessage: "Both activity publishing and upload policy values are configured off.",
            applicableMessage: "At least one activity publishing or upload policy value is not configured off.",
            appliedMessage: "The activity publishing and upload policy values were set to off.",
            isDesiredByExternalControl: isActivityFeedDisabled,
            unsupportedReasonProvider: unsupportedReason,
            detectionMessageProvider: (state, desired) => store.IsDesired(state)
                ? "Both activity publishing and upload policy values are configured off."
                : desired
                    ? "Activity Feed is configured off by a separate device policy. The publishing/upload policy pair is not fully configured off."
                    : "At least one activity publishing or upload policy value is not configured off.");
    }


    /// <summary>
    /// Writes only the exact documented computer-wide CEIP preference. An
    /// existing CEIP Group Policy value counts as desired and remains untouched.
    /// </summary>
    internal static ITweak CreateDisableWindowsCeip()
    {
        // Production CEIP tweak. It wires the unavailable reason, the existing-policy check and
        // the restore preflight from the diagnostic privacy support helper.
        return CreateDisableWindowsCeipCore(
            new LocalMachineRegistryPreferenceGroupStore(WindowsCeipTargets()),
            WindowsDiagnosticPrivacySupport.GetCeipUnavailableReason,
            WindowsDiagnosticPrivacySupport.IsCeipDisabledByPolicy,
            WindowsDiagnosticPrivacySupport.GetCeipRestorePreflight);
    }

    /// <summary>
    /// Variant checking the three extra delegates before the store helper checks its own.
    /// </summary>
    internal static ITweak CreateDisableWindowsCeipForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason,
        Func<bool> externalDesired,
        Func<LocalMachineRegistryPreferenceState, OperationResult> manualRestorePreflight)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        ArgumentNullException.ThrowIfNull(externalDesired);
        ArgumentNullException.ThrowIfNull(manualRestorePreflight);
        return CreateDisableWindowsCeipCore(
            SelectedMachinePreferenceStoreForTesting(
                WindowsCeipTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason, externalDesired, manualRestorePreflight);
    }

    /// <summary>
    /// CEIPEnable under the non-policy SQMClient key with desired value 0. The separate policy-path
    /// value is not among this store's targets and is only consulted through the external check.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] WindowsCeipTargets() => new LocalMachineRegistryPreferenceTarget[]
    {
        new(@"SOFTWARE\Microsoft\SQMClient\Windows", "CEIPEnable", 0),
    };

    /// <summary>
    /// manualRestorePreflight receives the captured local-machine state and returns an
    /// OperationResult, passed to the tweak by name together with the external desired check.
    /// </summary>
    private static ITweak CreateDisableWindowsCeipCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string>? unsupportedReason,
        Func<bool> externalDesired,
        Func<LocalMachineRegistryPreferenceState, OperationResult> manualRestorePreflight)
    {
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableWindowsCeipId,
                Name = "Disable Windows CEIP",
                Description = "Sets the documented computer-wide Windows CEIP opt-out preference. Active CEIP policy remains authoritative; participation on the current Windows build is not verified.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft documents HKLM\\Software\\Microsoft\\SQMClient\\Windows\\CEIPEnable as the computer-wide Windows CEIP preference and states that changes take effect immediately.",
                    "Microsoft documents the separate Policies\\Microsoft\\SQMClient\\Windows\\CEIPEnable value as authoritative when Group Policy is active.",
                    "MOLDS changes only the normal CEIP DWORD, detects an existing policy, and preserves the exact previous existence, type, and value.",
                    "This action does not disable Windows diagnostic data, Windows Error Reporting, scheduled tasks, services, or third-party analytics."
                ]
            },
            store,
            compliantMessage: "The Windows CEIP preference or policy is configured to opt out; effective participation is not verified.",
            applicableMessage: "The Windows CEIP preference is not explicitly configured to opt out.",
            appliedMessage: "The computer-wide Windows CEIP preference was set to opt out. Effective participation was not measured.",
            isDesiredByExternalControl: externalDesired,
            unsupportedReasonProvider: unsupportedReason,
            manualRestorePreflight: manualRestorePreflight);
    }

    /// <summary>
    /// Writes <c>AllowTelemetry</c> = 1 (Required diagnostic data). An existing
    /// diagnostic-data-off policy counts as desired and is not overwritten; the
    /// exact previous value is preserved for restore.
    /// </summary>
    internal static ITweak CreateRestrictDiagnosticData()
    {
        // Production diagnostic-data tweak wiring the unavailable reason and the off-policy
        // external check.
        return CreateRestrictDiagnosticDataCore(
            new LocalMachineRegistryPreferenceGroupStore(DiagnosticDataTargets()),
            WindowsDiagnosticPrivacySupport.GetDiagnosticDataUnavailableReason,
            WindowsDiagnosticPrivacySupport.IsDiagnosticDataOffPolicy);
    }

    /// <summary>
    /// Variant checking unsupportedReason and externalDesired before the store helper runs its own
    /// checks.
    /// </summary>
    internal static ITweak CreateRestrictDiagnosticDataForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason,
        Func<bool> externalDesired)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        ArgumentNullException.ThrowIfNull(externalDesired);
        return CreateRestrictDiagnosticDataCore(
            SelectedMachinePreferenceStoreForTesting(
                DiagnosticDataTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason,
            externalDesired);
    }

    /// <summary>
    /// One policy DWORD with desired value 1. No separate target represents the off level; the 0
    /// case is handled by the external check rather than by the store.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] DiagnosticDataTargets() => new LocalMachineRegistryPreferenceTarget[]
    {
        new(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry",
            1),
    };

    /// <summary>
    /// Metadata is built as a local first and passed in. The evidence spells out that values 0 and
    /// 1 both satisfy the target and that 0 is never replaced.
    /// </summary>
    private static ITweak CreateRestrictDiagnosticDataCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string>? unsupportedReason,
        Func<bool> externalDesired)
    {
        var metadata = new TweakMetadata
        {
            Id = RestrictDiagnosticDataId,
            Name = "Restrict Windows diagnostic data to required",
            Description = "Sets the documented Allow Diagnostic Data policy to the Required level on current Windows 10 and Windows 11 builds. Required diagnostic data still includes basic device, quality,"
                + " application-compatibility, and application-usage information; this does not disable Windows telemetry completely.",
            Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
            Decision = ProductDecision.Core,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence =
            [
                "Microsoft documents AllowTelemetry value 1 as Required diagnostic data and value 3 as Optional diagnostic data.",
                "Microsoft states that value 0 is Diagnostic data off only where that level is supported; MOLDS writes value 1 so the action consistently means Required diagnostic data across editions.",
                "The policy applies to Windows components and does not control telemetry from third-party applications or separately installed Microsoft applications.",
                "MOLDS treats existing values 0 or 1 as already satisfying this action's Required-or-more-restrictive policy target. It never replaces 0 with 1, and it does not claim that value 0 means Diagnostic data off on every Windows edition."
            ]
        };

        // Detection text comes from FormatDiagnosticDataDetection, so the wording for 0, 1 or
        // other values is decided in the support helper rather than here.
        return new LocalMachineRegistryPreferenceTweak(
            metadata,
            store,
            compliantMessage: "Allow Diagnostic Data is already at value 1 or a preserved value 0. MOLDS will not overwrite an existing 0; the effective meaning of value 0 depends on the Windows edition.",
            applicableMessage: "Optional Windows diagnostic data is enabled by policy or the documented policy is not configured.",
            appliedMessage: "Windows diagnostic data was restricted to the Required level.",
            isDesiredByExternalControl: externalDesired,
            unsupportedReasonProvider: unsupportedReason,
            detectionMessageProvider: WindowsDiagnosticPrivacySupport.FormatDiagnosticDataDetection);
    }

    /// <summary>
    /// Writes the exact documented policy switch. A separate Internet
    /// Communication policy that also turns off reporting counts as desired and
    /// is checked again before restore.
    /// </summary>
    internal static ITweak CreateDisableWindowsErrorReporting()
    {
        // Production error-reporting tweak wiring five helpers in the order the Core expects:
        // unavailable reason, Internet Communication policy check, restore preflight and detection
        // formatter.
        return CreateDisableWindowsErrorReportingCore(
            new LocalMachineRegistryPreferenceGroupStore(WindowsErrorReportingTargets()),
            WindowsDiagnosticPrivacySupport.GetWindowsErrorReportingUnavailableReason,
            WindowsDiagnosticPrivacySupport.IsWindowsErrorReportingDisabledByInternetCommunicationPolicy,
            WindowsDiagnosticPrivacySupport.GetWindowsErrorReportingRestorePreflight,
            WindowsDiagnosticPrivacySupport.FormatWindowsErrorReportingDetection);
    }

    /// <summary>
    /// Variant where all four behavior delegates are caller-supplied and each is checked before the
    /// store helper.
    /// </summary>
    internal static ITweak CreateDisableWindowsErrorReportingForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason,
        Func<bool> externalDesired,
        Func<LocalMachineRegistryPreferenceState, OperationResult> manualRestorePreflight,
        Func<LocalMachineRegistryPreferenceState, bool, string> detectionMessage)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        ArgumentNullException.ThrowIfNull(externalDesired);
        ArgumentNullException.ThrowIfNull(manualRestorePreflight);
        ArgumentNullException.ThrowIfNull(detectionMessage);

        return CreateDisableWindowsErrorReportingCore(
            SelectedMachinePreferenceStoreForTesting(
                WindowsErrorReportingTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason,
            externalDesired,
            manualRestorePreflight,
            detectionMessage);
    }

    /// <summary>
    /// Disabled under the Windows Error Reporting policy key with desired value 1, a switch where 1
    /// turns reporting off.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] WindowsErrorReportingTargets() => new LocalMachineRegistryPreferenceTarget[]
    {
        new(@"SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting",
            "Disabled", 1),
    };

    /// <summary>
    /// Combines every optional hook in this class: external desired check, unsupported reason,
    /// restore preflight and a custom detection message. Per the evidence, the preflight covers the
    /// case where the external policy appears after Apply.
    /// </summary>
    private static ITweak CreateDisableWindowsErrorReportingCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string>? unsupportedReason,
        Func<bool> externalDesired,
        Func<LocalMachineRegistryPreferenceState, OperationResult> manualRestorePreflight,
        Func<LocalMachineRegistryPreferenceState, bool, string> detectionMessage)
    {
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableWindowsErrorReportingId,
                Name = "Disable Windows Error Reporting",
                Description = "Enables the documented device policy that turns off Windows"
                    + " Error Reporting for future software failures. New problem reports"
                    + " are not collected or sent to Microsoft or an internal reporting"
                    + " server, and Windows solution lookup becomes unavailable. This"
                    + " action does not delete existing report queues, stop the Windows"
                    + " Error Reporting service, remove scheduled tasks, change crash-dump"
                    + " settings, or disable independent LocalDumps and application-specific"
                    + " crash reporters.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft documents SOFTWARE\\Policies\\Microsoft\\Windows\\Windows"
                    + " Error Reporting\\Disabled as the device policy that turns off"
                    + " Windows Error Reporting.",
                    "When the policy is enabled, Windows does not collect or send new"
                    + " problem reports and solution information is unavailable.",
                    "Microsoft documents LocalDumps as independent of the wider WER"
                    + " reporting state, so this action does not remove or disable"
                    + " configured local crash dumps.",
                    "MOLDS changes only the exact Disabled DWORD, preserves its previous"
                    + " existence, type, and value, and does not stop WerSvc or remove the"
                    + " QueueReporting task.",
                    "A separate Internet Communication policy can also turn off error"
                    + " reporting. MOLDS detects that effective state and blocks an exact"
                    + " restore if that external policy appears after Apply.",
                ],
            },
            store,
            compliantMessage: "Windows Error Reporting is already disabled by an audited policy.",
            applicableMessage: "Windows Error Reporting is enabled or not explicitly disabled by the audited policy.",
            appliedMessage: "Windows Error Reporting was disabled by the audited policy.",
            isDesiredByExternalControl: externalDesired,
            unsupportedReasonProvider: unsupportedReason,
            manualRestorePreflight: manualRestorePreflight,
            detectionMessageProvider: detectionMessage);
    }

    /// <summary>
    /// A user-initiated Feedback Hub application may remain installed or appear
    /// even when this setting is configured to suppress prompts.
    /// </summary>
    internal static ITweak CreateDisableFeedbackHub()
    {
        // Production feedback-notification tweak gated by the privacy feature support helper.
        return CreateDisableFeedbackHubCore(
            new LocalMachineRegistryPreferenceGroupStore(FeedbackHubTargets()),
            WindowsPrivacyFeaturePolicySupport.GetFeedbackNotificationsUnavailableReason);
    }

    /// <summary>
    /// unsupportedReason is checked here; the helper checks the store delegates.
    /// </summary>
    internal static ITweak CreateDisableFeedbackHubForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateDisableFeedbackHubCore(
            SelectedMachinePreferenceStoreForTesting(
                FeedbackHubTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason);
    }

    /// <summary>
    /// DoNotShowFeedbackNotifications under DataCollection with desired value 1.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] FeedbackHubTargets() => new LocalMachineRegistryPreferenceTarget[]
    {
        new(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
            "DoNotShowFeedbackNotifications", 1),
    };

    /// <summary>
    /// The messages speak of requested suppression, because this tweak reads back only the policy
    /// value and not notification delivery or package state.
    /// </summary>
    private static ITweak CreateDisableFeedbackHubCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string>? unsupportedReason)
    {
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableFeedbackHubId,
                Name = "Disable Feedback Hub",
                Description = "Configures the documented device policy to request suppression of automatic Windows feedback notifications on supported editions and builds; effective notification delivery is not verified. This action does not install or uninstall Microsoft.WindowsFeedbackHub; the package's current installed or absent state is preserved. If Feedback Hub is installed, it can still be opened manually and manual feedback submission remains available. This action does not disable Windows diagnostic data, stop services, or disable scheduled tasks.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "This action is intentionally limited to automatic Windows feedback prompting and remains separate from application removal or debloat workflows.",
                    "Microsoft documents SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection\\DoNotShowFeedbackNotifications as the device policy for suppressing Windows feedback notifications.",
                    "This policy changes feedback prompting only. It does not install or remove the Microsoft.WindowsFeedbackHub AppX package, leaves the package's current state unchanged, and does not disable diagnostic-data collection.",
                    "MOLDS changes only the exact DoNotShowFeedbackNotifications DWORD and preserves its previous existence, type, and value for exact restore."
                ]
            },
            store,
            compliantMessage: "The feedback-notification policy is configured to request suppression; effective notification delivery is not verified.",
            applicableMessage: "The feedback-notification policy is not configured to suppress notifications; effective delivery depends on GP and user settings.",
            appliedMessage: "The feedback-notification policy was configured to request suppression; effective notification delivery is not verified.",
            unsupportedReasonProvider: unsupportedReason);
    }
    /// <summary>
    /// A visible policy component with a deliberately small owned recipe; it does
    /// not invoke app uninstallers, destructive debloat arguments, user reminders,
    /// cloud-content removal, ownership changes, or another backup identity.
    /// </summary>
    internal static ITweak CreateWindowsConsumerFeaturesComponent()
    {
        // Metadata is built here and handed to the Core, because
        // CreateWindowsConsumerFeaturesPolicyCore takes metadata as a parameter instead of
        // defining it. Decision is Excluded.
        var metadata = new TweakMetadata
        {
            Id = DisableWindowsConsumerFeaturesId,
            Name = "Disable Windows consumer features",
            Description = "Enables the documented device policy that turns off Microsoft"
                + " consumer experiences such as Start suggestions, membership notifications,"
                + " post-OOBE app installation, and redirect tiles. Microsoft documents this"
                + " policy for supported Windows Enterprise, Education, and IoT Enterprise"
                + " editions only. This action does not uninstall applications, disable Microsoft"
                + " Store, turn off all Windows Spotlight features, remove existing pinned or promoted"
                + " items, or alter the separate current-user Windows suggestions preferences.",
            Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
            Decision = ProductDecision.Excluded,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence =
            [
                "Microsoft documents AllowWindowsConsumerFeatures with Group Policy mapping DisableWindowsConsumerFeatures under Computer Configuration > Windows Components > Cloud Content.",
                "The documented Registry target is SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent\\DisableWindowsConsumerFeatures = DWORD 1.",
                "Microsoft scopes the policy to supported Enterprise, Education, and IoT Enterprise editions; MOLDS blocks Apply on unsupported editions instead of writing a value that Windows may ignore.",
                "MOLDS changes only this exact policy DWORD and preserves its previous key existence, value existence, Registry type, and value for exact restore."
            ]
        };
        // Uses the default store built from the shared target array and passes no legacy-backup
        // validator.
        return CreateWindowsConsumerFeaturesPolicyCore(
            metadata,
            new LocalMachineRegistryPreferenceGroupStore(WindowsConsumerFeaturesPolicyTargets()),
            WindowsConsumerFeaturesPolicySupport.GetUnavailableReason);
    }
    /// <summary>
    /// Internal and rebuilt on every call. A store built from exactly this array passes the
    /// single-target identity check in the Core.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTarget[] WindowsConsumerFeaturesPolicyTargets() =>
        [
            new LocalMachineRegistryPreferenceTarget(
                ConsumerFeaturesPolicyKeyPath,
                ConsumerFeaturesPolicyValueName,
                1)
        ];

    /// <summary>
    /// Takes metadata and store from the caller and accepts the store only if it describes exactly
    /// one target matching the HKLM consumer-features value. A store with zero, two or a different
    /// target throws ArgumentException naming store.
    /// </summary>
    internal static ITweak CreateWindowsConsumerFeaturesPolicyCore(
        TweakMetadata metadata,
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string>? unsupportedReasonProvider,
        Action<BackupArtifact>? validateLegacyBackup = null)
    {
        // Each of the three required arguments throws when null, including
        // unsupportedReasonProvider despite its nullable type.
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);

        // The expected identity is built from the same constants as
        // WindowsConsumerFeaturesPolicyTargets, with the hive given as "HKLM".
        var expectedTarget = MutationTarget.RegistryValue(
            "HKLM", ConsumerFeaturesPolicyKeyPath, ConsumerFeaturesPolicyValueName);
        // The targets come from the store itself, so the guard checks what the store will actually
        // touch rather than the array it was built from.
        IReadOnlyCollection<MutationTarget> actualTargets = store.DescribeTargets();
        // Count is tested first, and || short-circuits, so Single is only called when exactly one
        // target exists and cannot throw for empty or multi-target stores.
        if (actualTargets.Count != 1 ||
            actualTargets.Single().Identity != expectedTarget.Identity)
        {
            throw new ArgumentException(
                "Consumer experiences require their exact single device-policy target.",
                nameof(store));
        }

        // validateLegacyBackup is forwarded unchanged. The default null supplies no extra backup
        // check.
        return new LocalMachineRegistryPreferenceTweak(
            metadata, store,
            compliantMessage: "Microsoft consumer experiences are already disabled by the documented device policy.",
            applicableMessage: "Microsoft consumer experiences are allowed or the documented device policy is not configured.",
            appliedMessage: "Microsoft consumer experiences were disabled by the documented device policy.",
            unsupportedReasonProvider: unsupportedReasonProvider,
            validateLegacyBackup: validateLegacyBackup);
    }
    /// <summary>
    /// Disables the two documented legacy Remote Assistance policy switches.
    /// Restore keeps each value independently exact.
    /// </summary>
    internal static ITweak CreateDisableRemoteAssistance()
    {
        // Production Remote Assistance tweak over two Terminal Services policy DWORDs.
        return CreateDisableRemoteAssistanceCore(
            new LocalMachineRegistryPreferenceGroupStore(RemoteAssistanceTargets()),
            WindowsPrivacyFeaturePolicySupport.GetRemoteAssistanceUnavailableReason);
    }

    /// <summary>
    /// unsupportedReason is checked here; the helper checks the store delegates.
    /// </summary>
    internal static ITweak CreateDisableRemoteAssistanceForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason)
    {
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateDisableRemoteAssistanceCore(
            SelectedMachinePreferenceStoreForTesting(
                RemoteAssistanceTargets(), capture, writeValue, removeEmptyKey),
            unsupportedReason);
    }

    /// <summary>
    /// fAllowToGetHelp and fAllowUnsolicited, both with desired value 0 in the same key. Being one
    /// group, the tweak is applicable when either is not 0.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] RemoteAssistanceTargets() => new LocalMachineRegistryPreferenceTarget[]
    {
        new(@"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services",
            "fAllowToGetHelp", 0),
        new(@"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services",
            "fAllowUnsolicited", 0),
    };

    /// <summary>
    /// The evidence states that restore runs only while the live state still matches the applied
    /// state, so each of the two values is compared before it is put back.
    /// </summary>
    private static ITweak CreateDisableRemoteAssistanceCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string>? unsupportedReason)
    {
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = DisableRemoteAssistanceId,
                Name = "Disable Remote Assistance",
                Description = "Configures the documented Windows policies to block solicited"
                    + " and offered Remote Assistance on supported editions. Effective session"
                    + " state is not verified. Restoring the policy values does not recover"
                    + " ended sessions. Remote Desktop, Quick Assist, WinRM, firewall rules,"
                    + " services, and installed applications are not changed.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Microsoft maps Configure Solicited Remote Assistance to"
                    + " SOFTWARE\\Policies\\Microsoft\\Windows NT\\Terminal Services\\fAllowToGetHelp.",
                    "Microsoft maps Configure Offer Remote Assistance to"
                    + " SOFTWARE\\Policies\\Microsoft\\Windows NT\\Terminal Services\\fAllowUnsolicited.",
                    "MOLDS configures both documented policy DWORDs to 0; effective Windows"
                    + " Remote Assistance session state is not read by this action.",
                    "Remote Desktop, Quick Assist, WinRM, firewall rules, services, and"
                    + " application packages are separate surfaces and are not changed by this action.",
                    "MOLDS preserves the exact previous key existence, value existence, Registry"
                    + " type, and value for both policy DWORDs and restores only while the"
                    + " live state still matches the MOLDS-applied state.",
                ],
            },
            store,
            compliantMessage: "The solicited and offered Windows Remote Assistance policy values are already set to off; effective session state is not verified.",
            applicableMessage: "At least one Windows Remote Assistance policy value is not set to off.",
            appliedMessage: "The solicited and offered Windows Remote Assistance policy values were set to off; effective session state was not verified.",
            unsupportedReasonProvider: unsupportedReason);
    }

    /// <summary>
    /// Production external check for the Timeline tweak. It opens the System policy key under
    /// LocalMachine read-only on every call, so no value is cached between evaluations.
    /// </summary>
    private static bool IsActivityFeedDisabled()
    {
        using RegistryKey? policyKey = Microsoft.Win32.Registry.LocalMachine
            .OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\System", writable: false);
        // A missing key leaves policyKey null and a missing value returns the null default, so
        // both cases yield null here.
        object? value = policyKey?.GetValue(
            "EnableActivityFeed", defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);

        // Only a 32-bit int equal to 0, as returned for a DWORD, counts as disabled. A string "0",
        // a QWORD, 1 or null all return false.
        return value is int enabled && enabled == 0;
    }

    /// <summary>
    /// Bundles the six caller delegates for consent-deny tweaks. Its presence switches
    /// CreateCapabilityDeny to the delegate-backed store and makes ExternalDesired and
    /// UnsupportedReason override every other provider.
    /// </summary>
    private sealed record CapabilityDenyPorts(
        Func<CurrentUserRegistryStringPreferenceState> Capture,
        Action<string, string, RegistryValueSnapshot> WriteValue,
        Action<string> RemoveEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> ReadContext,
        Func<bool> ExternalDesired,
        Func<string> UnsupportedReason);
}
