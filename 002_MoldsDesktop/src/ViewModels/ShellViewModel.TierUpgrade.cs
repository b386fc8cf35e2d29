/*
 * Builds the shell's presentation layer for three things: workspace navigation, customer wording
 * on action and restore confirmations, and plan-tier gating. The sidebar rail is cached in the
 * _rail fields by EnsureRail, and the workspace flags are raised together whenever the workspace
 * changes. Tweak ids are sorted into typed confirmation sets by exact string match, and that
 * choice decides whether a card's own scope and saved-state text is shown or replaced by fixed
 * wording. The Interrupt Moderation inspection listens to this view model's own PropertyChanged to
 * follow page and busy-state changes. The tier code routes blocked commands to one upgrade
 * overlay, whose text reads _upgradeTier and _eliteUnlockFeature as set by OpenUpgrade, and
 * re-evaluates cards and notices when the account's licence mode changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Molds.Application.Gpu;
using Molds.Application.Licensing;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;
using Molds.Core.Domain;
using Molds.Core.Gaming;
using Molds.Core.Gpu;
using Molds.Core.Performance;
using Molds.Core.Power;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Security;
using Molds.Platform.Windows.Services;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    // Sidebar rail groups are cached per workspace and navigation count; EnsureRail()
    // recomputes them only when the cached groups no longer apply.
    private ShellViewModel EnsureRail()
    {
        // Read once so the comparison, the filter and the cached name all use the same workspace
        // value.
        var workspace = ActiveWorkspaceName;

        // The rail is rebuilt when the workspace differs from the cached one, unless the cached
        // rail belongs to Tune or Hardware and the new workspace is neither. A change in
        // Navigation.Count always forces a rebuild. Example: going from Tune to Overview keeps
        // Tune's rail, while Overview to Tune, or Tune to Hardware, rebuilds it.
        if ((workspace != _railWorkspace
                && !((_railWorkspace is "Tune" or "Hardware") && workspace is not ("Tune" or "Hardware")))
            || Navigation.Count != _railSourceCount)
        {
            // The cache keys are stored before the arrays are filled, so the next call compares
            // against this workspace and count.
            _railWorkspace = workspace;
            _railSourceCount = Navigation.Count;
            // Only sidebar-visible items whose category maps to the current workspace enter the
            // rail.
            _railAll = Navigation
                .Where(item => item.ShowInSidebar && WorkspaceFor(item.Category) == workspace)
                .ToArray();
            // For Hardware, the filtered array is replaced by the result of ComposeHardwareRail
            // before the split below.
            if (workspace == "Hardware")
            {
                _railAll = ComposeHardwareRail(_railAll);
            }

            // Splits the rail on IsToolArea, so every item lands in exactly one of the primary and
            // tool groups.
            _railPrimary = _railAll.Where(item => !IsToolArea(item.Category)).ToArray();
            _railTools = _railAll.Where(item => IsToolArea(item.Category)).ToArray();
        }

        // Returns the instance so that a call can be chained with a read of the refreshed rail.
        return this;
    }

    /// <summary>
    /// Only Hardware gets its own primary label; every other workspace shows "Windows".
    /// </summary>
    public string ActiveWorkspacePrimaryGroupLabel => ActiveWorkspaceName == "Hardware"
        ? "Devices & firmware"
        : "Windows";
    /// <summary>
    /// Constant label; it is still raised with the other workspace properties.
    /// </summary>
    public string ActiveWorkspaceToolGroupLabel => "Tools";
    /// <summary>
    /// Derived from the tool navigation, so it is raised alongside it.
    /// </summary>
    public bool HasActiveWorkspaceToolNavigation => ActiveWorkspaceToolNavigation.Any();
    /// <summary>
    /// Tune and Hardware use the split layout, except on the Benchmarks page, which is full width
    /// in any workspace.
    /// </summary>
    public bool IsFullWidthWorkspace => ActiveWorkspaceName is not ("Tune" or "Hardware")
        || SelectedNavigation?.Category == UiCategory.Benchmarks;
    /// <summary>
    /// Each Is*Workspace flag compares the active name with one fixed, case-sensitive string.
    /// </summary>
    public bool IsOverviewWorkspace => ActiveWorkspaceName == "Overview";
    public bool IsPlayWorkspace => ActiveWorkspaceName == "Play";
    public bool IsTuneWorkspace => ActiveWorkspaceName == "Tune";
    public bool IsHardwareWorkspace => ActiveWorkspaceName == "Hardware";
    public bool IsHistoryWorkspace => ActiveWorkspaceName == "History";
    public bool IsAccountWorkspace => ActiveWorkspaceName == "Account";

    /// <summary>
    /// Any property derived from the active workspace must be raised here, or its bindings keep
    /// showing the previous workspace.
    /// </summary>
    private void RaiseWorkspacePresentationProperties()
    {
        OnPropertyChanged(nameof(ActiveWorkspaceName));
        OnPropertyChanged(nameof(ActiveWorkspaceNavigation));
        OnPropertyChanged(nameof(ActiveWorkspacePrimaryNavigation));
        OnPropertyChanged(nameof(ActiveWorkspaceToolNavigation));
        OnPropertyChanged(nameof(ActiveWorkspacePrimaryGroupLabel));
        OnPropertyChanged(nameof(ActiveWorkspaceToolGroupLabel));
        OnPropertyChanged(nameof(HasActiveWorkspaceToolNavigation));
        OnPropertyChanged(nameof(IsFullWidthWorkspace));
        OnPropertyChanged(nameof(IsOverviewWorkspace));
        OnPropertyChanged(nameof(IsPlayWorkspace));
        OnPropertyChanged(nameof(IsTuneWorkspace));
        OnPropertyChanged(nameof(IsHardwareWorkspace));
        OnPropertyChanged(nameof(IsHistoryWorkspace));
        OnPropertyChanged(nameof(IsAccountWorkspace));
        // The global search navigation also depends on the workspace, so it is refreshed in the
        // same pass.
        RaiseGlobalSearchNavigationProperties();
    }

    // Fixed customer wording for the Review-stage current state.
    public string GeneralActionCustomerCurrentState => ShowsBrowserMemoryPresetChoice
        ? _pendingGeneralActionDetection?.Message
            ?? "Choose a configuration, then select Review to acquire its current stored state. No change is prepared yet."
        : _pendingGeneralActionDetection?.Applicability switch
        {
            Applicability.Applicable => "Different from the requested configuration",
            Applicability.AlreadyCompliant => "Requested configuration already present",
            Applicability.NotApplicable => "Unavailable on this system",
            Applicability.Blocked => "Blocked — review the compatibility information",
            _ => "Not checked"
        };

    /// <summary>
    /// Removes only the exact ordinal text " (0 / 0 / 0)"; other counts stay. Example: "Enabled (0
    /// / 0 / 0)" becomes "Enabled", while "Enabled (1 / 0 / 0)" is unchanged.
    /// </summary>
    public string GeneralActionCustomerTargetState => GeneralActionTargetState.Replace(
        " (0 / 0 / 0)",
        string.Empty,
        StringComparison.Ordinal);

    // Typed policy cards already carry their customer scope text; other cards get the fixed scope family.
    public string GeneralActionCustomerScope => UsesTypedPolicyConfirmation(_pendingGeneralActionCard?.Id)
        ? GeneralActionScopeLabel
        : CustomerScope(GeneralActionScopeLabel);
    /// <summary>
    /// Three outcomes in order: a pending historical BCD observation is read-only, any other
    /// pending restore is re-compared live, and no pending restore means unverified.
    /// </summary>
    public string GeneralRestoreCustomerCurrentState =>
        _pendingGeneralRestoreConfirmation is not null && IsHistoricalBcdObservation(_pendingGeneralRestoreConfirmation.TweakId)
            ? "Read-only comparison only; automatic recovery is unavailable."
            : _pendingGeneralRestoreConfirmation is not null
            ? "The live configuration is compared again before restoration"
            : "Current state has not been verified";
    /// <summary>
    /// The saved previous state is shown verbatim only for typed restore ids; all other restores
    /// get a disclaimer instead of unverified values.
    /// </summary>
    public string GeneralRestoreCustomerSavedState =>
        _pendingGeneralRestoreConfirmation is null
            ? "No verified original available"
            : UsesTypedRestoreConfirmation(_pendingGeneralRestoreConfirmation.TweakId)
                ? _pendingGeneralRestoreConfirmation.SavedPreviousState
                : "Saved transaction material; original values and recovery eligibility are not certified by this summary";
    // Typed restore summaries already supply the complete customer scope.
    public string GeneralRestoreCustomerScope => UsesTypedRestoreConfirmation(_pendingGeneralRestoreConfirmation?.TweakId)
        ? GeneralRestoreScopeLabel
        : CustomerScope(GeneralRestoreScopeLabel);
    /// <summary>
    /// Typed restore ids are three explicit ids plus every id that is a historical BCD observation,
    /// uses a typed policy confirmation or uses a typed catalog confirmation.
    /// </summary>
    private static bool UsesTypedRestoreConfirmation(string? id)
        => id is "molds.nvidia.disable-clock-gating"
            or "molds.nvidia.force-p0"
            or "qol.disable-first-sign-in-animation-policy"
            || IsHistoricalBcdObservation(id)
            || UsesTypedPolicyConfirmation(id)
            || UsesTypedCatalogConfirmation(id);
    /// <summary>
    /// An id counts as catalog-typed when any of the four definition lookups finds it, or when it
    /// equals one of the listed fixed ids or NvidiaV3CompetitiveId.
    /// </summary>
    private static bool UsesTypedCatalogConfirmation(string? id) => CatalogRegistryRecipeDefinitions.Find(id) is not null
        || CatalogTaskBundleDefinitions.Find(id) is not null
        || SelectedPowerIndexDefinitions.Find(id) is not null
        || NvidiaBaseProfileSettingDefinitions.Find(id) is not null
        || id == "nvidia.v3-base-profile-gsync" || id == NvidiaV3CompetitiveId || id == "nvidia.drs.maximum-profile"
        || id == "network.tcp-autotuning-normal";
    /// <summary>
    /// These five ids are the ones whose restore is shown as a read-only comparison without
    /// automatic recovery.
    /// </summary>
    private static bool IsHistoricalBcdObservation(string? id) => id is
        "molds.power.disable-dynamic-tick"
        or "molds.power.remove-forced-platform-clock"
        or "molds.mitigations.hypervisor"
        or "molds.mitigations.elam"
        or "molds.mitigations.vsm";
    /// <summary>
    /// Exactly twelve privacy capability-denial ids return true; every other value, null included,
    /// returns false.
    /// </summary>
    private static bool IsCapabilityConsentAction(string? id) => id switch
    {
        "privacy.deny-app-location" or "privacy.deny-app-contacts" or "privacy.deny-app-calendar"
        or "privacy.deny-app-account-info" or "privacy.deny-app-call-history" or "privacy.deny-app-phone-calls"
        or "privacy.deny-app-diagnostics" or "privacy.deny-app-email" or "privacy.deny-app-tasks"
        or "privacy.deny-app-messaging" or "privacy.deny-app-radio-control" or "privacy.deny-app-voice-activation" => true,
        _ => false
    };
    /// <summary>
    /// Matching is exact and case-sensitive. A new policy card whose id is missing here, from
    /// IsCapabilityConsentAction and from IsBravePreferenceAction loses its own scope text and is
    /// mapped through CustomerScope.
    /// </summary>
    private static bool UsesTypedPolicyConfirmation(string? id) => IsCapabilityConsentAction(id) || IsBravePreferenceAction(id) || id is
        "apps.firefox.disable-telemetry-policy" or "privacy.disable-find-my-device-policy"
        or "molds.privacy.disable-typing-insights"
        or "apps.edge.manual-channel-updates-policy"
        or "apps.brave.balanced-memory-saver-policy"
        or "apps.chrome.maximum-memory-saver-policy"
        or "privacy.disable-compatibility-telemetry"
        or "molds.privacy.disable-consumer-features"
        or "privacy.disable-windows-error-reporting"
        or "qol.disable-store-open-with-suggestions"
        or "apps.edge.disable-channel-updates-policy"
        or "apps.chrome.balanced-memory-saver-policy"
        or "apps.edge.disable-background-mode-policy"
        or "gaming.disable-controller-gamebar-launch"
        or "molds.privacy.disable-contact-harvesting"
        or "privacy.disable-cross-device-experiences"
        or "qol.disable-paint-generative-fill-policy"
        or "qol.disable-autorun-commands-user-policy"
        or "apps.edge.balanced-efficiency-policy"
        or "molds.power.disable-power-throttling"
        or "qol.disable-settings-synchronization"
        or "privacy.disable-settings-online-tips"
        or "privacy.disable-input-tip-collection"
        or "privacy.disable-tailored-experiences"
        or "molds.privacy.disable-ink-collection"
        or "qol.disable-screen-saver-user-policy"
        or "apps.edge.maximum-efficiency-policy"
        or "molds.privacy.disable-cloud-content"
        or "privacy.disable-app-launch-tracking"
        or "qol.hide-recently-added-apps-policy"
        or "qol.disable-drag-window-arrangement"
        or "apps.brave.maximum-memory-saver-policy"
        or "apps.edge.disable-startup-boost-policy"
        or "apps.firefox.disable-app-update-policy"
        or "molds.basic.disable-store-autodownload"
        or "input.suppress-accessibility-shortcuts"
        or "background.disable-content-suggestions"
        or "background.disable-toast-notifications"
        or "molds.privacy.disable-feedback-prompts"
        or "privacy.advanced-telemetry.device-name" or "qol.disable-paint-image-creator-policy"
        or "apps.chrome.disable-background-mode-policy"
        or "apps.firefox.manual-app-update-only-policy"
        or "background.disable-automatic-storage-sense"
        or "qol.disable-all-drive-autoplay-user-policy"
        or "molds.services.function-discovery-provider"
        or "apps.chrome.enable-intensive-wake-up-throttling-policy"
        or "apps.firefox.disable-background-app-update-policy"
        or "apps.adobe.disable-acrobat-update-service-startup"
        or "apps.chrome.disable-legacy-update-service-startup"
        or "privacy.disable-advanced-telemetry"
        or "molds.basic.disable-news-interests"
        or "qol.exclude-remote-jump-list-items"
        or "qol.disable-paint-cocreator-policy"
        or "qol.exclude-quality-update-drivers"
        or "power.disable-user-presence-qos"
        or "qol.disable-cloud-search-policy"
        or "ui.disable-transparency-effects"
        or "privacy.disable-device-location"
        or "power.disable-local-fast-startup"
        or "molds.basic.disable-auto-updates"
        or "input.windows-mouse-acceleration"
        or "privacy.restrict-diagnostic-data"
        or "qol.disable-taskbar-app-flashing"
        or "qol.hide-recent-files-jump-lists"
        or "molds.services.upnp-host-startup"
        or "memory.disable-pagefile-clearing-at-shutdown-policy"
        or "apps.optimize-edge"
        or "apps.optimize-brave"
        or "apps.optimize-adobe"
        or "qol.classic-alt-tab"
        or "apps.optimize-discord"
        or "apps.optimize-firefox"
        or "apps.optimize-spotify"
        or "qol.enable-long-paths"
        or "qol.show-hidden-files"
        or "qol.hide-taskbar-chat"
        or "apps.optimize-chrome"
        or "qol.disable-snap-bar"
        or "apps.optimize-obs"
        or "apps.optimize-streamlabs"
        or "qol.show-file-extensions"
        or "molds.appearance.dark-mode"
        or "qol.enable-numlock-startup"
        or "molds.appearance.disable-notification-center"
        or "privacy.disable-promoted-content-suggestions"
        or "privacy.advanced-telemetry.diagnostic-limits"
        or "qol.stop-preview-builds-after-public-release"
        or "molds.basic.disable-onedrive-sync"
        or "molds.basic.disable-audio-ducking"
        or "privacy.disable-clipboard-history"
        or "privacy.disable-remote-assistance" or "qol.disable-start-recommendations"
        or "network.prefer-ipv4-global-preset"
        or "molds.basic.remove-menu-delay"
        or "molds.basic.disable-game-mode"
        or "privacy.disable-online-speech" or "privacy.disable-activity-feed" or "privacy.disable-timeline-sync"
        or "qol.show-only-windows-alt-tab" or "qol.disable-aero-shake-policy"
        or "molds.services.search-startup"
        or "gaming.enable-game-mode" or "qol.hide-widgets-button" or "qol.disable-snap-groups"
        or "gaming.disable-game-capture"
        or "qol.show-explorer-full-path" or "qol.enable-taskbar-end-task"
        or "qol.show-battery-percentage" or "molds.services.ssdp-startup" or "ui.reduce-windows-animations" or "privacy.disable-feedback-hub" or "privacy.disable-windows-ceip"
        or "qol.open-explorer-to-this-pc"
        or "network.disable-llmnr-policy"
        or "background.restrict-store-background-activity"
        or "privacy.disable-inking-typing-personalization"
        or "molds.services.function-discovery-publication"
        or "privacy.disable-website-language-personalization"
        or "apps.firefox.disable-maintenance-service-startup"
        or "privacy.disable-advertising-id"
        or "molds.privacy.disable-tailored"
        or "qol.disable-taskbar-app-badges"
        or "qol.disable-snap-layouts-hover"
        or "qol.add-control-panel-shortcut"
        or "qol.show-file-transfer-details"
        or "privacy.disable-personalization-privacy-acceptance"
        or "apps.chrome.disable-current-update-service-startup"
        or "qol.hide-task-view-button"
        or "qol.left-align-taskbar"
        or "qol.hide-start-recommended-section-policy"
        or "apps.adobe.disable-update-service-startup"
        or "qol.disable-non-volume-autoplay-user-policy"
        or "molds.services.compatibility-assistant-startup"
        or "apps.chrome.disable-legacy-update-machine-service-startup"
        or "apps.chrome.disable-current-update-internal-service-startup";

    // Maps a card scope onto the fixed customer scope family.
    private static string CustomerScope(string scope) =>
        scope.StartsWith("Current user", StringComparison.Ordinal)
            ? "Current Windows user · the features described above only"
            : scope.StartsWith("This device", StringComparison.Ordinal)
                ? "This device · the features described above only"
                : scope.StartsWith("Detected application", StringComparison.Ordinal)
                    ? scope
                    : "The supported Windows or application features described above";

    /// <summary>
    /// Ignores anything that is not a string naming a defined UiCategory value.
    /// </summary>
    private void OpenWorkspace(object? parameter)
    {
        // Parsing is case-sensitive, so "Network" navigates and "network" does nothing.
        // Enum.TryParse also accepts numeric strings, which IsDefined then limits to declared
        // values.
        if (parameter is string value
            && Enum.TryParse(value, ignoreCase: false, out UiCategory category)
            && Enum.IsDefined(category))
        {
            // The whole switch goes through NavigateToCategory; this method only validates the
            // parameter.
            NavigateToCategory(category);
        }
    }

    // Read-only Interrupt Moderation inspection shown on the Network page.
    public InterruptModerationConfigurationInspectionViewModel InterruptModerationInspection { get; private set; } = null!;

    /// <summary>
    /// The inspection panel belongs to the Network page only.
    /// </summary>
    public bool ShowsInterruptModerationInspection => SelectedNavigation?.Category == UiCategory.Network;

    /// <summary>
    /// Must run once per instance, because each call adds another PropertyChanged subscription.
    /// </summary>
    private void InitializeInterruptModerationInspection(
        Molds.Core.Devices.IInterruptModerationConfigurationObservationReader reader)
    {
        // CanInspectInterruptModeration is passed as a delegate, so availability is read fresh
        // each time the inspection asks for it.
        InterruptModerationInspection = new InterruptModerationConfigurationInspectionViewModel(
            reader,
            new InterruptModerationConfigurationInspectionFactory(),
            CanInspectInterruptModeration);
        // The handler dereferences InterruptModerationInspection without a null check, so it is
        // subscribed only after the inspection is assigned.
        PropertyChanged += OnInterruptModerationInspectionScopeChanged;
        // Sets the initial scope, since no SelectedNavigation change may arrive before the page is
        // first shown.
        UpdateInterruptModerationInspectionScope();
    }

    /// <summary>
    /// Inspection is allowed only on the Network page while none of the ten scan, execution,
    /// confirmation, benchmark or Game Mode busy states is active.
    /// </summary>
    private bool CanInspectInterruptModeration()
        => ShowsInterruptModerationInspection && !IsScanning && !IsExecutionRunning
           && !IsGeneralActionBusy && !IsGeneralActionConfirmationOpen
           && !IsGeneralRestoreConfirmationOpen && !IsLiveBenchmarkRunning
           && !IsBenchmarkConsentOpen && !IsGameModeProcessSessionRunning
           && !IsGameModePresetBenchmarkActive && !IsGameModeCompatibilityCheckRunning;

    /// <summary>
    /// The view model observes its own notifications, so the inspection follows page and busy-state
    /// changes without extra calls from each setter.
    /// </summary>
    private void OnInterruptModerationInspectionScopeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // A page change alters both the scope and the visibility flag, so both are updated here.
        if (args.PropertyName == nameof(SelectedNavigation))
        {
            UpdateInterruptModerationInspectionScope();
            OnPropertyChanged(nameof(ShowsInterruptModerationInspection));
        }
        else if (args.PropertyName is nameof(IsScanning)
            or nameof(IsExecutionRunning) or nameof(IsGeneralActionBusy)
            or nameof(IsGeneralActionConfirmationOpen)
            or nameof(IsGameModeProcessSessionRunning)
            or nameof(IsGameModePresetBenchmarkActive)
            or nameof(IsGeneralRestoreConfirmationOpen) or nameof(IsLiveBenchmarkRunning)
            or nameof(IsBenchmarkConsentOpen) or nameof(IsGameModeCompatibilityCheckRunning))
        {
            // The names checked above must match the busy flags read by
            // CanInspectInterruptModeration; a flag missing from either list leaves availability
            // stale.
            InterruptModerationInspection.RefreshAvailability();
        }
    }

    /// <summary>
    /// Passes the adapters from the current system profile, which may be null before a scan,
    /// together with the visibility flag.
    /// </summary>
    private void UpdateInterruptModerationInspectionScope()
        => InterruptModerationInspection?.SetScope(
            _currentSystemProfile?.NetworkAdapters,
            ShowsInterruptModerationInspection);

    /// <summary>The tweak ids available in Free mode.</summary>
    public static IReadOnlyList<string> FreeTweakIds => MoldsTierPolicy.FreeTweakIds;

    /// <summary>The Free-mode allowed cleanup targets (basic).</summary>
    public static IReadOnlyList<string> FreeCleanupIds => MoldsTierPolicy.FreeCleanupIds;

    /// <summary>The account's effective tier.</summary>
    public MoldsTier EffectiveTier => Account.EffectiveTier;
    /// <summary>
    /// True only for exactly Free; the checks below compare tiers by their enum order.
    /// </summary>
    public bool IsFreeMode => EffectiveTier == MoldsTier.Free;

    /// <summary>The effective tier is below Elite.</summary>
    public bool IsBelowElite => EffectiveTier < MoldsTier.Elite;
    /// <summary>
    /// Delegates to MoldsTierPolicy, so free status is decided there and not by the card.
    /// </summary>
    public static bool IsFreeTweak(string id) => MoldsTierPolicy.IsFreeTweak(id);

    /// <summary>A tweak card is licence-locked when its required tier is above
    /// the effective tier.</summary>
    public bool IsTierLocked(TweakCardViewModel card)
    {
        // A null card throws instead of being treated as unlocked.
        ArgumentNullException.ThrowIfNull(card);
        // Locked only when the required tier is strictly higher. Example: under Premium, a Premium
        // card is open and an Elite card is locked.
        return card.RequiredTier > EffectiveTier;
    }

    // — Elite unlock overlay ———————————————————————————

    private bool _isEliteUnlockOpen;

    /// <summary>
    /// Overlay visibility; it is opened by OpenUpgrade and closed by the two commands below or by a
    /// qualifying licence change.
    /// </summary>
    public bool IsEliteUnlockOpen
    {
        get => _isEliteUnlockOpen;
        // Private setter, so only this class opens or closes the overlay.
        private set => SetProperty(ref _isEliteUnlockOpen, value);
    }

    /// <summary>
    /// The overlay properties read _upgradeTier directly, so OpenUpgrade must raise them whenever
    /// it changes the tier.
    /// </summary>
    public MoldsTier UpgradeTier => _upgradeTier;
    public bool UpgradeHighlightsPremium => _upgradeTier == MoldsTier.Premium;
    public bool UpgradeHighlightsElite => _upgradeTier == MoldsTier.Elite;
    /// <summary>
    /// The badge text comes from MoldsTiers for the tier currently being offered.
    /// </summary>
    public string UpgradeBadgeLabel => MoldsTiers.BadgeLabel(_upgradeTier);
    /// <summary>
    /// Any upgrade tier other than Premium shows the Elite title, since OpenUpgrade stores only
    /// Premium or Elite.
    /// </summary>
    public string EliteUnlockTitle => _upgradeTier != MoldsTier.Premium
        ? "Upgrade to MOLDS Elite"
        : "Unlock MOLDS Premium or Elite";
    /// <summary>
    /// The requested feature is named when one was given; an empty or whitespace feature falls back
    /// to "This control".
    /// </summary>
    public string EliteUnlockMessage => !string.IsNullOrWhiteSpace(_eliteUnlockFeature)
        ? $"{_eliteUnlockFeature} is part of {MoldsTiers.ProductName(_upgradeTier)}."
        : $"This control is part of {MoldsTiers.ProductName(_upgradeTier)}.";
    /// <summary>
    /// In the Elite variant, the first sentence about keeping Premium controls is prepended only
    /// when the effective tier is already Premium.
    /// </summary>
    public string EliteUnlockDetail => _upgradeTier != MoldsTier.Premium
        ? (EffectiveTier == MoldsTier.Premium ? "Your MOLDS Premium plan keeps every Windows, Privacy and App control. " : string.Empty)
          + "The Hardware, Drivers, Kernel and BIOS NVRAM engines belong to MOLDS Elite: NVIDIA Clean Driver, Intel, Radeon, "
          + "CPU, Mem & Storage, Mitigations, Advanced, the MOLDS Performance Power Plan and BIOS NVRAM. Nothing was changed."
        : "MOLDS Free includes the Overview, History with Restore, basic Cleanup and 15 essential tweaks. MOLDS Premium unlocks every Windows, Privacy, Apps, "
          + "Services, Cleanup and Play control; MOLDS Elite adds the Hardware, Drivers, Kernel and BIOS NVRAM engines. Nothing was changed.";
    /// <summary>
    /// Constant label; it is still raised by OpenUpgrade with the other overlay text.
    /// </summary>
    public string EliteUnlockActionLabel => "Go to Account & Activate";

    /// <summary>The Elite plan options shown on the unlock overlay.</summary>
    public IReadOnlyList<ElitePlanOptionViewModel> EliteUnlockPlans => Account.ElitePlans;

    /// <summary>Compact per-plan price line on the tier-upgrade screens.</summary>
    public string UpgradePremiumPriceLine =>
        "from " + PremiumPlanCatalog.Monthly.CompactPriceTag
        + " or " + PremiumPlanCatalog.Annual.CompactPriceTag;
    /// <summary>
    /// Joins the compact monthly and annual price tags from the Elite catalogue into one line.
    /// </summary>
    public string UpgradeElitePriceLine =>
        "from " + ElitePlanCatalog.Monthly.CompactPriceTag
        + " or " + ElitePlanCatalog.Annual.CompactPriceTag;

    /// <summary>Customer "you unlock" lines.</summary>
    public string UpgradePremiumUnlocks => "Every Windows, Privacy, Apps, Services, Cleanup and Play control · Profile Vault";
    /// <summary>
    /// Fixed text; unlike the benefit lists, it carries no counts.
    /// </summary>
    public string UpgradeEliteUnlocks => "Everything in Premium + Hardware, Drivers, Kernel & BIOS NVRAM engines";

    /// <summary>
    /// Created on first use and cached in its field, so bindings always get the same command
    /// instance.
    /// </summary>
    public ICommand CloseEliteUnlockCommand =>
        _closeEliteUnlockCommand ??= new RelayCommand(_ => IsEliteUnlockOpen = false);

    /// <summary>
    /// The overlay is closed first, so it is no longer showing when the Account workspace opens.
    /// </summary>
    public ICommand GoToAccountActivateCommand =>
        _goToAccountActivateCommand ??= new RelayCommand(_ =>
        {
            IsEliteUnlockOpen = false;
            // Navigation happens only if OpenWorkspaceCommand accepts "Account"; otherwise the
            // overlay just closes.
            if (OpenWorkspaceCommand.CanExecute("Account"))
            {
                OpenWorkspaceCommand.Execute("Account");
            }
        });

    /// <summary>
    /// The rounded count is shown only when positive. Example: 120 gives "120+ Windows, Privacy
    /// &amp; App Optimizations", and 0 drops the number.
    /// </summary>
    public IReadOnlyList<string> UpgradePremiumBenefits =>
        [
            Account.PremiumControlsRoundedCount > 0
                ? $"{Account.PremiumControlsRoundedCount}+ Windows, Privacy & App Optimizations"
                : "Windows, Privacy & App Optimizations",
            $"Live Game Supervisor & {PlayBoostIds.All.Count} Session Boosts",
            "Personal Profile Vault"
        ];

    /// <summary>
    /// Same rule for the total count: a positive value gives "All N+ Controls", otherwise the
    /// wording has no number.
    /// </summary>
    public IReadOnlyList<string> UpgradeEliteBenefits =>
        [
            Account.AllControlsRoundedCount > 0
                ? $"All {Account.AllControlsRoundedCount}+ Controls + Hardware, CPU & Kernel"
                : "All Controls + Hardware, CPU & Kernel",
            "Telemetry-Free NVIDIA Driver Studio",
            "BIOS NVRAM Engine & MOLDS Performance Power Plan"
        ];

    /// <summary>
    /// Constant reassurance line shown on the overlay.
    /// </summary>
    public string EliteUnlockReassurance =>
        "Nothing was changed · Restore and History stay free in every plan.";

    /// <summary>Shows the tier-upgrade overlay, naming the feature that needs the higher plan.</summary>
    internal void OpenUpgrade(MoldsTier required, string? feature)
    {
        // Every tier other than Premium, including Free, is treated as Elite, so the overlay
        // offers only one of those two plans.
        _upgradeTier = required == MoldsTier.Premium ? MoldsTier.Premium : MoldsTier.Elite;
        // The message names the feature the customer actually wanted.
        _eliteUnlockFeature = feature?.Trim() ?? string.Empty;
        // These properties all read _upgradeTier or _eliteUnlockFeature and are raised before the
        // overlay opens, so it never shows the previous request's text.
        foreach (var name in new[] { nameof(UpgradeTier), nameof(UpgradeHighlightsPremium),
                 nameof(UpgradeHighlightsElite), nameof(UpgradeBadgeLabel), nameof(EliteUnlockTitle), nameof(EliteUnlockMessage),
                 nameof(EliteUnlockDetail), nameof(EliteUnlockActionLabel),
                 nameof(UpgradePremiumBenefits), nameof(UpgradeEliteBenefits) })
        {
            OnPropertyChanged(name);
        }
        // Opened last, after the text it displays has been refreshed.
        IsEliteUnlockOpen = true;
    }

    /// <summary>Confirms the required tier with the account and opens the upgrade
    /// overlay when it is not confirmed.</summary>
    internal async Task<bool> ConfirmLicensedTierAsync(MoldsTier required, string? feature)
    {
        // Free or lower succeeds at once without asking the account; higher tiers wait for
        // Account.ConfirmTierAsync.
        if (required <= MoldsTier.Free || await Account.ConfirmTierAsync(required))
        {
            return true;
        }
        // A failed confirmation opens the overlay for the same tier and feature, and false tells
        // the caller to stop.
        OpenUpgrade(required, feature);
        return false;
    }

    /// <summary>If the effective tier is below <paramref name="required"/>, opens
    /// the overlay and returns true (caller should stop). Single entry point
    /// keeps every gated command one line.</summary>
    internal bool OpenUpgradeIfBelow(MoldsTier required, string? feature)
    {
        // Effective tier equal to or above the requirement passes; there is no account call here,
        // unlike ConfirmLicensedTierAsync.
        if (EffectiveTier >= required) return false;
        OpenUpgrade(required, feature);
        return true;
    }

    /// <summary>Refreshes every tier-dependent surface when the effective tier changes.
    /// Hooked only once.</summary>
    private void HookLicensing(AccountViewModel account)
    {
        // Guards against double subscription, which would run OnLicenceModeChanged twice per
        // licence change.
        if (_licensingHooked)
        {
            return;
        }

        _licensingHooked = true;
        // The handler is an inline lambda with no stored reference, so this subscription is not
        // removed here.
        account.LicenceModeChanged += (_, _) => OnLicenceModeChanged();
    }

    private void OnLicenceModeChanged()
    {
        // Card badges are refreshed first, and the cleanup view is updated only if it exists.
        ApplyTierBadges();
        _cleanup?.RaiseTierState();
        // The overlay closes only when the new tier reaches the tier it was offering. Example:
        // with an Elite offer, moving to Premium leaves it open.
        if (EffectiveTier >= _upgradeTier)
        {
            IsEliteUnlockOpen = false; // a purchase that unlocks this feature closes the overlay
        }

        // EliteUnlockDetail depends on the effective tier, so it is raised with the tier flags.
        OnPropertyChanged(nameof(EffectiveTier));
        OnPropertyChanged(nameof(IsFreeMode));
        OnPropertyChanged(nameof(IsBelowElite));
        OnPropertyChanged(nameof(EliteUnlockDetail));
        // The imported profile, settings, notification, pre-flight and Play boost surfaces all
        // depend on the tier and are refreshed after each licence change.
        RaiseImportedProfileProperties();
        RaiseSettingsLicenceProperties();
        RefreshLicenseNotification();
        RefreshPreFlight();
        RaisePlayBoostProperties();
    }

    /// <summary>Every card resolves its locked tier from the current effective tier.</summary>
    private void ApplyTierBadges()
    {
        // Before the cards are loaded there is nothing to badge; a later licence change will apply
        // the badges.
        if (Cards is null)
        {
            return;
        }

        // Read once so every card is compared against the same tier.
        var tier = EffectiveTier;
        foreach (var card in Cards)
        {
            // Null means unlocked; otherwise the card is locked at its required tier. Example:
            // under Premium, an Elite card gets Elite and a Premium card gets null.
            card.SetLockedTier(card.RequiredTier <= tier
                ? null
                : card.RequiredTier);
        }
    }

    /// <summary>Keeps the account's catalogue counts in step with the loaded card set.</summary>
    private void RefreshTierCatalogCounts()
    {
        // Needs both the cards and the account; otherwise the counts are left as they are.
        if (Cards is null || _account is null)
        {
            return;
        }

        // Counts only reversible, available, supported cards without a required vendor label and
        // whose id does not start with "bios." (case-insensitive).
        var countable = Cards
            .Where(card => card.Contract.IsReversible
                && !card.IsUnavailable
                && !card.HasRequiredVendorLabel
                && card.State != TweakCardState.Unsupported
                && !card.Id.StartsWith("bios.", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Passes two numbers: the countable cards at Premium or below, and all countable cards.
        _account.UpdateTierCatalogCounts(
            countable.Count(card => card.RequiredTier <= MoldsTier.Premium),
            countable.Length);
    }

    /// <summary>Wraps the GPU and Lab commands that need a higher plan, so a lower
    /// tier routes to the upgrade overlay.</summary>
    private void GateEliteGpuLabCommands()
    {
        // Each line replaces the property with a wrapper around whatever it holds at that moment,
        // so this must run after the inner commands are built.
        OpenAdvancedNvidiaInstallerCommand = TierGated(OpenAdvancedNvidiaInstallerCommand, MoldsTier.Elite, "NVIDIA driver installer");
        OpenDduToolCommand = TierGated(OpenDduToolCommand, MoldsTier.Elite, "Display Driver Uninstaller");
        ReviewApplySmartNvidiaProfileCommand = TierGated(ReviewApplySmartNvidiaProfileCommand, MoldsTier.Elite, "NVIDIA SMART profile");
        OpenMoldsUsefulProgramCommand = TierGated(OpenMoldsUsefulProgramCommand, MoldsTier.Premium, "Useful Programs");
    }

    /// <summary>
    /// The wrapper checks the effective tier first and opens the overlay at once when it is too
    /// low. It then asks the account to confirm the tier, and only after both checks pass runs the
    /// inner command. CanExecute still comes from the inner command. Example: a Premium user
    /// opening the Display Driver Uninstaller sees the Elite overlay, and the inner command never
    /// runs.
    /// </summary>
    private ICommand TierGated(ICommand inner, MoldsTier required, string feature) =>
        new RelayCommand(async parameter =>
        {
            if (OpenUpgradeIfBelow(required, feature) || !await ConfirmLicensedTierAsync(required, feature))
            {
                return;
            }

            inner.Execute(parameter);
        }, inner.CanExecute);

    /// <summary>Broad Cleanup actions are Premium; Basic Cleanup is not.</summary>
    internal bool IsCleanupLocked(string targetId) => EffectiveTier < MoldsTier.Premium && !MoldsTierPolicy.IsFreeCleanup(targetId);

    /// <summary>
    /// The collection is built on first access and then cached in _notifications.
    /// </summary>
    public ObservableCollection<NotificationItemViewModel> Notifications => _notifications ??= BuildNotifications();

    /// <summary>
    /// One fixed list shared by all instances, starting with "All".
    /// </summary>
    public static IReadOnlyList<string> NotificationFilterNames { get; } =
        new[] { "All", "Updates", "Licenses", "Warnings", "Testimonials", "News" };
    /// <summary>
    /// Instance property that exposes the shared static list for binding.
    /// </summary>
    public IReadOnlyList<string> NotificationFilters => NotificationFilterNames;
}
