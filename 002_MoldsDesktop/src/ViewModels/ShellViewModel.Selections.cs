/*
 * Exposes the shell's bindable state and keeps selections, card lists and Game Mode choices
 * consistent as the user changes them. The navigation, general-section and product-area setters
 * share one pattern: they return early on the same instance, clear the old item's IsSelected flag,
 * store the new item, mark it selected, then refresh the matching view and raise the properties
 * that depend on it. Each of the three card lists has search, filter and sort properties. Search
 * and sort changes re-run the matching sort method, filter changes call Refresh on the view, and
 * the count and label properties re-enumerate that view each time they are read. The Game Mode
 * properties gate profile and policy changes on the current session state, drop drafts that no
 * longer match, and start persistence and identity checks without awaiting them. They also build
 * their status labels from the session, the draft and the identity assessment that the rest of the
 * class keeps in private fields.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Input;
using System.Windows.Threading;
using Molds.Application.Gaming;
using Molds.Contracts.Presentation;
using Molds.Core.Gaming;
using Molds.Core.Network;
using Molds.Desktop.Services;
using Molds.Platform.Windows.Power;
using Molds.Platform.Windows.Services;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    public string ProductName { get; }
    public string VersionLabel { get; }
    public DesktopBrandingContract Branding { get; }
    public ObservableCollection<NavigationItemViewModel> Navigation { get; }
    public ObservableCollection<TweakCardViewModel> Cards { get; }
    public ObservableCollection<SystemMetricViewModel> SystemMetrics { get; }

    public ObservableCollection<SystemMetricViewModel> SmartSystemMetrics { get; }

    public ObservableCollection<GeneralSectionViewModel> GeneralSections { get; }
    public ObservableCollection<ProductAreaSectionViewModel> ProductAreaSections { get; }
    public ObservableCollection<GameModeProfile> GameModeProfiles { get; }
    public IReadOnlyList<SelectionOptionViewModel> GameModePresetOptions { get; }
    public IReadOnlyList<SelectionOptionViewModel> GameModeCpuSetPolicyOptions { get; }
    public IReadOnlyList<SelectionOptionViewModel> GameModePowerPolicyOptions { get; }
    public IReadOnlyList<SelectionOptionViewModel> GameModeNetworkPolicyOptions { get; }
    public GameModeFoundationContract GameModeFoundation { get; }

    /// <summary>
    /// Forwards to the foundation contract on every read, so it always reflects the foundation's
    /// current Features list.
    /// </summary>
    public IReadOnlyList<GameModeFeatureContract> GameModeFeatures => GameModeFoundation.Features;
    public IReadOnlyList<SelectionOptionViewModel> GeneralFilterOptions { get; }
    public IReadOnlyList<SelectionOptionViewModel> GeneralSortOptions { get; }
    public IReadOnlyList<SelectionOptionViewModel> CardFilterOptions { get; }
    public IReadOnlyList<SelectionOptionViewModel> CardSortOptions { get; }
    public IReadOnlyList<SelectionOptionViewModel> ProductAreaFilterOptions { get; }
    public IReadOnlyList<SelectionOptionViewModel> ProductAreaSortOptions { get; }
    /// <summary>
    /// Each view backs one card list. Its matching filter setter calls Refresh on it, and its
    /// search and sort setters re-sort it, so the count properties below always read the filtered
    /// and sorted result.
    /// </summary>
    public ICollectionView CardsView { get; }
    public ICollectionView GeneralCardsView { get; }
    public ICollectionView ProductAreaCardsView { get; }

    public ICommand NavigateCommand { get; }
    public ICommand OpenDetailsCommand { get; }
    public ICommand CloseDetailsCommand { get; }
    public ICommand RescanCommand { get; }
    public ICommand OpenPlanCommand { get; }
    public ICommand OpenBenchmarksCommand { get; }
    public ICommand OpenRestoreCommand { get; }
    public ICommand PreviewExecutionCommand { get; }
    public ICommand CloseExecutionCommand { get; }
    public ICommand RequestNetworkEeeBenchmarkCommand { get; }
    public ICommand ConfirmNetworkEeeBenchmarkCommand { get; }
    public ICommand CancelNetworkEeeBenchmarkCommand { get; }
    public ICommand SelectGeneralSectionCommand { get; }
    public ICommand SelectProductAreaSectionCommand { get; }
    public ICommand ToggleUserMenuCommand { get; }
    public ICommand CloseUserMenuCommand { get; }
    public ICommand OpenSettingsFromUserMenuCommand { get; }
    public ICommand OpenSmartDetectionFromUserMenuCommand { get; }
    public ICommand AddGameProfileCommand { get; }
    public ICommand RemoveGameProfileCommand { get; }
    public ICommand ConfirmGameModeIdentityCommand { get; }
    public ICommand PrepareGameModeSessionCommand { get; }
    public ICommand StartGameModeProcessSessionCommand { get; }
    public ICommand CancelGameModeProcessSessionCommand { get; }
    public ICommand RecoverGameModeSessionCommand { get; }
    public ICommand CaptureGameModeFrameTelemetryCommand { get; }
    public ICommand CancelGameModeFrameTelemetryCommand { get; }

    public NavigationItemViewModel SelectedNavigation
    {
        // The null-forgiving read returns null until a first page is assigned, even though the
        // type is non-nullable; CurrentProductAreaSections relies on this with its own null check.
        get => _selectedNavigation!;
        private set
        {
            // Assigning the item that is already current is a no-op, so re-clicking the active
            // page does not clear its search text, close details or raise a page change.
            if (ReferenceEquals(_selectedNavigation, value))
            {
                return;
            }

            // The old item is unflagged before storing the new one, so the previous page stops
            // showing as selected even when the new value is null.
            if (_selectedNavigation is not null)
            {
                _selectedNavigation.IsSelected = false;
            }

            // The side effects run only when SetProperty reports a change and the new page is
            // non-null. Assigning null clears the old flag and the field but leaves the search
            // text and details state untouched.
            if (SetProperty(ref _selectedNavigation, value) && value is not null)
            {
                value.IsSelected = true;
                RaiseWorkspacePresentationProperties();
                OnNavigationChangedForHardware();
                // This goes through the SearchText setter, so leaving a page with a non-empty
                // search also re-sorts the cards and raises the card count properties. An already
                // empty search raises nothing.
                SearchText = string.Empty;
                IsDetailsOpen = false;
                // The page-change hook runs last, after the presentation properties, the hardware
                // hook, the search reset and the details close have all taken effect for the new
                // page.
                OnPageChanged();
            }
        }
    }

    public TweakCardViewModel? SelectedCard
    {
        get => _selectedCard;
        private set
        {
            // The SysMain details observation is cancelled on any change of reference, including a
            // change to null, before the new card is stored.
            if (!ReferenceEquals(_selectedCard, value))
            {
                CancelSysMainDetailsObservation();
            }

            if (SetProperty(ref _selectedCard, value))
            {
                // The OBS review entry depends on which card is open. The command's CanExecute is
                // re-queried only when it is a RelayCommand; any other command type is silently
                // skipped.
                OnPropertyChanged(nameof(ShowsObsConfigurationReviewEntry));
                (OpenObsConfigurationReviewCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // A search change re-sorts the view rather than calling Refresh; the sort method is
            // what applies the new text.
            if (SetProperty(ref _searchText, value))
            {
                ApplyCardSort();
                RaiseCardViewProperties();
            }
        }
    }

    public SelectionOptionViewModel SelectedCardFilter
    {
        get => _selectedCardFilter;
        set
        {
            // Null writes are ignored, so the filter always keeps its last non-null option and
            // CardsView.Refresh never runs with a missing filter.
            if (value is null)
            {
                return;
            }

            if (SetProperty(ref _selectedCardFilter, value))
            {
                CardsView.Refresh();
                RaiseCardViewProperties();
            }
        }
    }

    public SelectionOptionViewModel SelectedCardSort
    {
        get => _selectedCardSort;
        set
        {
            if (value is null)
            {
                return;
            }

            if (SetProperty(ref _selectedCardSort, value))
            {
                // Sort changes go through ApplyCardSort, the same path that search changes take.
                ApplyCardSort();
                RaiseCardViewProperties();
            }
        }
    }

    /// <summary>
    /// The whole filtered view is enumerated on each read. CardResultsLabel reads it twice, so one
    /// label read walks the view twice.
    /// </summary>
    public int VisibleCardCount => CardsView.Cast<object>().Count();

    /// <summary>
    /// Only a count of exactly 1 drops the plural: 1 gives "1 setting", while 0 or 12 give "0
    /// settings" and "12 settings".
    /// </summary>
    public string CardResultsLabel =>
        $"{VisibleCardCount} setting{(VisibleCardCount == 1 ? string.Empty : "s")}";

    public GeneralSectionViewModel SelectedGeneralSection
    {
        get => _selectedGeneralSection!;
        private set
        {
            // Follows the same pattern as SelectedNavigation: re-selecting the current section
            // does nothing, and a null value only unflags the old section.
            if (ReferenceEquals(_selectedGeneralSection, value))
            {
                return;
            }

            if (_selectedGeneralSection is not null)
            {
                _selectedGeneralSection.IsSelected = false;
            }

            if (SetProperty(ref _selectedGeneralSection, value) && value is not null)
            {
                value.IsSelected = true;
                // The general view is refreshed before the title, description and power-plan flags
                // are raised, so bound counts read the new section's cards.
                GeneralCardsView.Refresh();
                OnPropertyChanged(nameof(SelectedGeneralSectionTitle));
                OnPropertyChanged(nameof(SelectedGeneralSectionDescription));
                // The power-plan review depends on the section kind, so it has to be re-raised
                // whenever the section changes.
                OnPropertyChanged(nameof(IsPowerPlanReviewVisible));
                RaiseGeneralViewProperties();
            }
        }
    }

    /// <summary>
    /// Falls back to "Core" while no section has been assigned.
    /// </summary>
    public string SelectedGeneralSectionTitle => SelectedGeneralSection?.Title ?? "Core";

    public string SelectedGeneralSectionDescription => SelectedGeneralSection?.Description ?? string.Empty;

    public InstalledPowerPlanReviewViewModel PowerPlanReview { get; }

    public ObsConfigurationReviewViewModel ObsConfigurationReview { get; }

    /// <summary>
    /// True only when a review model exists and the selected section is the PowerPlan section;
    /// before any section is chosen it is false.
    /// </summary>
    public bool IsPowerPlanReviewVisible =>
        PowerPlanReview is not null && SelectedGeneralSection?.Section is GeneralSection.PowerPlan;

    public string GeneralSearchText
    {
        get => _generalSearchText;
        set
        {
            if (SetProperty(ref _generalSearchText, value))
            {
                ApplyGeneralSort();
                RaiseGeneralViewProperties();
            }
        }
    }

    public SelectionOptionViewModel SelectedGeneralFilter
    {
        get => _selectedGeneralFilter;
        set
        {
            // Null writes from the binding are ignored, as with the other filter and sort
            // selectors.
            if (value is null)
            {
                return;
            }

            if (SetProperty(ref _selectedGeneralFilter, value))
            {
                GeneralCardsView.Refresh();
                RaiseGeneralViewProperties();
            }
        }
    }

    public SelectionOptionViewModel SelectedGeneralSort
    {
        get => _selectedGeneralSort;
        set
        {
            if (value is null)
            {
                return;
            }

            if (SetProperty(ref _selectedGeneralSort, value))
            {
                ApplyGeneralSort();
                RaiseGeneralViewProperties();
            }
        }
    }

    /// <summary>
    /// Any stops at the first visible card, unlike GeneralVisibleCount, which walks the whole view.
    /// </summary>
    public bool HasVisibleGeneralCards => GeneralCardsView.Cast<object>().Any();

    public int GeneralVisibleCount => GeneralCardsView.Cast<object>().Count();

    public string GeneralResultsLabel =>
        $"{GeneralVisibleCount} setting{(GeneralVisibleCount == 1 ? string.Empty : "s")}";

    public IReadOnlyList<ProductAreaSectionViewModel> CurrentProductAreaSections
    {
        get
        {
            // Returns an empty list before any page is selected, rather than every section.
            if (SelectedNavigation is null)
            {
                return Array.Empty<ProductAreaSectionViewModel>();
            }

            // Sections are kept when their page category matches the current page. Hardware
            // sections must also pass IsInCurrentHardwareView, and the rest are ordered by
            // SortOrder. A new array is built on every read, so callers get a snapshot rather than
            // a live list.
            return ProductAreaSections
                .Where(section => section.PageCategory == SelectedNavigation.Category)
                .Where(section => section.PageCategory != UiCategory.Hardware || IsInCurrentHardwareView(section.Section))
                .OrderBy(section => section.SortOrder)
                .ToArray();
        }
    }

    public ProductAreaSectionViewModel SelectedProductAreaSection
    {
        get => _selectedProductAreaSection!;
        private set
        {
            // Re-selecting the current section is a no-op, which also avoids queueing another
            // on-demand refresh.
            if (ReferenceEquals(_selectedProductAreaSection, value))
            {
                return;
            }

            if (_selectedProductAreaSection is not null)
            {
                _selectedProductAreaSection.IsSelected = false;
            }

            if (SetProperty(ref _selectedProductAreaSection, value) && value is not null)
            {
                value.IsSelected = true;
                // The view is refreshed and all dependent properties are raised before the
                // on-demand refresh is queued, so that work starts after the new section is fully
                // shown.
                ProductAreaCardsView.Refresh();
                OnPropertyChanged(nameof(SelectedProductAreaSectionTitle));
                OnPropertyChanged(nameof(SelectedProductAreaSectionDescription));
                // The GPU-lab and regular-area flags both depend on which section is selected, so
                // both are re-raised on every change.
                OnPropertyChanged(nameof(IsGpuLabSelected));
                OnPropertyChanged(nameof(IsRegularProductAreaSelected));
                RaiseProductAreaViewProperties();
                QueueOnDemandRefreshAfterEntrance();
            }
        }
    }

    public string SelectedProductAreaSectionTitle => SelectedProductAreaSection?.Title ?? string.Empty;

    public string SelectedProductAreaSectionDescription => SelectedProductAreaSection?.Description ?? string.Empty;

    public string ProductAreaSearchText
    {
        get => _productAreaSearchText;
        set
        {
            if (SetProperty(ref _productAreaSearchText, value))
            {
                // A search change re-sorts the product-area view through its sort method rather
                // than calling Refresh.
                ApplyProductAreaSort();
                RaiseProductAreaViewProperties();
            }
        }
    }

    public SelectionOptionViewModel SelectedProductAreaFilter
    {
        get => _selectedProductAreaFilter;
        set
        {
            // Null writes are ignored, so the product-area filter keeps its last non-null option.
            if (value is null)
            {
                return;
            }

            if (SetProperty(ref _selectedProductAreaFilter, value))
            {
                ProductAreaCardsView.Refresh();
                RaiseProductAreaViewProperties();
            }
        }
    }

    public SelectionOptionViewModel SelectedProductAreaSort
    {
        get => _selectedProductAreaSort;
        set
        {
            if (value is null)
            {
                return;
            }

            if (SetProperty(ref _selectedProductAreaSort, value))
            {
                ApplyProductAreaSort();
                RaiseProductAreaViewProperties();
            }
        }
    }

    /// <summary>
    /// Any stops at the first visible card; the count below enumerates the whole filtered view.
    /// </summary>
    public bool HasVisibleProductAreaCards => ProductAreaCardsView.Cast<object>().Any();

    public int ProductAreaVisibleCount => ProductAreaCardsView.Cast<object>().Count();

    public string ProductAreaResultsLabel =>
        $"{ProductAreaVisibleCount} setting{(ProductAreaVisibleCount == 1 ? string.Empty : "s")}";

    public bool IsUserMenuOpen
    {
        get => _isUserMenuOpen;
        // Only the class itself can open or close the menu; bindings can read it but not set it.
        private set => SetProperty(ref _isUserMenuOpen, value);
    }

    public GameModeProfile? SelectedGameProfile
    {
        get => _selectedGameProfile;
        set
        {
            // While suppression is on, binding writes are dropped entirely, including the change
            // notification and all of the persistence below.
            if (_suppressGameModeProfileSelectionBinding)
            {
                return;
            }

            // While a session runs, recovery is pending, a preset benchmark is active or a
            // compatibility check runs, switching to a profile with a different ProfileId is
            // refused. A value with the same ProfileId still passes, so a refreshed instance of
            // the same profile can be stored.
            if ((IsGameModeProcessSessionRunning || HasPendingGameModeRecovery
                    || IsGameModePresetBenchmarkActive
                    || IsGameModeCompatibilityCheckRunning)
                && value?.ProfileId != _selectedGameProfile?.ProfileId)
            {
                return;
            }

            // Nothing below runs unless the stored profile actually changed.
            if (!SetProperty(ref _selectedGameProfile, value))
            {
                return;
            }

            // A prepared draft belongs to one profile. Selecting another profile, or none,
            // discards the draft together with the process session and its progress, so no later
            // step can start a session for the wrong executable.
            if (_gameModeSessionDraft is not null
                && _gameModeSessionDraft.ProfileId != value?.ProfileId)
            {
                _gameModeSessionDraft = null;
                _gameModeProcessSession = null;
                _gameModeProcessProgress = null;
                if (_gameModeProfilesLoaded && !_suppressGameModeProfilePersistence)
                {
                    // The saved session state is deleted without awaiting, and only after profiles
                    // have loaded and persistence is not suppressed, so loading a profile never
                    // erases what it is loading.
                    _ = DeleteGameModeSessionStateSafeAsync();
                }
            }

            if (_gameModeProfilesLoaded && !_suppressGameModeProfilePersistence)
            {
                // The profile list is saved under the same two conditions, also without awaiting.
                _ = PersistGameModeProfilesSafeAsync();
            }

            // The profile's stored CPU, power and network choices are applied to the selectors
            // before the status text and properties are raised.
            ApplyGameModeProfilePolicySettings(value);
            GameModeSetupStatus = value is null
                ? "Select the exact game executable to create a safe local profile."
                : $"{value.DisplayName} is selected. MOLDS is checking the exact executable identity before session preparation.";
            // The previous executable's identity result and compatibility state are cleared first,
            // so the labels read as unverified until the new check finishes.
            _selectedGameIdentityAssessment = null;
            ClearGameModeCompatibilityState();
            if (_gameModeProfilesLoaded)
            {
                // The identity check is started only once profiles have loaded, and it is not
                // awaited, so the setter returns immediately.
                _ = RefreshSelectedGameIdentityAsync(value);
            }
            RaiseGameModeProperties();
        }
    }

    public SelectionOptionViewModel SelectedGameModePreset
    {
        get => _selectedGameModePreset;
        set
        {
            // The CPU policy gate also guards the preset, so presets cannot change while a
            // session, recovery, benchmark, compatibility check or setup operation is active.
            if (value is null || !CanSelectGameModeCpuPolicy)
            {
                return;
            }

            if (!SetProperty(ref _selectedGameModePreset, value))
            {
                return;
            }

            // With persistence suppressed, the preset is stored and described but the definition
            // is not applied, the draft is not invalidated and nothing is saved.
            if (!_suppressGameModePolicyPersistence)
            {
                // "custom" leaves the individual CPU, power and network selectors as they are; any
                // other value overwrites them from the preset definition.
                if (!value.Value.Equals("custom", StringComparison.Ordinal))
                {
                    ApplyPresetDefinition(value.Value);
                }
                // A changed preset invalidates any prepared draft, so a session cannot start with
                // the policies chosen before the change.
                InvalidatePreparedGameModeDraftForPolicyChange();
                _ = PersistSelectedGameModePolicySafeAsync();
            }

            GameModeSetupStatus = value.Value.Equals("custom", StringComparison.Ordinal)
                ? "Custom per-game policy bundle selected. Individual CPU Set, power, and network choices are stored for this exact executable profile."
                : $"{value.Label} selected. It's saved for this game and used for its next session.";
            OnPropertyChanged(nameof(GameModeSelectedPresetDescription));
            RaiseGameModeProperties();
        }
    }

    /// <summary>
    /// Looks up the description on every read from the currently selected preset value.
    /// </summary>
    public string GameModeSelectedPresetDescription =>
        GameModePresetCatalog.GetRequired(SelectedGameModePreset.Value).Description;

    public string GameModePresetFoundationDescription =>
        "Every preset supervises the exact game process, holds a MOLDS timer request and raises the game's priority to Above normal while it runs. Timer precision in the game is unverified. Presets differ only in processor cores, power plan and game traffic priority.";

    public SelectionOptionViewModel SelectedGameModeCpuSetPolicy
    {
        get => _selectedGameModeCpuSetPolicy;
        set
        {
            if (value is null || !CanSelectGameModeCpuPolicy)
            {
                return;
            }

            if (SetProperty(ref _selectedGameModeCpuSetPolicy, value))
            {
                // Only the exact value "prefer-performance" produces the performance-cores
                // message; any other value is reported as Windows Managed.
                GameModeSetupStatus = value.Value.Equals("prefer-performance", StringComparison.Ordinal)
                    ? "Prefer Performance Cores selected. MOLDS will inspect Windows CPU efficiency classes after exact process attachment, arm an exact process-default CPU Set baseline, and apply only when the topology is compatible."
                    : "Windows Managed selected. MOLDS will inspect hybrid CPU topology but will not change process-default CPU Sets.";
                OnPropertyChanged(nameof(GameModeSelectedCpuSetPolicyDescription));
                // Each individual policy change goes through the same handler after the status
                // text is set.
                HandleIndividualGameModePolicyChanged();
                RaiseGameModeProperties();
            }
        }
    }

    /// <summary>
    /// Gates every Game Mode policy selector, not only the CPU one. It is true only when no setup,
    /// session, recovery, benchmark or compatibility work is active, and any session is in a final
    /// state. For example, a session still in WaitingForProcess keeps every selector locked.
    /// </summary>
    public bool CanSelectGameModeCpuPolicy =>
        !IsGameModeSetupBusy
        && !IsGameModeProcessSessionRunning
        && !HasPendingGameModeRecovery
        && !IsGameModePresetBenchmarkActive
        && !IsGameModeCompatibilityCheckRunning
        && (_gameModeProcessSession is null
            || _gameModeProcessSession.State is GameModeProcessSessionState.Completed
                or GameModeProcessSessionState.Cancelled
                or GameModeProcessSessionState.Failed);

    public string GameModeSelectedCpuSetPolicyDescription =>
        SelectedGameModeCpuSetPolicy.Value.Equals("prefer-performance", StringComparison.Ordinal)
            ? "Soft process-default CPU Sets select the highest Windows efficiency class. Hard affinity is never changed, and incompatible or homogeneous systems remain Windows-managed."
            : "Windows and the hardware scheduler retain full control of process placement. Topology is still audited and reported.";

    public SelectionOptionViewModel SelectedGameModePowerPolicy
    {
        get => _selectedGameModePowerPolicy;
        set
        {
            if (value is null || !CanSelectGameModeCpuPolicy)
            {
                return;
            }

            if (SetProperty(ref _selectedGameModePowerPolicy, value))
            {
                // There are three outcomes: performance AC with runner power policies available,
                // performance AC while they are unavailable, and any other value, which is treated
                // as Windows Managed power.
                GameModeSetupStatus = value.Value.Equals("molds-performance-ac", StringComparison.Ordinal)
                    ? AreGameModePowerPoliciesAvailable
                        ? "MOLDS Performance AC requested. A temporary AC-only plan requires fresh process, power, backup and recovery checks before any change; this selection is not an applied plan."
                        : "MOLDS Performance AC requested but unavailable while exact power-plan recovery is being validated. Windows-managed power remains in use; the saved choice does not create a plan."
                    : "Windows Managed power selected. The active Windows power scheme will not be changed by Game Mode.";
                OnPropertyChanged(nameof(GameModeSelectedPowerPolicyDescription));
                HandleIndividualGameModePolicyChanged();
                RaiseGameModeProperties();
            }
        }
    }

    /// <summary>
    /// Uses the same availability check as the setter, so the description changes when the runner's
    /// power-policy availability changes, even though the stored choice does not.
    /// </summary>
    public string GameModeSelectedPowerPolicyDescription =>
        SelectedGameModePowerPolicy.Value.Equals("molds-performance-ac", StringComparison.Ordinal)
            ? AreGameModePowerPoliciesAvailable
                ? "Requests a session-only clone and supported AC values, with DC values unchanged. Creation, verification, exact restore and deletion require fresh eligibility and recovery checks; performance benefit is unverified."
                : "Unavailable while exact power-plan recovery is being validated. The choice is saved for this game, but Game Mode leaves the Windows power plan unchanged."
            : "The current Windows power scheme remains active and unchanged.";

    public SelectionOptionViewModel SelectedGameModeNetworkPolicy
    {
        get => _selectedGameModeNetworkPolicy;
        set
        {
            if (value is null || !CanSelectGameModeCpuPolicy)
            {
                return;
            }

            if (SetProperty(ref _selectedGameModeNetworkPolicy, value))
            {
                // Only the exact value "molds-game-traffic-priority" selects the QoS message; any
                // other value is reported as Windows Managed network.
                GameModeSetupStatus = value.Value.Equals("molds-game-traffic-priority", StringComparison.Ordinal)
                    ? "MOLDS Game Traffic Priority selected. After exact process attachment, MOLDS will create and verify one session-owned Local Computer QoS policy for the exact executable. Because this Windows store can persist until cleanup, MOLDS must delete and verify it on exit, cancel, failure, or recovery."
                    : "Windows Managed network selected. Game Mode will not create a QoS policy or change adapter, TCP, DNS, firewall, or route settings.";
                OnPropertyChanged(nameof(GameModeSelectedNetworkPolicyDescription));
                HandleIndividualGameModePolicyChanged();
                RaiseGameModeProperties();
            }
        }
    }

    public string GameModeSelectedNetworkPolicyDescription =>
        SelectedGameModeNetworkPolicy.Value.Equals("molds-game-traffic-priority", StringComparison.Ordinal)
            ? "Creates one session-owned Local Computer Policy-based QoS rule for the exact game path, matching TCP and UDP and requesting DSCP 46. The rule can persist until MOLDS explicitly deletes it on exit, cancel, failure, or recovery. Routers, access points, VPNs, or ISPs may ignore or rewrite endpoint markings, so latency improvement is not guaranteed."
            : "Windows retains its current traffic handling. No temporary QoS rule or adapter mutation is created.";

    /// <summary>
    /// Picks the preset id in order of precedence: the running session's id, then the prepared
    /// draft's id, then the selector's value. The label therefore shows the preset actually in use
    /// rather than a later selection.
    /// </summary>
    public string GameModePresetLabel =>
        $"{GameModePresetCatalog.GetRequired(_gameModeProcessSession?.PresetId ?? _gameModeSessionDraft?.PresetId ?? SelectedGameModePreset.Value).Label} · stored per exact game profile";

    /// <summary>
    /// Shows the profile's name and executable file name when a profile is selected, and the
    /// foundation's detected-game text otherwise.
    /// </summary>
    public string GameModeDetectedGameLabel =>
        SelectedGameProfile is { } profile
            ? $"{profile.DisplayName} · {profile.ExecutableFileName}"
            : GameModeFoundation.DetectedGameLabel;

    public string GameModeSessionStateLabel
    {
        get
        {
            // Pending recovery takes precedence over every other state, including an attached
            // session.
            if (HasPendingGameModeRecovery)
            {
                return "Interrupted session · recovery needed before anything else";
            }

            var session = _gameModeProcessSession;
            if (session is null)
            {
                // Without a session, the order is: identity check in progress, then identity not
                // current, then prepared draft, then ready. A missing profile falls back to the
                // foundation's label.
                if (SelectedGameProfile is not null && IsGameModeIdentityChecking)
                {
                    return "Checking the game file · preparing is paused";
                }

                if (SelectedGameProfile is not null && !IsSelectedGameModeIdentityCurrent)
                {
                    // A null assessment or an unlisted kind falls to the generic review message,
                    // so an unverified identity always reads as blocked.
                    return _selectedGameIdentityAssessment?.Kind switch
                    {
                        GameExecutableIdentityChangeKind.LikelyGameUpdate =>
                            "Game updated · confirm the new version before preparing",
                        GameExecutableIdentityChangeKind.SecurityReviewRequired =>
                            "Security review required · preparing is blocked",
                        GameExecutableIdentityChangeKind.ExecutableMissing =>
                            "Game file missing · preparing is blocked",
                        _ => "Game file needs review · preparing is blocked"
                    };
                }

                if (_gameModeSessionDraft is not null)
                {
                    return "Session prepared · start monitoring";
                }

                return SelectedGameProfile is null
                    ? GameModeFoundation.SessionStateLabel
                    : "Ready · prepare a session";
            }

            // WaitingForProcess and Monitoring are split by whether the session is actually
            // running. A Monitoring state with no running session reports that recovery is needed.
            return session.State switch
            {
                GameModeProcessSessionState.WaitingForProcess =>
                    IsGameModeProcessSessionRunning
                        ? "Waiting for the game to start · nothing applied yet"
                        : "Waiting session paused · resume or cancel",
                GameModeProcessSessionState.Monitoring =>
                    IsGameModeProcessSessionRunning
                        ? $"Game running · MOLDS is supervising its policies (process {session.ProcessId})"
                        : $"Monitoring interrupted (process {session.ProcessId}) · recovery needed",
                GameModeProcessSessionState.Completed =>
                    session.ExitCode is { } exitCode
                        ? $"Session finished · the game closed (exit code {exitCode}) · everything put back"
                        : "Session finished · the game closed · everything put back",
                GameModeProcessSessionState.Cancelled => "Session cancelled · the game was left running",
                GameModeProcessSessionState.Failed =>
                    $"Session failed · {session.FailureReason}",
                _ => "Session state unavailable"
            };
        }
    }

    public string GameModeProcessIdentityLabel
    {
        get
        {
            var session = _gameModeProcessSession;
            if (session is null)
            {
                return "No process identity attached";
            }

            // A Cancelled session with no ProcessId never attached, so it falls through to the
            // default "No process identity attached" text.
            return session.State switch
            {
                GameModeProcessSessionState.WaitingForProcess =>
                    "Exact executable path armed · no process attached",
                GameModeProcessSessionState.Monitoring or GameModeProcessSessionState.Completed =>
                    $"PID {session.ProcessId} · exact path and process start time verified",
                GameModeProcessSessionState.Cancelled when session.ProcessId is { } pid =>
                    $"PID {pid} was supervised before cancellation",
                GameModeProcessSessionState.Failed =>
                    "Exact process supervision did not complete",
                _ => "No process identity attached"
            };
        }
    }

    public string GameModeElapsedLabel
    {
        get
        {
            var progress = _gameModeProcessProgress;
            // Live progress is preferred when it holds a positive duration; a zero duration falls
            // back to the session timestamps.
            if (progress is not null && progress.Elapsed > TimeSpan.Zero)
            {
                return FormatGameModeElapsed(progress.Elapsed);
            }

            var session = _gameModeProcessSession;
            // A session that never attached, or no session at all, reports "Not running".
            if (session?.AttachedAtUtc is not { } attachedAt)
            {
                return "Not running";
            }

            // An unfinished session is measured up to the current UTC time, so a session attached
            // five minutes ago and still running yields a five-minute span on each read.
            return FormatGameModeElapsed(
                (session.FinishedAtUtc ?? DateTimeOffset.UtcNow) - attachedAt);
        }
    }

    /// <summary>
    /// Reads the runner's flag on every access; the value is not cached here.
    /// </summary>
    public bool AreGameModeProcessPoliciesAvailable =>
        _gameModeProcessSessionRunner.ProcessPoliciesAvailable;

    public bool AreGameModePowerPoliciesAvailable =>
        _gameModeProcessSessionRunner.PowerPoliciesAvailable;
}
