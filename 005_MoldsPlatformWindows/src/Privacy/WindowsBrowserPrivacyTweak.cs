using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Browser privacy policies for Microsoft Edge, Brave and Google Chrome as one grouped
/// transaction. Each browser module writes only its own machine policy key and is skipped when
/// that browser is not installed or outside the audited version range.
/// </summary>
internal sealed class WindowsBrowserPrivacyTweak : PrivacyComponentGroupTweak
{
    /// <summary>
    /// The module identifiers are the per-browser ones given in the Create*Module methods.
    /// </summary>
    public const string Id = "privacy.browser-privacy";
    /// <summary>
    /// Policy keys are relative to HKLM. Each module writes only under its own key.
    /// </summary>
    internal const string EdgePolicyKey = @"SOFTWARE\Policies\Microsoft\Edge";
    internal const string BravePolicyKey = @"SOFTWARE\Policies\BraveSoftware\Brave";
    internal const string ChromePolicyKey = @"SOFTWARE\Policies\Google\Chrome";

    /// <summary>
    /// One module per browser, in the order Edge, Brave, Chrome.
    /// </summary>
    public WindowsBrowserPrivacyTweak()
        : this([CreateEdgeModule(), CreateBraveModule(), CreateChromeModule()])
    {
    }

    /// <summary>
    /// Tests supply their own components here. The group metadata is the same as in the default
    /// constructor.
    /// </summary>
    internal WindowsBrowserPrivacyTweak(IReadOnlyList<ITweak> components)
        : base(
            new TweakMetadata
            {
                Id = Id,
                Name = "Browser privacy",
                Description = "Stores selected privacy policies for installed Microsoft Edge, Brave and Google Chrome browsers: diagnostic and usage reporting, promotions, shopping and feedback prompts, and default access to location, sensors and devices. Close and reopen each browser; effective policy consumption is not verified.",
                Classification = TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "Each module writes documented Chromium-family machine policies under its own browser policy key only.",
                    "A browser that is not installed in a supported location, or outside its audited version range, is left untouched.",
                    "Only modules changed by this transaction are included in the grouped Restore, each from its own exact backup."
                ],
            },
            components)
    {
    }

    /// <summary>
    /// Passing a null testing store selects the native-bound store and the native qualification
    /// check in CreateModule.
    /// </summary>
    internal static ITweak CreateEdgeModule() =>
        CreateModule("privacy.browser-edge", "Microsoft Edge privacy", EdgePolicyKey, EdgeTargets(),
            BrowserPrivacySupport.GetEdgeUnavailableReason, null);

    internal static ITweak CreateBraveModule() =>
        CreateModule("privacy.browser-brave", "Brave privacy", BravePolicyKey, BraveTargets(),
            BrowserPrivacySupport.GetBraveUnavailableReason, null);

    internal static ITweak CreateChromeModule() =>
        CreateModule("privacy.browser-chrome", "Google Chrome privacy", ChromePolicyKey, ChromeTargets(),
            BrowserPrivacySupport.GetChromeUnavailableReason, null);

    /// <summary>One browser module with injected registry ports; the targets stay the real ones.</summary>
    internal static ITweak CreateModuleForTesting(
        string browser,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReason)
    {
        // All five ports are checked before the browser name, so a null port is reported even when
        // the name is unknown.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        // The match is exact and case-sensitive: "Edge" or "CHROME" throws ArgumentException.
        var (id, name, key, targets) = browser switch
        {
            "edge" => ("privacy.browser-edge", "Microsoft Edge privacy", EdgePolicyKey, EdgeTargets()),
            "brave" => ("privacy.browser-brave", "Brave privacy", BravePolicyKey, BraveTargets()),
            "chrome" => ("privacy.browser-chrome", "Google Chrome privacy", ChromePolicyKey, ChromeTargets()),
            _ => throw new ArgumentException("Only the Edge, Brave and Chrome modules exist.", nameof(browser)),
        };
        // The test store is bound to the same targets and key as the real module, and native
        // qualification is left off.
        return CreateModule(id, name, key, targets, unsupportedReason,
            LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyBoundForTesting(targets, key, capture, write, removeEmptyKey, readContext));
    }

    /// <summary>
    /// ConfigureDoNotTrack is the only Edge target set to 1; every other Edge target is set to 0.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] EdgeTargets() =>
    [
        new(EdgePolicyKey, "AlternateErrorPagesEnabled", 0),
        new(EdgePolicyKey, "ConfigureDoNotTrack", 1),
        new(EdgePolicyKey, "DefaultBrowserSettingsCampaignEnabled", 0),
        new(EdgePolicyKey, "DiagnosticData", 0),
        new(EdgePolicyKey, "EdgeCollectionsEnabled", 0),
        new(EdgePolicyKey, "EdgeShoppingAssistantEnabled", 0),
        new(EdgePolicyKey, "MicrosoftEdgeInsiderPromotionEnabled", 0),
        new(EdgePolicyKey, "PersonalizationReportingEnabled", 0),
        new(EdgePolicyKey, "ShowMicrosoftRewards", 0),
        new(EdgePolicyKey, "ShowRecommendationsEnabled", 0),
        new(EdgePolicyKey, "UrlDiagnosticDataEnabled", 0),
        new(EdgePolicyKey, "UserFeedbackAllowed", 0),
    ];

    /// <summary>
    /// Five Brave targets, all set to 0.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] BraveTargets() =>
    [
        new(BravePolicyKey, "BraveP3AEnabled", 0),
        new(BravePolicyKey, "BraveStatsPingEnabled", 0),
        new(BravePolicyKey, "MetricsReportingEnabled", 0),
        new(BravePolicyKey, "UrlKeyedAnonymizedDataCollectionEnabled", 0),
        new(BravePolicyKey, "SafeBrowsingExtendedReportingEnabled", 0),
    ];

    /// <summary>Value 2 of each Default*Setting policy blocks the permission by default.</summary>
    private static LocalMachineRegistryPreferenceTarget[] ChromeTargets() =>
    [
        new(ChromePolicyKey, "DefaultGeolocationSetting", 2),
        new(ChromePolicyKey, "DefaultSensorsSetting", 2),
        new(ChromePolicyKey, "DefaultSerialGuardSetting", 2),
        new(ChromePolicyKey, "DefaultWebBluetoothGuardSetting", 2),
        new(ChromePolicyKey, "DefaultWebUsbGuardSetting", 2),
        new(ChromePolicyKey, "SafeBrowsingExtendedReportingEnabled", 0),
        new(ChromePolicyKey, "SpellCheckServiceEnabled", 0),
        new(ChromePolicyKey, "UrlKeyedAnonymizedDataCollectionEnabled", 0),
        new(ChromePolicyKey, "UserFeedbackAllowed", 0),
    ];

    /// <summary>
    /// The description count and browser label are derived. For Edge, 12 targets and "Microsoft
    /// Edge privacy" give "Stores 12 selected Microsoft Edge privacy policies". The native
    /// qualification check is attached only when no testing store is given.
    /// </summary>
    private static ITweak CreateModule(
        string id,
        string name,
        string policyKey,
        LocalMachineRegistryPreferenceTarget[] targets,
        Func<string?> unsupportedReason,
        LocalMachineRegistryPreferenceGroupStore? testingStore) =>
        new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = id,
                Name = name,
                Description = $"Stores {targets.Length} selected {name.Replace(" privacy", string.Empty)} privacy policies for all users. Close and reopen the browser; effective policy consumption is not verified.",
                Classification = TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    $"Fixed Registry64 policy values under HKLM\\{policyKey}.",
                    "The exact previous key existence, value existence, Registry type and value are preserved for restore."
                ],
            },
            testingStore ?? LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyNativeBound(targets, policyKey),
            $"The selected {name} policies are already configured; effective policy consumption is not verified.",
            $"At least one selected {name} policy is not configured.",
            $"The selected {name} policies were configured; close and reopen the browser. Effective policy consumption is not verified.",
            unsupportedReasonProvider: unsupportedReason,
            qualificationUnavailableReasonProvider: testingStore is null ? () => NativeFamilyQualifications.BrowserContainers : null);

    /// <summary>
    /// This name labels the grouped backup. It differs from the other grouped privacy scopes.
    /// </summary>
    private protected override string BackupScope => "BrowserPrivacyGroupedTransaction";

    /// <summary>
    /// A missing fingerprint is recorded as an empty string rather than null.
    /// </summary>
    private protected override object DetectionRecord(string tweakId, TweakDetection detection) =>
        new BrowserPrivacyComponentDetection(tweakId, detection.Applicability, detection.Message, detection.StateFingerprint ?? string.Empty);

    private protected override string SerializeBackups(IReadOnlyList<(string TweakId, BackupArtifact Backup)> backups) =>
        JsonSerializer.Serialize(new BrowserPrivacyBackupState(
            [.. backups.Select(item => new BrowserPrivacyComponentBackup(item.TweakId, item.Backup))]));

    /// <summary>
    /// A JSON null document or a missing component list fails as incomplete rather than restoring
    /// nothing.
    /// </summary>
    private protected override IReadOnlyList<(string TweakId, BackupArtifact Backup)> DeserializeBackups(string payloadJson) =>
        (JsonSerializer.Deserialize<BrowserPrivacyBackupState>(payloadJson)?.Components
            ?? throw new InvalidDataException("The browser privacy backup is incomplete."))
        .Select(item => (item.TweakId, item.Backup)).ToArray();
}
