/*
 * Drives the NVIDIA clean-driver studio and several other shell surfaces. Studio options and
 * commands are gated on the pipeline stage held in `_nvidiaCleanStage`. A feed read, guarded by a
 * generation counter, or an imported package supplies the install target, and a licence check
 * precedes the confirmation sheet. `InitializeNvidiaSelectedGamePowerInspection` must run before
 * its handlers, because they use the inspection view model it creates. The same class caches
 * overview labels, keeps a per-page activity count (recounted on the dispatcher through dirty and
 * queued flags), and picks the primary Play action from the game-mode state.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Channels;
using Microsoft.Win32;
using Molds.Application.Gaming;
using Molds.Application.Gpu;
using Molds.Application.Licensing;
using Molds.Application.Presentation;
using Molds.Core.Domain;
using Molds.Core.Gaming;
using Molds.Core.Gpu;
using Molds.Core.Recovery;
using System.Windows.Automation;
using Molds.Platform.Windows.Power;
using Molds.Platform.Windows.Gaming;
using Molds.Contracts;
using Molds.Contracts.Presentation;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    // The Studio tile swaps its dock action between cancel and back-out, and the NVIDIA action menu is only coherent before the pipeline starts.
    public bool IsNvidiaCleanPipelineActive => _nvidiaCleanStage != NvidiaCleanStage.Idle;
    /// <summary>
    /// This is the complement of `IsNvidiaCleanPipelineActive`. It freezes the option toggles as
    /// soon as any stage leaves Idle.
    /// </summary>
    public bool IsNvidiaCleanStudioIdle => _nvidiaCleanStage == NvidiaCleanStage.Idle;

    /// <summary>
    /// Progress within the current stage only. `SetNvidiaCleanStage` resets it to 0 on every stage
    /// change, so a finished stage's value never carries into the next one.
    /// </summary>
    public int NvidiaCleanPercent
    {
        get => _nvidiaCleanPercent;
        private set => SetProperty(ref _nvidiaCleanPercent, value);
    }

    /// <summary>
    /// Text under the stage ring. The private setter keeps every change inside this class.
    /// </summary>
    public string NvidiaCleanStageDetail
    {
        get => _nvidiaCleanStageDetail;
        private set => SetProperty(ref _nvidiaCleanStageDetail, value);
    }

    // The ring inside the orb labels itself with the live stage's narrator title, so a seated orb never strands the active stage.
    public string NvidiaCleanStageTitle =>
        _nvidiaCleanStage == NvidiaCleanStage.Idle
            ? string.Empty
            : NvidiaCleanStages[(int)_nvidiaCleanStage - 1].Label;

    /// <summary>
    /// Cancel is offered only while the package is fetched or stripped; once NVIDIA's installer
    /// runs the token is no longer offered to the user.
    /// </summary>
    public bool CanCancelNvidiaCleanPipeline => _nvidiaCleanStage is NvidiaCleanStage.Fetching or NvidiaCleanStage.Stripping;

    /// <summary>
    /// The execute delegate discards the task. `RequestNvidiaCleanInstallAsync` repeats the
    /// `CanStartNvidiaClean` check itself, so a call that arrives after the state has changed still
    /// returns early.
    /// </summary>
    public ICommand RequestNvidiaCleanInstallCommand => _requestNvidiaCleanInstallCommand ??= new RelayCommand(
        _ => _ = RequestNvidiaCleanInstallAsync(),
        _ => CanStartNvidiaClean());

    /// <summary>
    /// Unlike the request command, this one ignores `IsNvidiaCleanConfirmOpen`, so it can run from
    /// inside the open confirmation. It still needs either an imported path or a feed release as
    /// the package source.
    /// </summary>
    public ICommand InstallCleanNvidiaDriverCommand => _installCleanNvidiaDriverCommand ??= new RelayCommand(
        _ => _ = InstallCleanNvidiaDriverAsync(),
        _ => HasNvidiaGpu && !IsNvidiaCleanBusy && (_nvidiaCleanImportedPath is not null || _nvidiaCleanRelease is not null));

    /// <summary>
    /// Closes the confirmation without starting anything, and is enabled only while the
    /// confirmation is open.
    /// </summary>
    public ICommand CancelNvidiaCleanConfirmCommand => _cancelNvidiaCleanConfirmCommand ??= new RelayCommand(
        _ => IsNvidiaCleanConfirmOpen = false,
        _ => IsNvidiaCleanConfirmOpen);

    /// <summary>
    /// Cancels the current token source, if one exists. The null-conditional makes it a no-op when
    /// no pipeline has created a source, and `CanExecute` limits it to the Fetching and Stripping
    /// stages.
    /// </summary>
    public ICommand CancelNvidiaCleanPipelineCommand => _cancelNvidiaCleanPipelineCommand ??= new RelayCommand(
        _ => _nvidiaCleanCancellation?.Cancel(),
        _ => CanCancelNvidiaCleanPipeline);

    /// <summary>
    /// This command and the folder command share one gate: an NVIDIA GPU is present and nothing is
    /// busy.
    /// </summary>
    public ICommand ImportNvidiaDriverFileCommand => _importNvidiaDriverFileCommand ??= new RelayCommand(
        _ => ImportNvidiaDriverPackage(folder: false),
        _ => HasNvidiaGpu && !IsNvidiaCleanBusy);

    public ICommand ImportNvidiaDriverFolderCommand => _importNvidiaDriverFolderCommand ??= new RelayCommand(
        _ => ImportNvidiaDriverPackage(folder: true),
        _ => HasNvidiaGpu && !IsNvidiaCleanBusy);

    /// <summary>
    /// The parameter is the option key from the view. A non-string or unlisted key disables the
    /// command.
    /// </summary>
    public ICommand ToggleNvidiaStudioOptionCommand => _toggleNvidiaStudioOptionCommand ??= new RelayCommand(
        parameter => ToggleNvidiaStudioOption(parameter as string),
        parameter => IsNvidiaCleanStudioIdle && IsNvidiaStudioOption(parameter as string));

    /// <summary>
    /// These keys must stay in step with the switch in `ToggleNvidiaStudioOption`. A key listed
    /// here but missing from the switch would enable the command, yet toggle nothing and return
    /// false.
    /// </summary>
    public static IReadOnlyList<string> NvidiaStudioOptionKeys { get; } =
        ["audio", "physx", "shadowplay", "nvapp", "autoclean", "reapply"];

    /// <summary>
    /// The comparison is ordinal, so only the exact lowercase key matches; "Audio" does not match
    /// "audio".
    /// </summary>
    private static bool IsNvidiaStudioOption(string? option) =>
        option is not null && NvidiaStudioOptionKeys.Contains(option, StringComparer.Ordinal);

    /// <summary>
    /// Returns true only when a flag was actually flipped. It returns false when the pipeline is
    /// running or the key is unknown, so a caller can tell a no-op from a change.
    /// </summary>
    public bool ToggleNvidiaStudioOption(string? option)
    {
        if (!IsNvidiaCleanStudioIdle)
            return false;

        switch (option)
        {
            case "audio":
                NvidiaCleanKeepHdAudio = !NvidiaCleanKeepHdAudio;
                return true;
            case "physx":
                NvidiaCleanKeepPhysX = !NvidiaCleanKeepPhysX;
                return true;
            case "nvapp":
                NvidiaCleanKeepNvidiaApp = !NvidiaCleanKeepNvidiaApp;
                return true;
            case "shadowplay":
                NvidiaCleanKeepShadowPlay = !NvidiaCleanKeepShadowPlay;
                return true;
            case "autoclean":
                NvidiaCleanAutoRootInstall = !NvidiaCleanAutoRootInstall;
                return true;
            case "reapply":
                NvidiaCleanReapplyTweaks = !NvidiaCleanReapplyTweaks;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A package source is required. An imported path counts even when the feed produced no
    /// release, and the feed release counts when nothing was imported.
    /// </summary>
    private bool CanStartNvidiaClean() => HasNvidiaGpu &&
        !IsNvidiaCleanBusy &&
        !IsNvidiaCleanConfirmOpen &&
        (_nvidiaCleanImportedPath is not null || _nvidiaCleanRelease is not null);

    /// <summary>
    /// The choices are normalized before the comparison, so both the equality check and the stored
    /// value use the normalized form. An unchanged set returns before any notification is raised.
    /// </summary>
    private void SetNvidiaCleanChoices(NvidiaCleanInstallChoices choices)
    {
        choices = choices.Normalized();
        if (choices == _nvidiaCleanChoices)
            return;

        _nvidiaCleanChoices = choices;
        OnPropertyChanged(nameof(NvidiaCleanKeepHdAudio));
        OnPropertyChanged(nameof(NvidiaCleanKeepPhysX));
        OnPropertyChanged(nameof(NvidiaCleanKeepNvidiaApp));
        OnPropertyChanged(nameof(NvidiaCleanKeepShadowPlay));
        OnPropertyChanged(nameof(NvidiaCleanRemovedComponents));
        RaiseNvidiaCleanConfirmation();
    }

    /// <summary>
    /// The confirmation text depends on both the choices and the target, which is why
    /// `SetNvidiaCleanChoices` and `RaiseNvidiaCleanTarget` both call this.
    /// </summary>
    private void RaiseNvidiaCleanConfirmation()
    {
        OnPropertyChanged(nameof(NvidiaCleanConfirmTitle));
        OnPropertyChanged(nameof(NvidiaCleanConfirmPackage));
        OnPropertyChanged(nameof(NvidiaCleanConfirmIncluded));
        OnPropertyChanged(nameof(NvidiaCleanConfirmAutomation));
    }

    /// <summary>
    /// Called whenever the release, the feed state or the imported path changes. Command states are
    /// raised last because their `CanExecute` reads those same fields.
    /// </summary>
    private void RaiseNvidiaCleanTarget()
    {
        OnPropertyChanged(nameof(NvidiaCleanGpuTitle));
        OnPropertyChanged(nameof(NvidiaStudioGpuSubtitle));
        OnPropertyChanged(nameof(NvidiaCleanInstalledVersion));
        OnPropertyChanged(nameof(NvidiaCleanTargetCaption));
        OnPropertyChanged(nameof(NvidiaStudioTargetCaption));
        OnPropertyChanged(nameof(NvidiaCleanTargetVersion));
        OnPropertyChanged(nameof(NvidiaCleanTargetDetail));
        OnPropertyChanged(nameof(NvidiaStudioTargetDetail));
        OnPropertyChanged(nameof(NvidiaCleanTargetSizeLabel));
        OnPropertyChanged(nameof(NvidiaStudioBadge));
        OnPropertyChanged(nameof(NvidiaStudioReleaseBadge));
        OnPropertyChanged(nameof(HasNvidiaStudioReleaseBadge));
        OnPropertyChanged(nameof(IsNvidiaStudioDriverCurrent));
        OnPropertyChanged(nameof(NvidiaStudioActionLabel));
        RaiseNvidiaCleanConfirmation();
        OnPropertyChanged(nameof(NvidiaCleanBadge));
        OnPropertyChanged(nameof(IsNvidiaCleanUpdateAvailable));
        RaiseNvidiaCleanCommands();
    }

    /// <summary>
    /// `CanExecute` is re-queried only when raised here. A command never built has a null backing
    /// field, and the `as`/`?.` pattern skips it.
    /// </summary>
    private void RaiseNvidiaCleanCommands()
    {
        (_installCleanNvidiaDriverCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (_importNvidiaDriverFileCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (_importNvidiaDriverFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (_requestNvidiaCleanInstallCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (_cancelNvidiaCleanConfirmCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (_cancelNvidiaCleanPipelineCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (_toggleNvidiaStudioOptionCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Each item is marked by comparing its number with the stage value. For example, at stage 2,
    /// item 1 is "done", item 2 is "active" and item 3 is "pending". Idle marks every item
    /// "pending".
    /// </summary>
    private void SetNvidiaCleanStage(NvidiaCleanStage stage)
    {
        _nvidiaCleanStage = stage;
        foreach (var item in NvidiaCleanStages)
        {
            item.State = stage == NvidiaCleanStage.Idle
                ? "pending"
                : item.Number < (int)stage
                    ? "done"
                    : item.Number == (int)stage
                        ? "active"
                        : "pending";
        }

        NvidiaCleanPercent = 0;
        OnPropertyChanged(nameof(NvidiaCleanStage));
        OnPropertyChanged(nameof(IsNvidiaCleanPipelineActive));
        OnPropertyChanged(nameof(IsNvidiaCleanStudioIdle));
        OnPropertyChanged(nameof(NvidiaCleanStageTitle));
        OnPropertyChanged(nameof(CanCancelNvidiaCleanPipeline));
        RaiseNvidiaCleanCommands();
    }

    /// <summary>
    /// A read starts only if none has been started (generation ≤ 0) or the last one ended with an
    /// issue. Because the generation is bumped at the start, a read that is still in flight or
    /// already succeeded is reused rather than restarted.
    /// </summary>
    private Task EnsureNvidiaCleanDriverFeedAsync() =>
        _nvidiaCleanFeedGeneration <= 0 || _nvidiaCleanFeedIssue is not null
            ? RefreshNvidiaCleanDriverFeedAsync()
            : Task.CompletedTask;

    private async Task RefreshNvidiaCleanDriverFeedAsync()
    {
        // Clearing the fields before the await makes the UI show the unread state while the read
        // is running.
        var generation = ++_nvidiaCleanFeedGeneration;
        _nvidiaCleanRelease = null;
        _nvidiaCleanFeedIssue = null;
        _isNvidiaCleanFeedRead = false;
        RaiseNvidiaCleanTarget();
        // Without an NVIDIA GPU nothing is read, and `_isNvidiaCleanFeedRead` stays false.
        if (!HasNvidiaGpu)
            return;

        NvidiaDriverRelease? release = null;
        string? issue = null;
        try
        {
            // Only the listed network, parse and IO exceptions become the user-facing issue. Any
            // other exception propagates to the caller.
            release = await _nvidiaCleanDriver.ReadLatestAsync(
                NvidiaGpuLabel,
                IsNvidiaLaptopGpu,
                NvidiaCleanBranch);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or InvalidDataException or System.Xml.XmlException or JsonException or IOException)
        {
            issue = "NVIDIA's driver list could not be read; import a package instead";
        }

        // A newer refresh has taken a higher generation meanwhile, so this older result is
        // dropped. This stops a slow earlier read from overwriting a newer one.
        if (generation != _nvidiaCleanFeedGeneration)
            return;

        _nvidiaCleanRelease = release;
        _nvidiaCleanFeedIssue = issue;
        _isNvidiaCleanFeedRead = true;
        RaiseNvidiaCleanTarget();
    }

    /// <summary>
    /// If either dialog is cancelled, `path` stays null and nothing changes, so the previously
    /// imported package is kept.
    /// </summary>
    private void ImportNvidiaDriverPackage(bool folder)
    {
        string? path = null;
        if (folder)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Select an extracted NVIDIA driver folder (with setup.exe)"
            };
            if (dialog.ShowDialog() == true)
                path = dialog.FolderName;
        }
        else
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select an NVIDIA driver package",
                Filter = "NVIDIA driver package (*.exe)|*.exe",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() == true)
                path = dialog.FileName;
        }

        if (path is null)
            return;

        _nvidiaCleanImportedPath = path;
        // `TrimEnd` lets a folder path that ends in a separator still yield its last segment:
        // "C:\Drivers\552\" becomes "552".
        NvidiaCleanStatus = $"Selected package: {Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar))}";
        RaiseNvidiaCleanTarget();
    }

    /// <summary>
    /// Lists active Display &amp; Graphics cards that own a restore point and carry no required
    /// vendor label. A null `Cards` yields an empty array.
    /// </summary>
    internal IReadOnlyList<TweakCardViewModel> NvidiaReapplyCandidates() =>
        Cards?
            .Where(card => card.AdamPageCategory == UiCategory.DisplayGraphics &&
                card.CountsAsActive &&
                card.HasOwnedRestorePoint &&
                !card.HasRequiredVendorLabel)
            .ToArray()
        ?? [];

    /// <summary>
    /// The start gate is re-checked first. Then a tier below Elite opens the upgrade and stops,
    /// before the licence confirmation is awaited at all.
    /// </summary>
    private async Task RequestNvidiaCleanInstallAsync()
    {
        if (!CanStartNvidiaClean())
            return;

        if (OpenUpgradeIfBelow(MoldsTier.Elite, "NVIDIA Clean Driver Install") ||
            !await ConfirmLicensedTierAsync(MoldsTier.Elite, "NVIDIA Clean Driver Install"))
        {
            return;
        }

        // The text is refreshed before the sheet opens, so it reflects the current choices and
        // target.
        RaiseNvidiaCleanConfirmation();
        IsNvidiaCleanConfirmOpen = true;
    }

    /// <summary>
    /// Compares the version read now with the one recorded before the install. "Unknown" counts as
    /// unchanged because it tells nothing. For example, a version before of "552.22" and a current
    /// one of "560.70" produce the "driver is in" message.
    /// </summary>
    private async Task ReportNvidiaCleanCancelledAsync(string? versionBefore)
    {
        // "Cancelled" is wrong when the installer commits and the user stops watching: the driver is in, so saying so beats implying nothing happened.
        var current = await ReadNvidiaInstalledVersionAsync();
        NvidiaCleanStatus = current == versionBefore || current == "Unknown"
            ? NvidiaInstallerExitCodes.CancelledMessage(versionBefore)
            : $"NVIDIA's installer was closed before it finished. Windows now reports driver {current}; restart Windows and check this page.";
    }

    private async Task<string> ReadNvidiaInstalledVersionAsync()
    {
        // When `NvidiaInstalledVersionReader` is set, its result is returned and detection is
        // skipped.
        if (NvidiaInstalledVersionReader is { } reader) return await reader();
        try
        {
            // Detection runs off the UI thread.
            var profile = await Task.Run(() => _systemDetector.DetectFast(CancellationToken.None));
            // Uses the first NVIDIA adapter and zero-pads the minor part to two digits: major 552
            // with minor 4 gives "552.04". A null parse result, or one of the caught exceptions,
            // falls back to the cached `NvidiaCleanInstalledVersion`.
            var version = NvidiaCleanDriverDefinitions.ParseVersion(
                _shellCatalog.CreateGpuLab(profile).Adapters.FirstOrDefault(candidate => candidate.IsNvidia)?.DriverLabel);
            return version is not null ? $"{version.Major}.{version.Minor:00}" : NvidiaCleanInstalledVersion;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            return NvidiaCleanInstalledVersion;
        }
    }

    private static string FormatPackageSize(string path)
    {
        // Uses binary units, with 1 GiB as the boundary. For example, 734,003,200 bytes shows as
        // "700.0 MB" and 1,610,612,736 bytes as "1.50 GB". A file that cannot be read shows
        // "Package".
        try { var length = new FileInfo(path).Length; return length >= 1_073_741_824L ? $"{length / 1_073_741_824.0:0.00} GB" : $"{length / 1_048_576.0:0.0} MB"; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return "Package"; }
    }


    /// <summary>NVIDIA's own played-game picker answer, owned by the shell so the tile and the Vaults inspection present identical truth.</summary>
    public NvidiaSelectedGamePowerInspectionViewModel NvidiaSelectedGamePowerInspection { get; private set; } = default!;

    /// <summary>
    /// Visible only while the details panel is open on the "per-game-power-mode" entry.
    /// </summary>
    public bool ShowsNvidiaSelectedGamePowerInspection =>
        IsGpuOptimizationDetailsOpen &&
        SelectedGpuOptimizationDetails?.Id == "per-game-power-mode";

    /// <summary>
    /// The availability check is passed as a method group, so it reads the current state each time
    /// it is invoked rather than a snapshot. The initial scope push at the end needs the inspection
    /// to exist first.
    /// </summary>
    private void InitializeNvidiaSelectedGamePowerInspection(INvidiaSelectedGamePowerReader reader)
    {
        NvidiaSelectedGamePowerInspection = new NvidiaSelectedGamePowerInspectionViewModel(
            reader,
            new NvidiaSelectedGamePowerInspectionFactory(),
            CanInspectSelectedGamePower);
        NvidiaSelectedGamePowerInspection.PropertyChanged += OnNvidiaSelectedGamePowerInspectionChanged;
        PropertyChanged += OnNvidiaSelectedGamePowerScopeChanged;
        UpdateNvidiaSelectedGamePowerScope();
    }

    /// <summary>
    /// A gate whose `CurrentCount` is zero is held, so inspection stays unavailable while any of
    /// those refreshes is running.
    /// </summary>
    private bool CanInspectSelectedGamePower() =>
        ShowsNvidiaSelectedGamePowerInspection &&
        SelectedGpuOptimizationDetails?.IsAvailable == true &&
        !IsGpuToolBusy &&
        !IsGpuOptimizationOperationBusy &&
        !IsNvidiaProfileOperationBusy &&
        !IsNvidiaProfileActionConfirmationOpen &&
        !IsGpuOptimizationConfirmationOpen &&
        !IsGpuDriverWarningOpen &&
        !IsGpuDduWarningOpen &&
        !IsGeneralActionBusy &&
        !IsExecutionRunning &&
        !IsGameModeProcessSessionRunning &&
        !IsGameModePresetBenchmarkActive &&
        !IsGameModeCompatibilityCheckRunning &&
        _gpuRuntimeRefreshGate.CurrentCount != 0 &&
        _nvidiaProfileStatusRefreshGate.CurrentCount != 0 &&
        _nvidiaProfileBatchDetectionGate.CurrentCount != 0;

    /// <summary>
    /// Scope properties re-push the game and the visibility; busy and dialog flags only re-query
    /// availability. A flag added to `CanInspectSelectedGamePower` needs a matching entry here, or
    /// a change to it will not refresh availability.
    /// </summary>
    private void OnNvidiaSelectedGamePowerScopeChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(SelectedGameProfile) or
            nameof(SelectedGpuOptimizationDetails) or
            nameof(IsGpuOptimizationDetailsOpen))
        {
            UpdateNvidiaSelectedGamePowerScope();
            return;
        }

        if (args.PropertyName is nameof(IsGpuToolBusy) or
            nameof(IsGpuOptimizationOperationBusy) or
            nameof(IsNvidiaProfileOperationBusy) or
            nameof(IsNvidiaProfileActionConfirmationOpen) or
            nameof(IsGpuOptimizationConfirmationOpen) or
            nameof(IsGpuDriverWarningOpen) or
            nameof(IsGpuDduWarningOpen) or
            nameof(IsGeneralActionBusy) or
            nameof(IsExecutionRunning) or
            nameof(IsGameModeProcessSessionRunning) or
            nameof(IsGameModePresetBenchmarkActive) or
            nameof(IsGameModeCompatibilityCheckRunning))
        {
            NvidiaSelectedGamePowerInspection.RefreshAvailability();
        }
    }

    /// <summary>
    /// With no selected game, a null path and name are passed, along with the current visibility.
    /// </summary>
    private void UpdateNvidiaSelectedGamePowerScope()
    {
        var game = SelectedGameProfile;
        NvidiaSelectedGamePowerInspection.SetScope(
            game?.ExecutablePath,
            game?.ExecutableFileName,
            ShowsNvidiaSelectedGamePowerInspection);
        OnPropertyChanged(nameof(ShowsNvidiaSelectedGamePowerInspection));
    }

    /// <summary>
    /// Only `IsBusy` is relevant: the inspection's busy state feeds `IsGpuToolBusy` and the GPU
    /// surface labels, so those are re-raised and the command states recomputed.
    /// </summary>
    private void OnNvidiaSelectedGamePowerInspectionChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(NvidiaSelectedGamePowerInspectionViewModel.IsBusy))
            return;

        OnPropertyChanged(nameof(IsGpuToolBusy));
        OnPropertyChanged(nameof(AdvancedNvidiaInstallerButtonLabel));
        OnPropertyChanged(nameof(CanInteractWithGpuOptimizationSurface));
        ProjectNvidiaProfileUiState();
        RaiseGpuCommandStates();
    }

    /// <summary>
    /// Read once on first access and cached. Nothing here resets it.
    /// </summary>
    public string OverviewFirmwareLabel => _overviewFirmwareLabel ??= ReadFirmwareLabel();
    public string OverviewPowerPlanLabel
    {
        // A null plan name becomes "Not read". The value stays cached until
        // `RefreshOverviewSummary` clears it.
        get => _overviewPowerPlanLabel ??= WindowsActivePowerPlanSummary.ReadActivePlanName() ?? "Not read";
    }

    private static string ReadFirmwareLabel()
    {
        try
        {
            var identity = Molds.Platform.Windows.Bios.WindowsFirmwareIdentityReader.Read();
            // The join is trimmed so that a missing vendor or version leaves no space at either
            // edge.
            return $"{identity.BiosVendor} {identity.BiosVersion}".Trim();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return "Not read";
        }
    }

    internal void RefreshOverviewSummary()
    {
        // The plan label refetches lazily on its next read, so this cache never goes stale.
        _overviewPowerPlanLabel = null;
        OnPropertyChanged(nameof(OverviewPowerPlanLabel));
        OnPropertyChanged(nameof(OverviewSpecRows));
        OnPropertyChanged(nameof(PreFlightSummary));
        QueueOverviewPreFlightReads();
    }

    private void QueueOverviewPreFlightReads()
    {
        // When the dashboard is not shown, or a scan or inventory is running, the reads are
        // skipped rather than deferred until a later call.
        if (IsDashboardPage && !IsScanning && !IsBackgroundInventoryRunning)
            _ = EnsurePreFlightReadsAsync();
    }

    // Recounted on read while it is dirty and no recount is queued, so the bound counts are never stale.
    public PageActivityViewModel PageActivity
    {
        get
        {
            _pageActivity ??= new PageActivityViewModel();
            // This synchronous recount covers the cases where `QueuePageActivityRecount` could not
            // post one, such as when no synchronization context or dispatcher was available.
            if (_pageActivityDirty && !_pageActivityQueued)
                RecountPageActivity();
            return _pageActivity;
        }
    }

    private void AttachPageActivity()
    {
        // `CurrentDispatcher` belongs to the calling thread, so recounts are later posted to
        // whichever thread runs this method.
        _pageActivityDispatcher = Dispatcher.CurrentDispatcher;
        foreach (var card in Cards)
            card.PropertyChanged += OnPageActivityRowChanged;
        Cards.CollectionChanged += OnPageActivityCardsChanged;
        ((INotifyCollectionChanged)CardsView).CollectionChanged += OnPageActivityViewChanged;
        ((INotifyCollectionChanged)ProductAreaCardsView).CollectionChanged += OnPageActivityViewChanged;
        PropertyChanged += OnPageActivityScopeChanged;
    }

    private void OnPageActivityCardsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removed cards are unsubscribed so they stop triggering recounts; added cards are
        // subscribed.
        foreach (var card in e.OldItems?.OfType<TweakCardViewModel>() ?? Array.Empty<TweakCardViewModel>())
            card.PropertyChanged -= OnPageActivityRowChanged;
        foreach (var card in e.NewItems?.OfType<TweakCardViewModel>() ?? Array.Empty<TweakCardViewModel>())
            card.PropertyChanged += OnPageActivityRowChanged;
        QueuePageActivityRecount();
    }

    private void OnPageActivityViewChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueuePageActivityRecount();

    private void OnPageActivityRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed, so it also triggers a
        // recount.
        if (string.IsNullOrEmpty(e.PropertyName) || PageActivityRowProperties.Contains(e.PropertyName))
            QueuePageActivityRecount();
    }

    private void OnPageActivityScopeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SelectedNavigation) or nameof(SelectedProductAreaSection))
            QueuePageActivityRecount();
    }

    private void QueuePageActivityRecount()
    {
        // The dirty flag is always set. Only one Background-priority post is outstanding at a
        // time, so a burst of changes produces a single recount.
        _pageActivityDirty = true;
        if (_pageActivityQueued || SynchronizationContext.Current is null || _pageActivityDispatcher is null)
            return;

        _pageActivityQueued = true;
        _pageActivityDispatcher.BeginInvoke(DispatcherPriority.Background, RecountPageActivity);
    }

    internal void RecountPageActivity()
    {
        // Both flags are cleared before counting, so a change raised during the count queues a
        // fresh recount.
        _pageActivityQueued = false;
        _pageActivityDirty = false;
        _pageActivity ??= new PageActivityViewModel();
        var active = 0;
        var total = 0;
        foreach (var card in Cards)
        {
            // Only cards on the open page that show the premium toggle, are available and carry no
            // vendor label are counted. For example, five eligible cards of which three are active
            // give `Update(3, 5)`.
            if (!IsOnOpenActivityPage(card) || !card.ShowsPremiumToggle || card.IsUnavailable || card.HasRequiredVendorLabel)
                continue;

            total++;
            if (card.CountsAsActive)
                active++;
        }

        _pageActivity.Update(active, total);
    }

    private bool IsOnOpenActivityPage(TweakCardViewModel card)
    {
        // On product-area pages a card matches by section, or by any memory or storage section
        // when all of them are shown. Other pages count only Display & Graphics or tune categories
        // whose card passes the filter, with an empty search and the tier filter ignored.
        if (IsProductAreaPage)
            return SelectedProductAreaSection?.Section is { } section &&
                (card.ProductAreaSection == section ||
                 (ShowsAllMemoryStorageSections && IsMemoryStorageSection(card.ProductAreaSection)));

        return SelectedNavigation?.Category is { } category &&
            (category == UiCategory.DisplayGraphics ||
             TuneCardPageCategories.Contains(category)) &&
            FilterCardFor(card, category, string.Empty, ignoreTierFilter: true);
    }

    public ICommand PlayPrimaryCommand => _playPrimaryCommand ??= new RelayCommand(
        _ => _ = RunPlayPrimaryAsync(),
        _ => CanRunPlayPrimary);

    /// <summary>
    /// The policy key comes from the command parameter, and the command is enabled only when a game
    /// is selected and the CPU policy can be changed.
    /// </summary>
    public ICommand TogglePlayPolicyCommand => _togglePlayPolicyCommand ??= new RelayCommand(
        parameter => TogglePlayPolicy(parameter as string),
        _ => CanChangePlayPlan);

    public bool CanChangePlayPlan => SelectedGameProfile is not null && CanSelectGameModeCpuPolicy;

    public PlayPrimaryAction PlayPrimaryAction
    {
        // The first matching check wins, so the order matters. Recovery outranks everything, and a
        // running comparison outranks a running session. Working is checked before the missing,
        // identity and compatibility checks, so a missing executable during a compatibility check
        // still shows Working.
        get
        {
            if (HasPendingGameModeRecovery)
                return PlayPrimaryAction.Recover;
            if (IsGameModePresetBenchmarkActive)
                return PlayPrimaryAction.ComparisonRunning;
            if (IsGameModeProcessSessionRunning)
                return PlayPrimaryAction.Stop;
            if (SelectedGameProfile is null)
                return PlayPrimaryAction.AddGame;
            if (_isPlayPrimaryStarting ||
                IsGameModeSetupBusy ||
                IsGameModeIdentityChecking ||
                IsGameModeCompatibilityCheckRunning)
            {
                return PlayPrimaryAction.Working;
            }
            if (IsSelectedGameExecutableMissing)
                return PlayPrimaryAction.GameMissing;
            if (!IsSelectedGameModeIdentityCurrent)
                return PlayPrimaryAction.ReviewGame;
            if (!IsGameModeSessionCompatibilityAllowed)
                return PlayPrimaryAction.Unsupported;
            return PlayPrimaryAction.Start;
        }
    }
}
