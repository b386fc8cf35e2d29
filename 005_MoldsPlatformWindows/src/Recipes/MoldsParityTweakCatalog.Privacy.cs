/*
 * Builds privacy tweaks and the whole catalog list from registry-value recipes. Each tweak pairs
 * display metadata with one or more hive, key, value and data targets. The store-backed tweaks
 * also build a legacy bundle over the same targets, and old backups are checked through that
 * bundle's ReadLegacyBackup. The ForTesting entry points wrap injected capture, write,
 * remove-empty-key and context delegates in a store with the usual targets, then call the same
 * builders. FeedbackPrompts and UserActivityPolicies reject a store whose described targets differ
 * from their fixed scope, and CreateAll joins the category lists in a fixed order.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

internal static partial class MoldsParityTweakCatalog
{
    /// <summary>
    /// Builds the consumer-features tweak over a store driven by caller delegates instead of the
    /// real registry. The target list still comes from WindowsPrivacyPreferenceTweaks, so only the
    /// I/O is replaced, not the scope.
    /// </summary>
    internal static ITweak ConsumerFeaturesPolicyForTesting(
        System.Func<LocalMachineRegistryPreferenceState> capture,
        System.Action<string, string, RegistryValueSnapshot> writeValue,
        System.Action<string> removeEmptyKey,
        System.Func<string> unsupportedReason)
    {
        // All four delegates are checked here, before the store is built. A missing one therefore
        // fails at this call with an ArgumentNullException, not later during capture or apply.
        System.ArgumentNullException.ThrowIfNull(capture);
        System.ArgumentNullException.ThrowIfNull(writeValue);
        System.ArgumentNullException.ThrowIfNull(removeEmptyKey);
        System.ArgumentNullException.ThrowIfNull(unsupportedReason);

        // The store receives the shared consumer-features target list together with the injected
        // capture, write and remove-empty-key delegates.
        var store = new LocalMachineRegistryPreferenceGroupStore(
            Molds.Platform.Windows.Privacy.WindowsPrivacyPreferenceTweaks.WindowsConsumerFeaturesPolicyTargets(),
            capture,
            writeValue,
            removeEmptyKey);
        // The unsupportedReason delegate is passed straight through to the builder rather than to
        // the store.
        return CreateConsumerFeaturesPolicy(store, unsupportedReason);
    }

    /// <summary>
    /// Same shape as the consumer-features entry point, but the targets come from
    /// CloudOptimizedContentPolicyTargets in this class.
    /// </summary>
    internal static ITweak CloudOptimizedContentPolicyForTesting(
        System.Func<LocalMachineRegistryPreferenceState> capture,
        System.Action<string, string, RegistryValueSnapshot> writeValue,
        System.Action<string> removeEmptyKey,
        System.Func<string> unsupportedReason)
    {
        // Null delegates are rejected up front, matching the consumer-features entry point.
        System.ArgumentNullException.ThrowIfNull(capture);
        System.ArgumentNullException.ThrowIfNull(writeValue);
        System.ArgumentNullException.ThrowIfNull(removeEmptyKey);
        System.ArgumentNullException.ThrowIfNull(unsupportedReason);

        var store = new LocalMachineRegistryPreferenceGroupStore(
            CloudOptimizedContentPolicyTargets(),
            capture,
            writeValue,
            removeEmptyKey);
        return CreateCloudOptimizedContentPolicy(store, unsupportedReason);
    }

    /// <summary>
    /// Returns a one-element array targeting the CloudContent policy key with data 1. The legacy
    /// bundle in CreateCloudOptimizedContentPolicy names the same key, value and data, so a change
    /// here should be mirrored there.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] CloudOptimizedContentPolicyTargets() =>
        [
            new LocalMachineRegistryPreferenceTarget(
                @"SOFTWARE\Policies\Microsoft\Windows\CloudContent",
                CloudOptimizedContentPolicyValueName,
                1),
        ];

    /// <summary>
    /// Combines metadata, a legacy bundle and the given store through
    /// CreateWindowsConsumerFeaturesPolicyCore. The legacy bundle exists only so its
    /// ReadLegacyBackup can validate older backups.
    /// </summary>
    private static ITweak CreateConsumerFeaturesPolicy(
        LocalMachineRegistryPreferenceGroupStore store,
        System.Func<string> unsupportedReason)
    {
        // The same metadata instance goes to both the legacy bundle and the returned tweak, so
        // they share the id ConsumerFeaturesPolicyId.
        var metadata = M(
            ConsumerFeaturesPolicyId,
            "Disable Windows Consumer Features",
            "Configures the device policy to turn off Microsoft consumer experiences. Effective application and content behavior is not verified; previously installed apps and content are not removed or restored.");
        // A single target: the consumer-features value under the CloudContent policy key, set to
        // 1.
        var legacy = new MoldsRegistryBundleTweak(
            metadata,
            new[] { LM(@"SOFTWARE\Policies\Microsoft\Windows\CloudContent", ConsumerFeaturesPolicyValueName, 1) });
        return Molds.Platform.Windows.Privacy.WindowsPrivacyPreferenceTweaks.CreateWindowsConsumerFeaturesPolicyCore(
            metadata,
            store,
            unsupportedReason,
            backup => legacy.ReadLegacyBackup(backup));
    }

    /// <summary>
    /// Unlike the consumer-features builder, this one builds the
    /// LocalMachineRegistryPreferenceTweak directly and supplies its own status messages.
    /// </summary>
    private static ITweak CreateCloudOptimizedContentPolicy(
        LocalMachineRegistryPreferenceGroupStore store,
        System.Func<string> unsupportedReason)
    {
        var metadata = M(
            CloudOptimizedContentPolicyId,
            "Disable Cloud Content Optimization",
            "Configures the device policy to turn off cloud-optimized content. Effective content behavior is not verified; previously installed apps and content are not removed or restored.");
        // Must stay in step with CloudOptimizedContentPolicyTargets, because the legacy bundle
        // judges backups against this key, value and data.
        var legacy = new MoldsRegistryBundleTweak(
            metadata,
            new[] { LM(@"SOFTWARE\Policies\Microsoft\Windows\CloudContent", CloudOptimizedContentPolicyValueName, 1) });
        // The three strings are, in order, the messages for configured, not configured and
        // requested-but-unverified. The null argument is passed as is. The legacy check is passed
        // by name as validateLegacyBackup.
        return new Molds.Platform.Windows.Tweaks.LocalMachineRegistryPreferenceTweak(
            metadata,
            store,
            "The cloud-optimized-content policy is configured as disabled; effective content behavior is not verified.",
            "The cloud-optimized-content policy is not explicitly configured as disabled.",
            "The cloud-optimized-content policy was requested as disabled; verification is required.",
            null,
            unsupportedReason,
            validateLegacyBackup: backup => legacy.ReadLegacyBackup(backup));
    }

    /// <summary>
    /// The with expression copies the metadata and overrides only Decision, making it Core. The
    /// single current-user target writes 0 to Start_TrackProgs.
    /// </summary>
    internal static ITweak AppLaunchTracking() => new MoldsRegistryBundleTweak(
        M("molds.privacy.disable-app-launch-tracking", "Disable App Launch Tracking", "Sets the current-user app-launch tracking preference to off for Start and search personalization; effective behavior is not verified.") with { Decision = ProductDecision.Core },
        new[] { CU(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Start_TrackProgs", 0) });
    /// <summary>
    /// One current-user target writing 1 to HttpAcceptLanguageOptOut.
    /// </summary>
    internal static ITweak WebsiteLanguagePreference() => R("molds.privacy.disable-language-header", "Disable Language Header Tracking", "Sets the signed-in user's Windows preference to opt out of website language-list personalization; browser language settings remain separate.", new[]
    {
        CU(@"Control Panel\International\User Profile", "HttpAcceptLanguageOptOut", 1),
    });
    /// <summary>
    /// One current-user target writing 0 to HasAccepted under the OnlineSpeechPrivacy key.
    /// </summary>
    internal static ITweak OnlineSpeech() => new MoldsRegistryBundleTweak(
        MW("molds.privacy.disable-speech-data", "Disable Speech Data Collection", "Sets the user online speech recognition preference to off. Online dictation may become unavailable."),
        new[] { CU(@"Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy", "HasAccepted", 0) });
    /// <summary>
    /// Declared as MoldsRegistryBundleTweak rather than ITweak. One bundle mixes a current-user
    /// value, Enabled set to 0, with a local-machine policy value, DisabledByGroupPolicy set to 1.
    /// Classification is overridden to Privacy through a with expression.
    /// </summary>
    internal static MoldsRegistryBundleTweak AdvertisingIdentifier() =>
        new(
            M(
                "molds.privacy.disable-advertising-id",
                "Disable Advertising ID",
                "Sets the user preference and device policy to turn off Advertising ID; effective behavior depends on Windows.")
                with { Classification = TweakClassification.Privacy },
            new[]
            {
                CU(
                    @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo",
                    "Enabled",
                    0),
                LM(
                    @"SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo",
                    "DisabledByGroupPolicy",
                    1),
            });
    /// <summary>
    /// Evidence holds text entries stored on the metadata and changes no behavior. The four targets
    /// write AllowTelemetry as 0 under the machine policy key, the user policy key and the
    /// CurrentVersion policies key, plus MaxTelemetryAllowed as 1. CreatePrivacy wraps this bundle
    /// in ExactRegistryRecipeFactory with the DiagnosticData definition.
    /// </summary>
    internal static ITweak DiagnosticDataBundle() => new MoldsRegistryBundleTweak(
        M("molds.privacy.disable-telemetry", "Disable Telemetry", "Requests restrictive Windows diagnostic-data configuration. The effect depends on the Windows edition and other policies; effective data collection is not verified.") with
        {
            Classification = TweakClassification.Privacy,
            Decision = ProductDecision.Core,
            Evidence =
            [
                "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-system#allowtelemetry",
                "AllowTelemetry policy value 0 means Diagnostic data off only on supporting editions; on other editions it has Required-level meaning. Windows components and separately installed apps have different data controls.",
                "Computer and User Allow Diagnostic Data policies use the more restrictive setting. Stored requested values do not verify effective collection or upload behavior.",
                "https://learn.microsoft.com/troubleshoot/windows-server/installing-updates-features-roles/wubr-troubleshooting-device-config-using-script",
                "The normal CurrentVersion AllowTelemetry and MaxTelemetryAllowed configuration appears in Microsoft's diagnostic export. This does not qualify MaxTelemetryAllowed value 1 as an independent effective policy on every current Windows build.",
                "The historical four-value configuration is retained. Classification and disclosure do not qualify current mutation ownership or exact contextual recovery."
            ]
        },
        new[]
        {
            LM(
                @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                "AllowTelemetry",
                0),
            CU(
                @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                "AllowTelemetry",
                0),
            LM(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection",
                "AllowTelemetry",
                0),
            LM(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection",
                "MaxTelemetryAllowed",
                1),
        });
    /// <summary>
    /// Writes CEIPEnable as 0 in both the policy and the non-policy SQMClient keys. CreatePrivacy
    /// wraps the bundle with the Ceip definition.
    /// </summary>
    internal static ITweak CeipBundle() => R("molds.privacy.disable-ceip", "Disable Customer Experience Improvement Program", "Opts Windows out of the Customer Experience Improvement Program.", new[]
    {
        LM(@"SOFTWARE\Policies\Microsoft\SQMClient\Windows", "CEIPEnable", 0),
        LM(@"SOFTWARE\Microsoft\SQMClient\Windows", "CEIPEnable", 0),
    });
    /// <summary>
    /// Builds a store with exactly the Siuf target that FeedbackPrompts requires, so the scope
    /// check there passes. Only the capture, write, remove-empty-key and context delegates differ.
    /// </summary>
    internal static ITweak FeedbackPromptsForTesting(
        System.Func<CurrentUserRegistryPreferenceState> capture,
        System.Action<string, string, RegistryValueSnapshot> writeValue,
        System.Action<string> removeEmptyKey,
        System.Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        // Each delegate is checked before the store exists, so a null fails here with an
        // ArgumentNullException.
        System.ArgumentNullException.ThrowIfNull(capture);
        System.ArgumentNullException.ThrowIfNull(writeValue);
        System.ArgumentNullException.ThrowIfNull(removeEmptyKey);
        System.ArgumentNullException.ThrowIfNull(readContext);
        return FeedbackPrompts(new CurrentUserRegistryPreferenceGroupStore(
            [new CurrentUserRegistryPreferenceTarget(@"Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", 0)],
            capture,
            writeValue,
            removeEmptyKey,
            readContext));
    }
    /// <summary>
    /// Passing null uses a default current-user store over the single NumberOfSIUFInPeriod target
    /// with data 0. A caller-supplied store must describe exactly that one value, or an
    /// ArgumentException naming store is thrown.
    /// </summary>
    internal static ITweak FeedbackPrompts(CurrentUserRegistryPreferenceGroupStore? store = null)
    {
        // Classification and Decision are both overridden on the copied metadata.
        var metadata = M(
            "molds.privacy.disable-feedback-prompts",
            "Disable Feedback Prompts",
            "Sets the current-user feedback-frequency count to 0; effective prompting depends on Windows and related settings.")
            with
            {
                Classification = TweakClassification.Privacy,
                Decision = ProductDecision.Core,
            };
        // The default store is built without delegates, unlike the one FeedbackPromptsForTesting
        // builds.
        var selectedStore = store
            ?? new CurrentUserRegistryPreferenceGroupStore(
                [new CurrentUserRegistryPreferenceTarget(
                    @"Software\Microsoft\Siuf\Rules",
                    "NumberOfSIUFInPeriod",
                    0)]);
        // The check goes by the store's described targets, not its constructor arguments, so any
        // store implementation is held to the same scope.
        var selectedTargets = selectedStore.DescribeTargets();
        // Because the count test short-circuits, Single runs only when there is exactly one
        // target. Two targets, or zero, throw before Single could fail. The identity compared is
        // the HKCU, key and value triple built by MutationTarget.RegistryValue.
        if (selectedTargets.Count != 1
            || selectedTargets.Single().Identity
                != MutationTarget.RegistryValue(
                    "HKCU",
                    @"Software\Microsoft\Siuf\Rules",
                    "NumberOfSIUFInPeriod").Identity)
        {
            throw new System.ArgumentException(
                "The feedback preference requires its exact one-value scope.",
                nameof(store));
        }

        // This legacy bundle declares the same HKCU target as the store, so its backup reading
        // matches the current scope.
        var legacy = new MoldsRegistryBundleTweak(
            metadata,
            new[]
            {
                CU(
                    @"Software\Microsoft\Siuf\Rules",
                    "NumberOfSIUFInPeriod",
                    0),
            });
        // The legacy bundle supplies both the backup validator and the legacy original. The three
        // strings are the configured, available and requested-but-unverified messages.
        return new Molds.Platform.Windows.Tweaks.CurrentUserRegistryPreferenceTweak(
            metadata,
            selectedStore,
            "The selected feedback-frequency count is 0; effective prompting is not verified.",
            "The selected feedback-frequency preference is available; notifications and diagnostic data are separate.",
            "The selected feedback-frequency count was requested; verification is required.",
            validateLegacyBackup: backup => legacy.ReadLegacyBackup(backup),
            legacyOriginal: legacy.CurrentUserLegacyOriginal);
    }
    /// <summary>
    /// Builds the two-value activity-history policy as a registry bundle whose exact I/O goes
    /// through a preference store. Store, readContext and support must all be given or all be
    /// omitted.
    /// </summary>
    internal static ITweak UserActivityPolicies(
        LocalMachineRegistryPreferenceGroupStore? store = null,
        System.Func<string>? readContext = null,
        System.Func<TweakExecutionContext, string>? support = null)
    {
        // Throws unless the three arguments are all null or all set. For example, a store with a
        // null readContext gives false != true, which throws, while three nulls give false on both
        // sides and pass.
        if ((store is null) != (readContext is null) || (store is null) != (support is null))
        {
            throw new System.ArgumentException(
                "The synthetic activity pair must replace store, context and support together.");
        }

        // These two names drive the default store, the scope check and the legacy target list, so
        // the three stay in agreement.
        string[] names = ["PublishUserActivities", "UploadUserActivities"];
        // The default store has two HKLM targets under the Windows System policy key, each with
        // data 0.
        var selectedStore = store ?? new LocalMachineRegistryPreferenceGroupStore(
            names.Select(name => new LocalMachineRegistryPreferenceTarget(
                @"SOFTWARE\Policies\Microsoft\Windows\System", name, 0)).ToArray());
        // Requires exactly two described targets whose identities, compared as a case-insensitive
        // set, equal the two expected HKLM identities. A store that describes the same value twice
        // has a count of 2 but a set of 1, so it throws. So does a store with a third value.
        var selectedTargets = selectedStore.DescribeTargets();
        if (selectedTargets.Count != 2
            || !selectedTargets.Select(target => target.Identity)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase)
                .SetEquals(names.Select(name => MutationTarget.RegistryValue(
                    "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\System", name).Identity)))
        {
            throw new System.ArgumentException(
                "The activity policy pair requires its exact two-value scope.",
                nameof(store));
        }

        // Without an injected context, the native context reader of MoldsRegistryBundleTweak is
        // used.
        var readContextOrNative = readContext ?? MoldsRegistryBundleTweak.ReadNativeContext;
        // The default support delegate ignores the execution context and returns whatever
        // GetTimelineUnavailableReason reports.
        var supportOrEmpty = support ?? (_ => Molds.Platform.Windows.Privacy.WindowsActivityHistoryPolicySupport.GetTimelineUnavailableReason());
        // Capture converts the store's state with ToBundleState. Apply and restore convert
        // incoming snapshots with ToLocalMachineState before handing them to the store. The
        // discarded parameters are not used by this io.
        var io = new MoldsRegistryBundleIo(
            _ => ToBundleState(selectedStore.Capture()),
            readContextOrNative,
            (snapshots, _) => selectedStore.Apply(ToLocalMachineState(snapshots)),
            (snapshots, _, _) => selectedStore.Restore(ToLocalMachineState(snapshots)));
        // Reversibility is overridden to Simple alongside Decision. The io and exactStateContract
        // set to true are passed to the bundle. Its plain target list is built from the same two
        // names with data 0.
        return new MoldsRegistryBundleTweak(
            M("molds.privacy.disable-activity-history", "Disable User Activity History", "Configures the device policies that disallow publishing and uploading Windows User Activities; effective behavior depends on Windows and management policy.") with
            {
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                Evidence =
                [
                    "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#publishuseractivities",
                    "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#uploaduseractivities",
                    "Stored policy requests do not delete activity history or prove effective consumer behavior or performance benefit.",
                ],
            },
            names.Select(name => LM(@"SOFTWARE\Policies\Microsoft\Windows\System", name, 0)).ToArray(),
            unsupportedReasonProvider: supportOrEmpty,
            exactStateContract: true,
            exactIo: io);
    }
    /// <summary>
    /// Spreads twelve category lists into one read-only list. The final order is the order of the
    /// spreads here, and within each list the order of its entries.
    /// </summary>
    public static IReadOnlyList<ITweak> CreateAll() =>
    [
        .. CreateBasic(),
        .. CreatePrivacy(),
        .. CreatePower(),
        .. CreateNetwork(),
        .. CreateAdvanced(),
        .. CreateNvidia(),
        .. CreateRadeon(),
        .. CreateMitigations(),
        .. CreateServices(),
        .. CreateBios(),
        .. CreateCleanup(),
        .. CreateAppearance(),
    ];

    /// <summary>
    /// Mixes named factory calls with inline R entries. Several descriptions state that the control
    /// is read-only or that its effect is unverified.
    /// </summary>
    private static IReadOnlyList<ITweak> CreateBasic() =>
    [
        GameModeOff(),
        Hags(),
        DriverInstallationSettings(),
        AutomaticUpdatesPolicy(),
        MenuShowDelay(),
        R("molds.basic.fast-desktop-switching", "Fast Desktop Switching", "Stored desktop-switch timeout preference. Current Windows behavior and exact recovery are unverified; this control is read-only.", new[] { LM(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "DelayedDesktopSwitchTimeout", 0) }),
        AudioDucking(),
        R("molds.basic.disable-background-apps", "Disable Background Apps", "Stored user background-activity requests. Effective app activity and exact recovery are unverified; this control is read-only.", new[]
        {
            CU(@"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled", 1),
            CU(@"Software\Microsoft\Windows\CurrentVersion\Search", "BackgroundAppGlobalToggle", 0),
        }),
        WidgetsPolicy(),
        OneDriveSync(),
        R("molds.basic.disable-maintenance", "Disable Automatic Maintenance", "Requests automatic-maintenance suppression through a stored setting. Effective scheduling and performance benefits are unverified.", new[] { LM(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\Maintenance", "MaintenanceDisabled", 1) }),
        StoreAutoDownload(),
        R("molds.basic.disable-sleep-study", "Disable Sleep Study", "Requests Sleep Study suppression through a stored setting. The logger effect and performance benefit are unverified.", new[] { LM(@"SYSTEM\CurrentControlSet\Control\Power", "SleepStudyDisabled", 1) }),
    ];

    /// <summary>
    /// Some entries pair a definition from ExactRegistryRecipeDefinitions with a bundle through
    /// ExactRegistryRecipeFactory.Create, while the rest are added as they are.
    /// UserActivityPolicies is called with no arguments, so its default store, native context and
    /// default support are used.
    /// </summary>
    private static IReadOnlyList<ITweak> CreatePrivacy() =>
    [
        Molds.Platform.Windows.Tweaks.ExactRegistryRecipeFactory.Create(
            Molds.Core.Domain.ExactRegistryRecipeDefinitions.DiagnosticData, DiagnosticDataBundle()),
        Molds.Platform.Windows.Tweaks.ExactRegistryRecipeFactory.Create(
            Molds.Core.Domain.ExactRegistryRecipeDefinitions.Ceip, CeipBundle()),
        FeedbackPrompts(),
        AppLaunchTracking(),
        Molds.Platform.Windows.Tweaks.ExactRegistryRecipeFactory.Create(
            Molds.Core.Domain.ExactRegistryRecipeDefinitions.UserActivityHistory, UserActivityPolicies()),
        R("molds.privacy.disable-wer", "Disable Windows Error Reporting (system setting)", "Sets the machine error-reporting preference to disabled. Policy may override it; local crash dumps are separate.", new[] { LM(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting", "Disabled", 1) }),
        AdvertisingIdentifier(),
        WebsiteLanguagePreference(),
        TypingInsights(),
        OnlineSpeech(),
        InkCollection(),
        ContactHarvesting(),
        SearchBoxSuggestions(),
        DynamicSearchBox(),
        TailoredExperiences(),
        ConsumerFeaturesPolicy(),
        CloudOptimizedContentPolicy(),
        SettingsOnlineTips(),
        Molds.Platform.Windows.Tweaks.ExactRegistryRecipeFactory.Create(
            Molds.Core.Domain.ExactRegistryRecipeDefinitions.OnlineTips,
            R("molds.privacy.disable-online-tips", "Disable Online Tips", "Configures Settings tips and a separate health-icon request. This combined request is unavailable; supported scope and exact recovery are unqualified.", new[]
            {
                LM(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "AllowOnlineTips", 0),
                LM(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "HideSCAHealth", 1),
            })),
        Molds.Platform.Windows.Tweaks.ExactRegistryRecipeFactory.Create(
            Molds.Core.Domain.ExactRegistryRecipeDefinitions.MachineLocation,
            RSPrivacyConsent("molds.privacy.deny-location", "Deny Location Access", "Configures the machine location consent preference to Deny. Effective app access and supported systems are unverified.", new[]
            {
                LMString(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location", "Value", "Deny"),
            })),
        Molds.Platform.Windows.Tweaks.ExactRegistryRecipeFactory.Create(
            Molds.Core.Domain.ExactRegistryRecipeDefinitions.MachineAppDiagnostics,
            RSPrivacyConsent("molds.privacy.deny-app-diagnostics", "Deny App Diagnostics Access", "Configures the machine app-diagnostics consent preference to Deny. Effective access to other apps' information and supported systems are unverified.", new[]
            {
                LMString(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\appDiagnostics", "Value", "Deny"),
            })),
        Molds.Platform.Windows.Tweaks.ExactRegistryRecipeFactory.Create(
            Molds.Core.Domain.ExactRegistryRecipeDefinitions.MachineNotificationAccess,
            RSPrivacyConsent("molds.privacy.deny-notification-access", "Deny User Notifications Access", "Configures the machine notification-listener consent preference to Deny. Effective access is unverified; this is separate from notification banners.", new[]
            {
                LMString(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\userNotificationListener", "Value", "Deny"),
            })),
        Molds.Platform.Windows.Tweaks.ExactRegistryRecipeFactory.Create(
            Molds.Core.Domain.ExactRegistryRecipeDefinitions.RotatingLockScreen,
            R("molds.privacy.disable-rotating-lock", "Disable Rotating Lock Screen", "Stores two user preferences requesting less rotating lock-screen content. Visible Spotlight and overlay effects and exact recovery are unverified; this control is read-only.", new[]
            {
                CU(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "RotatingLockScreenEnabled", 0),
                CU(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "RotatingLockScreenOverlayEnabled", 0),
            })),
    ];
}
