using System.ComponentModel;
using System.Windows.Input;
using Molds.Application.Experiments.Network;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Recovery;
using Molds.Core.Tools;
using Molds.Desktop.Services;
using Molds.Desktop.ViewModels.Bios;
using Molds.Platform.Windows.Catalog;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// The shell's general state: the fields the general pages share, the scan and details flags, the
/// page flags, the pre-flight checklist and the General restore request.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>Shown once the core scan is done and the remaining details load per page.</summary>
    private const string CoreScanCompleteOnDemandStatus = "Core scan complete · page details load when opened";

    /// <summary>Scan status prefix of a failed detailed hardware read; startup counts as settled with it.</summary>
    private const string DetailedInventoryUnavailablePrefix = "Detailed hardware inventory unavailable";

    /// <summary>The one action that removes leftover service keys; it restarts nothing but needs a visible confirmation.</summary>
    private const string LeftoverServiceKeysId = "services.remove-leftover-service-keys";

    /// <summary>The competitive NVIDIA v3 base profile, whose card also drives the NVIDIA profile page.</summary>
    private const string NvidiaV3CompetitiveId = "nvidia.v3-base-profile-competitive";

    /// <summary>The page's entrance animation finishes before its on-demand reads start.</summary>
    private static readonly TimeSpan OnDemandRefreshAfterEntranceDelay = TimeSpan.FromMilliseconds(350);

    private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(4);

    /// <summary>The quick filter chips: the state filters of the General filter list.</summary>
    private static readonly string[] QuickFilterValues = ["all", "available", "active", "owned"];

    /// <summary>
    /// The category pages that list their cards through the Tune card-page root, one page each;
    /// the NVIDIA page has its own card page.
    /// </summary>
    private static readonly UiCategory[] TuneCardPageCategories =
    [
        UiCategory.Basic,
        UiCategory.Privacy,
        UiCategory.Power,
        UiCategory.Mitigations,
        UiCategory.Services,
        UiCategory.Appearance,
        UiCategory.Radeon
    ];

    /// <summary>
    /// Pages a search result can open and filter by its search text: the Tune card pages and the
    /// NVIDIA page.
    /// </summary>
    private static readonly HashSet<UiCategory> GlobalSearchPages = [.. TuneCardPageCategories, UiCategory.Nvidia];

    private readonly Molds.Platform.Windows.Detection.WindowsSystemDetector _systemDetector;
    private readonly DesktopShellCatalog _shellCatalog;
    private readonly IReadOnlyList<ITweak> _tweaks;
    private readonly INetworkEeeBenchmarkRunner _networkEeeBenchmarkRunner;
    private readonly Func<CancellationToken, ValueTask<GeneralSafeActionJournalScan>>? _generalHistoryJournalReader;
    /// <summary>Cards by id, ignoring case; built once in the constructor.</summary>
    private readonly Dictionary<string, TweakCardViewModel> _cardsById;

    private TweakTransactionEngine _generalActionTransactionEngine = null!;
    private TweakRestoreEngine _generalActionRestoreEngine = null!;
    private IBackupStore _generalActionBackupStore = null!;
    private ITransactionReportStore _transactionReportStore = null!;
    private IRestoreReportStore _restoreReportStore = null!;
    private IGeneralSafeActionOperationGate _generalActionOperationGate = null!;

    private SystemProfile? _currentSystemProfile;
    private SystemOverviewContract _systemOverview;
    private ExecutionExperienceContract _executionExperience;
    private OptimizationPlanContract _optimizationPlan;
    private DesktopScanSummaryContract _scanSummary;
    private Guid _executionOperationId;
    private NetworkEeeBenchmarkResult? _lastNetworkEeeResult;

    private bool _isScanning;
    private bool _isBackgroundInventoryRunning;
    private bool _isDetailsOpen;
    private bool _isDetailsTechnicalInventoryExpanded;
    private bool _isExecutionOverlayOpen;
    private bool _isBenchmarkConsentOpen;
    private bool _isLiveBenchmarkRunning;
    private bool _isGameModeFrameTelemetryRunning;
    private bool _isDetailedHardwareInventoryFresh;
    private bool _isSmartSystemInventoryFresh;
    private bool _isFirmwareInventoryFresh;
    private bool _isStorageInventoryFresh;
    private bool _isPeripheralInventoryFresh;
    private bool _biosPrewarmQueued;
    private bool _licensingHooked;
    private bool _runtimeProtectionCloseRequested;
    private int _onDemandAfterEntranceGeneration;
    private CancellationTokenSource? _sysMainDetailsCancellation;
    private string? _railWorkspace;

    // General actions and restores.
    private bool _isGeneralActionBusy;
    private bool _isGeneralActionConfirmationOpen;
    private bool _isGeneralRestoreConfirmationOpen;
    private bool _isGeneralHistoryReady;
    private bool _isExplorerRefreshRunning;
    private string? _generalHistoryAuthorityIssue;
    private TransactionReport? _latestGeneralTransactionReport;
    private TweakRestoreReport? _latestGeneralRestoreReport;
    private TweakCardViewModel? _pendingGeneralActionCard;
    private ITweak? _pendingGeneralActionTweak;
    private TweakDetection? _pendingGeneralActionDetection;
    private bool _pendingExternalResetConfirmation;
    private ITweak? _pendingGeneralRestoreTweak;
    private BackupReference? _pendingGeneralRestoreBackupReference;
    private GeneralSafeActionRestoreConfirmationContract? _pendingGeneralRestoreConfirmation;
    private TransactionReport? _pendingGeneralRestoreSourceReport;
    private GeneralRestoreIntent _pendingGeneralRestoreIntent = GeneralRestoreIntent.History;
    private TweakCardViewModel? _directSwitchCard;
    private bool _directSwitchOutcomeSuppressed;
    private Task? _lastCardSwitch;
    private TweakCardViewModel? _pendingApplicationOptimizationCard;
    private string? _selectedApplicationOptimizationId;
    private bool _isApplicationOptimizationLevelSelectorOpen;
    private bool _isApplicationOptimizationReviewOnly;
    private bool _isBrowserMemoryPresetSelection;
    private SelectionOptionViewModel? _selectedBrowserMemoryPreset;
    private bool _isSupportReceiptExportBusy;
    private bool _isPublishingSmbClientCacheAvailability;
    private bool _isPublishingQosNetworkControlStoredMappingsAvailability;
    private bool _isRestoreAllConfirming;
    private bool _isRestoreAllRunning;
    private RelayCommand? _requestRestoreAllCommand;
    private RelayCommand? _confirmRestoreAllCommand;
    private RelayCommand? _cancelRestoreAllCommand;

    // Application suites.
    private IReadOnlyList<AppSuiteViewModel>? _appSuites;
    private ICollectionView? _appSuitesView;
    private PageActivityViewModel? _appsPageActivity;
    private AppSuiteViewModel? _pendingAppSuite;
    private bool _pendingAppSuiteRestores;
    private bool _isAppSuiteRunning;
    private bool _isAppSuitePresenceRunning;
    private RelayCommand? _requestAppSuiteCommand;
    private RelayCommand? _requestAppSuiteRestoreCommand;
    private RelayCommand? _confirmAppSuiteCommand;
    private RelayCommand? _cancelAppSuiteCommand;

    // Card pages.
    private IReadOnlyList<CardPageViewModel>? _tuneCardPages;
    private IReadOnlyList<CardPageViewModel>? _generalCardPages;
    private IReadOnlyList<CardPageViewModel>? _productAreaCardPages;
    private CardPageViewModel? _nvidiaCardPage;
    private CardPageViewModel? _hardwareGpuCardPage;

    // Pre-flight checklist.
    private IReadOnlyList<PreFlightDefinition>? _preFlightDefinitions;
    private IReadOnlyList<PreFlightItemViewModel>? _preFlightItems;
    private bool _isPreFlightBusy;
    private bool _isPreFlightReadRunning;
    private RelayCommand? _boostPreFlightCommand;
    private RelayCommand? _restorePreFlightCommand;

    // Profile vault.
    private MoldsProfileDocument? _importedProfile;
    private ImportedProfileAnalysis? _importedAnalysis;
    private bool _isApplyingProfile;
    private double _profileApplyFraction;
    private RelayCommand? _exportProfileCommand;
    private RelayCommand? _importProfileCommand;
    private RelayCommand? _applyImportedProfileCommand;
    private RelayCommand? _clearImportedProfileCommand;

    // Search, account, toasts and tool pages.
    private bool _isGlobalSearchDismissed;
    private IReadOnlyList<SelectionOptionViewModel>? _quickFilterOptions;
    private RelayCommand? _openGlobalSearchResultCommand;
    private RelayCommand? _clearGlobalSearchCommand;
    private RelayCommand? _openAccountFromSettingsCommand;
    private RelayCommand? _closeEliteUnlockCommand;
    private RelayCommand? _goToAccountActivateCommand;
    private int _toastVersion;
    private bool _isToastVisible;
    private bool _isToastWarning;
    private IUsefulProgramLauncher? _usefulProgramLauncher;
    private BiosNvramViewModel? _biosNvram;
    private CleanupViewModel? _cleanup;
    private Task? _playBoostStartupRecovery;

    /// <summary>One row of the Play pre-flight checklist: the setting it reads, where it sits and why it matters.</summary>
    private sealed record PreFlightDefinition(string Id, string Title, string Area, string Why, bool CompetitiveOnly);

    public SystemOverviewContract SystemOverview
    {
        get => _systemOverview;
        private set
        {
            if (SetProperty(ref _systemOverview, value))
            {
                OnPropertyChanged(nameof(BenchmarkConsentAdapterLabel));
                OnSystemOverviewChangedForHardware();
                RefreshSystemMetrics();
                RefreshSmartSystemMetrics();
            }
        }
    }

    public string ScanStatus
    {
        get => _scanStatus;
        private set
        {
            if (SetProperty(ref _scanStatus, value))
            {
                OnPropertyChanged(nameof(IsStartupInventorySettled));
            }
        }
    }

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            if (SetProperty(ref _isScanning, value))
            {
                (RescanCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBackgroundInventoryRunning
    {
        get => _isBackgroundInventoryRunning;
        private set => SetProperty(ref _isBackgroundInventoryRunning, value);
    }

    public bool IsDetailsOpen
    {
        get => _isDetailsOpen;
        private set
        {
            if (!SetProperty(ref _isDetailsOpen, value))
            {
                return;
            }

            // A closed panel publishes nothing, so its running observation is dropped.
            if (!value)
            {
                CancelSysMainDetailsObservation();
            }

            OnPropertyChanged(nameof(ShowsObsConfigurationReviewEntry));
            (OpenObsConfigurationReviewCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public bool IsDetailsTechnicalInventoryExpanded
    {
        get => _isDetailsTechnicalInventoryExpanded;
        set => SetProperty(ref _isDetailsTechnicalInventoryExpanded, value);
    }

    public IReadOnlyList<TechnicalDetailRowViewModel> SelectedCardTechnicalDetails
    {
        get => _selectedCardTechnicalDetails;
        private set => SetProperty(ref _selectedCardTechnicalDetails, value);
    }

    /// <summary>Says why a card shows no technical rows; empty when it shows some.</summary>
    public string SelectedCardTechnicalNote
    {
        get => _selectedCardTechnicalNote;
        private set => SetProperty(ref _selectedCardTechnicalNote, value);
    }

    /// <summary>
    /// The exact targets a card's recipe writes, with the value MOLDS writes and the Windows
    /// default beside each; a card with no recipe rows gets a note instead.
    /// </summary>
    private IReadOnlyList<TechnicalDetailRowViewModel> ReadTechnicalDetails(TweakCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);
        IReadOnlyList<TechnicalResource> resources = TechnicalDetailDefinitions.For(card.Id);
        SelectedCardTechnicalNote = resources.Count == 0
            ? "This setting lists no fixed target: it is read and written through its own checks, shown above."
            : string.Empty;
        return [.. resources.Select(resource => new TechnicalDetailRowViewModel(
            resource.Resource,
            resource.MoldsValue,
            resource.WindowsDefault,
            resource.ServiceName))];
    }

    public bool IsGameModeFrameTelemetryRunning
    {
        get => _isGameModeFrameTelemetryRunning;
        private set
        {
            if (SetProperty(ref _isGameModeFrameTelemetryRunning, value))
            {
                OnPropertyChanged(nameof(CanCloseApplication));
                RaiseGameModeCommandStates();
            }
        }
    }

    // Page flags: each reads the selected navigation item's category.
    public bool IsDashboardPage => SelectedNavigation?.Category is UiCategory.Home or UiCategory.Dashboard or UiCategory.Overview;
    public bool IsGameModePage => SelectedNavigation?.Category is UiCategory.GameMode or UiCategory.Gaming;
    public bool IsGeneralPage => SelectedNavigation?.Category == UiCategory.General;
    public bool IsAppsPage => SelectedNavigation?.Category == UiCategory.Apps;
    public bool IsRestorePage => SelectedNavigation?.Category == UiCategory.Restore;
    public bool IsProfilesPage => SelectedNavigation?.Category == UiCategory.Profiles;
    public bool IsBiosPage => SelectedNavigation?.Category == UiCategory.Bios;
    public bool IsNvidiaPage => SelectedNavigation?.Category == UiCategory.Nvidia;
    public bool IsRadeonPage => SelectedNavigation?.Category == UiCategory.Radeon;
    public bool IsUsefulProgramsPage => SelectedNavigation?.Category == UiCategory.UsefulPrograms;
    public bool IsAccountPage => SelectedNavigation?.Category == UiCategory.Account;
    public bool IsSettingsPage => SelectedNavigation?.Category == UiCategory.Settings;

    /// <summary>A page whose cards are grouped into product-area sections (Hardware, Debloat, Network, Advanced).</summary>
    public bool IsProductAreaPage => SelectedNavigation is { } navigation
        && ProductAreaSections.Any(section => section.PageCategory == navigation.Category);

    public string PageTitle => SelectedNavigation?.Title ?? string.Empty;
    public string PageDescription => SelectedNavigation is { } navigation
        ? MoldsLocalization.Instance.Translate(navigation.Description)
        : string.Empty;

    /// <summary>The General and Apps pages share one root; it is titled after the open page.</summary>
    public string GeneralPageTitle => PageTitle;

    /// <summary>The Apps page describes itself; the General page describes its selected section.</summary>
    public string GeneralPageLead => IsAppsPage
        ? PageDescription
        : SelectedGeneralSection?.Description ?? PageDescription;

    public bool ShowsGeneralSectionTabs => IsGeneralPage && GeneralSections.Count > 1;

    public DnsClientCacheRepairViewModel DnsClientCacheRepair { get; private set; } = null!;

    /// <summary>The DNS cache repair belongs to the Network page.</summary>
    public bool ShowsDnsClientCacheRepair => SelectedNavigation?.Category == UiCategory.Network;

    private void InitializeDnsClientCacheRepair(Molds.Application.Networking.DnsClientCacheRepairCoordinator coordinator)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        DnsClientCacheRepair = new DnsClientCacheRepairViewModel(coordinator, canExecute: CanRunDnsClientCacheRepair);
        DnsClientCacheRepair.PropertyChanged += OnDnsClientCacheRepairChanged;
        // The shell's own changes are followed only once the panel exists, and the visibility is
        // applied at once because no navigation change has fired yet.
        PropertyChanged += OnDnsClientCacheRepairScopeChanged;
        DnsClientCacheRepair.SetVisible(ShowsDnsClientCacheRepair);
    }

    /// <summary>
    /// The repair runs only on its page with every other General operation, dialog, benchmark and
    /// Game Mode activity idle and no recovery pending. Each state read here is listed in
    /// OnDnsClientCacheRepairScopeChanged.
    /// </summary>
    private bool CanRunDnsClientCacheRepair() =>
        ShowsDnsClientCacheRepair
        && !_isGeneralActionBusy
        && SmbClientCacheWorkflow?.IsBusy != true
        && QosNetworkControlStoredMappingsWorkflow?.IsBusy != true
        && !IsGameModeSetupBusy
        && !HasGeneralActionRecoveryRequired
        && !IsGeneralRestoreConfirmationOpen
        && !IsExecutionRecoveryRequired
        && !IsGeneralActionConfirmationOpen
        && !IsGameModeProcessSessionRunning
        && !IsGameModePresetBenchmarkActive
        && !IsGameModeFrameTelemetryRunning
        && !IsApplicationOptimizationLevelSelectorOpen
        && !IsExecutionRunning
        && !IsExecutionOverlayOpen
        && !IsLiveBenchmarkRunning
        && !IsBenchmarkConsentOpen
        && !HasPendingGameModeRecovery
        && !IsGameModeCompatibilityCheckRunning;

    /// <summary>
    /// The measured EEE comparison is offered for its own card only, while nothing else runs and no
    /// recovery is open, and not while the runner reports a reason it cannot run.
    /// </summary>
    private bool CanRequestNetworkEeeBenchmark(object? parameter) =>
        parameter is TweakCardViewModel card
        && NetworkEeeBenchmarkPresentationPolicy.CanRun(
            card.Id,
            IsLiveBenchmarkRunning || IsBenchmarkConsentOpen || IsExecutionRunning || IsGeneralActionBusy
                || IsGameModeProcessSessionRunning || IsGameModePresetBenchmarkActive,
            _networkEeeBenchmarkRunner.HasPendingRecovery || IsExecutionRecoveryRequired || HasPendingGameModeRecovery,
            _networkEeeBenchmarkRunner.UnavailableReason);

    private void RequestNetworkEeeBenchmark(object? parameter)
    {
        if (!CanRequestNetworkEeeBenchmark(parameter))
        {
            return;
        }

        IsDetailsOpen = false;
        IsBenchmarkConsentOpen = true;
    }

    /// <summary>
    /// Runs the consented comparison. The runner changes the adapter temporarily and restores it;
    /// its result decides the card and the outcome shown. A runner failure is shown as recovery
    /// required, because the adapter state it left is not known.
    /// </summary>
    private async Task RunNetworkEeeBenchmarkAsync()
    {
        if (!IsBenchmarkConsentOpen || IsLiveBenchmarkRunning || _networkEeeBenchmarkRunner.UnavailableReason is not null)
        {
            return;
        }

        IsBenchmarkConsentOpen = false;
        IsLiveBenchmarkRunning = true;
        _lastNetworkEeeResult = null;
        var operationId = Guid.NewGuid();
        _executionOperationId = operationId;
        var changeReported = false;
        ExecutionExperience = _executionExperienceFactory.CreateNetworkEeeProgress(
            operationId,
            new NetworkEeeBenchmarkProgress
            {
                Stage = NetworkEeeBenchmarkStage.Preflight,
                Title = "Checking the active adapter",
                Message = "Reading the adapter and its current Energy-Efficient Ethernet state before any change.",
                CompletedUnits = 0,
                TotalUnits = 1
            });
        IsExecutionOverlayOpen = true;
        // Progress is created here on the UI thread, so reports arrive on it; a report from an
        // earlier operation is ignored.
        var progress = new Progress<NetworkEeeBenchmarkProgress>(update =>
        {
            changeReported |= update.WindowsConfigurationChangesMade;
            if (_executionOperationId == operationId)
            {
                ExecutionExperience = _executionExperienceFactory.CreateNetworkEeeProgress(operationId, update);
            }
        });

        NetworkEeeBenchmarkResult result;
        try
        {
            result = await _networkEeeBenchmarkRunner.RunAsync(progress);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            result = new NetworkEeeBenchmarkResult
            {
                SessionId = Guid.NewGuid(),
                Status = NetworkEeeBenchmarkRunStatus.RecoveryRequired,
                StageLabel = "Benchmark interrupted",
                Summary = "The benchmark stopped before it reported a verified outcome (" + exception.GetType().Name + "). Review the adapter state before any further execution.",
                RecommendationLabel = "No recommendation",
                RecommendedVariantId = "none",
                OriginalStateRestored = false,
                TemporaryWindowsChangeMade = changeReported,
                RestartRequired = false
            };
        }

        try
        {
            _lastNetworkEeeResult = result;
            ExecutionExperience = _executionExperienceFactory.CreateNetworkEeeOutcome(operationId, result);
            if (_cardsById.TryGetValue(NetworkEeeBenchmarkPresentationPolicy.PublicCardId, out var card))
            {
                card.Update(NetworkEeeBenchmarkPresentationPolicy.ApplyResult(card.Contract, result));
            }

            ApplyPendingNetworkEeeRecoveryState();
            RefreshProductAreaSectionCounts();
            ProductAreaCardsView.Refresh();
            RaiseProductAreaViewProperties();
        }
        finally
        {
            IsLiveBenchmarkRunning = false;
            RaiseExecutionExperienceProperties();
            RaiseGeneralSafeActionCommandStates();
        }
    }

    private void RaiseExecutionExperienceProperties()
    {
        foreach (var name in new[]
        {
            nameof(ExecutionModeBadgeLabel), nameof(ExecutionModeBadgeColor), nameof(ExecutionSafetyMessage),
            nameof(ExecutionChangesLabel), nameof(ExecutionRestartLabel), nameof(ExecutionReportLabel),
            nameof(IsExecutionRunning), nameof(IsExecutionSucceeded), nameof(IsExecutionFailedAndRestored),
            nameof(IsExecutionBlocked), nameof(IsExecutionRecoveryRequired), nameof(CanCloseExecution),
            nameof(IsExecutionOutcomeVisible), nameof(ExecutionPercentage), nameof(ExecutionProgressLabel),
            nameof(ExecutionOutcomeColor), nameof(ExecutionOutcomeGlyph), nameof(CanCloseApplication),
        })
        {
            OnPropertyChanged(name);
        }

        RaiseExecutionCommandStates();
    }

    private void RaiseExecutionCommandStates()
    {
        (PreviewExecutionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CloseExecutionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        RaiseBenchmarkCommandStates();
    }

    private void RaiseBenchmarkCommandStates()
    {
        (RequestNetworkEeeBenchmarkCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmNetworkEeeBenchmarkCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelNetworkEeeBenchmarkCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RequestCardActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void RaiseOptimizationPlanProperties()
    {
        foreach (var name in new[]
        {
            nameof(ImmediatePlanItems), nameof(BenchmarkPlanItems), nameof(ReviewPlanItems), nameof(BlockerPlanItems),
            nameof(ImmediatePlanCount), nameof(SelectedPlanCount), nameof(BenchmarkPlanCount), nameof(ManualReviewPlanCount),
            nameof(BlockerPlanCount), nameof(HasImmediatePlanItems), nameof(HasBenchmarkPlanItems),
            nameof(HasReviewPlanItems), nameof(HasBlockerPlanItems), nameof(PlanStatusLabel), nameof(PlanSummary),
            nameof(PlanStatusColor),
        })
        {
            OnPropertyChanged(name);
        }
    }

    private void RaiseScanSummaryProperties()
    {
        foreach (var name in new[]
        {
            nameof(SupportedCount), nameof(OptimizedCount), nameof(ReviewCount), nameof(BenchmarkCount),
            nameof(ReversibleCount), nameof(UnavailableCount), nameof(LastScanLabel), nameof(PermissionLabel),
            nameof(DashboardHeadline), nameof(DashboardDescription),
        })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>Everything on the Play page that follows the boosts, the pre-flight list or the licence tier.</summary>
    private void RaisePlayBoostProperties()
    {
        foreach (var name in new[]
        {
            nameof(PlayBoostItems), nameof(PlayBoostSummary), nameof(SelectedPlayBoostMode), nameof(IsAutoBoostOn),
            nameof(CanChangePlayBoosts), nameof(PreFlightItems), nameof(PreFlightCompactTitle),
            nameof(PreFlightRemainingCount), nameof(OptimizeRemainingLabel), nameof(OptimizeRemainingTierBadge),
            nameof(OptimizeRemainingTierIsPremium), nameof(OptimizeRemainingTierToolTip),
        })
        {
            OnPropertyChanged(name);
        }

        RaisePreFlightCommands();
    }

    /// <summary>
    /// Reads the detailed hardware inventory the open page needs (SMART/system, firmware or
    /// storage), once per scan. A rescan that replaced the profile meanwhile discards the result.
    /// </summary>
    private async Task EnsureDetailedHardwareInventoryAsync()
    {
        var requirement = GetCurrentDetailedInventoryRequirement();
        if (requirement == DetailedInventoryRequirement.None
            || IsDetailedInventoryRequirementFresh(requirement)
            || _currentSystemProfile is not { } sourceProfile
            || !await _detailedHardwareInventoryGate.WaitAsync(0))
        {
            return;
        }

        var statusCategory = ResolveDetailedInventoryStatusCategory();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var outcome = "Completed";
        try
        {
            if (IsCurrentPage(statusCategory))
            {
                ScanStatus = "Reading detailed hardware inventory";
            }

            var storageOnly = requirement == DetailedInventoryRequirement.Storage;
            var merged = storageOnly
                ? await Task.Run(() => _systemDetector.DetectStorageDetailsAsync(sourceProfile).AsTask())
                : await Task.Run(() => _systemDetector.DetectDetailedAsync(sourceProfile).AsTask());
            if (!ReferenceEquals(_currentSystemProfile, sourceProfile))
            {
                outcome = "SupersededProfile";
                return;
            }

            _currentSystemProfile = merged;
            _isStorageInventoryFresh = true;
            if (!storageOnly)
            {
                // The detailed pass reads storage and the SMART/system probe, which carries the
                // firmware and memory inventory.
                _isSmartSystemInventoryFresh = true;
                _isFirmwareInventoryFresh = true;
                _isDetailedHardwareInventoryFresh = true;
            }

            SystemOverview = _shellCatalog.CreateSystemOverview(merged);
            UpdateInterruptModerationInspectionScope();
            OnPropertyChanged(nameof(IsStartupInventorySettled));
            RestoreOnDemandScanStatusIfCurrent(statusCategory);
            _ = EnsureStorageInventoryDetectionAsync();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            outcome = $"Failed:{exception.GetType().Name}";
            if (IsCurrentPage(statusCategory))
            {
                ScanStatus = $"{DetailedInventoryUnavailablePrefix} ({exception.GetType().Name})";
            }
        }
        finally
        {
            watch.Stop();
            _ = _onDemandDiagnostics.RecordAsync(
                "Hardware.DetailedInventory",
                "Navigation",
                watch.ElapsedMilliseconds,
                outcome,
                false,
                new Dictionary<string, long>(StringComparer.Ordinal)
                {
                    [requirement.ToString()] = watch.ElapsedMilliseconds
                });
            _detailedHardwareInventoryGate.Release();
        }
    }

    /// <summary>
    /// The NVIDIA page shows the live profile states of its cards; startup leaves that read to the
    /// page. The first visit reads them and later visits reuse them while they are fresh.
    /// </summary>
    private async Task EnsureLiveNvidiaProfileCardStateAsync()
    {
        if (_currentSystemProfile is null)
        {
            return;
        }

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var outcome = "Completed";
        try
        {
            if (!await RefreshNvidiaMaximumProfileStatusAsync())
            {
                outcome = "FreshHit";
            }

            ProjectNvidiaProfileUiState();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            outcome = $"Failed:{exception.GetType().Name}";
        }
        finally
        {
            watch.Stop();
            _ = _onDemandDiagnostics.RecordAsync(
                "Nvidia.ProfileCards",
                "Navigation",
                watch.ElapsedMilliseconds,
                outcome,
                outcome == "FreshHit",
                new Dictionary<string, long>(StringComparer.Ordinal)
                {
                    ["NvidiaProfileCardDetection"] = watch.ElapsedMilliseconds
                });
        }
    }

    public string PreFlightStatus
    {
        get => _preFlightStatus;
        private set => SetProperty(ref _preFlightStatus, value);
    }

    public bool IsPreFlightBusy
    {
        get => _isPreFlightBusy;
        private set
        {
            if (SetProperty(ref _isPreFlightBusy, value))
            {
                RaisePreFlightCommands();
            }
        }
    }

    public ICommand BoostPreFlightCommand => _boostPreFlightCommand ??= new RelayCommand(
        _ => _ = BoostPreFlightAsync(),
        _ => !IsPreFlightBusy && !IsGeneralActionBusy && PreFlightRemainingCount > 0);

    public ICommand RestorePreFlightCommand => _restorePreFlightCommand ??= new RelayCommand(
        _ => _ = RestorePreFlightAsync(),
        _ => !IsPreFlightBusy && !IsGeneralActionBusy && PreFlightRestoreCards().Any());

    /// <summary>
    /// The checklist reads the settings of the bundled competitive profiles: the gaming profile in
    /// every mode, the desktop profile also in the competitive modes.
    /// </summary>
    private IReadOnlyList<PreFlightDefinition> PreFlightDefinitions => _preFlightDefinitions ??= CreatePreFlightDefinitions();

    private IReadOnlyList<PreFlightDefinition> CreatePreFlightDefinitions()
    {
        var catalog = new WindowsOptimizationProfileCatalog();
        var definitions = new List<PreFlightDefinition>();
        foreach (var (profileId, competitiveOnly) in new[] { ("competitive-gaming", false), ("competitive-desktop", true) })
        {
            if (catalog.Find(profileId) is not { } profile)
            {
                continue;
            }

            foreach (var id in profile.TweakIds)
            {
                if (definitions.Any(definition => definition.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var metadata = _tweaks.FirstOrDefault(tweak => tweak.Metadata.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.Metadata;
                definitions.Add(new PreFlightDefinition(
                    id,
                    _cardsById.TryGetValue(id, out var card) ? card.DisplayTitle : metadata?.Name ?? CustomerCopy.TitleFromId(id),
                    profile.Name,
                    metadata?.Description ?? profile.Description,
                    competitiveOnly));
            }
        }

        return definitions;
    }

    public IReadOnlyList<PreFlightItemViewModel> PreFlightItems => _preFlightItems ??= CreatePreFlightItems();

    private IReadOnlyList<PreFlightItemViewModel> CreatePreFlightItems()
    {
        var items = PreFlightDefinitions
            .Select(definition => new PreFlightItemViewModel(definition.Id, definition.Title, definition.Area, definition.Why))
            .ToArray();
        _preFlightItems = items;
        RefreshPreFlight();
        return items;
    }

    /// <summary>
    /// Re-derives every checklist row from its card and the latest fresh read. The Balanced mode
    /// leaves the desktop-profile rows out.
    /// </summary>
    private void RefreshPreFlight()
    {
        if (_preFlightItems is null)
        {
            return;
        }

        var balanced = _playBoostSettings.Mode == Molds.Core.Gaming.PlayBoostMode.Balanced;
        foreach (var item in _preFlightItems)
        {
            var definition = PreFlightDefinitions.First(candidate => candidate.Id.Equals(item.TweakId, StringComparison.OrdinalIgnoreCase));
            item.Update(
                _cardsById.GetValueOrDefault(item.TweakId),
                !balanced || !definition.CompetitiveOnly,
                _preFlightReads.GetValueOrDefault(item.TweakId));
        }

        OnPropertyChanged(nameof(PreFlightCompactTitle));
        OnPropertyChanged(nameof(PreFlightSummary));
        OnPropertyChanged(nameof(PreFlightRemainingCount));
        OnPropertyChanged(nameof(OptimizeRemainingLabel));
        RaisePreFlightCommands();
        UpdatePreFlightNotification();
    }

    /// <summary>The checklist cards MOLDS turned on and can put back from History.</summary>
    private IEnumerable<TweakCardViewModel> PreFlightRestoreCards() =>
        (_preFlightItems ?? PreFlightItems)
            .Where(item => item.IsIncluded)
            .Select(item => _cardsById.GetValueOrDefault(item.TweakId))
            .OfType<TweakCardViewModel>()
            .Where(card => card.ToggleIsOn && card.HasOwnedRestorePoint);

    /// <summary>
    /// Restores a General history entry. A card switch or a Restore-all pass restores directly;
    /// every other request first shows the restore confirmation.
    /// </summary>
    private Task RequestGeneralRestoreAsync(
        GeneralSafeActionHistoryItemViewModel? item,
        bool confirmedFromCardSwitch = false,
        bool restoringAll = false) =>
        RunGeneralHistoryRestoreCoreAsync(item, autoExecute: confirmedFromCardSwitch || restoringAll);

    private Task RestorePendingGeneralTransactionCoreAsync(bool requireVisibleConfirmation) =>
        RestoreGeneralBackupCoreAsync(null, requireVisibleConfirmation);
}
