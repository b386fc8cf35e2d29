/*
 * Gates the SMB client cache workflow on a long list of page, dialog, benchmark, execution and
 * Game Mode flags. It republishes that availability when any watched shell property changes,
 * sharing one reentrancy flag between the scope listener and the workflow listener so their
 * notifications do not feed back into each other. It also exports a redacted support receipt for a
 * history item through a save dialog, and lazily builds the BIOS NVRAM and cleanup view models.
 * Useful programs are launched with the display driver uninstaller routed through the GPU tool
 * service, and the launch result is reported in a versioned toast. Smaller helpers map progress
 * text to stages, open warning dialogs, validate Game Mode checkpoints and format overview and
 * NVIDIA clean progress.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Automation;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gpu;
using Molds.Core.Gaming;
using Molds.Core.Tools;
using Molds.Application.Experiments.Network;
using Molds.Infrastructure.Storage;
using Molds.Platform.Windows.Tools;
using Molds.Platform.Windows.Gpu;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;
using Molds.Core;
using Molds.Desktop.ViewModels.Bios;
using Molds.Desktop.Services;
using Molds.Infrastructure.Presentation;
using Molds.Platform.Windows.Licensing;
using Molds.Application.Licensing;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    private bool CanStartSmbClientCacheOperation()
    {
        // True only on the Network page with a loaded system profile and ready general history
        // without an authority issue. It also requires that nothing else is running: no other
        // workflow, confirmation, selector, benchmark, execution, pending recovery or Game Mode
        // activity. Any single flag blocks the operation.
        return SelectedNavigation?.Category == UiCategory.Network &&
            _currentSystemProfile is not null &&
            !_isGeneralActionBusy &&
            DnsClientCacheRepair?.IsBusy != true &&
            QosNetworkControlStoredMappingsWorkflow?.IsBusy != true &&
            !IsGeneralActionConfirmationOpen &&
            !IsGeneralRestoreConfirmationOpen &&
            !IsApplicationOptimizationLevelSelectorOpen &&
            !IsExecutionRunning &&
            !IsExecutionOverlayOpen &&
            !IsLiveBenchmarkRunning &&
            !IsBenchmarkConsentOpen &&
            !_networkEeeBenchmarkRunner.HasPendingRecovery &&
            _isGeneralHistoryReady &&
            !HasGeneralHistoryAuthorityIssue &&
            !IsGameModeProcessSessionRunning &&
            !HasPendingGameModeRecovery &&
            !IsGameModePresetBenchmarkActive &&
            !IsGameModeCompatibilityCheckRunning &&
            !IsGameModeSetupBusy &&
            !IsGameModeFrameTelemetryRunning;
    }

    private bool CanApplySmbClientCacheRequest()
    {
        // Applying also requires that no execution recovery is pending, whereas restore uses the
        // base gate alone, so restore stays offered while recovery is required.
        return CanStartSmbClientCacheOperation() && !IsExecutionRecoveryRequired;
    }

    private bool CanRestoreSmbClientCacheRequest()
    {
        return CanStartSmbClientCacheOperation();
    }

    private void RefreshSmbClientCacheAvailability()
    {
        // While the flag is set, OnSmbClientCacheWorkflowChanged ignores notifications, so
        // property changes raised by RefreshAvailability do not loop back into shell
        // notifications. The finally clears the flag even if the refresh throws.
        if (_isPublishingSmbClientCacheAvailability || SmbClientCacheWorkflow is null) {
            return;
        }

        _isPublishingSmbClientCacheAvailability = true;
        try {
            SmbClientCacheWorkflow.RefreshAvailability();
        } finally {
            _isPublishingSmbClientCacheAvailability = false;
        }
    }

    private void OnSmbClientCacheScopeChanged(
        object? sender,
        PropertyChangedEventArgs args)
    {
        // A change to any of these names triggers a refresh and all other names are ignored, so a
        // new condition added to the start gate needs its property name here too or availability
        // goes stale.
        if (args.PropertyName is
            nameof(SelectedNavigation) or
            nameof(IsExecutionRunning) or
            nameof(IsGeneralActionBusy) or
            nameof(IsGameModeSetupBusy) or
            nameof(HasGeneralActionRecoveryRequired) or
            nameof(IsGeneralRestoreConfirmationOpen) or
            nameof(HasGeneralHistoryAuthorityIssue) or
            nameof(IsGeneralActionConfirmationOpen) or
            nameof(IsGameModeProcessSessionRunning) or
            nameof(IsGameModePresetBenchmarkActive) or
            nameof(IsGameModeFrameTelemetryRunning) or
            nameof(IsExecutionRecoveryRequired) or
            nameof(IsApplicationOptimizationLevelSelectorOpen) or
            nameof(IsExecutionOverlayOpen) or
            nameof(IsLiveBenchmarkRunning) or
            nameof(IsBenchmarkConsentOpen) or
            nameof(HasPendingGameModeRecovery) or
            nameof(IsGameModeCompatibilityCheckRunning)) {
            RefreshSmbClientCacheAvailability();
        }
    }

    private void OnSmbClientCacheWorkflowChanged(
        object? sender,
        PropertyChangedEventArgs args)
    {
        // Shares the flag with RefreshSmbClientCacheAvailability, so workflow notifications raised
        // during a refresh, or nested inside the raises below, are dropped.
        if (_isPublishingSmbClientCacheAvailability) {
            return;
        }

        _isPublishingSmbClientCacheAvailability = true;
        try {
            // A busy change alters derived shell state, so the dependent properties and the
            // general safe-action command states are re-raised; the early return still passes
            // through the finally that clears the flag.
            if (args.PropertyName == nameof(SmbClientCacheWorkflowViewModel.IsBusy)) {
                OnPropertyChanged(nameof(IsGeneralActionBusy));
                OnPropertyChanged(nameof(CanInteractWithGeneralTweakSurface));
                OnPropertyChanged(nameof(CanCloseApplication));
                RaiseGeneralSafeActionCommandStates();
                return;
            }

            if (args.PropertyName == nameof(SmbClientCacheWorkflowViewModel.RequiresRecoveryReview)) {
                RaiseLatestGeneralTransactionProperties();
            }
        } finally {
            _isPublishingSmbClientCacheAvailability = false;
        }
    }

    /// <summary>
    /// Counts as settled off the dashboard, when both inventories are fresh, or when the scan
    /// status begins with the unavailable prefix, so a failed detailed inventory does not keep
    /// startup unsettled forever.
    /// </summary>
    public bool IsStartupInventorySettled => !IsDashboardPage ||
        (_isSmartSystemInventoryFresh && _isStorageInventoryFresh) ||
        ScanStatus.StartsWith(
            DetailedInventoryUnavailablePrefix,
            StringComparison.Ordinal);
    public ICommand ExportSupportReceiptCommand { get; private set; } = null!;
    public string SupportReceiptExportStatus {
        get => _supportReceiptExportStatus;
        private set => SetProperty(ref _supportReceiptExportStatus, value);
    }
    private void InitializeSupportReceiptExport()
    {
        // Execution discards the returned task, so ExportSupportReceiptAsync must catch its own
        // failures; can-execute disables the command while an export is in progress.
        ExportSupportReceiptCommand = new RelayCommand(
            parameter => _ = ExportSupportReceiptAsync(parameter as GeneralSafeActionHistoryItemViewModel),
            parameter => parameter is GeneralSafeActionHistoryItemViewModel && !_isSupportReceiptExportBusy);
    }

    private async Task ExportSupportReceiptAsync(GeneralSafeActionHistoryItemViewModel? item)
    {
        // Repeats the can-execute checks because Execute can be invoked without consulting
        // CanExecute first.
        if (item is null || _isSupportReceiptExportBusy) {
            return;
        }

        // The busy flag is set before the dialog opens, so the command stays disabled while the
        // dialog is shown and while the export runs.
        _isSupportReceiptExportBusy = true;
        (ExportSupportReceiptCommand as RelayCommand)?.RaiseCanExecuteChanged();
        try {
            SaveFileDialog dialog = new() {
                Title = "Export redacted transaction receipt",
                Filter = "MOLDS receipt (*.json)|*.json",
                DefaultExt = ".json",
                AddExtension = true,
                FileName = $"MOLDS-receipt-{item.TransactionId:N}.json",
                OverwritePrompt = false
            };
            // A cancelled dialog returns here; the finally still clears the busy flag and
            // re-raises the command state.
            if (dialog.ShowDialog() != true) {
                return;
            }

            // Builds a tweak ID to display name map that leaves out IDs starting with
            // startup.disable. (case-insensitive). Grouping keeps the first name when IDs repeat,
            // since ToDictionary alone would throw on a duplicate key.
            Dictionary<string, string> currentTargetNames = _tweaks
                .Where(tweak => !tweak.Metadata.Id.StartsWith("startup.disable.", StringComparison.OrdinalIgnoreCase))
                .GroupBy(tweak => tweak.Metadata.Id, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => group.First().Metadata.Name,
                    StringComparer.Ordinal);
            SupportReceiptExportCoordinator coordinator = new(
                _transactionReportStore,
                _restoreReportStore,
                new FileSupportReceiptExporter());
            SupportReceiptContract receipt = await coordinator.ExportAsync(
                item.TransactionId,
                Guid.NewGuid(),
                dialog.FileName,
                currentTargetNames,
                CancellationToken.None);
            // The status text depends on whether every saved history record could be read.
            SupportReceiptExportStatus = receipt.SavedHistoryComplete
                ? "Receipt exported. It describes saved outcomes; live state and recovery still require their own checks."
                : "Partial-history receipt exported. Unreadable records are disclosed; restore availability is not established.";
        } catch (Exception ex) {
            // I/O failures get a hint about folder and file name; any other exception reports only
            // its type name, never its message.
            SupportReceiptExportStatus = ex is IOException
                ? "Receipt could not be saved. Choose an existing folder and a new file name; existing files are preserved."
                : "Receipt could not be exported (" + ex.GetType().Name + "). No Windows setting was changed.";
        } finally {
            _isSupportReceiptExportBusy = false;
            (ExportSupportReceiptCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Created on first access; findCard yields null for an ID not in _cardsById.
    /// </summary>
    public BiosNvramViewModel BiosNvram => _biosNvram ??= new BiosNvramViewModel(
        refreshCards: RefreshBiosRecipeCardsAsync,
        findCard: id => _cardsById.GetValueOrDefault(id));

    private async Task RefreshBiosRecipeCardsAsync()
    {
        if (_currentSystemProfile is null) {
            return;
        }

        // Re-detects only tweaks whose ID starts with bios.nvram. (ordinal, case-sensitive), one
        // at a time. Restore ownership is recomputed afterwards because it depends on the freshly
        // detected states.
        await DetectTweakStatesAsync(
            _currentSystemProfile,
            new StartupScanDiagnostics(),
            CancellationToken.None,
            tweak => tweak.Metadata.Id.StartsWith("bios.nvram.", StringComparison.Ordinal),
            progressLabel: "Reading stored BIOS settings",
            maxParallelism: 1);
        RefreshCardRestoreOwnership();
    }

    private void QueueBiosPrewarm()
    {
        // Queues at most once and only for an elevated profile; the flag is set before queuing and
        // is never reset here, so repeated calls add nothing.
        if (_biosPrewarmQueued || _currentSystemProfile is not { IsElevated: true }) {
            return;
        }

        _biosPrewarmQueued = true;
        // ApplicationIdle priority defers the BIOS load until the calling thread's dispatcher has
        // no more urgent work; the load task is discarded.
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => _ = BiosNvram.EnsureLoadedAsync()));
    }

    /// <summary>
    /// Built lazily on first access. IsLocked is read once when the object is created, while
    /// elevation is re-evaluated through the delegate each time. Targets that MoldsTierPolicy
    /// treats as free cleanup skip the licence confirmation and resolve to true at once.
    /// </summary>
    public CleanupViewModel Cleanup => _cleanup ??= new CleanupViewModel(() => _currentSystemProfile?.IsElevated ?? false)
    {
        IsLocked = IsCleanupLocked,
        RequestUnlock = feature => OpenUpgrade(MoldsTier.Elite, feature),
        ConfirmLicence = (targetId, feature) => MoldsTierPolicy.IsFreeCleanup(targetId)
            ? Task.FromResult(true)
            : ConfirmLicensedTierAsync(MoldsTier.Elite, feature)
    };
    public bool IsCleanupPage => SelectedNavigation?.Category == UiCategory.Cleanup;
    /// <summary>
    /// The card list is hidden on the cleanup and BIOS pages; the empty state is additionally
    /// hidden on the useful programs page.
    /// </summary>
    public bool ShowsCategoryCardList => !IsCleanupPage && !IsBiosPage;
    public bool ShowsCardListEmptyState => ShowsCategoryCardList && !IsUsefulProgramsPage;

    private void QueueToolPanelRefresh()
    {
        // Each category refreshes only its own panel. The Game Mode pre-flight reads are started
        // without being awaited.
        if (SelectedNavigation?.Category == UiCategory.Bios) {
            BiosNvram.EnsureLoaded();
        }

        if (SelectedNavigation?.Category == UiCategory.GameMode) {
            RefreshPreFlight();
            EnsurePreFlightReadsAsync();
        }

        if (SelectedNavigation?.Category is UiCategory.Overview or UiCategory.Maintenance) {
            RefreshOverviewSummary();
        }
    }

    internal IUsefulProgramLauncher UsefulProgramLauncher
    {
        // The default Windows service is created on first read; the setter lets another launcher
        // replace it.
        get => _usefulProgramLauncher ??= new WindowsUsefulProgramService();
        set => _usefulProgramLauncher = value;
    }

    public string ToastMessage
    {
        get => _toastMessage;
        private set => SetProperty(ref _toastMessage, value);
    }

    public bool IsToastVisible
    {
        get => _isToastVisible;
        private set => SetProperty(ref _isToastVisible, value);
    }

    public bool IsToastWarning
    {
        get => _isToastWarning;
        private set => SetProperty(ref _isToastWarning, value);
    }

    internal void ShowToast(string message, bool warning = false)
    {
        // Each toast takes a new version, so only the latest toast's timer may hide it. Toggling
        // visibility off and then on gives bindings a fresh transition even when a toast is
        // already showing.
        int version = ++_toastVersion;
        ToastMessage = message;
        IsToastWarning = warning;
        IsToastVisible = false;
        IsToastVisible = true;
        _ = HideToastLaterAsync(version);
    }

    private async Task HideToastLaterAsync(int version)
    {
        // ConfigureAwait(true) resumes on the captured context so visibility changes on the UI
        // thread. Example: toast A takes version 1 and toast B takes version 2 before A's delay
        // ends; A's continuation sees 2 ≠ 1 and leaves B visible.
        await Task.Delay(ToastDuration).ConfigureAwait(true);
        if (version == _toastVersion) {
            IsToastVisible = false;
        }
    }

    internal bool IsUsefulProgramBusy(string id)
    {
        // An unknown ID counts as not busy.
        return MoldsUsefulPrograms.FirstOrDefault(program =>
                program.Id.Equals(id, StringComparison.Ordinal))
            ?.State.IsBusy == true;
    }

    internal void RefreshUsefulProgramCopies()
    {
        foreach (MoldsUsefulProgramViewModel program in MoldsUsefulPrograms) {
            // Busy programs are skipped so a running launch keeps its state until End sets the
            // copy flag.
            if (!program.State.IsBusy) {
                program.State.HasLocalCopy = HasUsefulProgramCopy(program.Id);
            }
        }
    }

    private bool HasUsefulProgramCopy(string id)
    {
        UsefulProgramDefinition? definition = UsefulProgramCatalog.Find(id);
        // The managed NVIDIA Profile Inspector always counts as present without asking the
        // launcher; every other ID, including an unknown one, defers to the launcher.
        return definition?.Source == UsefulProgramSource.ManagedNvidiaProfileInspector ||
            UsefulProgramLauncher.HasLocalCopy(id);
    }

    internal async Task<UsefulProgramLaunchResult?> RunUsefulProgramAsync(string id)
    {
        MoldsUsefulProgramViewModel? program = MoldsUsefulPrograms.FirstOrDefault(item =>
            item.Id.Equals(id, StringComparison.Ordinal));
        UsefulProgramDefinition? definition = UsefulProgramCatalog.Find(id);
        // Returns null with no toast for an unknown view model, a missing catalog entry or a
        // program that is already busy.
        if (program is null || definition is null || program.State.IsBusy) {
            return null;
        }

        program.State.Begin();
        RaiseUsefulProgramCommands();
        UsefulProgramLaunchResult result;
        try {
            // The managed DDU and Profile Inspector sources have dedicated paths; any other source
            // goes through the catalog launcher.
            result = definition.Source switch {
                UsefulProgramSource.ManagedDisplayDriverUninstaller => await LaunchManagedDduAsync(definition, program),
                UsefulProgramSource.ManagedNvidiaProfileInspector => await LaunchNvidiaProfileInspectorAsync(definition),
                _ => await LaunchCatalogProgramAsync(definition, program)
            };
        } catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or HttpRequestException) {
            result = new UsefulProgramLaunchResult(id, UsefulProgramOutcome.Failed, false,
                definition.Version, null,
                definition.DisplayName + " could not be prepared safely. Nothing unverified was started.");
        } finally {
            // SafeHasCopy swallows I/O and access errors, so the copy check cannot throw out of
            // this finally and hide the launch outcome.
            program.State.End(SafeHasCopy(program.Id));
            RaiseUsefulProgramCommands();
        }
        // The toast is shown as a warning whenever the program was not launched.
        ShowToast(result.Message, !result.Launched);
        return result;
    }

    private bool SafeHasCopy(string id)
    {
        try {
            return HasUsefulProgramCopy(id);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    private Task<UsefulProgramLaunchResult> LaunchCatalogProgramAsync(
        UsefulProgramDefinition definition,
        MoldsUsefulProgramViewModel program)
    {
        // Progress is constructed on the calling thread and captures its synchronization context,
        // so reports from the Task.Run worker are posted back there. The launcher is copied to a
        // local so a later reassignment of the property does not affect this launch.
        Progress<UsefulProgramProgress> progress = new(program.State.Report);
        IUsefulProgramLauncher launcher = UsefulProgramLauncher;
        return Task.Run(() => launcher.LaunchAsync(definition.Id, progress, CancellationToken.None));
    }

    private async Task<UsefulProgramLaunchResult> LaunchManagedDduAsync(
        UsefulProgramDefinition definition,
        MoldsUsefulProgramViewModel program)
    {
        // IsGpuToolBusy is shared with other GPU tool steps. A busy tool yields a failed result
        // instead of waiting, and because this return comes before the try, the finally does not
        // clear another step's flag.
        if (IsGpuToolBusy) {
            return new UsefulProgramLaunchResult(
                definition.Id,
                UsefulProgramOutcome.Failed,
                false,
                definition.Version,
                null,
                "Display Driver Uninstaller waits until the current GPU tool step finishes.");
        }

        IsGpuToolBusy = true;
        try {
            // The tool is inspected before acquisition so its launchability and version can be
            // compared with the result.
            GpuToolAcquisitionResult before = await _gpuToolService.InspectAsync("ddu", default);
            // Only the stage is derived from the service's text; the percent is always reported as
            // 0.
            Progress<string> progress = new(text => program.State.Report(new UsefulProgramProgress(
                DduStage(text),
                0,
                null)));
            GpuToolAcquisitionResult result = await _gpuToolService.AcquireLatestAndLaunchAsync(
                "ddu",
                progress,
                default);
            // The result is cached under the same "ddu" key used for the service calls.
            _gpuToolResults["ddu"] = result;
            // Counts as updated when the earlier copy was not launchable or its version string
            // differs ordinally (case-sensitive) from the acquired one.
            bool updated = !before.IsLaunchable || !string.Equals(before.Version, result.Version, StringComparison.Ordinal);
            return new UsefulProgramLaunchResult(
                definition.Id,
                UsefulProgramOutcome.Launched,
                updated,
                result.Version,
                result.FilePath,
                UsefulProgramRules.LaunchedNotice(definition.DisplayName, updated));
        } catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) {
            return new UsefulProgramLaunchResult(
                definition.Id,
                UsefulProgramOutcome.Cancelled,
                false,
                definition.Version,
                null,
                definition.DisplayName + " was not started: the Windows administrator prompt was declined.");
        } catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or Win32Exception) {
            // HTTP failures are reported as DownloadFailed and every other caught type as Failed.
            return new UsefulProgramLaunchResult(
                definition.Id,
                ex is HttpRequestException ? UsefulProgramOutcome.DownloadFailed : UsefulProgramOutcome.Failed,
                false,
                definition.Version,
                null,
                FormatGpuToolFailure("Display Driver Uninstaller", ex));
        } finally {
            IsGpuToolBusy = false;
        }
    }

    /// <summary>
    /// The checks run in order, so text containing both "Verifying" and "Downloading" maps to
    /// Verifying. Text that matches nothing maps to Resolving.
    /// </summary>
    internal static UsefulProgramStage DduStage(string text)
    {
        // Example: "Preparing download" maps to Extracting, because the Preparing check comes
        // before the Downloading check.
        return text switch {
            _ when text.Contains("Verifying", StringComparison.OrdinalIgnoreCase) => UsefulProgramStage.Verifying,
            _ when text.Contains("Extracting", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("Preparing", StringComparison.OrdinalIgnoreCase) => UsefulProgramStage.Extracting,
            _ when text.Contains("Opening", StringComparison.OrdinalIgnoreCase) => UsefulProgramStage.Launching,
            _ when text.Contains("Downloading", StringComparison.OrdinalIgnoreCase) => UsefulProgramStage.Downloading,
            _ => UsefulProgramStage.Resolving
        };
    }

    /// <summary>
    /// Only the open command depends on the busy state of useful programs.
    /// </summary>
    private void RaiseUsefulProgramCommands()
    {
        (OpenMoldsUsefulProgramCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private sealed partial class UnifiedCardComparer : IComparer
    {
        private readonly bool _byHardwareGroup;
        private readonly string _mode;
        private readonly string? _searchQuery;

        /// <summary>
        /// A null mode falls back to "recommended". A blank or whitespace query is stored as null
        /// and any other query is trimmed.
        /// </summary>
        public UnifiedCardComparer(string? mode, string? searchQuery = null, bool byHardwareGroup = false)
        {
            _byHardwareGroup = byHardwareGroup;
            _mode = mode ?? "recommended";
            _searchQuery = string.IsNullOrWhiteSpace(searchQuery)
                ? null
                : searchQuery.Trim();
        }

        public UnifiedCardComparer(string? mode, string? searchQuery)
            : this(mode, searchQuery, false)
        {
        }
    }

    private void ConfirmAdamWarning(object? parameter)
    {
        (string Title, string Text) = parameter switch {
            TweakCardViewModel card when !string.IsNullOrWhiteSpace(card.AdamWarningText) => (card.AdamWarningTitle, card.AdamWarningText),
            Molds.Desktop.ViewModels.Bios.BiosNvramTweakRowViewModel row when row.HasWarning => (row.WarningTitle, row.WarningText),
            GpuOptimizationCardViewModel gpuCard when !string.IsNullOrWhiteSpace(gpuCard.AdamWarningText) => (gpuCard.AdamWarningTitle, gpuCard.AdamWarningText),
            MoldsUsefulProgramViewModel u when u.ShowsWarning && !string.IsNullOrWhiteSpace(u.Warning) => ("What this affects", u.Warning),
            string route when route.Equals("clean-driver", StringComparison.OrdinalIgnoreCase) => ("Clean driver install", "A clean NVIDIA driver reinstall can reset NVIDIA profiles and driver-level tweaks. MOLDS re-detects them afterwards. The verified workflow keeps component choices explicit for HDMI/DisplayPort audio, PhysX, NVIDIA App and ShadowPlay instead of pretending unproven component automation."),
            _ => (string.Empty, string.Empty)
        };
        // A parameter with no match, or with blank text, leaves the dialog closed.
        if (string.IsNullOrWhiteSpace(Text)) {
            return;
        }

        AdamWarningDialogTitle = Title;
        AdamWarningDialogText = Text;
        IsAdamWarningDialogOpen = true;
    }

    private void PersistGameModeCheckpoint(
        GameModeRecoveryJournal candidateJournal,
        GameModeProcessSessionProgress candidateUpdate,
        bool hasRecoveryCheckpoint)
    {
        // The active session is used only when the candidate journal is the very instance
        // currently held, so a replaced journal always counts as invalidated.
        GameModeProcessSession? activeSession = ReferenceEquals(_gameModeRecoveryJournal, candidateJournal)
            ? _gameModeProcessSession
            : null;
        // The context is invalidated when the session is gone or its ID changed. Without a
        // recovery checkpoint, a session that already ended (completed, cancelled or failed) also
        // counts. So does a session bound to a process whose ID or start time differs. Comparing
        // the start time catches a reused process ID.
        bool invalidated = activeSession is null ||
            (!hasRecoveryCheckpoint &&
                activeSession.State is GameModeProcessSessionState.Completed or
                    GameModeProcessSessionState.Cancelled or
                    GameModeProcessSessionState.Failed) ||
            activeSession.SessionId != candidateUpdate.Session.SessionId ||
            (activeSession.ProcessId is int processId &&
                (processId != candidateUpdate.Session.ProcessId ||
                    activeSession.ProcessStartTimeUtc != candidateUpdate.Session.ProcessStartTimeUtc));
        if (invalidated) {
            // Throws rather than returning, so the caller's publication of the checkpoint stops.
            throw new InvalidOperationException(
                "The active Game Mode context changed during checkpoint persistence. Recovery material is preserved; publication was refused.");
        }

        // The null-forgiving operator holds because a null active session would already have
        // thrown above.
        _gameModeRecoveryJournalPlanner.ValidateRecoverySession(candidateJournal, activeSession!);
    }

    private OverviewSpecRowContract WithOverviewPowerPlan(OverviewSpecRowContract row)
    {
        // Only the "chassis" row gets the power plan label, and only when the label is not blank;
        // every other row is returned unchanged.
        if (row.Key != "chassis" || string.IsNullOrWhiteSpace(OverviewPowerPlanLabel)) {
            return row;
        }

        // The with-expression returns a copy whose values are a new list with the label appended,
        // leaving the original row intact.
        return row with {
            Values = [.. row.Values, OverviewPowerPlanLabel]
        };
    }

    private void OpenPowerPlanSurface(object? _)
    {
        OpenWorkspace("Nvidia");
    }

    private void SetNvidiaCleanStageDetail(string message)
    {
        NvidiaCleanStageDetail = message;
    }

    private void ApplyNvidiaCleanProgress(NvidiaCleanTransferProgress received)
    {
        NvidiaCleanPercent = received.Percent;
        // Example: amount "120 MB" with speed "8 MB/s" gives "120 MB · 8 MB/s"; an empty speed
        // leaves just "120 MB".
        NvidiaCleanStageDetail = string.IsNullOrEmpty(received.SpeedLabel)
            ? received.AmountLabel
            : $"{received.AmountLabel} · {received.SpeedLabel}";
    }
}
