/*
 * Connects the QoS stored-mappings and SMB client cache workflows to shell state, runs a batch
 * restore over the general history, decides whether closing must wait, and builds global search
 * results. Shell property changes flow into a workflow availability refresh, and workflow busy or
 * recovery changes flow back out as shell notifications; one shared flag keeps these two paths
 * from feeding each other. Restore all walks a snapshot of transaction ids, re-reading each live
 * history row before and after its restore, and groups adapter restarts into one batch. Global
 * search rebuilds a short ranked list of area and tweak matches whenever the query text changes.
 */
using System.ComponentModel;
using System.Threading.Channels;
using System.Windows.Input;
using Molds.Contracts.Presentation;
using Molds.Core.Domain;
using Molds.Desktop.Services;
using Molds.Platform.Windows;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The optimization count keeps only reversible, available cards without a required vendor
    /// label, and drops any id starting with "bios." in any letter case. The firmware count comes
    /// from the NVRAM tweaks instead, or 0 when that subsystem is null.
    /// </summary>
    internal void RefreshAccountLiveMetrics(int refreshRateHz = 0)
    {
        int optimizationCount = Cards.Count(card =>
            card.Contract.IsReversible
            && !card.IsUnavailable
            && !card.HasRequiredVendorLabel
            && !card.Id.StartsWith("bios.", StringComparison.OrdinalIgnoreCase));
        int firmwareCount = _biosNvram?.Tweaks.Count ?? 0;
        Account.UpdateLiveMetrics(optimizationCount, firmwareCount, refreshRateHz);
        RefreshTierCatalogCounts();
        OnPropertyChanged(nameof(ActiveTweakCount));
        OnPropertyChanged(nameof(ActiveSnapshotLabel));
    }
    /// <summary>
    /// Holds null until InitializeQosNetworkControlStoredMappingsWorkflow runs, which is why the
    /// availability refresh and the busy check test it for null.
    /// </summary>
    public QosNetworkControlStoredMappingsWorkflowViewModel QosNetworkControlStoredMappingsWorkflow { get; private set; } = null!;

    /// <summary>
    /// Each optional argument lets a caller substitute one dependency. A null argument falls back
    /// to the Windows factory or to the shell's shared engines, report stores, operation gate and
    /// history refresh.
    /// </summary>
    private void InitializeQosNetworkControlStoredMappingsWorkflow(
        Molds.Application.Networking.IQosNetworkControlStoredMappingsTransactions? transactions = null,
        Func<Molds.Core.Domain.QosNetworkControlStoredMappingsRequest, Molds.Core.Contracts.IQosNetworkControlStoredMappingsParticipant>? participantFactory = null,
        Func<string>? qualificationReason = null,
        Func<Task>? refreshHistory = null)
    {
        var operationTransactions = transactions ?? new Molds.Application.Networking.QosNetworkControlStoredMappingsTransactions(
            _generalActionTransactionEngine,
            _generalActionRestoreEngine,
            _transactionReportStore,
            _restoreReportStore,
            _generalActionOperationGate,
            _tweaks);
        // The profile is passed as a lambda, so the workflow reads the profile current at each
        // call rather than the one present at construction.
        QosNetworkControlStoredMappingsWorkflow = new QosNetworkControlStoredMappingsWorkflowViewModel(
            QosNetworkControlStoredMappingsRequestEditor,
            operationTransactions,
            participantFactory ?? (request => Molds.Platform.Windows.Tweaks.WindowsQosNetworkControlStoredMappingsFactory.CreateParticipant(request)),
            () => _currentSystemProfile,
            qualificationReason ?? (() => Molds.Platform.Windows.Tweaks.WindowsQosNetworkControlStoredMappingsFactory.NativeQualificationPendingReason),
            CanApplyQosNetworkControlStoredMappingsRequest,
            CanRestoreQosNetworkControlStoredMappingsRequest,
            refreshHistory ?? RefreshGeneralSafeActionHistoryAsync);
        // These two subscriptions form the two-way link: workflow changes reach the shell, and
        // shell changes reach the workflow's availability.
        QosNetworkControlStoredMappingsWorkflow.PropertyChanged += OnQosNetworkControlStoredMappingsWorkflowChanged;
        PropertyChanged += OnQosNetworkControlStoredMappingsScopeChanged;
    }
    /// <summary>
    /// Both apply and restore require the Network page, a loaded system profile, a ready general
    /// history with no authority issue, and none of the other general-action, DNS, SMB, execution,
    /// benchmark or Game Mode activities or dialogs. A null DNS or SMB workflow counts as not busy
    /// because of the != true comparisons.
    /// </summary>
    private bool CanStartQosNetworkControlStoredMappingsOperation()
    {
        return SelectedNavigation?.Category == UiCategory.Network
            && _currentSystemProfile is not null
            && !_isGeneralActionBusy
            && DnsClientCacheRepair?.IsBusy != true
            && SmbClientCacheWorkflow?.IsBusy != true
            && !IsGeneralActionConfirmationOpen
            && !IsGeneralRestoreConfirmationOpen
            && !IsApplicationOptimizationLevelSelectorOpen
            && !IsExecutionRunning
            && !IsExecutionOverlayOpen
            && !IsLiveBenchmarkRunning
            && !IsBenchmarkConsentOpen
            && !_networkEeeBenchmarkRunner.HasPendingRecovery
            && _isGeneralHistoryReady
            && !HasGeneralHistoryAuthorityIssue
            && !IsGameModeProcessSessionRunning
            && !HasPendingGameModeRecovery
            && !IsGameModePresetBenchmarkActive
            && !IsGameModeCompatibilityCheckRunning
            && !IsGameModeSetupBusy
            && !IsGameModeFrameTelemetryRunning;
    }

    /// <summary>
    /// Apply is additionally blocked while execution recovery is required, while restore is still
    /// allowed in that state.
    /// </summary>
    private bool CanApplyQosNetworkControlStoredMappingsRequest()
        => CanStartQosNetworkControlStoredMappingsOperation()
            && !IsExecutionRecoveryRequired;

    private bool CanRestoreQosNetworkControlStoredMappingsRequest()
        => CanStartQosNetworkControlStoredMappingsOperation();

    /// <summary>
    /// The shared publishing flag makes this a no-op when it is reached from inside either handler.
    /// Workflow changes raised by RefreshAvailability therefore do not trigger further shell
    /// notifications.
    /// </summary>
    private void RefreshQosNetworkControlStoredMappingsAvailability()
    {
        if (_isPublishingQosNetworkControlStoredMappingsAvailability || QosNetworkControlStoredMappingsWorkflow is null)
        {
            return;
        }

        _isPublishingQosNetworkControlStoredMappingsAvailability = true;
        try
        {
            QosNetworkControlStoredMappingsWorkflow.RefreshAvailability();
        }
        finally
        {
            // Clearing the flag in finally matters: if RefreshAvailability threw and the flag
            // stayed set, availability and busy propagation would stop for good.
            _isPublishingQosNetworkControlStoredMappingsAvailability = false;
        }
    }

    private void OnQosNetworkControlStoredMappingsScopeChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only these shell properties trigger a re-evaluation. A condition newly read by
        // CanStartQosNetworkControlStoredMappingsOperation needs its own case here before the
        // workflow notices changes to it.
        switch (args.PropertyName)
        {
            case nameof(SelectedNavigation):
            case nameof(IsExecutionRunning):
            case nameof(IsGeneralActionBusy):
            case nameof(IsGameModeSetupBusy):
            case nameof(HasGeneralActionRecoveryRequired):
            case nameof(IsGeneralRestoreConfirmationOpen):
            case nameof(HasGeneralHistoryAuthorityIssue):
            case nameof(IsGeneralActionConfirmationOpen):
            case nameof(IsGameModeProcessSessionRunning):
            case nameof(IsGameModePresetBenchmarkActive):
            case nameof(IsGameModeFrameTelemetryRunning):
            case nameof(IsExecutionRecoveryRequired):
            case nameof(IsApplicationOptimizationLevelSelectorOpen):
            case nameof(IsExecutionOverlayOpen):
            case nameof(IsLiveBenchmarkRunning):
            case nameof(IsBenchmarkConsentOpen):
            case nameof(HasPendingGameModeRecovery):
            case nameof(IsGameModeCompatibilityCheckRunning):
                RefreshQosNetworkControlStoredMappingsAvailability();
                break;
        }
    }

    /// <summary>
    /// When the workflow's IsBusy changes, the shell re-raises its own busy, interaction and close
    /// properties and the general command states. When RequiresRecoveryReview changes, it refreshes
    /// the latest-transaction properties. The flag is set so that those shell notifications,
    /// passing through the scope handler, do not start a nested availability refresh.
    /// </summary>
    private void OnQosNetworkControlStoredMappingsWorkflowChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (_isPublishingQosNetworkControlStoredMappingsAvailability)
        {
            return;
        }

        _isPublishingQosNetworkControlStoredMappingsAvailability = true;
        try
        {
            if (args.PropertyName == nameof(QosNetworkControlStoredMappingsWorkflowViewModel.IsBusy))
            {
                OnPropertyChanged(nameof(IsGeneralActionBusy));
                OnPropertyChanged(nameof(CanInteractWithGeneralTweakSurface));
                OnPropertyChanged(nameof(CanCloseApplication));
                RaiseGeneralSafeActionCommandStates();
            }
            else if (args.PropertyName == nameof(QosNetworkControlStoredMappingsWorkflowViewModel.RequiresRecoveryReview))
            {
                RaiseLatestGeneralTransactionProperties();
            }
        }
        finally
        {
            _isPublishingQosNetworkControlStoredMappingsAvailability = false;
        }
    }

    /// <summary>
    /// The list is built once and cached. Single throws if a quick filter value matches no option
    /// or more than one option in GeneralFilterOptions.
    /// </summary>
    public IReadOnlyList<SelectionOptionViewModel> QuickFilterOptions
        => _quickFilterOptions ??= QuickFilterValues
            .Select(value => GeneralFilterOptions.Single(option => option.Value == value))
            .ToArray();

    /// <summary>
    /// A row counts only if it is flagged restorable and also passes CanRestoreGeneralHistoryItem.
    /// Three such rows give the label "Restore all (3)"; none gives plain "Restore all".
    /// </summary>
    public int RestorableHistoryCount => GeneralSafeActionHistory.Count(
        item => item.CanRestore && CanRestoreGeneralHistoryItem(item));
    public string RestoreAllLabel => RestorableHistoryCount == 0
        ? "Restore all"
        : $"Restore all ({RestorableHistoryCount})";
    public string RestoreAllConfirmText =>
        $"Restore {RestorableHistoryCount} change(s) to the originals MOLDS saved? " +
        "Each one is checked again and restored only if it still holds what MOLDS wrote; " +
        "settings changed elsewhere are kept. Network adapters restart briefly if one of their settings is restored.";
    /// <summary>
    /// Command states are re-raised only when the value actually changes.
    /// </summary>
    public bool IsRestoreAllConfirming
    {
        get => _isRestoreAllConfirming;
        private set
        {
            if (SetProperty(ref _isRestoreAllConfirming, value))
            {
                RaiseRestoreAllCommands();
            }
        }
    }
    public string RestoreAllStatus
    {
        get => _restoreAllStatus;
        private set => SetProperty(ref _restoreAllStatus, value);
    }

    /// <summary>
    /// RestoreAllConfirmText is computed and has no notification of its own, so it is raised before
    /// the prompt opens to show the current count.
    /// </summary>
    public ICommand RequestRestoreAllCommand
        => _requestRestoreAllCommand ??= new RelayCommand(_ =>
            {
                OnPropertyChanged(nameof(RestoreAllConfirmText));
                IsRestoreAllConfirming = true;
            },
            _ => !_isRestoreAllRunning && RestorableHistoryCount > 0);
    /// <summary>
    /// The restore task is discarded, so this command returns at once. _isRestoreAllRunning is what
    /// disables the commands while the restore runs.
    /// </summary>
    public ICommand ConfirmRestoreAllCommand => _confirmRestoreAllCommand
        ??= new RelayCommand(_ => _ = RestoreAllAsync(),
            _ => IsRestoreAllConfirming && !_isRestoreAllRunning);
    public ICommand CancelRestoreAllCommand => _cancelRestoreAllCommand
        ??= new RelayCommand(_ => IsRestoreAllConfirming = false,
            _ => IsRestoreAllConfirming && !_isRestoreAllRunning);

    /// <summary>
    /// The running flag rejects a second concurrent call and closes the prompt. The ids are
    /// snapshotted because the history rows are looked up again by id after each restore. The
    /// snapshot filters only on CanRestore; the stricter per-row check happens inside the loop.
    /// </summary>
    private async Task RestoreAllAsync()
    {
        if (_isRestoreAllRunning)
        {
            return;
        }
        _isRestoreAllRunning = true;
        IsRestoreAllConfirming = false;
        Guid[] toRestore = GeneralSafeActionHistory
            .Where(item => item.CanRestore)
            .Select(item => item.TransactionId)
            .ToArray();
        // For example, of five ids, two already gone or blocked and three restored give restored 3
        // and skipped 2.
        int restored = 0;
        int skipped = 0;
        // Restoring a whole page can touch several adapters; one settling window beats one per result.
        var adapterRestarts = Molds.Platform.Windows.Networking.NetworkAdapterRestartBatch.Begin();
        // Every restore in the loop runs inside the adapter restart batch opened just above.
        try
        {
            foreach (Guid transaction in toRestore)
            {
                // Re-read the live row: its recovery flags and runtime side-effect warning may have changed.
                var item = GeneralSafeActionHistory
                    .FirstOrDefault(candidate => candidate.TransactionId == transaction);
                // A row that is missing or no longer restorable is counted as skipped without
                // calling the restore.
                if (item is not { CanRestore: true } || !CanRestoreGeneralHistoryItem(item))
                {
                    skipped++;
                    continue;
                }
                RestoreAllStatus = $"Restoring {item.DisplayTitle}…";
                await RequestGeneralRestoreAsync(item, restoringAll: true);
                // Done or skipped, the row's flags say which.
                var updated = GeneralSafeActionHistory
                    .FirstOrDefault(candidate => candidate.TransactionId == transaction);
                // Success is inferred from the refreshed row: it is counted as restored when the
                // row has vanished or lost CanRestore, and as skipped when it is still restorable.
                if (updated is null || !updated.CanRestore)
                {
                    restored++;
                }
                else
                {
                    skipped++;
                }
                // A result dialog is open; the offer stops until it is reviewed.
                if (IsExecutionOverlayOpen)
                {
                    // Ids after this point are counted neither as restored nor as skipped.
                    break;
                }
            }
            // Complete is called before the batch is disposed, and its summary is appended to the
            // message. For example, 3 restored and 2 skipped with one successful adapter restart
            // give "3 change(s) restored; 2 kept because they changed elsewhere or need review. 1
            // network adapter(s) restarted once."
            RestoreAllStatus = $"{(restored == 0 ? "Nothing was restored." : $"{restored} change(s) restored" + (skipped > 0 ? $"; {skipped} kept because they changed elsewhere or need review." : "."))}{AdapterRestartStatus(adapterRestarts.Complete())}";
        }
        finally
        {
            // Disposing in finally closes the batch even if a restore throws. The running flag is
            // cleared before the commands are re-raised, so their CanExecute checks see the
            // finished state.
            adapterRestarts.Dispose();
            _isRestoreAllRunning = false;
            RaiseRestoreAllCommands();
        }
    }

    /// <summary>
    /// Returns an empty string only when nothing restarted and the batch succeeded. The leading
    /// space lets the text join the sentence before it. For example, Restarted 2 with a failure
    /// gives " 2 network adapter(s) restarted once;" followed by the failure texts joined with
    /// spaces.
    /// </summary>
    private static string AdapterRestartStatus(Molds.Platform.Windows.Networking.NetworkAdapterRestartSummary summary)
    {
        if (summary.Restarted == 0 && summary.Succeeded)
        {
            return string.Empty;
        }

        return summary.Succeeded
            ? $" {summary.Restarted} network adapter(s) restarted once."
            : $" {summary.Restarted} network adapter(s) restarted once; {string.Join(" ", summary.Failures)}";
    }

    /// <summary>
    /// The count and label are raised together with the three commands, since all of them depend on
    /// the history and the running flag.
    /// </summary>
    private void RaiseRestoreAllCommands()
    {
        OnPropertyChanged(nameof(RestorableHistoryCount));
        OnPropertyChanged(nameof(RestoreAllLabel));
        _requestRestoreAllCommand?.RaiseCanExecuteChanged();
        _confirmRestoreAllCommand?.RaiseCanExecuteChanged();
        _cancelRestoreAllCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Marks the close as requested and cancels the auto-boost watcher. A pending general
    /// confirmation is cleared only when no general action is running, so an action already in
    /// progress keeps its overlay.
    /// </summary>
    internal void BeginRuntimeProtectionClose()
    {
        _runtimeProtectionCloseRequested = true;
        _autoBoostWatcher?.Cancel();
        if (IsGeneralActionConfirmationOpen && !IsGeneralActionBusy)
        {
            ClearPendingGeneralAction(clearOverlay: true);
        }
        RaiseGeneralSafeActionCommandStates();
    }

    /// <summary>
    /// Any true term means the close should wait. Subsystems that are null, and a startup recovery
    /// task that is null or completed, count as idle. The restore-all run is included through its
    /// flag.
    /// </summary>
    internal bool HasWorkRequiringProtectionCloseDeferral => IsScanning
        || IsBackgroundInventoryRunning
        || (_playBoostStartupRecovery is { IsCompleted: false })
        || IsGameModeSetupBusy
        || IsGameModePresetBenchmarkActive
        || _isPlayPrimaryStarting
        || IsExplorerRefreshRunning
        || IsNvidiaCleanBusy
        || IsPreFlightBusy
        || IsApplyingProfile
        || _isAppSuiteRunning
        || _isRestoreAllRunning
        || (_biosNvram?.IsBusy ?? false)
        || (_cleanup is { } cleanup
            && (cleanup.IsCleaningAll || cleanup.Targets.Any(target => target.IsBusy)))
        || (DnsClientCacheRepair?.IsBusy ?? false)
        || (SmbClientCacheWorkflow?.IsBusy ?? false)
        || (QosNetworkControlStoredMappingsWorkflow?.IsBusy ?? false);

    /// <summary>
    /// A null value becomes an empty string. Only a real change clears the dismissal and rebuilds
    /// results, so setting the same text again leaves a dismissed popup closed.
    /// </summary>
    public string GlobalSearchText
    {
        get => _globalSearchText;
        set
        {
            if (SetProperty(ref _globalSearchText, value ?? string.Empty))
            {
                _isGlobalSearchDismissed = false;
                RefreshGlobalSearch();
            }
        }
    }

    public IReadOnlyList<GlobalSearchResultViewModel> GlobalSearchResults => _globalSearchResults;
    public bool HasGlobalSearchQuery => !string.IsNullOrWhiteSpace(_globalSearchText);
    public bool HasGlobalSearchResults => _globalSearchResults.Count > 0;
    public bool ShowsGlobalSearchEmpty => HasGlobalSearchQuery && !HasGlobalSearchResults;
    /// <summary>
    /// The popup shows only for a query that is not whitespace and has not been dismissed since the
    /// text last changed.
    /// </summary>
    public bool IsGlobalSearchOpen => HasGlobalSearchQuery && !_isGlobalSearchDismissed;

    /// <summary>
    /// The notification is raised only on an actual transition; the same holds for
    /// ReopenGlobalSearch below.
    /// </summary>
    public void DismissGlobalSearch()
    {
        if (_isGlobalSearchDismissed)
        {
            return;
        }

        _isGlobalSearchDismissed = true;
        OnPropertyChanged(nameof(IsGlobalSearchOpen));
    }

    public void ReopenGlobalSearch()
    {
        if (!_isGlobalSearchDismissed)
        {
            return;
        }

        _isGlobalSearchDismissed = false;
        OnPropertyChanged(nameof(IsGlobalSearchOpen));
    }

    public ICommand OpenGlobalSearchResultCommand => _openGlobalSearchResultCommand
        ??= new RelayCommand(OpenGlobalSearchResult);

    public ICommand ClearGlobalSearchCommand => _clearGlobalSearchCommand
        ??= new RelayCommand(_ => GlobalSearchText = string.Empty);

    /// <summary>
    /// A pure static builder: a null or whitespace query gives an empty array. Area results skip
    /// Dashboard and Settings and match on title, description or area title. Tweak results come
    /// from available cards on a search page or in the Apps section and match on any of five text
    /// fields.
    /// </summary>
    public static IReadOnlyList<GlobalSearchResultViewModel> BuildGlobalSearchResults(
        string query,
        IEnumerable<NavigationItemViewModel> navigation,
        IEnumerable<TweakCardViewModel> cards)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        // The whitespace check uses the raw query, but every match uses the trimmed text, so " dns
        // " matches like "dns".
        string trimmed = query.Trim();
        IEnumerable<GlobalSearchResultViewModel> areas = navigation
            .Where(item => item.Category is not (UiCategory.Dashboard or UiCategory.Settings))
            .Where(item => item.Title.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                || item.Description.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                || AreaTitle(navigation, item.Category).Contains(trimmed, StringComparison.OrdinalIgnoreCase))
            .Select(item => GlobalSearchResultViewModel.Area(
                item.Category, item.Title, item.Description));

        // Ranking: exact title 4, title prefix 3, title contains 2, match only in another field 1.
        // Ties are ordered by title in the current culture, ignoring case. For "dns", a card
        // titled "DNS" ranks above "DNS cache", which ranks above "Flush DNS".
        var rankedCards = cards
            .Where(card => GlobalSearchPages.Contains(card.AdamPageCategory)
                || card.GeneralSection == GeneralSection.Apps)
            .Where(card => !card.IsUnavailable)
            .Where(card => card.Title.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                || card.DisplayDescription.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                || card.RiskLabel.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                || card.AdamSectionLabel.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                || card.CategoryLabel.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
            .Select(card => new
            {
                Card = card,
                Page = GlobalSearchPage(card)
            })
            .Where(item => item.Page is not null)
            .OrderByDescending(item => item.Card.Title.Equals(trimmed, StringComparison.OrdinalIgnoreCase) ? 4
                : item.Card.Title.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase) ? 3
                : item.Card.Title.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ? 2 : 1)
            .ThenBy(item => item.Card.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(item => GlobalSearchResultViewModel.Tweak(
                item.Card.DisplayTitle,
                item.Card.Title,
                item.Page!.Value,
                AreaTitle(navigation, item.Page.Value)));

        // Areas come first and the total is capped at 8, so six matching areas leave room for only
        // two tweaks.
        return areas.Concat(rankedCards)
            .Take(8)
            .ToArray();
    }

    /// <summary>
    /// A card visible in the MOLDS surface maps to its search page. An Apps-section card otherwise
    /// maps to Cleanup. Any other card gets null, and the builder drops it even if it passed the
    /// page filter.
    /// </summary>
    private static UiCategory? GlobalSearchPage(TweakCardViewModel card)
        => card.IsVisibleInMoldsSurface && GlobalSearchPages.Contains(card.AdamPageCategory)
            ? card.AdamPageCategory
            : card.GeneralSection == GeneralSection.Apps
                ? UiCategory.Cleanup
                : null;

    /// <summary>
    /// If no Apps section exists, the current section is reassigned unchanged.
    /// </summary>
    private void SelectAppsLibrarySection()
        => SelectedGeneralSection = GeneralSections.FirstOrDefault(
            section => section.Section == GeneralSection.Apps) ?? SelectedGeneralSection;

    /// <summary>
    /// Falls back to the enum name when no navigation item has that category.
    /// </summary>
    private static string AreaTitle(IEnumerable<NavigationItemViewModel> navigation, UiCategory category)
        => navigation.FirstOrDefault(item => item.Category == category)?.Title
           ?? category.ToString();

    /// <summary>
    /// Every dependent flag is raised after each rebuild, because each one depends on the query
    /// text or on the result count.
    /// </summary>
    private void RefreshGlobalSearch()
    {
        _globalSearchResults = BuildGlobalSearchResults(_globalSearchText, Navigation, Cards);
        OnPropertyChanged(nameof(GlobalSearchResults));
        OnPropertyChanged(nameof(HasGlobalSearchQuery));
        OnPropertyChanged(nameof(HasGlobalSearchResults));
        OnPropertyChanged(nameof(ShowsGlobalSearchEmpty));
        OnPropertyChanged(nameof(IsGlobalSearchOpen));
    }

    /// <summary>
    /// Rebuilds only while a query is active, so navigation changes refresh visible results without
    /// work when the box is empty.
    /// </summary>
    private void RaiseGlobalSearchNavigationProperties()
    {
        if (HasGlobalSearchQuery)
        {
            RefreshGlobalSearch();
        }
    }

    /// <summary>
    /// Parameters that are not search results are ignored. Clearing the text first also closes the
    /// popup. A tweak result sets a filter only if navigation actually landed on its category:
    /// Cleanup results go to the Apps library's general search, and other pages get the page search
    /// text.
    /// </summary>
    private void OpenGlobalSearchResult(object? parameter)
    {
        if (parameter is not GlobalSearchResultViewModel result)
        {
            return;
        }

        GlobalSearchText = string.Empty;
        NavigateToCategory(result.Category);
        if (!result.IsArea && SelectedNavigation?.Category == result.Category)
        {
            if (result.Category == UiCategory.Cleanup)
            {
                SelectAppsLibrarySection();
                GeneralSearchText = result.FilterText;
            }
            else
            {
                SearchText = result.FilterText;
            }
        }
    }
    /// <summary>
    /// Holds null until InitializeSmbClientCacheWorkflow runs; the close check reads it with a null
    /// guard.
    /// </summary>
    public SmbClientCacheWorkflowViewModel SmbClientCacheWorkflow { get; private set; } = null!;

    /// <summary>
    /// Follows the QoS initializer step for step, with SMB factories and its own two change
    /// handlers.
    /// </summary>
    private void InitializeSmbClientCacheWorkflow(
        Molds.Application.Networking.ISmbClientStoredCacheTransactions? transactions = null,
        Func<Molds.Core.Domain.SmbClientStoredCacheRequest, Molds.Core.Contracts.ISmbClientStoredCacheConfigurationParticipant>? participantFactory = null,
        Func<string>? qualificationReason = null,
        Func<Task>? refreshHistory = null)
    {
        var operationTransactions = transactions ?? new Molds.Application.Networking.SmbClientStoredCacheTransactions(
            _generalActionTransactionEngine,
            _generalActionRestoreEngine,
            _transactionReportStore,
            _restoreReportStore,
            _generalActionOperationGate,
            _tweaks);
        SmbClientCacheWorkflow = new SmbClientCacheWorkflowViewModel(
            SmbClientCacheRequestEditor,
            operationTransactions,
            participantFactory ?? (request => Molds.Platform.Windows.Tweaks.WindowsSmbClientStoredCacheConfigurationFactory.CreateParticipant(request)),
            () => _currentSystemProfile,
            qualificationReason ?? (() => Molds.Platform.Windows.Tweaks.WindowsSmbClientStoredCacheConfigurationFactory.NativeQualificationPendingReason),
            CanApplySmbClientCacheRequest,
            CanRestoreSmbClientCacheRequest,
            refreshHistory ?? RefreshGeneralSafeActionHistoryAsync);
        SmbClientCacheWorkflow.PropertyChanged += OnSmbClientCacheWorkflowChanged;
        PropertyChanged += OnSmbClientCacheScopeChanged;
    }
}
