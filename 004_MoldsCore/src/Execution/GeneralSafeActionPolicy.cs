/*
 * Decides which tweak ids the general safe-action path accepts and sorts tweak metadata into
 * qualified groups by matching exact combinations of decision, reversibility, restart need and
 * classification flags. IsAllowed gates by id alone, while the Is* predicates check a metadata
 * record against fixed id sets and catalog lookups. For restore, callers attach the opt-in flag
 * from CreateCompareBeforeRestoreProperties to the execution context, ShouldCompareBeforeRestore
 * reads it back, and EvaluateRestoreDisposition picks the outcome from two comparisons.
 * ResolveMutationOwnerId folds some related ids onto one shared owner id.
 */
namespace Molds.Core.Execution;

using Molds.Core.Bios.Nvram;
using Molds.Core.Domain;
using Molds.Core.Gpu;
using Molds.Core.Network;
using Molds.Core.Power;

public static class GeneralSafeActionPolicy
{
    /// <summary>
    /// Context property key whose value counts as set only when it equals bool.TrueString ignoring
    /// case.
    /// </summary>
    public const string CompareBeforeRestoreProperty = "general.compare-before-restore";

    /// <summary>
    /// Source of the id allow list, built once at type initialization from catalog spreads and
    /// literals. AllowedIds and AllowedTweakIds are built from this array, so it must stay declared
    /// above them because static initializers run in textual order. Power index ids starting with
    /// "molds." are skipped because IsAllowed already admits that prefix. NVIDIA driver ids are
    /// kept only when listed in LegacyTweakIds.FormerNvidiaDriverRowIds. Entries may repeat; later
    /// consumers collapse them.
    /// </summary>
    private static readonly string[] AllowedIdList =
    [
        .. NvramTweakCatalog.All.Select(static r => "bios.nvram." + r.Id),
        "power.disable-processor-idle-ac",
        "storage.disable-ahci-link-power-management-ac",
        .. SelectedPowerIndexDefinitions.Ids.Where(static id => !id.StartsWith("molds.", StringComparison.Ordinal)),
        "nvidia.v3-base-profile-gsync",
        "nvidia.v3-base-profile-competitive",
        .. NvidiaBaseProfileSettingDefinitions.Ids,
        .. GpuDriverRegistryDefinitions.Nvidia.Select(static definition => definition.Id).Where(static id => LegacyTweakIds.FormerNvidiaDriverRowIds.Contains(id)),
        "molds.nvidia.disable-ecc",
        TcpAutoTuningRepairId,
        PerformancePlanId,
        .. NetworkAdapterKeywordDefinitions.Ids,
        .. NetworkAdapterKeywordSetDefinitions.Ids,
        .. ExactRegistryRecipeDefinitions.Ids,
        .. ApplicationUpdaterTaskDefinitions.Ids,
        "ui.disable-transparency-effects",
        "ui.reduce-windows-animations",
        "input.windows-mouse-acceleration",
        "input.suppress-accessibility-shortcuts",
        "gaming.disable-game-capture",
        "background.disable-content-suggestions",
        "gaming.enable-game-mode",
        "gaming.enable-windowed-game-optimizations",
        "gaming.disable-controller-gamebar-launch",
        "background.disable-automatic-storage-sense",
        "background.disable-toast-notifications",
        "background.restrict-store-background-activity",
        "apps.optimize-adobe",
        "apps.adobe.disable-update-service-startup",
        "apps.adobe.disable-acrobat-update-service-startup",
        "apps.chrome.disable-legacy-update-service-startup",
        "apps.chrome.disable-legacy-update-machine-service-startup",
        "apps.firefox.disable-maintenance-service-startup",
        "apps.chrome.disable-current-update-service-startup",
        "apps.chrome.disable-current-update-internal-service-startup",
        "apps.optimize-brave",
        "apps.optimize-discord",
        "apps.optimize-firefox",
        "apps.firefox.disable-telemetry-policy",
        "apps.edge.manual-channel-updates-policy",
        "apps.edge.disable-channel-updates-policy",
        "apps.brave.disable-background-mode-policy",
        "apps.brave.enable-intensive-wake-up-throttling-policy",
        "apps.brave.disable-news-policy",
        "apps.brave.disable-ai-chat-policy",
        "apps.brave.disable-talk-policy",
        "apps.brave.disable-rewards-policy",
        "apps.brave.disable-wallet-policy",
        "apps.brave.disable-vpn-policy",
        "apps.brave.disable-tor-policy",
        "apps.chrome.balanced-memory-saver-policy",
        "apps.edge.balanced-efficiency-policy",
        "apps.brave.balanced-memory-saver-policy",
        "apps.chrome.maximum-memory-saver-policy",
        "apps.edge.maximum-efficiency-policy",
        "apps.brave.maximum-memory-saver-policy",
        "apps.chrome.disable-background-mode-policy",
        "apps.chrome.enable-intensive-wake-up-throttling-policy",
        "apps.edge.disable-background-mode-policy",
        "apps.edge.disable-startup-boost-policy",
        "apps.firefox.disable-background-app-update-policy",
        "apps.firefox.manual-app-update-only-policy",
        "apps.firefox.disable-app-update-policy",
        "apps.optimize-chrome",
        "apps.optimize-edge",
        "apps.optimize-obs",
        "apps.optimize-spotify",
        "apps.optimize-streamlabs",
        "network.disable-llmnr-policy",
        "network.prefer-ipv4-global-preset",
        "power.disable-local-fast-startup",
        "power.disable-user-presence-qos",
        "qol.configure-wsus-detection-20h",
        "qol.stop-preview-builds-after-public-release",
        "qol.disable-screen-saver-user-policy",
        "privacy.disable-advertising-id",
        "privacy.disable-inking-typing-personalization",
        "privacy.disable-input-tip-collection",
        "privacy.disable-personalization-privacy-acceptance",
        "privacy.maximum-app-privacy",
        "privacy.deny-app-location",
        "privacy.deny-app-account-info",
        "privacy.deny-app-contacts",
        "privacy.deny-app-calendar",
        "privacy.deny-app-call-history",
        "privacy.deny-app-phone-calls",
        "privacy.deny-app-email",
        "privacy.deny-app-messaging",
        "privacy.deny-app-tasks",
        "privacy.deny-app-radio-control",
        "privacy.deny-app-diagnostics",
        "privacy.deny-app-voice-activation",
        "privacy.disable-tailored-experiences",
        "privacy.disable-app-launch-tracking",
        "privacy.disable-website-language-personalization",
        "privacy.disable-online-speech",
        "privacy.disable-activity-feed",
        "privacy.disable-timeline-sync",
        "privacy.disable-windows-ceip",
        "privacy.restrict-diagnostic-data",
        "privacy.disable-windows-error-reporting",
        "privacy.disable-feedback-hub",
        "privacy.disable-settings-online-tips",
        "privacy.disable-windows-consumer-features",
        "privacy.disable-remote-assistance",
        "privacy.disable-compatibility-telemetry",
        "privacy.disable-advanced-telemetry",
        "privacy.advanced-telemetry.device-name",
        "privacy.advanced-telemetry.diagnostic-limits",
        "privacy.disable-windows-ads-suggestions",
        "privacy.disable-promoted-content-suggestions",
        "privacy.browser-privacy",
        "privacy.disable-device-location",
        "privacy.disable-find-my-device-policy",
        "privacy.disable-cross-device-experiences",
        "privacy.disable-clipboard-history",
        "qol.show-file-extensions",
        "qol.show-hidden-files",
        "qol.open-explorer-to-this-pc",
        "qol.show-explorer-full-path",
        "qol.hide-widgets-button",
        "qol.hide-task-view-button",
        "qol.hide-taskbar-search",
        "qol.left-align-taskbar",
        "qol.disable-start-recommendations",
        "qol.hide-start-recommended-section-policy",
        "qol.hide-recently-added-apps-policy",
        "qol.exclude-remote-jump-list-items",
        "qol.disable-cloud-search-policy",
        "qol.exclude-quality-update-drivers",
        "qol.disable-settings-synchronization",
        "qol.disable-store-open-with-suggestions",
        "qol.disable-click-to-do-policy",
        "qol.disable-click-to-do-user-policy",
        "memory.disable-pagefile-clearing-at-shutdown-policy",
        "memory.disable-page-combining",
        "qol.disable-first-sign-in-animation-policy",
        "qol.disable-paint-image-creator-policy",
        "qol.disable-paint-cocreator-policy",
        "qol.disable-paint-generative-fill-policy",
        "qol.disable-aero-shake-policy",
        "qol.disable-drag-window-arrangement",
        "qol.disable-non-volume-autoplay-user-policy",
        "qol.disable-autorun-commands-user-policy",
        "qol.disable-all-drive-autoplay-user-policy",
        "qol.enable-taskbar-end-task",
        "qol.disable-snap-layouts-hover",
        "qol.full-wallpaper-quality",
        "qol.enable-long-paths",
        "qol.add-control-panel-shortcut",
        "qol.classic-alt-tab",
        "qol.classic-context-menu",
        "qol.hide-taskbar-chat",
        "qol.enable-numlock-startup",
        "qol.show-only-windows-alt-tab",
        "qol.hide-recent-files-jump-lists",
        "qol.disable-taskbar-app-flashing",
        "qol.disable-taskbar-app-badges",
        "qol.show-battery-percentage",
        "qol.disable-snap-bar",
        "qol.disable-snap-groups",
        "qol.show-file-transfer-details",
        "services.remove-leftover-service-keys"
    ];

    /// <summary>
    /// Case-insensitive lookup set for IsAllowed, so "QOL.Show-File-Extensions" matches the
    /// lowercase entry and repeated entries collapse into one.
    /// </summary>
    private static readonly HashSet<string> AllowedIds = new(AllowedIdList, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Public ordered view with duplicates removed ignoring case; Distinct keeps the first
    /// occurrence, so order follows the array above. Array.AsReadOnly stops callers from writing
    /// into it.
    /// </summary>
    public static IReadOnlyList<string> AllowedTweakIds { get; } = Array.AsReadOnly(AllowedIdList.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    /// <summary>
    /// These are constants, so the array initializer above can use PerformancePlanId and
    /// TcpAutoTuningRepairId even though they are declared later.
    /// </summary>
    public const string PerformancePlanId = "molds.power.performance-plan";
    public const string TcpAutoTuningRepairId = "network.tcp-autotuning-normal";
    public const string NetbiosCompositeId = "molds.network.disable-netbios";
    public const string PageCombiningOwnerId = "molds.advanced.disable-page-combining";

    /// <summary>
    /// Null, empty and whitespace ids are rejected first, so the set lookup and prefix check never
    /// see them. An id then passes if it is in the set, starts with "molds." in any casing, or fits
    /// the owned startup pattern. For example, "MOLDS.x" passes by prefix, and
    /// "startup.disable.run.app.0123456789ab" passes by pattern.
    /// </summary>
    public static bool IsAllowed(string tweakId)
    {
        return !string.IsNullOrWhiteSpace(tweakId) &&
            (AllowedIds.Contains(tweakId) ||
                tweakId.StartsWith("molds.", StringComparison.OrdinalIgnoreCase) ||
                IsOwnedCurrentUserStartupId(tweakId));
    }

    /// <summary>
    /// Tries special-case rules in turn and returns true at the first match. If none match, it
    /// falls back to a general gate plus a fixed id list. Most rules compare Classification with
    /// ==, so any extra flag fails them. Rules written with HasFlag only require the named flags to
    /// be present.
    /// </summary>
    public static bool IsSelectedConfigurationControl(TweakMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // "bios.nvram." is 11 characters, so [11..] strips it before the catalog lookup; for
        // example "bios.nvram.foo" is looked up as "foo". This rule also demands a restart and
        // snapshot-style reversibility.
        if (metadata.Id.StartsWith("bios.nvram.", StringComparison.Ordinal) &&
            NvramTweakCatalog.Find(metadata.Id[11..]) is not null &&
            metadata.Decision == ProductDecision.Advanced &&
            metadata.RequiresRestart &&
            metadata.Reversibility == Reversibility.SnapshotAndRestart &&
            metadata.Classification == (TweakClassification.HardwareSpecific | TweakClassification.Experimental | TweakClassification.VersionSensitive))
        {
            return true;
        }
        // && binds tighter than ||, so each lookup is paired with its own Level 'X' check and
        // exact ordinal Id check, and the outer parentheses apply the remaining metadata checks to
        // either recipe source. The returned recipe's Id must equal metadata.Id ordinally, so a
        // lookup hit under a different casing does not qualify. Both Simple and SnapshotAndRestart
        // reversibility are accepted here.
        if ((CatalogRegistryRecipeDefinitions.Find(metadata.Id) is { Level: 'X' } catalogRecipe &&
                string.Equals(catalogRecipe.Id, metadata.Id, StringComparison.Ordinal) ||
            ExactRegistryRecipeDefinitions.Find(metadata.Id) is { Level: 'X' } exactRecipe &&
                string.Equals(exactRecipe.Id, metadata.Id, StringComparison.Ordinal)) &&
            metadata.Decision == ProductDecision.Advanced &&
            metadata.Reversibility is Reversibility.Simple or Reversibility.SnapshotAndRestart &&
            metadata.Classification.HasFlag(TweakClassification.Experimental | TweakClassification.VersionSensitive) &&
            !metadata.Classification.HasFlag(TweakClassification.Excluded) &&
            !metadata.Classification.HasFlag(TweakClassification.Obsolete))
        {
            return true;
        }
        // Both ids require snapshot-style reversibility and a restart, with the three-flag
        // classification exactly.
        if (metadata.Id is "molds.nvidia.disable-clock-gating" or "molds.nvidia.force-p0" &&
            metadata.Decision == ProductDecision.Advanced &&
            metadata.Reversibility == Reversibility.SnapshotAndRestart &&
            metadata.RequiresRestart &&
            metadata.Classification == (TweakClassification.HardwareSpecific | TweakClassification.Experimental | TweakClassification.VersionSensitive))
        {
            return true;
        }
        // Unlike the two ids above, this one must be Simple reversibility, while still needing a
        // restart and the same exact flags.
        if (metadata.Id == "molds.nvidia.disable-ecc" &&
            metadata.Decision == ProductDecision.Advanced &&
            metadata.Reversibility == Reversibility.Simple &&
            metadata.RequiresRestart &&
            metadata.Classification == (TweakClassification.HardwareSpecific | TweakClassification.Experimental | TweakClassification.VersionSensitive)) return true;
        // Boot element entries must match the id exactly ordinally and carry only Experimental and
        // VersionSensitive, without HardwareSpecific.
        if (BcdBootElementDefinitions.Find(metadata.Id) is { } bootElement &&
            string.Equals(bootElement.Id, metadata.Id, StringComparison.Ordinal) &&
            metadata.Decision == ProductDecision.Advanced &&
            metadata.Reversibility == Reversibility.SnapshotAndRestart &&
            metadata.RequiresRestart &&
            metadata.Classification == (TweakClassification.Experimental | TweakClassification.VersionSensitive)) return true;
        // The driver definition itself must be marked Experimental and ForwardApply. The metadata
        // classification must also include CommunitySupported, the only rule here that requires
        // it.
        if (GpuDriverRegistryDefinitions.Find(metadata.Id) is { } gpuDriver &&
            gpuDriver.Experimental &&
            gpuDriver.ForwardApply &&
            string.Equals(gpuDriver.Id, metadata.Id, StringComparison.Ordinal) &&
            metadata.Decision == ProductDecision.Advanced &&
            metadata.Reversibility == Reversibility.Simple &&
            metadata.RequiresRestart &&
            metadata.Classification == (TweakClassification.HardwareSpecific |
                TweakClassification.Experimental |
                TweakClassification.CommunitySupported |
                TweakClassification.VersionSensitive))
        {
            return true;
        }
        // General gate for the id list below: Advanced, Simple, both Experimental and
        // VersionSensitive present, and neither Excluded nor Obsolete. Failing any of these
        // returns false before the id is examined.
        if (metadata.Decision != ProductDecision.Advanced ||
            metadata.Reversibility != Reversibility.Simple ||
            !metadata.Classification.HasFlag(TweakClassification.Experimental | TweakClassification.VersionSensitive) ||
            metadata.Classification.HasFlag(TweakClassification.Excluded) ||
            metadata.Classification.HasFlag(TweakClassification.Obsolete))
        {
            return false;
        }
        // A string switch compares ids exactly and case-sensitively, so an id that differs only in
        // casing falls to false.
        return metadata.Id switch
        {
            "molds.power.disable-power-throttling" or
                "qol.disable-settings-synchronization" or
                "qol.disable-screen-saver-user-policy" or
                "molds.advanced.process-scheduling" or
                "network.prefer-ipv4-global-preset" or
                "qol.disable-cloud-search-policy" or
                "power.disable-user-presence-qos" or
                "network.disable-llmnr-policy" or
                "privacy.disable-find-my-device-policy" or
                "qol.configure-wsus-detection-20h" or
                "power.disable-local-fast-startup" or
                "molds.services.upnp-host-startup" or
                "qol.disable-click-to-do-policy" or
                "qol.disable-click-to-do-user-policy" or
                "qol.hide-recently-added-apps-policy" or
                "qol.disable-store-open-with-suggestions" or
                "memory.disable-pagefile-clearing-at-shutdown-policy" or
                "qol.disable-aero-shake-policy" or
                "molds.services.search-startup" or
                "qol.disable-non-volume-autoplay-user-policy" or
                "qol.disable-autorun-commands-user-policy" or
                "qol.disable-paint-generative-fill-policy" or
                "qol.disable-all-drive-autoplay-user-policy" or
                "molds.services.function-discovery-provider" or
                "qol.disable-paint-image-creator-policy" or
                "molds.services.bluetooth-user-template" or
                "qol.disable-paint-cocreator-policy" or
                "qol.stop-preview-builds-after-public-release" or
                "molds.services.function-discovery-publication" or
                "molds.services.compatibility-assistant-startup" or
                "molds.services.ssdp-startup" => true,
            _ => false
        };
    }

    /// <summary>
    /// Qualifies only PerformancePlanId as Advanced, ComplexRecovery, no restart, and classified as
    /// exactly HardwareSpecific plus VersionSensitive.
    /// </summary>
    public static bool IsSelectedPowerPlanCreation(TweakMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        return string.Equals(metadata.Id, PerformancePlanId, StringComparison.Ordinal) &&
            metadata is { Decision: ProductDecision.Advanced, Reversibility: Reversibility.ComplexRecovery, RequiresRestart: false } &&
            metadata.Classification == (TweakClassification.HardwareSpecific | TweakClassification.VersionSensitive);
    }

    /// <summary>
    /// The only predicate here that requires the Core decision. The classification must be exactly
    /// SafeAndDocumented with no other flags.
    /// </summary>
    public static bool IsQualifiedTcpAutoTuningRepair(TweakMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        return string.Equals(metadata.Id, TcpAutoTuningRepairId, StringComparison.Ordinal) &&
            metadata is { Decision: ProductDecision.Core, Reversibility: Reversibility.ComplexRecovery, RequiresRestart: false } &&
            metadata.Classification == TweakClassification.SafeAndDocumented;
    }

    /// <summary>
    /// The property pattern compares Classification to a constant flag combination, which is an
    /// exact equality, so extra flags fail just as with == elsewhere.
    /// </summary>
    public static bool IsQualifiedNetbiosComposite(TweakMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        return string.Equals(metadata.Id, NetbiosCompositeId, StringComparison.Ordinal) &&
            metadata is
            {
                Decision: ProductDecision.Advanced,
                Reversibility: Reversibility.ComplexRecovery,
                RequiresRestart: false,
                Classification: TweakClassification.HardwareSpecific | TweakClassification.VersionSensitive
            };
    }

    /// <summary>
    /// Accepts the two fixed AC ids or any id found by SelectedPowerIndexDefinitions.Find. Unlike
    /// the recipe rules, no exact Id recheck follows the lookup. ComplexRecovery and no restart are
    /// required, with exactly HardwareSpecific plus Experimental.
    /// </summary>
    public static bool IsSelectedPowerIndexControl(TweakMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        return (metadata.Id is "power.disable-processor-idle-ac" or "storage.disable-ahci-link-power-management-ac" ||
                SelectedPowerIndexDefinitions.Find(metadata.Id) is not null) &&
            metadata.Decision == ProductDecision.Advanced &&
            metadata.Reversibility == Reversibility.ComplexRecovery &&
            !metadata.RequiresRestart &&
            metadata.Classification == (TweakClassification.HardwareSpecific | TweakClassification.Experimental);
    }

    /// <summary>
    /// Checks run in order and the first hit wins: page combining, matched ignoring case, then the
    /// dynamic P-state ids, then the RmElcg consumers. Any other id is its own owner. For example,
    /// "Memory.Disable-Page-Combining" maps to PageCombiningOwnerId, so tweaks sharing an owner
    /// resolve to one owner id.
    /// </summary>
    public static string ResolveMutationOwnerId(string tweakId)
    {
        if (string.Equals(tweakId, "memory.disable-page-combining", StringComparison.OrdinalIgnoreCase)) return PageCombiningOwnerId;
        if (NvidiaDynamicPstatePolicySemantics.IsDynamicPstatePolicyId(tweakId)) return "force-p0-state";
        return NvidiaCanonicalRegistryStateSemantics.IsRmElcgConsumerId(tweakId)
            ? "nvidia.engine-clocks.rmelcg"
            : tweakId;
    }

    /// <summary>
    /// Requires exactly five dot-separated segments: "startup", "disable", "run" (any casing), then
    /// an entry key and a fingerprint. The key must be 1 to 18 characters of lowercase letters,
    /// digits or hyphens. The fingerprint must be exactly 12 lowercase hex digits.
    /// "Startup.Disable.Run.my-app.0a1b2c3d4e5f" passes, while
    /// "startup.disable.run.MyApp.0a1b2c3d4e5f" fails on the uppercase key.
    /// </summary>
    private static bool IsOwnedCurrentUserStartupId(string tweakId)
    {
        var segments = tweakId.Split('.');
        if (segments is not [var scope, var effect, var collectionSegment, var entryNameKey, var fingerprint] ||
            !scope.Equals("startup", StringComparison.OrdinalIgnoreCase) ||
            !effect.Equals("disable", StringComparison.OrdinalIgnoreCase) ||
            !collectionSegment.Equals("run", StringComparison.OrdinalIgnoreCase) ||
            entryNameKey.Length is < 1 or > 18 ||
            fingerprint.Length != 12)
        {
            return false;
        }
        // The character ranges are case-sensitive, so uppercase letters in the last two segments
        // fail even though the first three segments ignore case.
        return entryNameKey.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'z' or '-') &&
            fingerprint.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// A missing key or any value other than "True" in some casing yields false, so comparison is
    /// opt-in per context.
    /// </summary>
    public static bool ShouldCompareBeforeRestore(TweakExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return context.Properties.TryGetValue(CompareBeforeRestoreProperty, out var value) &&
            string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Order matters: a current state matching the backup returns AlreadyRestored even if it also
    /// matches the applied state. If it matches neither, the state changed outside this tool and is
    /// preserved. Only a match with the applied state alone leads to RestoreBackup.
    /// </summary>
    public static GeneralSafeActionRestoreDisposition EvaluateRestoreDisposition(
        bool currentMatchesBackup,
        bool currentMatchesAppliedState)
    {
        if (currentMatchesBackup)
        {
            return GeneralSafeActionRestoreDisposition.AlreadyRestored;
        }

        if (!currentMatchesAppliedState)
        {
            return GeneralSafeActionRestoreDisposition.PreserveExternalChange;
        }

        return GeneralSafeActionRestoreDisposition.RestoreBackup;
    }

    /// <summary>
    /// A null report is not retryable, and a Rejected status always is, whatever the message. A
    /// Failed status counts only when the message contains both exact phrases, matched
    /// case-sensitively. Every other status returns false.
    /// </summary>
    public static bool IsRetryableNoWriteRestoreBlock(TweakRestoreReport? report)
    {
        if (report is null)
        {
            return false;
        }

        if (report.Status == RestoreStatus.Rejected)
        {
            return true;
        }

        return report.Status == RestoreStatus.Failed &&
            report.Message.Contains("Restore blocked before mutation", StringComparison.Ordinal) &&
            report.Message.Contains("No Registry preference was changed", StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds a new dictionary on each call with an ordinal key comparer, holding the one flag that
    /// ShouldCompareBeforeRestore looks for.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CreateCompareBeforeRestoreProperties() =>
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [CompareBeforeRestoreProperty] = bool.TrueString
        };
}
