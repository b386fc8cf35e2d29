using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;
using Molds.Contracts.Presentation;
using Molds.Core.Gaming;
using Molds.Core.Gpu;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// The shell's GPU state: the GPU lab and NVIDIA profile fields, the NVIDIA clean driver studio,
/// the hardware rail and vendor pages, the notification centre, the page activity count and the
/// Play boost engine steps.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>Vendor keys as the detected graphics adapters carry them.</summary>
    private const string VendorNvidia = "nvidia";
    private const string VendorAmd = "amd";
    private const string VendorIntel = "intel";

    /// <summary>Badge of an efficiency-core setting on a processor without efficiency cores.</summary>
    private const string RequiresHybridCpuLabel = "Requires hybrid CPU (P-cores + E-cores)";

    /// <summary>Notification filter groups; the names match the filter chips of the centre.</summary>
    private const string NotificationFilterAll = "All";
    private const string NotificationFilterUpdates = "Updates";
    private const string NotificationFilterAccount = "Licenses";
    private const string NotificationFilterAlerts = "Warnings";

    /// <summary>
    /// The workflow file is read back with the default options, so only the layout differs here and
    /// the property names stay as declared.
    /// </summary>
    private static readonly JsonSerializerOptions GpuWorkflowJson = new() { WriteIndented = true };

    /// <summary>Card properties that change whether a row counts, or counts as active, on a page.</summary>
    private static readonly HashSet<string> PageActivityRowProperties = new(StringComparer.Ordinal)
    {
        nameof(TweakCardViewModel.State),
        nameof(TweakCardViewModel.ToggleIsOn),
        nameof(TweakCardViewModel.CountsAsActive),
        nameof(TweakCardViewModel.ShowsPremiumToggle),
        nameof(TweakCardViewModel.IsUnavailable),
        nameof(TweakCardViewModel.HasRequiredVendorLabel)
    };

    #region GPU lab
    private GpuLabContract _gpuLab = null!;
    private bool _isGpuRuntimeFresh;
    private bool _isGpuToolBusy;
    private bool _isGpuOptimizationOperationBusy;
    private bool _isGpuOptimizationConfirmationOpen;
    private bool _isGpuOptimizationDetailsOpen;
    private bool _isGpuDriverWarningOpen;
    private bool _isGpuDduWarningOpen;
    private GpuOptimizationCardViewModel? _pendingGpuOptimization;
    private GpuOptimizationCardViewModel? _selectedGpuOptimizationDetails;
    private string? _gpuRecoveryBundlePath;
    private bool _gpuRecoveryKeyConfirmed;
    private bool _gpuPasswordConfirmed;
    private bool _gpuDriverDownloadedConfirmed;
    private bool _gpuStablePowerConfirmed;
    private bool _gpuOfflinePlanConfirmed;
    private bool _gpuDduCompletedConfirmed;
    private bool _gpuDriverInstallCompletedConfirmed;
    private DateTimeOffset? _gpuDduLaunchedUtc;
    private DateTimeOffset? _gpuNvCleanstallLaunchedUtc;
    #endregion GPU lab

    #region NVIDIA profile
    /// <summary>Null until InitializeGpuLab projects the first state.</summary>
    private NvidiaProfileFirstReleaseUiState _nvidiaProfileUiState = null!;
    private bool _isNvidiaProfileStatusFresh;
    private bool _isNvidiaProfileOperationBusy;
    private bool _isNvidiaProfileActionConfirmationOpen;
    private NvidiaProfileUiPendingAction? _pendingNvidiaProfileAction;
    #endregion NVIDIA profile

    #region NVIDIA clean driver studio
    private IReadOnlyList<SelectionOptionViewModel>? _nvidiaCleanBranchOptions;
    private SelectionOptionViewModel? _selectedNvidiaCleanBranch;
    private NvidiaDriverRelease? _nvidiaCleanRelease;
    private string? _nvidiaCleanImportedPath;
    private string? _nvidiaCleanFeedIssue;
    private bool _isNvidiaCleanFeedRead;
    /// <summary>Zero until the first feed read starts.</summary>
    private int _nvidiaCleanFeedGeneration;
    private string? _nvidiaInstalledVersionAfterRun;
    private bool _isNvidiaCleanBusy;
    private bool _isNvidiaCleanConfirmOpen;
    private NvidiaCleanStage _nvidiaCleanStage = NvidiaCleanStage.Idle;
    private ObservableCollection<NvidiaCleanStageViewModel>? _nvidiaCleanStages;
    private int _nvidiaCleanPercent;
    /// <summary>Set only while a clean install fetches, strips or installs.</summary>
    private CancellationTokenSource? _nvidiaCleanCancellation;
    private RelayCommand? _requestNvidiaCleanInstallCommand;
    private RelayCommand? _installCleanNvidiaDriverCommand;
    private RelayCommand? _cancelNvidiaCleanConfirmCommand;
    private RelayCommand? _cancelNvidiaCleanPipelineCommand;
    private RelayCommand? _importNvidiaDriverFileCommand;
    private RelayCommand? _importNvidiaDriverFolderCommand;
    private RelayCommand? _toggleNvidiaStudioOptionCommand;
    #endregion NVIDIA clean driver studio

    #region Hardware rail and overview
    private NavigationItemViewModel? _intelRailItem;
    private NavigationItemViewModel? _cpuRailItem;
    private NavigationItemViewModel? _memoryStorageRailItem;
    private IReadOnlyList<MemoryStorageSubAreaOption>? _memoryStorageSubAreas;
    private RelayCommand? _selectMemoryStorageSubAreaCommand;
    private bool _isVendorPreviewExpanded;
    private RelayCommand? _toggleVendorPreviewCommand;
    private bool _isMoreAboutPcExpanded;
    private RelayCommand? _toggleMoreAboutPcCommand;
    /// <summary>Read once per session; the firmware does not change while MOLDS runs.</summary>
    private string? _overviewFirmwareLabel;
    /// <summary>Cleared by RefreshOverviewSummary so the next read fetches the active plan again.</summary>
    private string? _overviewPowerPlanLabel;
    private string? _explorerRefreshTweakId;
    #endregion Hardware rail and overview

    #region Notifications
    private ObservableCollection<NotificationItemViewModel>? _notifications;
    private NotificationItemViewModel? _licenseNotification;
    private NotificationItemViewModel? _updateNotification;
    private NotificationItemViewModel? _driverNotification;
    private NotificationItemViewModel? _preFlightNotification;
    private bool _notificationSourcesHooked;
    private bool _isPreFlightNotificationScanned;
    private int _appUpdateGeneration;
    private RelayCommand? _selectNotificationFilterCommand;
    private RelayCommand? _markAllNotificationsReadCommand;
    private RelayCommand? _refreshNotificationsCommand;
    private RelayCommand? _checkForUpdatesCommand;
    #endregion Notifications

    #region Page activity and Play
    private PageActivityViewModel? _pageActivity;
    private Dispatcher? _pageActivityDispatcher;
    private bool _pageActivityQueued;
    private RelayCommand? _playPrimaryCommand;
    private RelayCommand? _togglePlayPolicyCommand;
    private IPlayBoostEngine? _playBoostEngine;
    /// <summary>True from the start of a boosted Play session until EndPlayBoostSessionAsync.</summary>
    private bool _playBoostSessionActive;
    /// <summary>The game process the session boosts are attached to; 0 when none is.</summary>
    private int _playBoostAttachedProcessId;
    #endregion Page activity and Play

    public bool IsNotificationsPage => SelectedNavigation?.Category == UiCategory.Notifications;

    /// <summary>Titles the Apps page and names Apps hits in the global search.</summary>
    public string AppsLibraryTitle => "Apps Library";

    /// <summary>
    /// The line under the pre-flight title: checks still reading first, then what is left to
    /// optimize. Counts leave out excluded and unavailable checks, as PreFlightCounts does.
    /// </summary>
    public string PreFlightSummary
    {
        get
        {
            var (ready, total, pending) = PreFlightCounts();
            if (total == 0)
            {
                return "No pre-flight check applies to this PC.";
            }

            if (pending > 0)
            {
                return $"Reading {pending} of {total} check{(total == 1 ? string.Empty : "s")}…";
            }

            var remaining = total - ready;
            return remaining == 0
                ? "Every pre-flight check is ready."
                : $"{remaining} check{(remaining == 1 ? string.Empty : "s")} can still be optimized before you play.";
        }
    }

    /// <summary>
    /// Fetches, strips and installs the confirmed NVIDIA package, then re-applies the GPU tweaks
    /// that were active before the install. The package source, the component choices and the
    /// re-apply list are fixed when the run starts, so the run does what the confirmation showed.
    /// Cancel works until NVIDIA's installer starts; from then on the installer decides the
    /// outcome, read from its exit code.
    /// </summary>
    private async Task InstallCleanNvidiaDriverAsync()
    {
        if (!HasNvidiaGpu || IsNvidiaCleanBusy || (_nvidiaCleanImportedPath is null && _nvidiaCleanRelease is null))
        {
            return;
        }

        // Exactly one source goes to the pipeline: an imported package wins over the feed release.
        var importedPath = _nvidiaCleanImportedPath;
        var release = importedPath is null ? _nvidiaCleanRelease : null;
        var choices = _nvidiaCleanChoices;
        var automated = _nvidiaCleanAutoRootInstall;
        var reapply = _nvidiaCleanReapplyTweaks ? NvidiaReapplyCandidates() : [];
        IsNvidiaCleanConfirmOpen = false;
        IsNvidiaCleanBusy = true;
        NvidiaCleanStatus = string.Empty;
        using var cancellation = new CancellationTokenSource();
        _nvidiaCleanCancellation = cancellation;
        var token = cancellation.Token;
        var versionBefore = await ReadNvidiaInstalledVersionAsync();
        var stageProgress = new Progress<string>(SetNvidiaCleanStageDetail);
        try
        {
            SetNvidiaCleanStage(NvidiaCleanStage.Fetching);
            var fetched = await _nvidiaCleanDriver.FetchAsync(
                release!,
                importedPath!,
                stageProgress,
                new Progress<NvidiaCleanTransferProgress>(ApplyNvidiaCleanProgress),
                token);

            SetNvidiaCleanStage(NvidiaCleanStage.Stripping);
            var package = await _nvidiaCleanDriver.StripAsync(release!, importedPath!, fetched, choices, stageProgress, token);

            SetNvidiaCleanStage(NvidiaCleanStage.Installing);
            SetNvidiaCleanStageDetail(automated
                ? $"NVIDIA's installer is installing driver {package.Version} cleanly without further prompts"
                : $"Complete NVIDIA's installer for driver {package.Version}; choose Custom and a clean installation");
            // The assistant, when one is set, follows the installer process it is handed; it is
            // awaited after the installer exits so its failures are not lost.
            Task? assistant = null;
            var exitCode = await _nvidiaCleanDriver.RunInstallerAsync(
                package,
                automated,
                processId => assistant = NvidiaInstallerAssistant?.Invoke(processId, token),
                token);
            if (assistant is not null)
            {
                await assistant;
            }

            var outcome = NvidiaInstallerExitCodes.Classify(exitCode);
            if (outcome == NvidiaInstallerOutcome.Cancelled)
            {
                await ReportNvidiaCleanCancelledAsync(versionBefore);
                return;
            }

            if (outcome == NvidiaInstallerOutcome.Failed)
            {
                NvidiaCleanStatus =
                    $"NVIDIA's installer stopped with code {NvidiaInstallerExitCodes.Hex(exitCode)}. Restart Windows and check the installed driver on this page before trying again.";
                return;
            }

            _nvidiaInstalledVersionAfterRun = await ReadNvidiaInstalledVersionAsync();
            var reapplied = 0;
            if (reapply.Count > 0)
            {
                SetNvidiaCleanStage(NvidiaCleanStage.Reapplying);
                var applier = NvidiaReapplyTweakApplier ?? ApplyImportedTweakAsync;
                for (var index = 0; index < reapply.Count; index++)
                {
                    SetNvidiaCleanStageDetail($"Re-applying {reapply[index].DisplayTitle}");
                    if (await applier(reapply[index]))
                    {
                        reapplied++;
                    }

                    NvidiaCleanPercent = (index + 1) * 100 / reapply.Count;
                }
            }

            var installed = $"Driver {_nvidiaInstalledVersionAfterRun} installed cleanly ({NvidiaDriverStudioText.Included(choices)}).";
            var restart = outcome == NvidiaInstallerOutcome.RebootRequired
                ? " Restart Windows to finish the installation."
                : string.Empty;
            var tweaks = reapply.Count == 0
                ? string.Empty
                : $" {reapplied} of {reapply.Count} MOLDS GPU tweak{(reapply.Count == 1 ? string.Empty : "s")} re-applied.";
            NvidiaCleanStatus = installed + restart + tweaks;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            await ReportNvidiaCleanCancelledAsync(versionBefore);
        }
        catch (Exception exception) when (exception is HttpRequestException
            or OperationCanceledException
            or IOException
            or InvalidDataException
            or InvalidOperationException
            or UnauthorizedAccessException
            or CryptographicException
            or System.ComponentModel.Win32Exception)
        {
            // A failure before the installer starts leaves the driver untouched; once it has run,
            // only a fresh read tells which driver is active.
            var current = await ReadNvidiaInstalledVersionAsync();
            NvidiaCleanStatus = current == versionBefore
                ? $"The clean install stopped: {exception.Message} Your current driver ({versionBefore}) remains active."
                : $"The clean install stopped: {exception.Message} Windows now reports driver {current}; restart Windows and check this page.";
        }
        finally
        {
            // The source is cleared before the stage, so a cancel request raised by the stage
            // change can no longer reach a disposed token source.
            _nvidiaCleanCancellation = null;
            SetNvidiaCleanStage(NvidiaCleanStage.Idle);
            IsNvidiaCleanBusy = false;
            RaiseNvidiaCleanTarget();
        }
    }

    /// <summary>
    /// Runs one Play boost engine step off the UI thread. An expected engine failure becomes a
    /// skipped outcome carrying its reason, so one failing step never stops the steps after it.
    /// </summary>
    private static async Task<PlayBoostOutcome> RunBoostAsync(Func<PlayBoostOutcome> step)
    {
        try
        {
            return await Task.Run(step);
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or IOException
            or UnauthorizedAccessException
            or InvalidDataException)
        {
            return PlayBoostOutcome.Skipped(exception.Message);
        }
    }

    /// <summary>
    /// Launch boosts live in each game's own launch options, so they are kept for every saved game
    /// while Auto-Boost is on, and for the game of a running boost session; every other launch
    /// boost MOLDS set is put back. Only the switches that are on are applied.
    /// </summary>
    private async Task ReconcileLaunchBoostsAsync()
    {
        if (_playBoostEngine is not { } engine)
        {
            return;
        }

        var settings = _playBoostSettings;
        var executables = (settings.AutoBoost
                ? GameModeProfiles.Select(profile => profile.ExecutablePath)
                : Enumerable.Empty<string>())
            .Concat(_playBoostSessionActive && _gameModeProcessSession?.ExecutablePath is { } sessionPath
                ? [sessionPath]
                : Array.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        string[] For(string boost) => settings.IsOn(boost) ? executables : [];
        var kernelPriority = For(PlayBoostIds.KernelPriority);
        var fullscreen = For(PlayBoostIds.FullscreenShield);
        var segmentHeap = For(PlayBoostIds.SegmentHeap);
        try
        {
            var outcomes = await Task.Run(() => engine.ReconcileLaunchBoosts(kernelPriority, fullscreen, segmentHeap));
            // A skipped step left a value alone that MOLDS does not own; its reason is shown.
            if (outcomes.FirstOrDefault(outcome => !outcome.Applied) is { } skipped)
            {
                AutoBoostStatus = skipped.Message;
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or IOException
            or UnauthorizedAccessException
            or InvalidDataException)
        {
            AutoBoostStatus = $"The launch boosts could not all be updated: {exception.Message}";
        }
    }
}
