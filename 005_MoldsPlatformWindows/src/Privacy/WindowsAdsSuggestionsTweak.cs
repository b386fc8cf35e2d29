using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Background;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Windows ads and suggestions as one grouped transaction: the established current-user tips and
/// content suggestions, the additional promoted-content preferences and, where the edition
/// supports it, the consumer-features device policy.
/// </summary>
internal sealed class WindowsAdsSuggestionsTweak : PrivacyComponentGroupTweak
{
    /// <summary>
    /// The group's own identifier. Each component keeps its own identifier inside the grouped
    /// backup.
    /// </summary>
    public const string Id = "privacy.disable-windows-ads-suggestions";
    public const string PromotedContentId = "privacy.disable-promoted-content-suggestions";
    /// <summary>
    /// A path relative to the current-user hive, shared by eleven of the twelve promoted-content
    /// targets.
    /// </summary>
    private const string ContentDeliveryPath = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";

    /// <summary>
    /// The three modules go to the base group in this order: the background content-suggestions
    /// module, the promoted-content module, then the consumer-features device policy.
    /// </summary>
    public WindowsAdsSuggestionsTweak()
        : this(
        [
            WindowsBackgroundPreferenceTweaks.CreateDisableContentSuggestionsComponent(),
            CreateCurrentUserModule(),
            WindowsPrivacyPreferenceTweaks.CreateWindowsConsumerFeaturesComponent(),
        ])
    {
    }

    /// <summary>
    /// Tests supply their own components here. The group metadata is the same as in the default
    /// constructor.
    /// </summary>
    internal WindowsAdsSuggestionsTweak(IReadOnlyList<ITweak> components)
        : base(
            new TweakMetadata
            {
                Id = Id,
                Name = "Disable Windows ads and suggestions",
                Description = "Turns off selected current-user Windows tips, promoted content and app suggestions, and applies the consumer-features device policy where the Windows edition supports it. Installed apps, pinned items and visible content are not removed or verified.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Windows current-user ContentDeliveryManager preferences govern tips, suggested content and silently installed app suggestions.",
                    "The consumer-features device policy is documented for supported Enterprise, Education and IoT Enterprise editions only and is skipped elsewhere.",
                    "Only modules changed by this transaction are included in the grouped Restore, each from its own exact backup."
                ],
            },
            components)
    {
    }

    /// <summary>
    /// The additional promoted-content preferences: eleven ContentDeliveryManager DWORDs and the
    /// post-setup "finish setting up" prompt, all set to 0.
    /// </summary>
    internal static ITweak CreateCurrentUserModule() =>
        CreateCurrentUserModuleCore(new CurrentUserRegistryPreferenceGroupStore(PromotedContentTargets()));

    /// <summary>
    /// Uses the same twelve targets as production; only the registry ports are replaced. A null
    /// port fails here, at construction, rather than on a later detect or apply.
    /// </summary>
    internal static ITweak CreateCurrentUserModuleForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return CreateCurrentUserModuleCore(new CurrentUserRegistryPreferenceGroupStore(
            PromotedContentTargets(), capture, writeValue, removeEmptyKey, readContext));
    }

    /// <summary>
    /// Twelve targets: eleven ContentDeliveryManager DWORDs and one UserProfileEngagement DWORD,
    /// all set to 0. The module description says "twelve", so adding or removing a target also
    /// needs that text changed. Each call builds a new array.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] PromotedContentTargets() =>
    [
        new(ContentDeliveryPath, "ContentDeliveryAllowed", 0),
        new(ContentDeliveryPath, "OemPreInstalledAppsEnabled", 0),
        new(ContentDeliveryPath, "PreInstalledAppsEnabled", 0),
        new(ContentDeliveryPath, "PreInstalledAppsEverEnabled", 0),
        new(ContentDeliveryPath, "SilentInstalledAppsEnabled", 0),
        new(ContentDeliveryPath, "SubscribedContent-310093Enabled", 0),
        new(ContentDeliveryPath, "SubscribedContent-338387Enabled", 0),
        new(ContentDeliveryPath, "SubscribedContent-338388Enabled", 0),
        new(ContentDeliveryPath, "SubscribedContent-353694Enabled", 0),
        new(ContentDeliveryPath, "SubscribedContent-353696Enabled", 0),
        new(ContentDeliveryPath, "SubscribedContent-353698Enabled", 0),
        new(@"Software\Microsoft\Windows\CurrentVersion\UserProfileEngagement", "ScoobeSystemSettingEnabled", 0),
    ];

    /// <summary>
    /// The three trailing strings are the status texts for already off, not yet off and just
    /// switched off, in that order.
    /// </summary>
    private static ITweak CreateCurrentUserModuleCore(CurrentUserRegistryPreferenceGroupStore store) =>
        new CurrentUserRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = PromotedContentId,
                Name = "Disable additional promoted content and suggestions",
                Description = "Sets twelve current-user promoted-content, suggested-app and setup-prompt preferences to off. Apps already installed and visible content are not removed or verified.",
                Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Windows current-user ContentDeliveryManager and UserProfileEngagement preferences.",
                    "The exact previous existence, Registry type and value of every preference are preserved for grouped restore."
                ],
            },
            store,
            "The selected promoted-content and suggestion preferences are configured off; visible effects are not verified.",
            "At least one selected promoted-content or suggestion preference is not configured off.",
            "The selected promoted-content and suggestion preferences were configured off; visible effects are not verified.");

    /// <summary>
    /// This name labels the grouped backup. It differs from the scopes of the other grouped privacy
    /// tweaks.
    /// </summary>
    private protected override string BackupScope => "WindowsAdsSuggestionsGroupedTransaction";

    /// <summary>
    /// A missing fingerprint is recorded as an empty string rather than null.
    /// </summary>
    private protected override object DetectionRecord(string tweakId, TweakDetection detection) =>
        new AdsSuggestionsComponentDetection(tweakId, detection.Applicability, detection.Message, detection.StateFingerprint ?? string.Empty);

    private protected override string SerializeBackups(IReadOnlyList<(string TweakId, BackupArtifact Backup)> backups) =>
        JsonSerializer.Serialize(new AdsSuggestionsBackupState(
            [.. backups.Select(item => new AdsSuggestionsComponentBackup(item.TweakId, item.Backup))]));

    /// <summary>
    /// A JSON null document or a missing component list fails as incomplete rather than restoring
    /// nothing.
    /// </summary>
    private protected override IReadOnlyList<(string TweakId, BackupArtifact Backup)> DeserializeBackups(string payloadJson) =>
        (JsonSerializer.Deserialize<AdsSuggestionsBackupState>(payloadJson)?.Components
            ?? throw new InvalidDataException("The Windows ads and suggestions backup is incomplete."))
        .Select(item => (item.TweakId, item.Backup)).ToArray();
}
