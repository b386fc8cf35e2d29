/*
 * Builds the display contract for one tweak card from the tweak's metadata and an optional
 * detection result. Create validates the metadata, works out whether the tweak is a direct on/off
 * control and whether it needs a benchmark, and resolves the card state before anything else. That
 * state then feeds the label, recommendation, impact and external-policy helpers, so every
 * state-dependent field agrees with the same state. Category, sections, tier, recommendation level
 * and risk come from the metadata alone, mostly from id prefixes and exact ids checked in a fixed
 * order. Display text passes through the brand sanitizer, and the finished contract validates
 * itself before it is returned.
 */
using Molds.Contracts.Presentation;
using Molds.Core.Bios.Nvram;
using Molds.Core.Branding;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Network;
using Molds.Core.Privacy;

namespace Molds.Application.Presentation;

/// <summary>
/// Holds no instance state. Every helper is static, and the inventory id sets below are read-only
/// fields that this class never changes, so one instance can serve any number of Create calls.
/// </summary>
public sealed class TweakCardContractFactory
{
    /// <summary>
    /// A null detection means the scan has not produced a result yet. The card then shows Scanning,
    /// unless the tweak is excluded or is one of the two stored-network ids, because those are
    /// resolved as Unsupported before detection is looked at.
    /// </summary>
    public TweakCardContract Create(
        TweakMetadata metadata,
        TweakDetection? detection = null)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // Validation runs before any metadata field is read, so invalid metadata fails here
        // instead of producing a half-built contract.
        metadata.Validate();

        // Selected power index controls and power plan creation count as direct on/off controls.
        // They are also reported as reversible whatever their declared reversibility.
        var isPowerIndexControl =
            GeneralSafeActionPolicy.IsSelectedPowerIndexControl(metadata) ||
            GeneralSafeActionPolicy.IsSelectedPowerPlanCreation(metadata);
        var isDirectOnOffControl =
            GeneralSafeActionPolicy.IsSelectedConfigurationControl(metadata) ||
            isPowerIndexControl;
        // Worked example: an Experimental tweak with Simple reversibility that is not a selected
        // control gives true. The same tweak with ReadOnly reversibility gives false, and so does
        // an Experimental selected power index control.
        var requiresBenchmark =
            metadata.Classification.HasFlag(TweakClassification.Experimental) &&
            metadata.Reversibility != Reversibility.ReadOnly &&
            !isDirectOnOffControl;

        // The state is resolved first because both external-policy checks, the state label, the
        // action label, the recommended state and the impact label all read it.
        var state = ResolveState(metadata, detection, requiresBenchmark);
        // This can only be true when the state is AlreadyOptimized, and the next flag can only be
        // true when the state is NotApplicable, so at most one of the two is set for any card.
        var isExternallyControlled =
            IsWindowsErrorReportingControlledExternally(
                metadata,
                detection,
                state);
        var hasExternalConfiguration =
            IsUnsupportedWindowsConsumerFeaturesValuePresent(
                metadata,
                detection,
                state);

        // Title, both descriptions and the tooltip go through Brand. The tooltip repeats the short
        // description. The detailed description is built from the raw description and branded as a
        // whole.
        var contract = new TweakCardContract
        {
            Id = metadata.Id,
            Category = ResolveCategory(metadata.Id),
            Title = Brand(metadata.Name),
            ShortDescription = Brand(metadata.Description),
            DetailedDescription = Brand(
                BuildDetailedDescription(
                    metadata,
                    isExternallyControlled,
                    hasExternalConfiguration)),
            Tooltip = Brand(metadata.Description),
            RiskLevel = ResolveRisk(metadata),
            State = state,
            StateLabel = GetStateLabel(
                metadata,
                detection,
                state),
            ActionLabel = GetActionLabel(state),
            RequiresRestart = metadata.RequiresRestart,
            IsReversible =
                isPowerIndexControl ||
                GeneralSafeActionPolicy.IsQualifiedTcpAutoTuningRepair(metadata) ||
                GeneralSafeActionPolicy.IsQualifiedNetbiosComposite(metadata) ||
                metadata.Reversibility is
                    Reversibility.Simple or
                    Reversibility.SnapshotAndRestart,
            IsExternallyControlled = isExternallyControlled,
            HasExternalConfiguration = hasExternalConfiguration,
            RequiresBenchmark = requiresBenchmark,
            CurrentState = detection?.Message is null
                ? null
                : Brand(detection.Message),
            FirmwareBindingMode = detection?.FirmwareBindingMode?.ToString(),
            HasDocumentedFirmwareAlternative =
                detection?.HasDocumentedFirmwareAlternative,
            IsDefaultState = detection is
            {
                // This pattern is false for a null detection. It is true only when detection
                // reports AlreadyCompliant and also flags the default state, so a default but
                // still applicable setting is not marked default.
                Applicability: Applicability.AlreadyCompliant,
                IsDefaultState: true,
            },
            RecommendedState = ResolveRecommendedState(
                metadata,
                detection,
                state) is { } recommendedState
                ? Brand(recommendedState)
                : null,
            EvidenceTags = ResolveEvidenceTags(
                metadata,
                detection,
                isExternallyControlled,
                hasExternalConfiguration),
            GeneralSection = ResolveGeneralSection(metadata.Id),
            ProductAreaSection = ResolveProductAreaSection(metadata.Id),
            PerformanceTier = ResolvePerformanceTier(metadata),
            RecommendationLevel = ResolveRecommendationLevel(metadata),
            ImpactLabel = ResolveImpactLabel(metadata, detection, state)
        };

        // The contract checks itself last, so any rule it enforces across the assembled fields
        // runs before a caller receives it.
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// The two experiment prefixes are checked before the generic split because the split would map
    /// every "experiment" id to the network category. An id with no dot uses its whole text as the
    /// prefix.
    /// </summary>
    private static UiCategory ResolveCategory(string id)
    {
        // These prefixes carry no trailing dot and are compared ignoring case, so
        // "Experiment.Game-Mode-Extra" also lands in GameMode.
        if (id.StartsWith(
                "experiment.game-mode",
                StringComparison.OrdinalIgnoreCase))
        {
            return UiCategory.GameMode;
        }

        if (id.StartsWith(
                "experiment.network-",
                StringComparison.OrdinalIgnoreCase))
        {
            return UiCategory.Network;
        }

        // A count of 2 stops after the first dot, so only the first segment matters. For example,
        // "molds.power.disable-power-throttling" yields "molds", which no arm below lists, so that
        // id gets the Windows category.
        var prefix = id.Split(
            '.',
            2,
            StringSplitOptions.RemoveEmptyEntries)[0];

        // The prefix is lowercased so this switch ignores case, matching the prefix checks above.
        // apps, ui, background and qol all share Apps. Prefixes such as storage, service and
        // device are not listed and fall through to Windows.
        return prefix.ToLowerInvariant() switch
        {
            "bios" => UiCategory.Bios,
            "input" => UiCategory.InputAndUsb,
            "apps" => UiCategory.Apps,
            "ui" => UiCategory.Apps,
            "background" => UiCategory.Apps,
            "qol" => UiCategory.Apps,
            "gaming" => UiCategory.GameMode,
            "gpu" => UiCategory.Gpu,
            "cpu" => UiCategory.Cpu,
            "memory" => UiCategory.Memory,
            "power" => UiCategory.Power,
            "experiment" => UiCategory.Network,
            "network" => UiCategory.Network,
            "privacy" => UiCategory.Privacy,
            "startup" => UiCategory.Startup,
            "debloat" => UiCategory.Debloat,
            "clean" => UiCategory.Cleanup,
            "security" => UiCategory.Security,
            "recovery" => UiCategory.Restore,
            _ => UiCategory.Windows,
        };
    }

    /// <summary>
    /// Order matters because the exact-id matches must win over the broader prefixes. For example,
    /// "background.disable-automatic-storage-sense" goes to QualityOfLife before the
    /// "background." prefix would send it to Core. An id matched by nothing returns null and
    /// gets no general section.
    /// </summary>
    private static GeneralSection? ResolveGeneralSection(string id)
    {
        // The trailing dot matters. "molds.privacy.disable-telemetry" does not start with
        // "privacy.", reaches no later test and returns null.
        if (id.StartsWith(
                "privacy.",
                StringComparison.OrdinalIgnoreCase))
        {
            return GeneralSection.Privacy;
        }

        if (id.StartsWith(
                "qol.",
                StringComparison.OrdinalIgnoreCase))
        {
            return GeneralSection.QualityOfLife;
        }

        if (id.StartsWith(
                "power.",
                StringComparison.OrdinalIgnoreCase))
        {
            return GeneralSection.PowerPlan;
        }

        // Both app removal and debloat ids share the Apps section.
        if (id.StartsWith(
                "apps.",
                StringComparison.OrdinalIgnoreCase) ||
            id.StartsWith(
                "debloat.",
                StringComparison.OrdinalIgnoreCase))
        {
            return GeneralSection.Apps;
        }

        // Without these exact matches, the input id would get null and the other two would fall
        // into Core through the "background." and "gaming." prefixes below.
        if (id.Equals(
                "input.suppress-accessibility-shortcuts",
                StringComparison.OrdinalIgnoreCase) ||
            id.Equals(
                "gaming.disable-controller-gamebar-launch",
                StringComparison.OrdinalIgnoreCase) ||
            id.Equals(
                "background.disable-automatic-storage-sense",
                StringComparison.OrdinalIgnoreCase))
        {
            return GeneralSection.QualityOfLife;
        }

        // "input.windows-mouse-acceleration" is the one input id placed in Core. Every other input
        // id not named above returns null.
        if (id.StartsWith(
                "background.",
                StringComparison.OrdinalIgnoreCase) ||
            id.StartsWith(
                "ui.",
                StringComparison.OrdinalIgnoreCase) ||
            id.StartsWith(
                "gaming.",
                StringComparison.OrdinalIgnoreCase) ||
            id.Equals(
                "input.windows-mouse-acceleration",
                StringComparison.OrdinalIgnoreCase))
        {
            return GeneralSection.Core;
        }

        // A null here only removes the general section. The product area is resolved separately,
        // so one id can have both. "background.disable-automatic-storage-sense" is QualityOfLife
        // here and HardwareStorage through StorageInventoryIds.
        return null;
    }

    /// <summary>
    /// The first matching test wins: hardware areas, then the debloat areas, network areas, and
    /// finally the advanced substring and prefix tests. Order decides overlaps.
    /// "molds.advanced.usb-xhci-msi-mode" is in PeripheralInventoryIds, so it becomes
    /// HardwarePeripherals before the "msi" substring test could send it to AdvancedMsiMode.
    /// </summary>
    private static ProductAreaSection? ResolveProductAreaSection(
        string id)
    {
        // The inventory sets use an ignore-case comparer, so their lookups ignore case like the
        // prefix tests.
        if (id.StartsWith(
                "gpu.",
                StringComparison.OrdinalIgnoreCase) ||
            id.StartsWith(
                "molds.intel.",
                StringComparison.OrdinalIgnoreCase) ||
            IntelInventoryIds.Contains(id))
        {
            return ProductAreaSection.HardwareGpu;
        }

        // The CPU set pulls in ids that would otherwise land elsewhere.
        // "power.aggressive-boost-ac" gets HardwareCpu here even though its general section is
        // PowerPlan. "molds.advanced.mmcss-system-responsiveness" would otherwise reach
        // AdvancedScheduler through "mmcss".
        if (id.StartsWith(
                "cpu.",
                StringComparison.OrdinalIgnoreCase) ||
            CpuInventoryIds.Contains(id))
        {
            return ProductAreaSection.HardwareCpu;
        }

        if (id.StartsWith(
                "memory.",
                StringComparison.OrdinalIgnoreCase) ||
            MemoryInventoryIds.Contains(id))
        {
            return ProductAreaSection.HardwareMemory;
        }

        // Every "input." id lands here, including the mouse-acceleration id that the general
        // section places in Core.
        if (id.StartsWith(
                "input.",
                StringComparison.OrdinalIgnoreCase) ||
            PeripheralInventoryIds.Contains(id))
        {
            return ProductAreaSection.HardwarePeripherals;
        }

        if (id.StartsWith(
                "storage.",
                StringComparison.OrdinalIgnoreCase) ||
            StorageInventoryIds.Contains(id))
        {
            return ProductAreaSection.HardwareStorage;
        }

        // The four debloat prefixes below do not overlap, so their order among themselves does not
        // change any result. It only matters that they come before the substring tests further
        // down.
        if (id.StartsWith(
                "clean.",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.DebloatSystemCleaner;
        }

        if (id.StartsWith(
                "service.",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.DebloatServices;
        }

        if (id.StartsWith(
                "startup.",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.DebloatAutoruns;
        }

        if (id.StartsWith(
                "debloat.",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.DebloatUninstall;
        }

        // Both keyword catalogs are consulted before any network prefix, so an id found in either
        // catalog goes to the adapter tuner whatever its prefix.
        if (NetworkAdapterKeywordDefinitions.Find(id) is not null ||
            NetworkAdapterKeywordSetDefinitions.Find(id) is not null)
        {
            return ProductAreaSection.NetworkAdapterTuner;
        }

        // This has to come before the broader "experiment.network-" test below, which would give
        // NetworkTweaks instead.
        if (id.StartsWith(
            "experiment.network-eee",
            StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.NetworkAdapterTuner;
        }

        // Both network subareas are tested before the generic "network." prefix. Neither pattern
        // has a trailing separator, so "network.priority-anything" also matches.
        if (id.StartsWith(
                "network.priority",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.NetworkPriority;
        }

        if (id.StartsWith(
            "network.bufferbloat",
            StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.NetworkBufferbloat;
        }

        if (id.StartsWith(
            "network.",
            StringComparison.OrdinalIgnoreCase) ||
            id.StartsWith(
                "experiment.network-",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.NetworkTweaks;
        }

        if (id.StartsWith(
                "device.",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.AdvancedDevices;
        }

        // The substring tests look anywhere in the id, but only ids that passed every earlier test
        // reach them. An id such as "experiment.msi-mode" gets AdvancedMsiMode, while
        // "network.msi-x" would already have become NetworkTweaks.
        if (id.Contains(
                "msi",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.AdvancedMsiMode;
        }

        if (id.StartsWith(
                "security.",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.AdvancedSecurity;
        }

        // The substring order settles ties. An id that contains both "timer" and "scheduler" is
        // placed under timers and BCD.
        if (id.Contains(
                "timer",
                StringComparison.OrdinalIgnoreCase) ||
            id.Contains(
                "bcd",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.AdvancedTimersAndBcd;
        }

        if (id.Contains(
                "scheduler",
                StringComparison.OrdinalIgnoreCase) ||
            id.Contains(
                "mmcss",
                StringComparison.OrdinalIgnoreCase) ||
            id.Contains(
                "affinity",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.AdvancedScheduler;
        }

        // The remaining advanced and experiment ids land here. "experiment.game-mode" contains
        // none of the earlier substrings and reaches this test.
        if (id.StartsWith(
                "advanced.",
                StringComparison.OrdinalIgnoreCase) ||
            id.StartsWith(
                "experiment.",
                StringComparison.OrdinalIgnoreCase))
        {
            return ProductAreaSection.AdvancedExperimental;
        }

        // An id such as "qol.show-file-extensions" matches none of the tests and has no product
        // area.
        return null;
    }

    /// <summary>
    /// Extreme outranks Experimental, which outranks Privacy. Performance requires a Core-decision
    /// gaming tweak that is neither privacy nor restart-bound. Everything else is Advanced.
    /// </summary>
    private static UiPerformanceTier ResolvePerformanceTier(
        TweakMetadata metadata)
    {
        // Recovery-grade reversibility wins over every later flag, so an Experimental tweak with
        // NonReversible reversibility is Extreme, not Experimental.
        if (metadata.Classification.HasFlag(
                TweakClassification.AdvancedRecovery) ||
            metadata.Reversibility is
                Reversibility.ComplexRecovery or
                Reversibility.NonReversible)
        {
            return UiPerformanceTier.Extreme;
        }

        if (metadata.Classification.HasFlag(
                TweakClassification.Experimental))
        {
            return UiPerformanceTier.Experimental;
        }

        // The Privacy tier follows the id prefix, not the Privacy classification flag. A "gaming."
        // id flagged Privacy fails the Performance test below and ends up Advanced.
        if (metadata.Id.StartsWith(
            "privacy.",
            StringComparison.OrdinalIgnoreCase))
        {
            return UiPerformanceTier.Privacy;
        }

        // Worked example: a Gaming tweak with Decision Core and neither the Privacy nor the
        // RestartRequired flag is Performance. The same tweak with Decision Advanced, or with
        // RestartRequired set, is Advanced.
        if (metadata.Classification.HasFlag(
                TweakClassification.Gaming) &&
            !metadata.Classification.HasFlag(
                TweakClassification.Privacy) &&
            !metadata.Classification.HasFlag(
                TweakClassification.RestartRequired) &&
            metadata.Decision == ProductDecision.Core)
        {
            return UiPerformanceTier.Performance;
        }

        return UiPerformanceTier.Advanced;
    }

    /// <summary>
    /// The named privacy ids, the store-background id and startup disables are Optional
    /// even when they are experimental, because these checks come first. Among the remaining
    /// tweaks, Core-decision ones become Recommended and the rest Advanced.
    /// </summary>
    private static UiRecommendationLevel ResolveRecommendationLevel(
        TweakMetadata metadata)
    {
        // These exact ids are compared ignoring case and return Optional before the Experimental
        // check below can apply.
        if (metadata.Id.Equals(
                "privacy.maximum-app-privacy",
                StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
                "privacy.disable-compatibility-telemetry",
                StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
                "privacy.disable-advanced-telemetry",
                StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
                "privacy.disable-device-location",
                StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
                "privacy.disable-cross-device-experiences",
                StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
                "privacy.disable-clipboard-history",
                StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
                "molds.privacy.disable-telemetry",
                StringComparison.OrdinalIgnoreCase))
        {
            return UiRecommendationLevel.Optional;
        }

        if (metadata.Id.Equals(
                "background.restrict-store-background-activity",
                StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.StartsWith(
                "startup.disable.",
                StringComparison.OrdinalIgnoreCase))
        {
            return UiRecommendationLevel.Optional;
        }

        // Only Experimental tweaks that did not match the Optional exceptions above reach this
        // level.
        if (metadata.Classification.HasFlag(
            TweakClassification.Experimental))
        {
            return UiRecommendationLevel.Experimental;
        }

        // Despite its name, this flag also covers the Privacy classification and the Diagnostic,
        // Informational and Excluded decisions. A fully reversible tweak flagged Privacy is
        // therefore Optional.
        var hasNonReversibleAction =
            metadata.Classification.HasFlag(
                TweakClassification.AdvancedRecovery) ||
            metadata.Classification.HasFlag(
                TweakClassification.Privacy) ||
            metadata.Reversibility is
                Reversibility.ComplexRecovery or
                Reversibility.NonReversible ||
            metadata.Decision is
                ProductDecision.Diagnostic or
                ProductDecision.Informational or
                ProductDecision.Excluded;

        if (hasNonReversibleAction)
        {
            return UiRecommendationLevel.Optional;
        }

        // Worked example: a reversible, non-privacy tweak with Decision Core is Recommended. With
        // Decision Advanced, or any decision other than Core that the checks above let through, it
        // is Advanced.
        return metadata.Decision != ProductDecision.Core
            ? UiRecommendationLevel.Advanced
            : UiRecommendationLevel.Recommended;
    }

    /// <summary>
    /// Checks run in order: the two external-policy cases, the recovery warning, a run of exact
    /// ids, the Experimental flag, and finally the id switch. Because the Experimental check comes
    /// before the switch, an Experimental tweak never gets a switch label even when its id is
    /// listed there.
    /// </summary>
    private static string ResolveImpactLabel(
        TweakMetadata metadata,
        TweakDetection? detection,
        TweakCardState state)
    {
        // This uses the same predicate and the same state as Create, so the impact label always
        // agrees with the state label and the evidence tags.
        if (IsWindowsErrorReportingControlledExternally(
                metadata,
                detection,
                state))
        {
            return "Controlled outside MOLDS";
        }

        if (IsUnsupportedWindowsConsumerFeaturesValuePresent(
                metadata,
                detection,
                state))
        {
            return "Effect not guaranteed on this edition";
        }

        // Recovery-grade reversibility overrides every id-specific label below, including those of
        // the named service and policy ids.
        if (metadata.Reversibility is
            Reversibility.ComplexRecovery or
            Reversibility.NonReversible)
        {
            return "Advanced recovery warning";
        }

        // The ids compared with == or Ordinal in this run are case-sensitive, unlike the
        // OrdinalIgnoreCase ones, so a differently cased id skips them.
        if (metadata.Id == "molds.services.compatibility-assistant-startup")
        {
            return "Compatibility assistant startup only; policies and app behavior are separate";
        }

        if (metadata.Id is
            "molds.services.function-discovery-provider" or
            "molds.services.function-discovery-publication")
        {
            return "Discovery startup only; running state and firewall are separate";
        }

        if (metadata.Id is
            "molds.services.ssdp-startup" or
            "molds.services.upnp-host-startup")
        {
            return "Selected service startup only; running state, firewall and router are separate";
        }

        if (metadata.Id.Equals(
            "molds.services.search-startup",
            StringComparison.Ordinal))
        {
            return "Windows Search startup only; running state and index are separate";
        }

        if (metadata.Id.Equals(
            "molds.services.bluetooth-user-template",
            StringComparison.Ordinal))
        {
            return "Future Bluetooth user-service startup only";
        }

        if (metadata.Id.Equals(
            "qol.stop-preview-builds-after-public-release",
            StringComparison.OrdinalIgnoreCase))
        {
            return "Future build policy only; no immediate downgrade";
        }

        if (metadata.Id.Equals(
            "qol.disable-screen-saver-user-policy",
            StringComparison.Ordinal))
        {
            return "May affect a screen-saver-dependent lock workflow; independent locking is separate";
        }

        if (metadata.Id.Equals(
                "qol.disable-paint-image-creator-policy",
                StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
                "qol.disable-paint-cocreator-policy",
                StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
                "qol.disable-paint-generative-fill-policy",
                StringComparison.OrdinalIgnoreCase))
        {
            return "Paint policy only; generated content not restored";
        }

        if (metadata.Id.Equals(
            "qol.configure-wsus-detection-20h",
            StringComparison.Ordinal))
        {
            return "WSUS only; update scan timing may change";
        }

        if (metadata.Id.Equals(
            "power.disable-user-presence-qos",
            StringComparison.Ordinal))
        {
            return "Battery-test QoS policy; configured state only";
        }

        if (metadata.Id.Equals(
            "power.disable-local-fast-startup",
            StringComparison.Ordinal))
        {
            return "May slow startup; effective boot behavior not verified";
        }

        if (metadata.Id.Equals(
            "qol.exclude-quality-update-drivers",
            StringComparison.Ordinal))
        {
            return "Can withhold driver fixes; does not block every driver update";
        }

        if (metadata.Id.Equals(
            "memory.disable-page-combining",
            StringComparison.Ordinal))
        {
            return "May increase memory use; compare the same workload";
        }

        // Worked example: an Experimental tweak with Simple reversibility reads "Benchmark
        // required", and one with ReadOnly reversibility reads "Read-only information".
        if (metadata.Classification.HasFlag(
                TweakClassification.Experimental))
        {
            return metadata.Reversibility != Reversibility.ReadOnly
                ? "Benchmark required"
                : "Read-only information";
        }

        // The id is lowercased first, so the lowercase string arms and the Ordinal StartsWith
        // guards act case-insensitively. Arms are tried top to bottom. For an unlisted id,
        // RequiresRestart gives "Restart and feature impact". Otherwise the Privacy flag, the
        // RestartRequired flag or Decision Advanced give "Compatibility review", and anything else
        // gets the last label. The three gaming arms also depend on the card state.
        return metadata.Id.ToLowerInvariant() switch
        {
            "privacy.maximum-app-privacy" =>
                "21 privacy controls coordinated",
            "privacy.disable-windows-ads-suggestions" =>
                "Up to 17 ads and suggestion controls",
            "privacy.browser-privacy" =>
                "26 installed-browser privacy controls",
            "privacy.disable-device-location" =>
                "Turn off location policy configured",
            "privacy.disable-cross-device-experiences" =>
                "3 cross-device policy values configured",
            "privacy.disable-clipboard-history" =>
                "Clipboard-history policy only; content recovery not covered",
            var id when id.StartsWith(
                "privacy.deny-app-",
                StringComparison.Ordinal) =>
                "Apps may lose this permission",
            "privacy.disable-online-speech" =>
                "Online speech features may stop",
            "background.disable-toast-notifications" =>
                "Important alerts may be hidden",
            "privacy.disable-advertising-id" =>
                "App personalization is reduced",
            "privacy.disable-tailored-experiences" =>
                "Recommendations may be less personalized",
            "privacy.disable-activity-feed" =>
                "May affect organization backup",
            "privacy.disable-timeline-sync" =>
                "May affect organization backup",
            "privacy.disable-windows-ceip" =>
                "Windows usage analytics opt-out",
            "privacy.restrict-diagnostic-data" =>
                "Optional diagnostic data is limited",
            "privacy.disable-windows-error-reporting" =>
                "Crash reports and solution lookup stop",
            "privacy.disable-feedback-hub" =>
                "Feedback-notification policy requests suppression",
            "privacy.disable-windows-consumer-features" =>
                "Promotional consumer experiences stop",
            "privacy.disable-remote-assistance" =>
                "2 Remote Assistance policy values configured",
            "privacy.disable-compatibility-telemetry" =>
                "12 telemetry components controlled",
            "privacy.disable-advanced-telemetry" =>
                "25 telemetry controls coordinated",
            "privacy.compatibility-telemetry-audit" =>
                $"{CompatibilityTelemetryAuditPresentation.SurfaceCount} telemetry surfaces mapped",
            "privacy.advanced-diagnostics-audit" =>
                $"{AdvancedDiagnosticsAuditPresentation.SurfaceCount} diagnostic audit targets",
            "privacy.infrastructure-audit" =>
                ResolveInfrastructureAuditImpactLabel(detection),
            "background.restrict-store-background-activity" =>
                "Notifications and background sync may stop",
            var id when id.StartsWith(
                "apps.optimize-",
                StringComparison.Ordinal) =>
                "Three automatic levels · exact backup · reversible quarantine",
            var id when id.StartsWith(
                "startup.disable.",
                StringComparison.Ordinal) =>
                "Stops this app from launching at sign-in",
            "gaming.disable-game-capture" =>
                state switch
                {
                    TweakCardState.AlreadyOptimized =>
                        "Capture preferences are set to off",
                    TweakCardState.Recommended or TweakCardState.Optional =>
                        "Capture preferences are not set to off",
                    TweakCardState.Scanning =>
                        "Detecting capture preferences",
                    _ => "Compatibility review",
                },
            "gaming.disable-controller-gamebar-launch" =>
                state switch
                {
                    TweakCardState.AlreadyOptimized =>
                        "Controller shortcut is disabled",
                    TweakCardState.Recommended or TweakCardState.Optional =>
                        "Controller shortcut may be enabled",
                    TweakCardState.Scanning =>
                        "Detecting controller shortcut state",
                    _ => "Compatibility review",
                },
            "gaming.enable-windowed-game-optimizations" =>
                state switch
                {
                    TweakCardState.AlreadyOptimized =>
                        "Windowed-game preference is set to on",
                    TweakCardState.Recommended or TweakCardState.Optional =>
                        "May reduce compatible windowed-game latency",
                    TweakCardState.Scanning =>
                        "Detecting the DirectX preference token",
                    _ => "Windows 11 compatibility review",
                },
            "background.disable-automatic-storage-sense" =>
                "Automatic cleanup preference",
            _ when metadata.RequiresRestart =>
                "Restart and feature impact",
            _ when metadata.Classification
                .HasFlag(TweakClassification.Privacy) ||
                metadata.Classification
                .HasFlag(TweakClassification.RestartRequired) ||
                metadata.Decision == ProductDecision.Advanced =>
                "Compatibility review",
            _ => "No major functional impact expected",
        };
    }

    /// <summary>
    /// The detection message is passed to Parse as is, null included, and the label reads only the
    /// parsed WMI fields.
    /// </summary>
    private static string ResolveInfrastructureAuditImpactLabel(
        TweakDetection? detection)
    {
        var assessment = PrivacyInfrastructureAuditAssessment.Parse(
            detection?.Message);

        // Any status other than "Complete", compared ignoring case, means the deep WMI audit is
        // still pending, whatever the channel counts say.
        if (!assessment.PermanentWmiStatus.Equals(
                "Complete",
                StringComparison.OrdinalIgnoreCase))
        {
            return "Fast audit ready · WMI deep audit pending";
        }

        // Worked example: status complete with a recorded count of 5 and an unknown count of 0
        // gives the full inventory label. A null recorded count, or an unknown count of 2, gives
        // the incomplete label.
        return assessment.VerboseWmiChannelRecordedCount.HasValue &&
            assessment.VerboseWmiChannelUnknownCount == 0
            ? "AutoLoggers, WMI, data hosts, and NDU inventoried"
            : "Read-only audit ready · WMI channel inventory incomplete or unqualified";
    }

    /// <summary>
    /// The order sets the severity. Recovery classification or destructive reversibility gives
    /// Critical, confirmation-gated reversibility gives Advanced, and the named ids come after both.
    /// A destructive audit id would therefore still be Critical.
    /// </summary>
    private static UiRiskLevel ResolveRisk(TweakMetadata metadata)
    {
        if (metadata.Classification.HasFlag(
                TweakClassification.AdvancedRecovery) ||
            metadata.Reversibility == Reversibility.NonReversible)
        {
            return UiRiskLevel.Critical;
        }

        if (metadata.Reversibility ==
            Reversibility.ComplexRecovery)
        {
            return UiRiskLevel.Advanced;
        }

        // These two exact ids are raised to Advanced only after the reversibility checks, so a
        // NonReversible one stays Critical.
        if (metadata.Id.Equals(
            "molds.nvidia.force-p0",
            StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
            "molds.nvidia.disable-clock-gating",
            StringComparison.OrdinalIgnoreCase))
        {
            return UiRiskLevel.Advanced;
        }

        // The audit ids return UiRiskLevel.Safe before the classification fallback at the end, so
        // an audit flagged Privacy or Experimental still does not become Moderate.
        if (metadata.Id.Equals(
            "privacy.compatibility-telemetry-audit",
            StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
            "privacy.advanced-diagnostics-audit",
            StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
                "privacy.infrastructure-audit",
                StringComparison.OrdinalIgnoreCase))
        {
            return UiRiskLevel.Safe;
        }

        if (metadata.Id.Equals(
                "privacy.disable-feedback-hub",
                StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
                "privacy.disable-windows-consumer-features",
                StringComparison.OrdinalIgnoreCase))
        {
            return UiRiskLevel.Safe;
        }

        // This switch compares ids exactly and with case, unlike the ignore-case checks above. The
        // listed qol ids skip the Moderate fallback even if they carry a restart or privacy flag.
        switch (metadata.Id)
        {
            case "qol.show-file-extensions":
            case "qol.show-hidden-files":
            case "qol.hide-taskbar-chat":
            case "qol.open-explorer-to-this-pc":
            case "qol.show-explorer-full-path":
            case "qol.show-battery-percentage":
            case "qol.hide-widgets-button":
            case "qol.hide-taskbar-search":
            case "qol.disable-snap-groups":
            case "qol.hide-task-view-button":
            case "qol.left-align-taskbar":
            case "qol.disable-start-recommendations":
            case "qol.hide-start-recommended-section-policy":
            case "qol.hide-recently-added-apps-policy":
            case "qol.disable-drag-window-arrangement":
            case "qol.exclude-remote-jump-list-items":
            case "qol.disable-paint-cocreator-policy":
            case "qol.disable-cloud-search-policy":
            case "qol.disable-paint-image-creator-policy":
            case "qol.disable-paint-generative-fill-policy":
            case "qol.disable-autorun-commands-user-policy":
            case "qol.disable-aero-shake-policy":
            case "qol.show-only-windows-alt-tab":
            case "qol.disable-non-volume-autoplay-user-policy":
            case "qol.disable-all-drive-autoplay-user-policy":
            case "qol.disable-snap-layouts-hover":
            case "qol.add-control-panel-shortcut":
            case "qol.disable-taskbar-app-badges":
            case "qol.show-file-transfer-details":
            case "qol.full-wallpaper-quality":
            case "qol.hide-recent-files-jump-lists":
            case "qol.disable-taskbar-app-flashing":
            case "qol.disable-snap-bar":
                return UiRiskLevel.Safe;
        }

        // Anything left becomes Moderate if it is experimental, privacy-related, restart-bound or
        // an Advanced decision, and Safe otherwise.
        return metadata.Classification.HasFlag(
                TweakClassification.Experimental) ||
            metadata.Classification.HasFlag(
                TweakClassification.Privacy) ||
            metadata.Classification.HasFlag(
                TweakClassification.RestartRequired) ||
            metadata.Decision == ProductDecision.Advanced
                ? UiRiskLevel.Moderate
                : UiRiskLevel.Safe;
    }

    /// <summary>
    /// Any tweak without ComplexRecovery or NonReversible reversibility is admitted. Those two
    /// kinds are admitted only for the selected power controls, the qualified TCP auto-tuning
    /// repair, the qualified NetBIOS composite, and the two named stored-network ids. ResolveState
    /// consults this only when detection reports Applicable.
    /// </summary>
    private static bool AdmitsDirectApply(
        TweakMetadata metadata)
    {
        var complexOrNonReversible =
            metadata.Reversibility is
            Reversibility.ComplexRecovery or
            Reversibility.NonReversible;

        return !complexOrNonReversible ||
            GeneralSafeActionPolicy.IsSelectedPowerIndexControl(metadata) ||
            GeneralSafeActionPolicy.IsSelectedPowerPlanCreation(metadata) ||
            GeneralSafeActionPolicy.IsQualifiedTcpAutoTuningRepair(metadata) ||
            GeneralSafeActionPolicy.IsQualifiedNetbiosComposite(metadata) ||
            metadata.Id is
                "network.smb-client-stored-cache-capacity" or
                "network.qos-network-control-stored-mappings";
    }

    /// <summary>
    /// Checks run in a fixed order. Excluded tweaks and the two stored-network ids are
    /// Unsupported even before detection finishes. Missing detection means Scanning. Toggle,
    /// safe-task and irreversible entries are Informational. After that, detection applicability
    /// decides the state.
    /// </summary>
    private static TweakCardState ResolveState(
        TweakMetadata metadata,
        TweakDetection? detection,
        bool requiresBenchmark)
    {
        // Excluded tweaks are decided before the detection check, so they never show Scanning.
        if (metadata.Decision == ProductDecision.Excluded)
        {
            return TweakCardState.Unsupported;
        }

        if (metadata.Id is
            "network.smb-client-stored-cache-capacity" or
            "network.qos-network-control-stored-mappings")
        {
            return TweakCardState.Unsupported;
        }

        // With no detection yet, even read-only or informational tweaks show Scanning rather than
        // Informational.
        if (detection is null)
        {
            return TweakCardState.Scanning;
        }

        // A ReadOnly tweak is Informational even when detection reports it as Applicable, so it
        // never offers Apply.
        if (metadata.Decision is
                ProductDecision.Diagnostic or
                ProductDecision.Informational ||
            metadata.Reversibility == Reversibility.ReadOnly)
        {
            return TweakCardState.Informational;
        }

        // Worked example: a NonReversible tweak that is not one of the admitted cases becomes
        // Unsupported when detection reports Applicable. When detection reports AlreadyCompliant,
        // it still reaches the switch below and shows AlreadyOptimized.
        if (detection.Applicability == Applicability.Applicable &&
            !AdmitsDirectApply(metadata))
        {
            return TweakCardState.Unsupported;
        }

        // When a tweak is applicable, a required benchmark wins over an Advanced decision. Any
        // applicability value not listed here falls back to Scanning.
        return detection.Applicability switch
        {
            Applicability.AlreadyCompliant =>
                TweakCardState.AlreadyOptimized,
            Applicability.Applicable =>
                requiresBenchmark
                    ? TweakCardState.BenchmarkRequired
                    : metadata.Decision == ProductDecision.Advanced
                        ? TweakCardState.Optional
                        : TweakCardState.Recommended,
            Applicability.NotApplicable =>
                TweakCardState.NotApplicable,
            Applicability.Blocked =>
                TweakCardState.Unsupported,
            _ => TweakCardState.Scanning,
        };
    }

    /// <summary>
    /// The tuple arms are tried in order, so external control beats an external value, and both
    /// beat the reversibility text. Only ReadOnly and NonReversible get special wording. Simple,
    /// SnapshotAndRestart and ComplexRecovery all take the backup sentence. The raw description is
    /// used here because Create brands the whole result.
    /// </summary>
    private static string BuildDetailedDescription(
        TweakMetadata metadata,
        bool isExternallyControlled,
        bool hasExternalConfiguration) =>
        (isExternallyControlled, hasExternalConfiguration,
            metadata.Reversibility) switch
    {
        (true, _, _) =>
            $"{metadata.Description} {BuildWindowsRestartCopy(metadata)} MOLDS " +
            "has not changed the active external policy, so no MOLDS " +
            "snapshot or restore operation exists for this current state.",
        (_, true, _) =>
            $"{metadata.Description} {BuildWindowsRestartCopy(metadata)} An " +
            "unsupported external Registry value is already present. MOLDS " +
            "did not create it, will not modify or remove it on this Windows edition, and has no " +
            "snapshot or restore operation for this state.",
        (_, _, Reversibility.ReadOnly) =>
            $"{metadata.Description} {
                BuildWindowsRestartCopy(metadata)} " +
            (metadata.Decision == ProductDecision.Informational
                ? "This entry is informational and creates no backup or " +
                    "restore operation."
                : "This diagnostic is read-only and creates no backup or " +
                    "restore operation."),
        (_, _, Reversibility.NonReversible) =>
            $"{metadata.Description} {BuildWindowsRestartCopy(metadata)} " +
            "Automatic restoration is unavailable.",
        _ =>
            $"{metadata.Description} {BuildWindowsRestartCopy(metadata)} The " +
            "previous state is backed up before any supported change.",
    };

    /// <summary>
    /// If the sanitizer returns null, the original text is shown unchanged.
    /// </summary>
    private static string Brand(string value) =>
        MoldsBrandDisplay.Sanitize(value) ?? value;

    /// <summary>
    /// Blank evidence entries are dropped. An external-policy notice or the detection message is
    /// put in front, and the list is capped at four entries.
    /// </summary>
    private static IReadOnlyList<string> ResolveEvidenceTags(
        TweakMetadata metadata,
        TweakDetection? detection,
        bool isExternallyControlled,
        bool hasExternalConfiguration)
    {
        var tags = metadata.Evidence
            .Where(item => !string.IsNullOrWhiteSpace(item));

        // The fixed notice and the detection message are mutually exclusive because the two flags
        // are never both true.
        if (isExternallyControlled)
        {
            tags = new[]
            {
                "External policy detected: HKLM\\SOFTWARE\\Policies\\Microsoft\\PCHealth\\ErrorReporting\\DoReport = DWORD 0. MOLDS did not create or change this value.",
            }.Concat(tags);
        }
        else if (hasExternalConfiguration &&
            detection is not null)
        {
            tags = new[] { detection.Message }.Concat(tags);
        }

        // Take runs before Select, so a prepended notice always survives and pushes out the last
        // original item. With four evidence entries and external control, the card shows the
        // notice plus the first three entries. Each kept tag is sanitized and falls back to its
        // own text when the sanitizer returns null.
        return [.. tags.Take(4).Select(tag => MoldsBrandDisplay.Sanitize(tag) ?? tag)];
    }

    /// <summary>
    /// The external-policy checks come first, so they replace "Already optimized" or "Not
    /// applicable" for those two ids.
    /// </summary>
    private static string GetStateLabel(
        TweakMetadata metadata,
        TweakDetection? detection,
        TweakCardState state)
    {
        if (IsWindowsErrorReportingControlledExternally(
                metadata,
                detection,
                state))
        {
            return "External policy active";
        }

        if (IsUnsupportedWindowsConsumerFeaturesValuePresent(
                metadata,
                detection,
                state))
        {
            return "Unsupported policy value present";
        }

        // The audit ids read "Audit ready" only in the Informational state. While scanning or
        // unsupported they use the generic labels below.
        if ((metadata.Id.Equals(
            "privacy.compatibility-telemetry-audit",
            StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
            "privacy.advanced-diagnostics-audit",
            StringComparison.OrdinalIgnoreCase) ||
            metadata.Id.Equals(
                "privacy.infrastructure-audit",
                StringComparison.OrdinalIgnoreCase)) &&
            state == TweakCardState.Informational)
        {
            return "Audit ready";
        }

        // States not listed, such as Scanning and Applied, fall to SplitPascalCase. Scanning
        // becomes "Scanning".
        return state switch
        {
            TweakCardState.Unsupported => "Not supported",
            TweakCardState.NotApplicable => "Not applicable",
            TweakCardState.AlreadyOptimized => "Already optimized",
            TweakCardState.Informational => "Informational",
            TweakCardState.Recommended or TweakCardState.Optional =>
                "Not optimized",
            TweakCardState.BenchmarkRequired => "Benchmark required",
            TweakCardState.RestartRequired => "Restart required",
            TweakCardState.RecoveryRequired => "Recovery required",
            _ => SplitPascalCase(state.ToString()),
        };
    }

    /// <summary>
    /// Applied and RestartRequired both offer Undo. Any state not listed, present or future, falls
    /// back to "View details".
    /// </summary>
    private static string GetActionLabel(TweakCardState state) =>
        state switch
        {
            TweakCardState.Scanning => "Scanning",
            TweakCardState.Unsupported or
            TweakCardState.NotApplicable or
            TweakCardState.Informational => "View details",
            TweakCardState.AlreadyOptimized => "Optimized",
            TweakCardState.BenchmarkRequired => "Run automatic test",
            TweakCardState.Recommended or TweakCardState.Optional => "Apply",
            TweakCardState.Applied or
            TweakCardState.RestartRequired => "Undo",
            TweakCardState.RecoveryRequired => "Recover",
            _ => "View details",
        };

    /// <summary>
    /// Returns null for states not listed in the final switch, such as Scanning, Unsupported or
    /// NotApplicable. Create then leaves RecommendedState null instead of branding an empty value.
    /// </summary>
    private static string? ResolveRecommendedState(
        TweakMetadata metadata,
        TweakDetection? detection,
        TweakCardState state)
    {
        if (IsWindowsErrorReportingControlledExternally(
                metadata,
                detection,
                state))
        {
            return "Leave the external Windows policy unchanged, or remove it outside MOLDS before applying this action.";
        }

        if (IsUnsupportedWindowsConsumerFeaturesValuePresent(
                metadata,
                detection,
                state))
        {
            return "Leave the unsupported external value unchanged unless you intentionally remove it outside MOLDS.";
        }

        if (metadata.Id.Equals(
            "privacy.compatibility-telemetry-audit",
            StringComparison.OrdinalIgnoreCase))
        {
            return "Review the mapped surfaces before enabling any v0.80 Alpha 2 lockdown component. Alpha 1 makes no system change.";
        }

        if (metadata.Id.Equals(
            "privacy.advanced-diagnostics-audit",
            StringComparison.OrdinalIgnoreCase))
        {
            return AdvancedDiagnosticsAuditPresentation.Recommendation;
        }

        if (metadata.Id.Equals(
            "privacy.infrastructure-audit",
            StringComparison.OrdinalIgnoreCase))
        {
            // Unlike the other audit ids, the infrastructure audit recommendation depends on the
            // detection message, null included.
            return PrivacyInfrastructureAuditPresentation.GetRecommendation(
                detection?.Message);
        }

        return state switch
        {
            TweakCardState.AlreadyOptimized => "Keep current state",
            TweakCardState.BenchmarkRequired =>
                "Measure both states before deciding",
            TweakCardState.Recommended =>
                "Apply recommended state",
            TweakCardState.Optional => "Review before applying",
            _ => null,
        };
    }

    /// <summary>
    /// The advanced-telemetry id always gets its own restart wording, whatever its RequiresRestart
    /// flag says. Every other tweak gets one of two fixed sentences from that flag.
    /// </summary>
    private static string? BuildWindowsRestartCopy(
        TweakMetadata metadata) =>
        metadata.Id.Equals(
            "privacy.disable-advanced-telemetry",
            StringComparison.OrdinalIgnoreCase)
            ? "A Windows restart is required only when the protection groups actually changed include a Windows telemetry boundary that needs one; a PowerShell-only change does not require a restart."
            : metadata.RequiresRestart
                ? "A Windows restart may be required."
                : "No Windows restart is required.";

    /// <summary>
    /// True only when the state is NotApplicable, the id is the consumer-features tweak, and the
    /// message contains the external-value marker. The comparison with true turns the null that a
    /// missing detection produces into false.
    /// </summary>
    private static bool
        IsUnsupportedWindowsConsumerFeaturesValuePresent(
        TweakMetadata metadata,
        TweakDetection? detection,
        TweakCardState state) =>
        state == TweakCardState.NotApplicable &&
        metadata.Id.Equals(
            "privacy.disable-windows-consumer-features",
            StringComparison.OrdinalIgnoreCase) &&
        detection?.Message.Contains(
            "Existing external Registry value detected:",
            StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// True only when the state is AlreadyOptimized, the id is the error-reporting tweak and the detection
    /// message mentions the separate Internet Communication policy. Only the message text separates
    /// an external policy from a change MOLDS made itself.
    /// </summary>
    private static bool IsWindowsErrorReportingControlledExternally(
        TweakMetadata metadata,
        TweakDetection? detection,
        TweakCardState state) =>
        state == TweakCardState.AlreadyOptimized &&
        metadata.Id.Equals(
            "privacy.disable-windows-error-reporting",
            StringComparison.OrdinalIgnoreCase) &&
        detection?.Message.Contains(
            "separate Internet Communication policy",
            StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Every uppercase letter after the first becomes a space followed by its lowercase form. For
    /// example, "RestartRequired" becomes "Restart required", and the first character is kept as it
    /// is.
    /// </summary>
    private static string SplitPascalCase(string value) =>
        string.Concat(value.Select((character, index) =>
            index > 0 && char.IsUpper(character)
                ? $" {char.ToLowerInvariant(character)}"
                : character.ToString()));

    /// <summary>
    /// The inventory sets are read only by ResolveProductAreaSection and use ignore-case
    /// comparison. Each set is tested together with its area's prefix and before every later area.
    /// That is why "power.unpark-all-cores-ac" becomes HardwareCpu instead of falling through to a
    /// later area.
    /// </summary>
    private static readonly HashSet<string> CpuInventoryIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "power.prefer-performance-scheduling-ac",
        "power.prefer-performance-short-scheduling-ac",
        "molds.power.disable-power-throttling",
        "molds.advanced.process-scheduling",
        "power.disable-processor-idle-ac",
        "power.max-performance-epp-ac",
        "power.processor-minimum-100-ac",
        "power.cap-processor-maximum-99-ac",
        "molds.advanced.mmcss-system-responsiveness",
        "molds.power.disable-modern-standby",
        "molds.advanced.optimize-kernel-worker-threads",
        "power.aggressive-boost-ac",
        "power.unpark-all-cores-ac",
        "power.latency-hint-unpark-ac",
        "power.latency-hint-performance-ac",
        "power.disable-soft-park-latency-ac",
        "power.disable-throttle-states-ac",
        "molds.power.disable-event-processor",
        "molds.power.force-platform-tick",
    };

    /// <summary>
    /// Membership here moves these advanced ids into HardwareMemory before the advanced substring
    /// and prefix tests could claim them.
    /// </summary>
    private static readonly HashSet<string> MemoryInventoryIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "molds.advanced.disable-memory-compression",
        "molds.advanced.disable-paging-executive",
        "molds.advanced.svchost-split-threshold",
        "molds.advanced.disable-sysmain",
    };

    /// <summary>
    /// The storage set includes power-plan and background ids.
    /// "background.disable-automatic-storage-sense" becomes HardwareStorage here even though its
    /// category is Apps.
    /// </summary>
    private static readonly HashSet<string> StorageInventoryIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "molds.advanced.ntfs-disable-8dot3-names",
        "molds.advanced.ntfs-disable-last-access",
        "molds.advanced.ntfs-disable-encryption",
        "molds.advanced.ntfs-memory-usage",
        "power.nvme-primary-idle-timeout-max-ac",
        "power.nvme-primary-latency-tolerance-0-ac",
        "power.nvme-secondary-idle-timeout-max-ac",
        "power.nvme-secondary-latency-tolerance-0-ac",
        "power.nvme-maximum-power-level-100-ac",
        "power.disable-disk-idle-ac",
        "background.disable-automatic-storage-sense",
    };

    /// <summary>
    /// "molds.advanced.usb-xhci-msi-mode" is listed here, so it becomes HardwarePeripherals instead
    /// of AdvancedMsiMode.
    /// </summary>
    private static readonly HashSet<string> PeripheralInventoryIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "molds.advanced.mouse-data-queue-20",
        "molds.advanced.keyboard-data-queue-20",
        "molds.advanced.usb-xhci-msi-mode",
        "molds.advanced.usb-xhci-interrupt-priority",
        "power.disable-usb-selective-suspend-ac",
        "power.disable-usb3-link-power-ac",
        "molds.basic.fast-keyboard-repeat",
        "molds.advanced.keep-audio-endpoints-awake",
    };

    /// <summary>
    /// These ids join the HardwareGpu area. Without this set,
    /// "molds.advanced.disable-gpu-scheduler-preemption" would reach AdvancedScheduler through its
    /// "scheduler" substring.
    /// </summary>
    private static readonly HashSet<string> IntelInventoryIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "molds.power.intel-graphics-max-performance-ac",
        "molds.advanced.disable-gpu-scheduler-preemption",
    };
}
