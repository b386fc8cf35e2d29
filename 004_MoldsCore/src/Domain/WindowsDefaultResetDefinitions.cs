/*
 * Builds a static table that maps tweak ids to registry recipes restoring each tweak's default,
 * where that default belongs to Windows, a driver or an app, and pairs every recipe with a
 * sentence of evidence for it. One-line private builders create single registry values. Grouped
 * builders assemble shared sets, and R wraps them into recipes inside the All initializer. A value
 * either has no DWORD and no text, which the evidence strings describe as removing it, or carries
 * one payload to write. Ids and Find read All once it is built, two id checks mark tweaks already
 * at their default, and IsResetBackup recognises backups tagged with Operation.
 */
namespace Molds.Core.Domain;

/// <summary>
/// Everything this class exposes comes from static initializers that run once, in textual order.
/// Constants need no initialization, but AppConsentCapabilities must stay above All and All must
/// stay above Ids, because each of those initializers reads the field before it. With the order
/// swapped they would read null while the type initializes and fail.
/// </summary>
public static class WindowsDefaultResetDefinitions
{
    /// <summary>
    /// Tag that IsResetBackup expects under a backup's "operation" metadata entry. The comparison
    /// is ordinal and case-sensitive, so a stored "Windows-Default-Reset" does not match. Changing
    /// this text also stops backups that carry the earlier text from being recognised.
    /// </summary>
    public const string Operation = "windows-default-reset";
    public const string Scope = "ExactRegistryRecipe";

    /// <summary>
    /// Row subtitle for a tweak that is already on although the app did not apply it; the middle
    /// dot separates the state from the instruction. The next two subtitles share the same first
    /// half and differ only in what turning the row off restores.
    /// </summary>
    public const string ResetSubtitle = "Already on outside MOLDS · toggle off to reset to Windows default";
    /// <summary>
    /// Wording for the ids IsAppSwitchReset accepts, whose recipes write the switch value 1 instead
    /// of deleting values, so "turn the switch back on" describes the recipe rather than a Windows
    /// default.
    /// </summary>
    public const string AppSwitchResetSubtitle = "Already on outside MOLDS · toggle off to turn the NVIDIA switch back on";
    /// <summary>
    /// Wording for tweaks whose default belongs to a driver; IsDriverDefaultState recognises two
    /// such ids by name, and DriverDefaultStateSubtitle is the already-default counterpart of this
    /// text.
    /// </summary>
    public const string DriverResetSubtitle = "Already on outside MOLDS · toggle off to reset to the driver default";
    /// <summary>
    /// Evidence for recipes made only of deletions; every recipe that cites this constant alone
    /// lists only values without a payload. The app-privacy bundle joins it after ConsentDefault
    /// with one space. Several inline evidence strings in All begin with this same sentence and
    /// then add one of their own, such as the CEIP and telemetry recipes. They are literal copies,
    /// so editing this constant leaves those copies unchanged.
    /// </summary>
    private const string MoldsOff = "Reference audit 2026.714.3.0: the verified OFF removes these values, which returns Windows to its built-in default.";
    /// <summary>
    /// Evidence for policy resets, each of which deletes the policy value instead of writing one.
    /// It is also the evidence for every converted edition-scoped and browser recipe, and the
    /// fallback for converted AppSuiteExpansion recipes. For those, only the first value's KeyPath
    /// is compared, with case-sensitive ==, against the per-app GPU preference key and the
    /// PerfOptions key. Any other path, or a differently cased spelling of those two, gets this
    /// text, and a recipe with no values would throw on Values[0]. The ads-suggestions evidence
    /// repeats this sentence literally.
    /// </summary>
    private const string PolicyNotConfigured = "Policy values: removing them returns each policy to Not configured, the Windows default.";
    /// <summary>
    /// Evidence for the per-user consent resets that write the text "Allow" through ConsentAllow.
    /// The app-privacy bundle joins it to MoldsOff with a single space, since that recipe both
    /// writes Allow values and deletes others. The device-wide consent recipes under the machine
    /// hive carry their own inline sentence instead.
    /// </summary>
    private const string ConsentDefault = "Windows privacy settings: \"Allow\" is the value Windows writes when access is turned back on in Settings (the default for a new profile).";
    /// <summary>
    /// Evidence for the two ids IsAppSwitchReset accepts. Both recipes write DWORD 1 under the
    /// current user instead of deleting, and the text records that the vendor documents no default
    /// and that 1 is the stored value while the switch is on.
    /// </summary>
    private const string NvidiaAppSwitchOn = "Owner directive 12820: the NVIDIA software stores 1 when this switch is on (NVIDIA App new-driver notifications, NVIDIA Control Panel GPU activity icon); NVIDIA does not document a default, so turning the row off stores 1 after saving the current value, and Restore puts the saved value back.";
    /// <summary>
    /// Evidence for resets that write DWORD 1 under Cdm: content suggestions, promoted content and
    /// the rotating lock screen. The ads-suggestions recipe repeats this sentence and the
    /// PolicyNotConfigured sentence inline rather than joining the constants, so its evidence does
    /// not follow edits made here.
    /// </summary>
    private const string ContentDeliveryDefault = "Windows creates these ContentDeliveryManager preferences with 1 on a new profile; Settings writes 1 when suggestions are turned back on.";
    /// <summary>
    /// Evidence for the two startup-task recipes. Each writes the per-user DWORD State 2 under its
    /// package's SystemAppData startup key, and by this text 2 is the enabled state, so the reset
    /// puts start at sign-in back on.
    /// </summary>
    private const string IntelStartupTaskOn = "App default: the package declares its startup task enabled (State 2, StartupTaskState.Enabled), so the app starts at sign-in.";
    /// <summary>
    /// Subtitle stating that the on state is already the Windows default, the case DefaultStateIds
    /// lists ids for.
    /// </summary>
    public const string DefaultStateSubtitle = "On · this is already the Windows default";
    /// <summary>
    /// Driver form of DefaultStateSubtitle; IsDriverDefaultState recognises the two ids whose
    /// default belongs to a driver.
    /// </summary>
    public const string DriverDefaultStateSubtitle = "On · this is already the driver default";

    /// <summary>
    /// Pattern match against two literal ids. Unlike Find, DefaultStateIds and
    /// IsDriverDefaultState, it is case-sensitive, so an id that differs only in letter case
    /// returns false. A null id also returns false, because a constant pattern never matches null.
    /// Both ids have recipes in All that write 1 and cite the app-switch evidence, so adding a
    /// third switch means updating this pattern as well as the list.
    /// </summary>
    public static bool IsAppSwitchReset(string id) => id is "nvidia.app.disable-driver-update-notifications"
        or "nvidia.disable-gpu-activity-tray-icon";

    /// <summary>
    /// Key paths here carry no hive; the helper chosen for each value supplies it. Consent is only
    /// a parent key: ConsentAllow appends a backslash and a capability name. The device-wide
    /// consent recipes spell out the same path under the machine hive with LmText rather than use
    /// this constant.
    /// </summary>
    private const string Consent = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";
    /// <summary>
    /// Parent key of the per-user content-delivery preferences. Every value written under it in
    /// this class is DWORD 1, whether from SuggestionPreferences, from PromotedContentPreferences
    /// or from the rotating-lock recipe.
    /// </summary>
    private const string Cdm = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    /// <summary>
    /// Shared per-user Explorer key. Some recipes delete values here (LaunchTo, TaskbarFlashing,
    /// DisallowShaking) and others write stored defaults (HideFileExt 1, Hidden 2, Start_TrackDocs
    /// 1). LaunchTo and Start_TrackProgs each appear in two recipes, so two ids reset the same
    /// value.
    /// </summary>
    private const string ExplorerAdvanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// Machine policy key, used here only for deletions. Windows registry key names ignore case, so
    /// the "SOFTWARE" and "Software" spellings in All reach the same keys. PublishUserActivities,
    /// UploadUserActivities and EnableActivityFeed each appear in two recipes.
    /// </summary>
    private const string PolicySystem = @"SOFTWARE\Policies\Microsoft\Windows\System";
    /// <summary>
    /// Used directly for two deletions. The TrainedDataStore child key is written out in full
    /// wherever HarvestContacts is removed, so changing this constant does not move those entries.
    /// </summary>
    private const string InputPersonalization = @"Software\Microsoft\InputPersonalization";
    /// <summary>
    /// Twelve capability names in the same order as the twelve single-capability deny recipes at
    /// the top of All; appointments backs the calendar recipe and chat the messaging one. The
    /// app-privacy bundle resets all of them through ConsentAllow. A new single-capability recipe
    /// is therefore covered by the bundle only if its name is added here too. As a static readonly
    /// field it must stay above All, or All would read null while initializing.
    /// </summary>
    private static readonly string[] AppConsentCapabilities =
    [
        "location",
        "userAccountInformation",
        "contacts",
        "appointments",
        "phoneCallHistory",
        "phoneCall",
        "email",
        "chat",
        "userDataTasks",
        "radios",
        "appDiagnostics",
        "voiceActivation"
    ];

    /// <summary>
    /// Local-machine value with neither a DWORD nor text. The evidence strings treat this shape as
    /// removing the value, which is how each policy reset here returns to Not configured.
    /// </summary>
    private static RecipeRegistryValue LmAbsent(string key, string name) => new(RecipeRegistryHive.LocalMachine, key, name);
    /// <summary>
    /// Per-user counterpart of LmAbsent. Key paths are taken as given, so a path under
    /// SOFTWARE\Policies, as in the tailored-experiences, telemetry and notification-center
    /// recipes, is addressed in the current user's hive. Some of those recipes also delete the same
    /// path under the machine hive.
    /// </summary>
    private static RecipeRegistryValue CuAbsent(string key, string name) => new(RecipeRegistryHive.CurrentUser, key, name);
    /// <summary>
    /// Machine-wide DWORD write. Dword is an int, so a DWORD above int.MaxValue goes through an
    /// unchecked cast that keeps its bits. For example, 0x80000002u is 2147483650, which wraps to
    /// -2147483646 while keeping the bit pattern 0x80000002. Other values are written in decimal,
    /// e.g. SvcHostSplitThresholdInKB 3670016, which is 0x380000, or 3.5 × 1024 × 1024 KB.
    /// </summary>
    private static RecipeRegistryValue Lm(string key, string name, int dword) => new(RecipeRegistryHive.LocalMachine, key, name, Dword: dword);
    /// <summary>
    /// Per-user DWORD write for defaults that are stored rather than expressed by absence, e.g.
    /// Hidden 2 or HideFileExt 1, per their evidence text. Writing 0 here, as for
    /// GameDVR_FSEBehaviorMode, stores a real value and is not a deletion.
    /// </summary>
    private static RecipeRegistryValue Cu(string key, string name, int dword) => new(RecipeRegistryHive.CurrentUser, key, name, Dword: dword);
    /// <summary>
    /// Per-user string write. Settings kept as strings stay strings: MenuShowDelay "400",
    /// KeyboardDelay "1" and KeyboardSpeed "31" are text, and moving them to Cu would store a
    /// DWORD, a different registry type.
    /// </summary>
    private static RecipeRegistryValue CuText(string key, string name, string text) => new(RecipeRegistryHive.CurrentUser, key, name, Text: text);
    /// <summary>
    /// Machine-wide string write, used for the device-wide consent "Allow" values, the MMCSS
    /// "Scheduling Category" names "Medium" and "High", and WaitToKillServiceTimeout "5000".
    /// </summary>
    private static RecipeRegistryValue LmText(string key, string name, string text) => new(RecipeRegistryHive.LocalMachine, key, name, Text: text);
    /// <summary>
    /// Wraps values into a recipe. Its argument order differs from the constructor's, which takes
    /// the values before the evidence. The params array accepts one value, several values, or a
    /// single array from a builder or collection expression, which is passed as the array itself.
    /// Nothing here rejects an empty value list or blank evidence.
    /// </summary>
    private static WindowsDefaultResetRecipe R(string id, string evidence, params RecipeRegistryValue[] defaults) => new(id, defaults, evidence);

    /// <summary>
    /// Turns capability names into per-user text values. For example, "location" becomes key
    /// Consent + "\location", value name "Value" and text "Allow". The output keeps the input
    /// order, one value per name. An empty argument list yields an empty array, and repeated names
    /// yield repeated values. The single-capability recipes pass one name each, and the bundle
    /// passes all twelve.
    /// </summary>
    private static RecipeRegistryValue[] ConsentAllow(params string[] capabilities) =>
        capabilities.Select(capability => CuText(Consent + "\\" + capability, "Value", "Allow")).ToArray();

    /// <summary>
    /// Four per-user DWORD 1 values under Cdm. Each call builds a new array, so the
    /// content-suggestions recipe and the ads bundle each receive their own copy. None of these
    /// names occurs in PromotedContentPreferences, so the ads bundle gets no duplicate value from
    /// the two builders.
    /// </summary>
    private static RecipeRegistryValue[] SuggestionPreferences() =>
    [
        Cu(Cdm, "SoftLandingEnabled", 1),
        Cu(Cdm, "SubscribedContent-338389Enabled", 1),
        Cu(Cdm, "SubscribedContent-338393Enabled", 1),
        Cu(Cdm, "SystemPaneSuggestionsEnabled", 1)
    ];

    /// <summary>
    /// Twelve entries: eleven per-user DWORD 1 values under Cdm, plus the deletion of
    /// ScoobeSystemSettingEnabled under a different key. Both the promoted-content recipe and the
    /// ads bundle splice this in, so a name added here changes both resets. The ads bundle totals 4
    /// + 12 + 1 = 17 values.
    /// </summary>
    private static RecipeRegistryValue[] PromotedContentPreferences() =>
    [
        Cu(Cdm, "ContentDeliveryAllowed", 1),
        Cu(Cdm, "OemPreInstalledAppsEnabled", 1),
        Cu(Cdm, "PreInstalledAppsEnabled", 1),
        Cu(Cdm, "PreInstalledAppsEverEnabled", 1),
        Cu(Cdm, "SilentInstalledAppsEnabled", 1),
        Cu(Cdm, "SubscribedContent-310093Enabled", 1),
        Cu(Cdm, "SubscribedContent-338387Enabled", 1),
        Cu(Cdm, "SubscribedContent-338388Enabled", 1),
        Cu(Cdm, "SubscribedContent-353694Enabled", 1),
        Cu(Cdm, "SubscribedContent-353696Enabled", 1),
        Cu(Cdm, "SubscribedContent-353698Enabled", 1),
        CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\UserProfileEngagement", "ScoobeSystemSettingEnabled")
    ];

    /// <summary>
    /// Three per-user deletions for inking and typing, reused by the inking recipe and the
    /// app-privacy bundle. The separate ink-collection and contact-harvesting recipes list
    /// overlapping values literally, so they do not follow edits to this builder.
    /// </summary>
    private static RecipeRegistryValue[] InputPersonalizationDefaults() =>
    [
        CuAbsent(InputPersonalization, "RestrictImplicitInkCollection"),
        CuAbsent(InputPersonalization, "RestrictImplicitTextCollection"),
        CuAbsent(@"Software\Microsoft\InputPersonalization\TrainedDataStore", "HarvestContacts")
    ];

    /// <summary>
    /// Turns three lists of policy value names into machine-wide deletions, one list per browser
    /// policy key. It then flattens them in list order: 12 + 5 + 9 gives 26 values. A name in two
    /// lists, such as SafeBrowsingExtendedReportingEnabled, yields two values because the keys
    /// differ. Select is lazy, but ToArray runs it once per call, so the recipe receives a finished
    /// array.
    /// </summary>
    private static RecipeRegistryValue[] BrowserPrivacyPolicies() =>
        new[]
        {
            new[]
            {
                "AlternateErrorPagesEnabled", "ConfigureDoNotTrack", "DefaultBrowserSettingsCampaignEnabled",
                "DiagnosticData", "EdgeCollectionsEnabled", "EdgeShoppingAssistantEnabled",
                "MicrosoftEdgeInsiderPromotionEnabled", "PersonalizationReportingEnabled",
                "ShowMicrosoftRewards", "ShowRecommendationsEnabled", "UrlDiagnosticDataEnabled",
                "UserFeedbackAllowed"
            }.Select(name => LmAbsent(@"SOFTWARE\Policies\Microsoft\Edge", name)),
            new[]
            {
                "BraveP3AEnabled", "BraveStatsPingEnabled", "MetricsReportingEnabled",
                "UrlKeyedAnonymizedDataCollectionEnabled", "SafeBrowsingExtendedReportingEnabled"
            }.Select(name => LmAbsent(@"SOFTWARE\Policies\BraveSoftware\Brave", name)),
            new[]
            {
                "DefaultGeolocationSetting", "DefaultSensorsSetting", "DefaultSerialGuardSetting",
                "DefaultWebBluetoothGuardSetting", "DefaultWebUsbGuardSetting",
                "SafeBrowsingExtendedReportingEnabled", "SpellCheckServiceEnabled",
                "UrlKeyedAnonymizedDataCollectionEnabled", "UserFeedbackAllowed"
            }.Select(name => LmAbsent(@"SOFTWARE\Policies\Google\Chrome", name))
        }.SelectMany(values => values).ToArray();

    /// <summary>
    /// Entry order here is the order Ids reports. Literal entries are R(id, evidence, values), and
    /// the values mix three shapes: no payload, a DWORD via Lm or Cu, or text via LmText or CuText.
    /// The same value may belong to several recipes; for example, three ids each write
    /// Win32PrioritySeparation 2. The final blocks copy recipes from
    /// ExactRegistryRecipeDefinitions. A with-expression clears Dword and Text on every value while
    /// keeping its other members, so each copied value loses its payload. After that, R adds
    /// separately built entries keyed by those definitions' mitigation ids.
    /// </summary>
    public static IReadOnlyList<WindowsDefaultResetRecipe> All { get; } =
    [
        R("privacy.deny-app-location", ConsentDefault, ConsentAllow("location")),
        R("privacy.deny-app-account-info", ConsentDefault, ConsentAllow("userAccountInformation")),
        R("privacy.deny-app-contacts", ConsentDefault, ConsentAllow("contacts")),
        R("privacy.deny-app-calendar", ConsentDefault, ConsentAllow("appointments")),
        R("privacy.deny-app-call-history", ConsentDefault, ConsentAllow("phoneCallHistory")),
        R("privacy.deny-app-phone-calls", ConsentDefault, ConsentAllow("phoneCall")),
        R("privacy.deny-app-email", ConsentDefault, ConsentAllow("email")),
        R("privacy.deny-app-messaging", ConsentDefault, ConsentAllow("chat")),
        R("privacy.deny-app-tasks", ConsentDefault, ConsentAllow("userDataTasks")),
        R("privacy.deny-app-radio-control", ConsentDefault, ConsentAllow("radios")),
        R("privacy.deny-app-diagnostics", ConsentDefault, ConsentAllow("appDiagnostics")),
        R("privacy.deny-app-voice-activation", ConsentDefault, ConsentAllow("voiceActivation")),
        R("privacy.disable-online-speech", MoldsOff,
            CuAbsent(@"Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy", "HasAccepted")),
        R("privacy.disable-inking-typing-personalization", MoldsOff, InputPersonalizationDefaults()),
        R("privacy.disable-advertising-id", MoldsOff,
            CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled")),
        R("privacy.disable-input-tip-collection", "Windows creates this preference only when the user changes it; absent is the Windows default.",
            CuAbsent(@"Software\Microsoft\Input\TIPC", "Enabled")),
        R("privacy.disable-personalization-privacy-acceptance", MoldsOff,
            CuAbsent(@"Software\Microsoft\Personalization\Settings", "AcceptedPrivacyPolicy")),
        R("privacy.disable-app-launch-tracking", MoldsOff,
            CuAbsent(ExplorerAdvanced, "Start_TrackProgs")),
        R("privacy.disable-website-language-personalization", MoldsOff,
            CuAbsent(@"Control Panel\International\User Profile", "HttpAcceptLanguageOptOut")),
        R("privacy.disable-tailored-experiences", MoldsOff,
            CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\Privacy",
                "TailoredExperiencesWithDiagnosticDataEnabled")),
        R("privacy.maximum-app-privacy", ConsentDefault + " " + MoldsOff,
            [.. ConsentAllow(AppConsentCapabilities), CuAbsent(@"Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy", "HasAccepted"),
                .. InputPersonalizationDefaults(),
                CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled"),
                CuAbsent(@"Software\Microsoft\Input\TIPC", "Enabled"),
                CuAbsent(@"Software\Microsoft\Personalization\Settings",
                    "AcceptedPrivacyPolicy"),
                CuAbsent(ExplorerAdvanced, "Start_TrackProgs"),
                CuAbsent(@"Control Panel\International\User Profile",
                    "HttpAcceptLanguageOptOut")]),
        R("privacy.disable-activity-feed", PolicyNotConfigured,
            LmAbsent(PolicySystem, "EnableActivityFeed")),
        R("privacy.disable-timeline-sync", PolicyNotConfigured,
            LmAbsent(PolicySystem, "PublishUserActivities"),
            LmAbsent(PolicySystem, "UploadUserActivities"),
            LmAbsent(PolicySystem, "EnableActivityFeed")),
        R("privacy.disable-windows-ceip",
            "Reference audit 2026.714.3.0: the verified OFF removes these values, which returns Windows to its built-in default. The CEIP policy is removed (Not configured).",
            LmAbsent(@"SOFTWARE\Microsoft\SQMClient\Windows", "CEIPEnable"),
            LmAbsent(@"SOFTWARE\Policies\Microsoft\SQMClient\Windows", "CEIPEnable")),
        R("privacy.restrict-diagnostic-data", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry")),
        R("privacy.disable-windows-error-reporting", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting", "Disabled"),
            LmAbsent(@"SOFTWARE\Policies\Microsoft\PCHealth\ErrorReporting", "DoReport")),
        R("privacy.disable-feedback-hub", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "DoNotShowFeedbackNotifications")),
        R("privacy.disable-windows-consumer-features", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\CloudContent",
                "DisableWindowsConsumerFeatures")),
        R("privacy.disable-device-location", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors", "DisableLocation")),
        R("privacy.disable-remote-assistance", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services", "fAllowToGetHelp"),
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services", "fAllowUnsolicited")),
        R("privacy.disable-find-my-device-policy", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\FindMyDevice", "AllowFindMyDevice")),
        R("privacy.disable-cross-device-experiences", PolicyNotConfigured,
            LmAbsent(PolicySystem, "AllowCrossDeviceClipboard"),
            LmAbsent(PolicySystem, "EnableCdp"),
            LmAbsent(PolicySystem, "EnableMmx")),
        R("privacy.disable-clipboard-history", PolicyNotConfigured,
            LmAbsent(PolicySystem, "AllowClipboardHistory")),
        R("privacy.advanced-telemetry.device-name", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                "AllowDeviceNameInDiagnosticData")),
        R("privacy.advanced-telemetry.diagnostic-limits", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                "LimitDiagnosticLogCollection"),
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "LimitDumpCollection")),
        R("privacy.disable-settings-online-tips", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "AllowOnlineTips")),
        R("privacy.disable-promoted-content-suggestions", ContentDeliveryDefault,
            PromotedContentPreferences()),
        R("privacy.disable-windows-ads-suggestions", "Windows creates these ContentDeliveryManager preferences with 1 on a new profile; Settings writes 1 when suggestions are turned back on. Policy values: removing them returns each policy to Not configured, the Windows default.",
            [.. SuggestionPreferences(), .. PromotedContentPreferences(),
                LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\CloudContent",
                    "DisableWindowsConsumerFeatures")]),
        R("privacy.browser-privacy", PolicyNotConfigured, BrowserPrivacyPolicies()),
        R("molds.privacy.disable-recall-snapshots", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis")),
        R("molds.privacy.disable-linguistic-data", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\TextInput",
                "AllowLinguisticDataCollection")),
        R("molds.privacy.disable-cloud-notifications", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\PushNotifications",
                "NoCloudApplicationNotification")),
        R("molds.privacy.disable-feedback-prompts", MoldsOff,
            CuAbsent(@"Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod")),
        R("molds.privacy.disable-app-launch-tracking", MoldsOff,
            CuAbsent(ExplorerAdvanced, "Start_TrackProgs")),
        R("molds.privacy.disable-activity-history", MoldsOff,
            LmAbsent(PolicySystem, "PublishUserActivities"),
            LmAbsent(PolicySystem, "UploadUserActivities")),
        R("molds.privacy.disable-wer", MoldsOff,
            LmAbsent(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting", "Disabled")),
        R("molds.privacy.disable-advertising-id", MoldsOff,
            CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled"),
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo",
                "DisabledByGroupPolicy")),
        R("molds.privacy.disable-language-header", MoldsOff,
            CuAbsent(@"Control Panel\International\User Profile", "HttpAcceptLanguageOptOut")),
        R("molds.privacy.disable-typing-insights", MoldsOff,
            CuAbsent(@"Software\Microsoft\Input\Settings", "InsightsEnabled")),
        R("molds.privacy.disable-speech-data", MoldsOff,
            CuAbsent(@"Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy", "HasAccepted")),
        R("molds.privacy.disable-ink-collection", MoldsOff,
            CuAbsent(InputPersonalization, "RestrictImplicitInkCollection"),
            CuAbsent(InputPersonalization, "RestrictImplicitTextCollection"),
            CuAbsent(@"Software\Microsoft\Personalization\Settings", "AcceptedPrivacyPolicy")),
        R("molds.privacy.disable-contact-harvesting", MoldsOff,
            CuAbsent(@"Software\Microsoft\InputPersonalization\TrainedDataStore", "HarvestContacts")),
        R("molds.privacy.disable-tailored", MoldsOff,
            CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\Privacy",
                "TailoredExperiencesWithDiagnosticDataEnabled"),
            CuAbsent(@"SOFTWARE\Policies\Microsoft\Windows\CloudContent",
                "DisableTailoredExperiencesWithDiagnosticData")),
        R("molds.privacy.disable-telemetry", "Reference audit 2026.714.3.0: the verified OFF removes these values, which returns Windows to its built-in default. The CurrentVersion AllowTelemetry value is the Settings diagnostic-data choice and is reset to Required (1).",
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry"),
            CuAbsent(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry"),
            Lm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection",
                "AllowTelemetry", 1),
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection",
                "MaxTelemetryAllowed")),
        R("molds.privacy.disable-ceip", MoldsOff,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\SQMClient\Windows", "CEIPEnable"),
            LmAbsent(@"SOFTWARE\Microsoft\SQMClient\Windows", "CEIPEnable")),
        R("molds.privacy.disable-online-tips", MoldsOff,
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "AllowOnlineTips"),
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "HideSCAHealth")),
        R("molds.privacy.deny-location", "Windows privacy settings: \"Allow\" is the device-wide location value Windows writes when location is turned back on.",
            LmText(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location", "Value", "Allow")),
        R("molds.privacy.deny-app-diagnostics", "Windows privacy settings: \"Allow\" is the device-wide value Windows writes when app diagnostics access is turned back on.",
            LmText(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\appDiagnostics", "Value", "Allow")),
        R("molds.privacy.deny-notification-access", "Windows privacy settings: \"Allow\" is the device-wide value Windows writes when notification access is turned back on.",
            LmText(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\userNotificationListener", "Value", "Allow")),
        R("molds.privacy.disable-rotating-lock", ContentDeliveryDefault,
            Cu(Cdm, "RotatingLockScreenEnabled", 1),
            Cu(Cdm, "RotatingLockScreenOverlayEnabled", 1)),
        R("molds.privacy.disable-search-suggestions", PolicyNotConfigured,
            CuAbsent(@"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions")),
        R("molds.privacy.disable-dynamic-search", MoldsOff,
            CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\SearchSettings", "IsDynamicSearchBoxEnabled")),
        R("molds.privacy.disable-consumer-features", PolicyNotConfigured,
            LmAbsent(@"Software\Policies\Microsoft\Windows\CloudContent",
                "DisableWindowsConsumerFeatures")),
        R("molds.privacy.disable-cloud-content", PolicyNotConfigured,
            LmAbsent(@"Software\Policies\Microsoft\Windows\CloudContent",
                "DisableCloudOptimizedContent")),
        R("background.disable-content-suggestions", ContentDeliveryDefault, SuggestionPreferences()),
        R("background.disable-toast-notifications", "Windows creates ToastEnabled with 1 on a new profile; Settings writes 1 when notifications are turned back on. The current-user Turn off toast notifications policy is removed (Not configured).",
            Cu(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled", 1),
            CuAbsent(@"Software\Policies\Microsoft\Windows\CurrentVersion\PushNotifications",
                "NoToastApplicationNotification")),
        R("background.disable-automatic-storage-sense", "Absent lets Windows apply its own Storage Sense default for this device.",
            CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy", "01")),
        R("ui.disable-transparency-effects", "Windows default: transparency effects on (EnableTransparency 1).",
            Cu(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 1)),
        R("qol.show-file-extensions", "Windows default: file name extensions hidden (HideFileExt 1).",
            Cu(ExplorerAdvanced, "HideFileExt", 1)),
        R("qol.show-hidden-files", "Windows default: hidden items not shown (Hidden 2).",
            Cu(ExplorerAdvanced, "Hidden", 2)),
        R("qol.open-explorer-to-this-pc", "Windows writes LaunchTo only when the start folder is changed; absent opens the default Home view.",
            CuAbsent(ExplorerAdvanced, "LaunchTo")),
        R("qol.hide-task-view-button", "Windows default: Task View button shown (ShowTaskViewButton 1).",
            Cu(ExplorerAdvanced, "ShowTaskViewButton", 1)),
        R("qol.disable-start-recommendations", "Windows default: Start recommendations shown (Start_IrisRecommendations 1).",
            Cu(ExplorerAdvanced, "Start_IrisRecommendations", 1)),
        R("qol.enable-taskbar-end-task", "Windows default: End task is not on the taskbar menu (value absent).",
            CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\TaskbarDeveloperSettings", "TaskbarEndTask")),
        R("qol.full-wallpaper-quality", "Windows default: JPEG wallpaper import quality is chosen by Windows (value absent).",
            CuAbsent(@"Control Panel\Desktop", "JPEGImportQuality")),
        R("qol.enable-long-paths", "Windows default: Win32 long paths off (LongPathsEnabled 0).",
            Lm(@"SYSTEM\CurrentControlSet\Control\FileSystem", "LongPathsEnabled", 0)),
        R("qol.hide-recent-files-jump-lists", "Windows default: recent items tracked (Start_TrackDocs 1).",
            Cu(ExplorerAdvanced, "Start_TrackDocs", 1)),
        R("qol.disable-taskbar-app-flashing", "Windows default: taskbar apps can flash (value absent).",
            CuAbsent(ExplorerAdvanced, "TaskbarFlashing")),
        R("qol.disable-taskbar-app-badges", "Windows default: taskbar badges shown (value absent).",
            CuAbsent(ExplorerAdvanced, "TaskbarBadges")),
        R("qol.show-file-transfer-details", "Windows default: compact file transfer dialog (value absent).",
            CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\Explorer\OperationStatusManager", "EnthusiastMode")),
        R("molds.appearance.dark-mode", "Windows 11 default: light app and system theme (1).",
            Cu(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", 1),
            Cu(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme", 1)),
        R("molds.appearance.disable-notification-center", PolicyNotConfigured,
            CuAbsent(@"SOFTWARE\Policies\Microsoft\Windows\Explorer", "DisableNotificationCenter"),
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\Explorer", "DisableNotificationCenter")),
        R("molds.appearance.hide-network", "Windows default: Network is pinned to the navigation pane (value absent).",
            CuAbsent(@"Software\Classes\CLSID\{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}",
                "System.IsPinnedToNameSpaceTree")),
        R("molds.appearance.hide-gallery", "Windows default: Gallery is shown (value absent).",
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{E88865EA-0E1C-4E20-9AA6-EDCD0212C87C}",
                "HiddenByDefault")),
        R("molds.appearance.hide-home", "Windows default: Home is shown and File Explorer opens to it (both values absent).",
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{F874310E-B6B7-47DC-BC84-B9E6B38F5903}",
                "HiddenByDefault"),
            CuAbsent(ExplorerAdvanced, "LaunchTo")),
        R("molds.appearance.hide-quick-access", "Windows default: Pin to Quick Access is shown (values absent).",
            CuAbsent(@"Software\Classes\Folder\shell\pintohome", "ProgrammaticAccessOnly"),
            CuAbsent(@"Software\Classes\Drive\shell\pintohome", "ProgrammaticAccessOnly")),
        R("molds.appearance.hide-previous-versions", "Windows default: the Previous Versions shell extension is not blocked (value absent).",
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked",
                "{596AB062-B4D2-4215-9F74-E9109B0A8153}")),
        R("molds.appearance.hide-share", "Windows default: the Share verb handler is not blocked (value absent).",
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked",
                "{e2bf9676-5f8f-435c-97eb-11607a5bedf7}")),
        R("molds.appearance.hide-pin-start", "Windows default: the Pin to Start verb handler is not blocked (value absent).",
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked",
                "{470C0EBD-5D73-4d58-9CED-E91E22E23282}")),
        R("molds.appearance.hide-library", "Windows default: the Include in library handler is not blocked (value absent).",
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked",
                "{3dad6c5d-2167-4cae-9914-f99e41c12cfa}")),
        R("molds.network.tune-afd", "Windows default: AFD uses its built-in values (values absent).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\AFD\Parameters", "DoNotHoldNicBuffers"),
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\AFD\Parameters", "DynamicSendBufferDisable"),
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\AFD\Parameters", "IrpStackSize")),
        R("molds.network.tune-ndis", "Windows default: NDIS uses its built-in diagnostics settings (values absent).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\NDIS\Parameters", "TrackNblOwner"),
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\NDIS\Parameters", "DebugLoggingMode")),
        R("gaming.disable-controller-gamebar-launch", "Windows default: the controller Xbox button opens Game Bar (value absent).",
            CuAbsent(@"Software\Microsoft\GameBar", "UseNexusForGameBarEnabled")),
        R("gaming.disable-game-capture", "Windows default: Game Bar capture allowed (AppCaptureEnabled 1, GameDVR_Enabled 1).",
            Cu(@"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 1),
            Cu(@"System\GameConfigStore", "GameDVR_Enabled", 1)),
        R("molds.basic.disable-game-mode", "Reference audit 2026.714.3.0: the verified OFF writes AutoGameModeEnabled 1 (Game Mode on, the Windows default).",
            Cu(@"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1)),
        R("molds.basic.enable-hags", "Reference audit 2026.714.3.0: the verified OFF deletes HwSchMode, which returns GPU scheduling to the driver default.",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode")),
        R("molds.basic.remove-menu-delay", "Windows default: menu show delay \"400\" milliseconds.",
            CuText(@"Control Panel\Desktop", "MenuShowDelay", "400")),
        R("molds.basic.disable-audio-ducking", MoldsOff,
            CuAbsent(@"Software\Microsoft\Multimedia\Audio", "UserDuckingPreference")),
        R("molds.basic.fast-shutdown", "Windows default: the shutdown timeouts and AutoEndTasks are not set, so Windows uses its built-in waits.",
            CuAbsent(@"Control Panel\Desktop", "AutoEndTasks"),
            CuAbsent(@"Control Panel\Desktop", "HungAppTimeout"),
            CuAbsent(@"Control Panel\Desktop", "WaitToKillAppTimeout")),
        R("molds.basic.fast-keyboard-repeat", "Windows default keyboard repeat: delay \"1\" and rate \"31\".",
            CuText(@"Control Panel\Keyboard", "KeyboardDelay", "1"),
            CuText(@"Control Panel\Keyboard", "KeyboardSpeed", "31")),
        R("molds.basic.disable-startup-delay", "Windows default: Explorer's startup-app delay applies (value absent).",
            CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "StartupDelayInMSec")),
        R("molds.basic.disable-fullscreen-optimizations", "Windows default: fullscreen optimizations on (GameDVR_FSEBehaviorMode 0; the other two values absent).",
            Cu(@"System\GameConfigStore", "GameDVR_FSEBehaviorMode", 0),
            CuAbsent(@"System\GameConfigStore", "GameDVR_FSEBehavior"),
            CuAbsent(@"System\GameConfigStore", "GameDVR_DXGIHonorFSEWindowsCompatible")),
        R("molds.basic.disable-auto-updates", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate")),
        R("molds.basic.disable-news-interests", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Dsh", "AllowNewsAndInterests")),
        R("molds.basic.disable-onedrive-sync", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\OneDrive", "DisableFileSyncNGSC")),
        R("molds.basic.disable-store-autodownload", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\WindowsStore", "AutoDownload")),
        R("molds.basic.fast-desktop-switching", MoldsOff,
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                "DelayedDesktopSwitchTimeout")),
        R("molds.basic.disable-background-apps", MoldsOff,
            CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications",
                "GlobalUserDisabled"),
            CuAbsent(@"Software\Microsoft\Windows\CurrentVersion\Search",
                "BackgroundAppGlobalToggle")),
        R("molds.basic.disable-maintenance", MoldsOff,
            LmAbsent(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\Maintenance",
                "MaintenanceDisabled")),
        R("molds.basic.disable-sleep-study", "Reference audit 2026.714.3.0: the verified OFF writes SleepStudyDisabled 0 (Sleep Study on, the Windows default).",
            Lm(@"SYSTEM\CurrentControlSet\Control\Power", "SleepStudyDisabled", 0)),
        R("molds.basic.disable-driver-wu", "Windows defaults: drivers come from Windows Update (SearchOrderConfig 1) and device metadata is downloaded (PreventDeviceMetadataFromNetwork 0).",
            Lm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Device Metadata",
                "PreventDeviceMetadataFromNetwork", 0),
            Lm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching",
                "SearchOrderConfig", 1)),
        R("molds.power.disable-fast-startup", "Windows default: Fast Startup on (HiberbootEnabled 1).",
            Lm(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", 1)),
        R("molds.power.disable-deep-io", "Reference audit 2026.714.3.0: the verified OFF writes DeepIoCoalescingEnabled 1, the Windows default.",
            Lm(@"SYSTEM\CurrentControlSet\Control\Power", "DeepIoCoalescingEnabled", 1)),
        R("molds.power.disable-timer-coalescing", "Windows default: the coalescing interval is not set (value absent).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Power", "CoalescingTimerInterval")),
        R("molds.power.disable-nvme-idle", "Windows default: the NVMe driver chooses its idle power mode (value absent).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\stornvme\Parameters\Device", "IdlePowerMode")),
        R("molds.network.disable-tcp-heuristics", "Windows default: heuristics not stored (value absent).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableWsd")),
        R("molds.network.disable-media-sense", "Windows default: Media Sense on (both values absent).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableDHCPMediaSense"),
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableMediaSenseEventLog")),
        R("molds.privacy.disable-appcompat-inventory-pca-steps", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableInventory"),
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisablePCA"),
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableUAR")),
        R("molds.advanced.mmcss-system-responsiveness", "Microsoft documents SystemResponsiveness default 20.",
            Lm(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", 20)),
        R("molds.advanced.global-timer-resolution-requests", "Windows default: per-process timer resolution (value absent).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "GlobalTimerResolutionRequests")),
        R("molds.advanced.disable-wpbt", "Windows default: WPBT programs run (value absent).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Session Manager", "DisableWpbtExecution")),
        R("molds.power.disable-modern-standby", "Windows default: the platform Modern Standby setting (value absent).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Power", "PlatformAoAcOverride")),
        R("molds.advanced.optimize-kernel-worker-threads", "Windows default: the kernel computes the worker-thread counts (values absent).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Session Manager\Executive", "AdditionalCriticalWorkerThreads"),
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Session Manager\Executive", "AdditionalDelayedWorkerThreads")),
        R("molds.power.disable-event-processor", "Windows default: the power manager's event processing is on (value absent on a clean installation).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Power", "EventProcessorEnabled")),
        R("molds.advanced.ntfs-disable-encryption", "Microsoft fsutil behavior: disableencryption 0 (EFS allowed) is the default.",
            Lm(@"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisableEncryption", 0)),
        R("molds.advanced.ntfs-memory-usage", "Microsoft fsutil behavior: memoryusage 1 is the default.",
            Lm(@"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsMemoryUsage", 1)),
        R("molds.advanced.disable-gpu-scheduler-preemption", "Windows default: the GPU scheduler preempts (value absent).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\Scheduler", "EnablePreemption")),
        R("molds.advanced.svchost-split-threshold", "Microsoft documents the default SvcHostSplitThresholdInKB of 3.5 GB (0x380000 KB).",
            Lm(@"SYSTEM\CurrentControlSet\Control", "SvcHostSplitThresholdInKB", 3670016)),
        R("molds.advanced.disable-paging-executive", "Microsoft documents DisablePagingExecutive default 0 (kernel and driver code may be paged).",
            Lm(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management",
                "DisablePagingExecutive", 0)),
        R("molds.advanced.process-scheduling", "Microsoft documents Win32PrioritySeparation default 0x2 (2).",
            Lm(@"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 2)),
        R("molds.advanced.priority-separation-short-fixed", "Microsoft documents Win32PrioritySeparation default 0x2 (2).",
            Lm(@"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 2)),
        R("molds.advanced.priority-separation-long-variable", "Microsoft documents Win32PrioritySeparation default 0x2 (2).",
            Lm(@"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 2)),
        R("molds.advanced.mmcss-games-scheduling", "Windows default: the MMCSS Games task uses the Medium scheduling category.",
            LmText(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                "Scheduling Category", "Medium")),
        R("network.disable-llmnr-policy", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast")),
        R("molds.network.disable-ipv6", "Microsoft default: DisabledComponents 0 enables every IPv6 component (the same as no value); a restart applies it.",
            Lm(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents", 0)),
        R("molds.power.disable-power-throttling", "Reference audit 2026.714.3.0: the verified OFF writes PowerThrottlingOff 0 (power throttling on, the Windows default).",
            Lm(@"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 0)),
        R("molds.network.disable-delivery-optimization-p2p", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode")),
        R("molds.nvidia.disable-control-panel-telemetry", "NVIDIA default: the opt-in preference is not set (value absent).",
            CuAbsent(@"Software\NVIDIA Corporation\NVControlPanel2\Client", "OptInOrOutPreference")),
        R("nvidia.app.disable-driver-update-notifications", NvidiaAppSwitchOn,
            Cu(@"Software\NVIDIA Corporation\Global\NvApp", "NotifyNewDisplayUpdates", 1)),
        R("nvidia.disable-gpu-activity-tray-icon", NvidiaAppSwitchOn,
            Cu(@"Software\NVIDIA Corporation\Global\CoProcManager", "ShowTrayIcon", 1)),
        R("molds.intel.disable-graphics-software-startup", IntelStartupTaskOn,
            Cu(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData\AppUp.IntelArcSoftware_8j3eq9eme6ctt\IntelGraphicsSoftwareStartup", "State", 2)),
        R("molds.intel.disable-command-center-startup", IntelStartupTaskOn,
            Cu(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData\AppUp.IntelGraphicsExperience_8j3eq9eme6ctt\GCPStartupId", "State", 2)),
        R("molds.advanced.ntfs-disable-last-access", "Windows default: last-access updates are System Managed (fsutil disablelastaccess 2, stored 0x80000002); Windows then decides per volume.",
            Lm(@"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisableLastAccessUpdate", unchecked((int)0x80000002u))),
        R("molds.advanced.ntfs-disable-8dot3-names", "Windows default: 8.3 name creation is set per volume (fsutil 8dot3name 2).",
            Lm(@"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisable8dot3NameCreation", 2)),
        R("molds.advanced.mouse-data-queue-20", "Microsoft documents MouseDataQueueSize default 0x64 (100 entries); Windows writes 0x64.",
            Lm(@"SYSTEM\CurrentControlSet\Services\mouclass\Parameters", "MouseDataQueueSize", 100)),
        R("molds.advanced.keyboard-data-queue-20", "Microsoft documents KeyboardDataQueueSize default 0x64 (100 entries); Windows writes 0x64.",
            Lm(@"SYSTEM\CurrentControlSet\Services\kbdclass\Parameters", "KeyboardDataQueueSize", 100)),
        R("molds.advanced.service-shutdown-timeout-2s", "Windows 10 and 11 default: WaitToKillServiceTimeout \"5000\" milliseconds.",
            LmText(@"SYSTEM\CurrentControlSet\Control", "WaitToKillServiceTimeout", "5000")),
        R("molds.advanced.mmcss-audio-scheduling", "Windows default: the MMCSS Audio task uses the Medium scheduling category and Pro Audio uses High.",
            LmText(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Audio", "Scheduling Category", "Medium"),
            LmText(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Pro Audio", "Scheduling Category", "High")),
        R("molds.network.disable-multimedia-network-throttling", "Microsoft documents NetworkThrottlingIndex default 10 (0x0A).",
            Lm(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", 10)),
        R("nvidia.registry.tdr-resilience", "Microsoft documents TdrDelay default 2 seconds and TdrDdiDelay default 5 seconds; a clean Windows install sets neither value.",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrDelay"),
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrDdiDelay")),
        R("nvidia.registry.disable-mpo", "NVIDIA support 5157: mpo_restore.reg removes OverlayTestMode; Windows installs without it, so multiplane overlay is on.",
            LmAbsent(@"SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode")),
        R("network.smb-client-file-info-cache-32768", "Windows default: the value is not set, so the SMB client uses the documented 64 entries.",
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "FileInfoCacheEntriesMax")),
        R("network.smb-client-directory-cache-4096", "Windows default: the value is not set, so the SMB client uses the documented 16 entries.",
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "DirectoryCacheEntriesMax")),
        R("network.smb-client-file-not-found-cache-32768", "Windows default: the value is not set, so the SMB client uses the documented 128 entries.",
            LmAbsent(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "FileNotFoundCacheEntriesMax")),
        R("power.disable-user-presence-qos", "Windows default: DisableUserPresenceQos is not set, so the inactivity QoS feature stays enabled.",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "DisableUserPresenceQos")),
        R("qol.disable-logon-acrylic", PolicyNotConfigured,
            LmAbsent(PolicySystem, "DisableAcrylicBackgroundOnLogon")),
        R("apps.edge.disable-diagnostic-data-policy", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Edge", "DiagnosticData")),
        R("apps.brave.disable-p3a-policy", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\BraveSoftware\Brave", "BraveP3AEnabled")),
        R("apps.brave.disable-stats-ping-policy", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\BraveSoftware\Brave", "BraveStatsPingEnabled")),
        R("apps.brave.disable-web-discovery-policy", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\BraveSoftware\Brave", "BraveWebDiscoveryEnabled")),
        R("apps.firefox.disable-default-browser-agent-policy", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Mozilla\Firefox", "DisableDefaultBrowserAgent")),
        R("qol.disable-title-bar-window-shake", "Windows writes DisallowShaking only when Title bar window shake is changed; absent lets Windows use its built-in default.",
            CuAbsent(ExplorerAdvanced, "DisallowShaking")),
        R("qol.disable-cloud-content-search", "Windows Settings writes 1 when cloud content search is turned back on, the default for a new profile.",
            Cu(@"Software\Microsoft\Windows\CurrentVersion\SearchSettings", "IsMSACloudSearchEnabled", 1),
            Cu(@"Software\Microsoft\Windows\CurrentVersion\SearchSettings", "IsAADCloudSearchEnabled", 1)),
        R("apps.edge.disable-background-mode-policy", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled")),
        R("apps.edge.disable-startup-boost-policy", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled")),
        R("apps.chrome.disable-background-mode-policy", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\Google\Chrome", "BackgroundModeEnabled")),
        R("apps.brave.disable-background-mode-policy", PolicyNotConfigured,
            LmAbsent(@"SOFTWARE\Policies\BraveSoftware\Brave", "BackgroundModeEnabled")),
        .. new[]
        {
            ExactRegistryRecipeDefinitions.ChromeShoppingList,
            ExactRegistryRecipeDefinitions.ChromeMediaRecommendations,
            ExactRegistryRecipeDefinitions.EdgeSidebar,
            ExactRegistryRecipeDefinitions.EdgeShoppingAssistant,
            ExactRegistryRecipeDefinitions.EdgePersonalizationReporting,
            ExactRegistryRecipeDefinitions.EdgeRecommendations,
            ExactRegistryRecipeDefinitions.EdgeUserFeedback,
            ExactRegistryRecipeDefinitions.EdgeSpotlight,
            ExactRegistryRecipeDefinitions.FirefoxStudies
        }.Select(recipe => new WindowsDefaultResetRecipe(recipe.Id,
            [.. recipe.Values.Select(value => value with { Dword = null, Text = null })], PolicyNotConfigured)),
        .. new[]
        {
            ExactRegistryRecipeDefinitions.ObsHighPerformanceGpu,
            ExactRegistryRecipeDefinitions.StreamlabsHighPerformanceGpu
        }.Select(recipe => new WindowsDefaultResetRecipe(recipe.Id,
            [.. recipe.Values.Select(value => value with { Dword = null, Text = null })],
            "Windows default: no per-app graphics preference value, so Windows decides which GPU the program uses (Settings > Graphics 'Let Windows decide').")),
        .. ExactRegistryRecipeDefinitions.AppSuiteExpansion.Select(recipe => new WindowsDefaultResetRecipe(recipe.Id,
            [.. recipe.Values.Select(value => value with { Dword = null, Text = null })],
            recipe.Values[0].KeyPath == @"Software\Microsoft\DirectX\UserGpuPreferences"
                ? "Windows default: no per-app graphics preference value, so Windows decides which GPU the program uses (Settings > Graphics 'Let Windows decide')."
                : recipe.Values[0].KeyPath == @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\obs64.exe\PerfOptions"
                    ? "Windows default: no Image File Execution Options PerfOptions value, so obs64.exe starts at the priority of the program that opens it (Normal)."
                    : PolicyNotConfigured)),
        .. ExactRegistryRecipeDefinitions.EditionScopedPolicies.Select(recipe => new WindowsDefaultResetRecipe(recipe.Id,
            [.. recipe.Values.Select(value => value with { Dword = null, Text = null })], PolicyNotConfigured)),
        R(ExactRegistryRecipeDefinitions.MitigationMarkOfTheWeb.Id, PolicyNotConfigured,
            CuAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Attachments",
                "SaveZoneInformation")),
        R(ExactRegistryRecipeDefinitions.MitigationSmartScreen.Id, "Windows default: no EnableSmartScreen policy (Not configured) and no SmartScreenEnabled override, so Windows Security's 'Check apps and files' default applies.",
            LmAbsent(PolicySystem, "EnableSmartScreen"),
            LmAbsent(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled")),
        R(ExactRegistryRecipeDefinitions.MitigationHvci.Id, "Microsoft (enable virtualization-based protection of code integrity): Enabled 1 turns memory integrity back on after a restart.",
            Lm(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity",
                "Enabled", 1)),
        R(ExactRegistryRecipeDefinitions.MitigationVbs.Id, "Windows default: no EnableVirtualizationBasedSecurity preference, so Windows enables VBS where the device and its features require it (a DeviceGuard policy still takes precedence).",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\DeviceGuard",
                "EnableVirtualizationBasedSecurity")),
        R(ExactRegistryRecipeDefinitions.MitigationCfg.Id, MoldsOff,
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management",
                "EnableCfg")),
        R(ExactRegistryRecipeDefinitions.MitigationAslr.Id, MoldsOff,
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management",
                "MoveImages")),
        R(ExactRegistryRecipeDefinitions.MitigationSpectreMeltdown.Id, "Microsoft KB4073119: without FeatureSettingsOverride and FeatureSettingsOverrideMask Windows applies its default Spectre and Meltdown mitigations.",
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management",
                "FeatureSettingsOverride"),
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management",
                "FeatureSettingsOverrideMask")),
        R(ExactRegistryRecipeDefinitions.MitigationFaultTolerantHeap.Id, "Microsoft (Fault Tolerant Heap): Windows installs HKLM\\Software\\Microsoft\\FTH Enabled 1; FTH is on by default.",
            Lm(@"SOFTWARE\Microsoft\FTH", "Enabled", 1)),
        R(ExactRegistryRecipeDefinitions.MitigationSehop.Id, MoldsOff,
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Session Manager\kernel",
                "DisableExceptionChainValidation"),
            LmAbsent(@"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "KernelSEHOPEnabled"))
    ];

    /// <summary>
    /// Projects TweakId from All once, in the same order, during type initialization. The result is
    /// a separate collection rather than a view, and it would keep any duplicate ids. It must stay
    /// below All because static initializers run top to bottom.
    /// </summary>
    public static IReadOnlyList<string> Ids { get; } = [.. All.Select(recipe => recipe.TweakId)];
    /// <summary>
    /// Case-insensitive set of ids whose on state already equals a default. None of these ids is
    /// spelled out among the literal recipe ids in All. Lookups ignore case, as in Find and
    /// IsDriverDefaultState but not in IsAppSwitchReset. The two msi-mode ids here are also the two
    /// that IsDriverDefaultState accepts.
    /// </summary>
    public static IReadOnlySet<string> DefaultStateIds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "network.tcp-autotuning-normal",
        "molds.power.remove-forced-platform-clock",
        "molds.network.disable-multiplexor",
        "power.disable-throttle-states-ac",
        "power.aggressive-boost-ac",
        "power.disable-soft-park-latency-ac",
        "power.nvme-maximum-power-level-100-ac",
        "memory.disable-pagefile-clearing-at-shutdown-policy",
        "molds.nvidia.msi-mode",
        "molds.intel.msi-mode",
        "apps.discord.disable-startup",
        "apps.spotify.disable-startup",
        "apps.steam.disable-startup"
    };

    /// <summary>
    /// Two literal comparisons that ignore case; a null id returns false. It does not consult
    /// DefaultStateIds, even though both ids are in that set, so a new driver-default id has to be
    /// added in both places.
    /// </summary>
    public static bool IsDriverDefaultState(string id) =>
        string.Equals(id, "molds.nvidia.msi-mode", StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, "molds.intel.msi-mode", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scans All on every call, comparing ordinally while ignoring case, so
    /// "Privacy.Deny-App-Location" finds the location recipe. It returns null when nothing matches.
    /// SingleOrDefault throws InvalidOperationException if two recipes share an id ignoring case.
    /// Every id in All, including those copied from the other definitions class, must therefore
    /// stay unique in that sense. A null id matches only a recipe whose TweakId is also null.
    /// </summary>
    public static WindowsDefaultResetRecipe? Find(string id) =>
        All.SingleOrDefault(recipe => string.Equals(recipe.TweakId, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns false, without throwing, for a null backup or for metadata with no "operation"
    /// entry. Otherwise the entry must equal Operation exactly. Whether the key "operation" itself
    /// matches case-insensitively depends on the Metadata collection's own lookup, which this
    /// method does not set. Example: operation "windows-default-reset" gives true, while
    /// "Windows-default-reset" or "apply" gives false.
    /// </summary>
    public static bool IsResetBackup(BackupArtifact backup) =>
        backup is not null &&
        backup.Metadata.TryGetValue("operation", out var operation) &&
        string.Equals(operation, Operation, StringComparison.Ordinal);
}
