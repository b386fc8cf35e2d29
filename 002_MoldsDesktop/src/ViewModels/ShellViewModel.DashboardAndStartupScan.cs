/*
 * Publishes the dashboard's state as bindable properties, derived from a few backing contracts:
 * the execution overlay, benchmark consent, the optimization plan and the scan summary. It also
 * runs the startup scan that fills those contracts. Each contract setter raises the computed
 * properties that read through it, so replacing a whole contract refreshes every dependent binding
 * at once. InitializeAsync runs in order: a fast system probe, then cached tweak states, then core
 * local detection alongside restore history, then a first summary and plan. After that it runs
 * process-heavy detection, publishes a second summary and plan, and saves the cache. A semaphore
 * gate lets only one scan run at a time, and a second call made while one is running returns at
 * once.
 */
using System.ComponentModel;
using Microsoft.Win32;
using Molds.Application.Experiments.Network;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Desktop.Services;
using Molds.Platform.Windows.Detection;
using System.Threading;
using System.Diagnostics;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// True only when a navigation item is selected and its category is one of these tweak
    /// categories. A null selection fails the property pattern and yields false.
    /// </summary>
    public bool IsTweakListPage =>
        SelectedNavigation?.Category is
            UiCategory.Services or UiCategory.Mitigations or
            UiCategory.Power or UiCategory.Basic or
            UiCategory.GameMode or UiCategory.Network or
            UiCategory.Cpu or UiCategory.Hardware or
            UiCategory.General or UiCategory.InputAndUsb or
            UiCategory.Advanced;
    /// <summary>
    /// A null SelectedNavigation does not match the property pattern, so having no selection does
    /// not count as a placeholder page.
    /// </summary>
    public bool IsPlaceholderPage => SelectedNavigation is { IsImplemented: false };
    /// <summary>
    /// Enumerates the view on every read, so the result follows the current filter. Any stops at
    /// the first visible item.
    /// </summary>
    public bool HasVisibleCards => CardsView.Cast<object>().Any();
    public ExecutionExperienceContract ExecutionExperience
    {
        get => _executionExperience;
        private set
        {
            // SetProperty returns true only when the value differs, so the dependent execution
            // properties are raised only on a real change.
            if (SetProperty(ref _executionExperience, value))
            {
                RaiseExecutionExperienceProperties();
            }
        }
    }
    public bool IsExecutionOverlayOpen
    {
        get => _isExecutionOverlayOpen;
        private set
        {
            // A request to open is turned into false while a switch suppresses the overlay.
            // Closing is never altered.
            if (value && SuppressesExecutionOverlayForSwitch())
            {
                value = false;
            }

            // Close eligibility, outcome visibility and the application-close guard all read this
            // flag, so they and the command states are refreshed together, and only when the flag
            // actually changes.
            if (SetProperty(ref _isExecutionOverlayOpen, value))
            {
                OnPropertyChanged(nameof(CanCloseExecution));
                OnPropertyChanged(nameof(IsExecutionOutcomeVisible));
                OnPropertyChanged(nameof(CanCloseApplication));
                RaiseExecutionCommandStates();
                RaiseGeneralSafeActionCommandStates();
            }
        }
    }
    public bool IsBenchmarkConsentOpen
    {
        get => _isBenchmarkConsentOpen;
        private set
        {
            // Consent being open blocks both closing the application and choosing a Game Mode CPU
            // policy, so both are raised with the benchmark command states.
            if (SetProperty(ref _isBenchmarkConsentOpen, value))
            {
                OnPropertyChanged(nameof(CanCloseApplication));
                OnPropertyChanged(nameof(CanSelectGameModeCpuPolicy));
                RaiseBenchmarkCommandStates();
            }
        }
    }
    public bool IsLiveBenchmarkRunning
    {
        get => _isLiveBenchmarkRunning;
        private set
        {
            // A running live benchmark gates the same properties as the consent dialog, so the
            // same set is raised here.
            if (SetProperty(ref _isLiveBenchmarkRunning, value))
            {
                OnPropertyChanged(nameof(CanCloseApplication));
                OnPropertyChanged(nameof(CanSelectGameModeCpuPolicy));
                RaiseBenchmarkCommandStates();
            }
        }
    }
    /// <summary>
    /// Closing is allowed only when every listed activity is idle and no general recovery from this
    /// session is outstanding. Any single true flag blocks it.
    /// </summary>
    public bool CanCloseApplication =>
        !IsLiveBenchmarkRunning && !IsGameModeProcessSessionRunning && !IsGameModeFrameTelemetryRunning
        && !IsGameModeCompatibilityCheckRunning && !IsExecutionRunning
        && !IsGeneralActionBusy && !IsGeneralActionConfirmationOpen
        && !IsApplicationOptimizationLevelSelectorOpen
        && !IsGeneralRestoreConfirmationOpen && !HasGeneralRecoveryFromThisSession;
    public string BenchmarkConsentAdapterLabel => SystemOverview.Network;
    /// <summary>
    /// Preview is checked first. A real run whose title contains the Energy-Efficient Ethernet
    /// phrase (ordinal, case-sensitive match) is labelled a network test, and every other real run
    /// is a verified transaction.
    /// </summary>
    public string ExecutionModeBadgeLabel =>
        !ExecutionExperience.IsPreviewOnly
            ? ExecutionExperience.Title.Contains("Energy-Efficient Ethernet", StringComparison.Ordinal)
                ? "NETWORK TEST"
                : "VERIFIED TRANSACTION"
            : "PREVIEW ONLY";
    public string ExecutionModeBadgeColor => !ExecutionExperience.IsPreviewOnly ? "#26BDF2" : "#F5C15D";
    /// <summary>
    /// Decision order: preview first; then recovery required, split by whether EEE metadata
    /// recovery can be shown and whether a temporary change was made; then EEE titles, split by
    /// running or finished; then generic transactions, split by running. The null-forgiving access
    /// is backed by CanDisplayNetworkEeeMetadataRecovery, which already matched a non-null result.
    /// </summary>
    public string ExecutionSafetyMessage =>
        !ExecutionExperience.IsPreviewOnly
            ? IsExecutionRecoveryRequired
                ? CanDisplayNetworkEeeMetadataRecovery
                    ? _lastNetworkEeeResult!.TemporaryWindowsChangeMade
                        ? "The adapter restoration was verified, but the recovery record could not be closed. Further execution remains blocked."
                        : "The recovery record could not be verified. No adapter change was reported by this operation. Further execution remains blocked."
                    : "Exact restoration could not be verified. Further execution is blocked until Recovery Center resolves the saved recovery state."
                : ExecutionExperience.Title.Contains("Energy-Efficient Ethernet", StringComparison.Ordinal)
                    ? !ExecutionExperience.IsRunning
                        ? CanDisplayNetworkEeeRestoration
                            ? "The temporary adapter state was restored and verified before this result was accepted."
                            : CanDisplayNetworkEeeNoChange
                                ? "No temporary adapter change was reported; this outcome does not verify an acquired original."
                                : "The network-test outcome requires review; no restoration or measurement conclusion is accepted."
                        : ExecutionExperience.WindowsConfigurationChangesMade
                            ? "A temporary adapter state exists. MOLDS is blocking closure until exact restoration finishes."
                            : "No temporary adapter change has been reported at this stage."
                    : !ExecutionExperience.IsRunning
                        ? "The transaction reached a terminal state and its exact restore reference remains available in Restore Center."
                        : "Exact-state backup, apply, and verification are in progress. Closing is blocked until a terminal transaction state is reached."
            : "No Windows configuration changes are made by this preview.";

    /// <summary>
    /// Follows the same branch order as the safety message so the label and the message agree for
    /// any state. For example, a finished EEE run that is neither a verified restoration nor a
    /// blocked no-change shows "Review required".
    /// </summary>
    public string ExecutionChangesLabel =>
        !ExecutionExperience.IsPreviewOnly
            ? IsExecutionRecoveryRequired
                ? CanDisplayNetworkEeeMetadataRecovery ? "Recovery record pending" : "Recovery required"
                : ExecutionExperience.Title.Contains("Energy-Efficient Ethernet", StringComparison.Ordinal)
                    ? ExecutionExperience.IsRunning
                        ? ExecutionExperience.WindowsConfigurationChangesMade ? "Temporary" : "None reported"
                        : CanDisplayNetworkEeeRestoration ? "Restored" : CanDisplayNetworkEeeNoChange ? "None" : "Review required"
                    : ExecutionExperience.WindowsConfigurationChangesMade ? "Verified" : "None"
            : "None";

    /// <summary>
    /// The last EEE result must report a restored original with pending recovery metadata and must
    /// pass validation. The experience must also agree: recovery required, an EEE title, and the
    /// same changes-made flag as the result.
    /// </summary>
    private bool CanDisplayNetworkEeeMetadataRecovery =>
        _lastNetworkEeeResult is { OriginalStateRestored: true, RecoveryMetadataPending: true } result
        && CanDisplayNetworkEeeResult(result)
        && ExecutionExperience.IsRecoveryRequired
        && ExecutionExperience.Title.Contains("Energy-Efficient Ethernet", StringComparison.Ordinal)
        && ExecutionExperience.WindowsConfigurationChangesMade == result.TemporaryWindowsChangeMade;

    /// <summary>
    /// Requires a validated result that made a temporary change and restored it, with the
    /// experience also reporting changes. The status must match the experience outcome: Succeeded
    /// pairs with IsSucceeded, and failed or cancelled-and-restored pairs with IsFailedAndRestored.
    /// Any other status, such as Blocked, gives false.
    /// </summary>
    private bool CanDisplayNetworkEeeRestoration =>
        _lastNetworkEeeResult is
        {
            OriginalStateRestored: true,
            TemporaryWindowsChangeMade: true
        } result
        && CanDisplayNetworkEeeResult(result)
        && ExecutionExperience.WindowsConfigurationChangesMade
        && (result.Status == NetworkEeeBenchmarkRunStatus.Succeeded
            ? ExecutionExperience.IsSucceeded
            : result.Status is
                NetworkEeeBenchmarkRunStatus.FailedAndRestored or
                NetworkEeeBenchmarkRunStatus.CancelledAndRestored
                && ExecutionExperience.IsFailedAndRestored);

    /// <summary>
    /// Matches only a Blocked result that made no temporary change and reports the original
    /// restored, while the experience is also Blocked with no changes made.
    /// </summary>
    private bool CanDisplayNetworkEeeNoChange =>
        _lastNetworkEeeResult is
        {
            Status: NetworkEeeBenchmarkRunStatus.Blocked,
            OriginalStateRestored: true,
            TemporaryWindowsChangeMade: false
        } result
        && CanDisplayNetworkEeeResult(result)
        && ExecutionExperience.State == ExecutionExperienceState.Blocked
        && !ExecutionExperience.WindowsConfigurationChangesMade;

    /// <summary>
    /// Turns Validate's ArgumentException, and its subclasses such as ArgumentNullException, into
    /// false so the property getters above do not throw on a malformed result. Other exception
    /// types still propagate.
    /// </summary>
    private static bool CanDisplayNetworkEeeResult(NetworkEeeBenchmarkResult result)
    {
        try
        {
            result.Validate();
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public string ExecutionRestartLabel => ExecutionExperience.RestartRequired ? "Yes" : "No";
    /// <summary>
    /// Depends only on the last EEE result. A null result or a null report path both give "No
    /// report".
    /// </summary>
    public string ExecutionReportLabel => _lastNetworkEeeResult?.ReportPath is null ? "No report" : "Evidence saved";
    public bool IsExecutionRunning => ExecutionExperience.IsRunning;
    public bool IsExecutionSucceeded => ExecutionExperience.IsSucceeded;
    public bool IsExecutionFailedAndRestored => ExecutionExperience.IsFailedAndRestored;
    public bool IsExecutionBlocked => ExecutionExperience.IsBlocked;
    public bool IsExecutionRecoveryRequired => ExecutionExperience.IsRecoveryRequired;
    /// <summary>
    /// The overlay must be open and the current experience must allow closing. A closed overlay
    /// always gives false.
    /// </summary>
    public bool CanCloseExecution => IsExecutionOverlayOpen && ExecutionExperience.CanClose;
    /// <summary>
    /// The outcome is shown only once the overlay is open and the run has stopped, so in-progress
    /// stages never show a result.
    /// </summary>
    public bool IsExecutionOutcomeVisible => IsExecutionOverlayOpen && !IsExecutionRunning;
    public int ExecutionPercentage => ExecutionExperience.Percentage;
    /// <summary>
    /// Builds text such as "3 of 5 stages complete" straight from the contract's counters.
    /// </summary>
    public string ExecutionProgressLabel =>
        $"{ExecutionExperience.CompletedSteps} of {ExecutionExperience.TotalSteps} stages complete";
    /// <summary>
    /// Any state not listed, including running and recovery-required, falls to the default colour.
    /// </summary>
    public string ExecutionOutcomeColor =>
        ExecutionExperience.State switch
        {
            ExecutionExperienceState.Succeeded => "#51D88A",
            ExecutionExperienceState.FailedAndRestored => "#F5C15D",
            ExecutionExperienceState.Blocked => "#FF657A",
            _ => "#26BDF2"
        };
    /// <summary>
    /// Uses the same state mapping as the colour, so glyph and colour always change together, with
    /// the same default.
    /// </summary>
    public string ExecutionOutcomeGlyph =>
        ExecutionExperience.State switch
        {
            ExecutionExperienceState.Succeeded => "\uE73E",
            ExecutionExperienceState.FailedAndRestored => "\uE777",
            ExecutionExperienceState.Blocked => "\uEA39",
            _ => "\uE895"
        };
    public OptimizationPlanContract OptimizationPlan
    {
        get => _optimizationPlan;
        private set
        {
            // Replacing the plan raises every plan-derived count, list and label below in one
            // pass.
            if (SetProperty(ref _optimizationPlan, value))
            {
                RaiseOptimizationPlanProperties();
            }
        }
    }
    public IReadOnlyList<OptimizationPlanItemContract> ImmediatePlanItems => OptimizationPlan.ImmediateItems;
    public IReadOnlyList<OptimizationPlanItemContract> BenchmarkPlanItems => OptimizationPlan.BenchmarkItems;
    public IReadOnlyList<OptimizationPlanItemContract> ReviewPlanItems => OptimizationPlan.ReviewItems;
    public IReadOnlyList<OptimizationPlanItemContract> BlockerPlanItems => OptimizationPlan.BlockerItems;
    public int ImmediatePlanCount => OptimizationPlan.ImmediateCount;
    public int SelectedPlanCount => OptimizationPlan.SelectedCount;
    public int BenchmarkPlanCount => OptimizationPlan.BenchmarkCount;
    public int ManualReviewPlanCount => OptimizationPlan.ReviewCount;
    public int BlockerPlanCount => OptimizationPlan.BlockerCount;
    public bool HasImmediatePlanItems => OptimizationPlan.HasImmediateItems;
    public bool HasBenchmarkPlanItems => OptimizationPlan.HasBenchmarkItems;
    public bool HasReviewPlanItems => OptimizationPlan.HasReviewItems;
    public bool HasBlockerPlanItems => OptimizationPlan.HasBlockers;
    public string PlanStatusLabel => OptimizationPlan.StatusLabel;
    public string PlanSummary => OptimizationPlan.Summary;
    /// <summary>
    /// Blockers take priority, then immediate items, then benchmark or review items, then the
    /// default. A plan with both immediate items and a blocker therefore takes the blocker colour.
    /// </summary>
    public string PlanStatusColor =>
        OptimizationPlan.HasBlockers ? "#FF657A" : OptimizationPlan.HasImmediateItems
            ? "#51D88A" : OptimizationPlan.HasBenchmarkItems || OptimizationPlan.HasReviewItems
                ? "#F5C15D" : "#26BDF2";
    public DesktopScanSummaryContract ScanSummary
    {
        get => _scanSummary;
        private set
        {
            // Replacing the summary raises the counts and labels that read from it.
            if (SetProperty(ref _scanSummary, value))
            {
                RaiseScanSummaryProperties();
            }
        }
    }
    public int SupportedCount => ScanSummary.SupportedCount;
    public int OptimizedCount => ScanSummary.OptimizedCount;
    public int ReviewCount => ScanSummary.ReviewCount;
    public int BenchmarkCount => ScanSummary.BenchmarkCount;
    public int ReversibleCount => ScanSummary.ReversibleCount;
    public int UnavailableCount => ScanSummary.UnavailableCount;
    /// <summary>
    /// The stored time is UTC and is shown in local time in 24-hour form, for example "Last scan
    /// 14:05:09".
    /// </summary>
    public string LastScanLabel => ScanSummary.LastScanUtc.HasValue
        ? $"Last scan {ScanSummary.LastScanUtc.Value.ToLocalTime():HH:mm:ss}"
        : "Not scanned yet";
    public string PermissionLabel => ScanSummary.IsElevated
        ? "Administrator"
        : "Standard user";
    /// <summary>
    /// Scanning outranks background inventory, which outranks a completed scan. The suffix adds "s"
    /// unless the count is 1, giving "1 item need review" or "3 items need review".
    /// </summary>
    public string DashboardHeadline => IsScanning
        ? "Scanning the current system"
        : IsBackgroundInventoryRunning
            ? "Core controls ready"
            : ScanSummary.IsScanComplete
                ? ReviewCount == 0 ? "System review complete" : $"{ReviewCount} item{(ReviewCount == 1 ? string.Empty : "s")} need review"
                : "Ready for a safe system review";
    /// <summary>
    /// Uses the same precedence as the headline, so the headline and the description always
    /// describe the same phase.
    /// </summary>
    public string DashboardDescription => IsScanning
        ? "MOLDS is refreshing the current tweak states. Cached presentation is never used to authorize a system change."
        : IsBackgroundInventoryRunning
            ? "Local Registry/API controls are current. Actionable external-process checks are finishing silently; deep hardware inventory, read-only privacy diagnostics, GPU runtime and live NVIDIA profile inspection load only when their pages need them."
            : ScanSummary.IsScanComplete
                ? $"{OptimizedCount} optimized, {BenchmarkCount} benchmark-gated, and {UnavailableCount} unavailable on this system. Seventeen audited General Safe Actions and the measured EEE test are connected with exact-state recovery."
                : "MOLDS reads supported hardware and tweak states before any action. Seventeen audited General Safe Actions require explicit confirmation, exact backup, verification, and Restore Center recovery.";

    /// <summary>
    /// Runs the startup scan in two published phases. Its failures surface only through ScanStatus,
    /// not as exceptions to the caller.
    /// </summary>
    public async Task InitializeAsync()
    {
        // WaitAsync(0) tries the gate without waiting. If another scan holds it, this call returns
        // before the try block, so the finally never releases a gate it did not take.
        if (!await _startupScanGate.WaitAsync(0))
        {
            return;
        }

        // The licence refresh is started but not awaited, so it runs alongside the scan and its
        // outcome is not observed here.
        Account.RefreshLicenceAsync();
        var diagnostics = new StartupScanDiagnostics();
        long coreReadyMilliseconds = 0;
        bool coreReady = false;
        Task cacheSaveTask = Task.CompletedTask;
        Task gameProfilesTask = Task.CompletedTask;
        IsScanning = true;
        IsBackgroundInventoryRunning = true;
        // Clearing the freshness flags makes on-demand pages reload their inventories instead of
        // reusing data from before this scan.
        _isDetailedHardwareInventoryFresh = false;
        _isSmartSystemInventoryFresh = false;
        _isFirmwareInventoryFresh = false;
        _isStorageInventoryFresh = false;
        _isPeripheralInventoryFresh = false;
        InvalidateGpuRuntimeFreshness();
        ResetGeneralHistoryReadiness();
        // Every card is marked stale until a detection phase re-reads it, including cards that no
        // phase here detects.
        foreach (TweakCardViewModel card in Cards)
        {
            card.MarkDetectionFresh(false);
        }
        // Refreshes the dashboard text for the scanning flags set just above.
        OnPropertyChanged(nameof(DashboardHeadline));
        OnPropertyChanged(nameof(DashboardDescription));
        ScanStatus = "Starting fast read-only scan";

        try
        {
            // Game profile loading starts first and is awaited only after process-heavy detection,
            // so it overlaps both detection phases.
            gameProfilesTask = TrackStartupStageAsync(
                "GameProfiles",
                EnsureGameModeProfilesLoadedAsync(),
                diagnostics);

            Stopwatch fastStopwatch = Stopwatch.StartNew();
            // Fast detection runs on the thread pool so the calling context stays responsive. Its
            // profile becomes the current profile and seeds the overview, the GPU lab and both
            // detection phases.
            SystemProfile fastProfile = await Task.Run(() => _systemDetector.DetectFast(CancellationToken.None));
            fastStopwatch.Stop();
            diagnostics.Record("FastSystemProbe", fastStopwatch.ElapsedMilliseconds);
            _currentSystemProfile = fastProfile;
            UpdateInterruptModerationInspectionScope();
            SystemOverview = _shellCatalog.CreateSystemOverview(fastProfile);
            GpuLab = _shellCatalog.CreateGpuLab(fastProfile);

            Stopwatch cacheStopwatch = Stopwatch.StartNew();
            // Cached states are loaded for this profile and only fill the cards for display. The
            // detection phases below overwrite them.
            var cachedStates = await _startupCache.LoadAsync(fastProfile, CancellationToken.None);
            cacheStopwatch.Stop();
            diagnostics.Record("StartupCacheLoad", cacheStopwatch.ElapsedMilliseconds);
            // An empty cache skips straight to live reading and leaves the cards as they were.
            if (cachedStates.Count > 0)
            {
                ApplyCachedTweakStates(cachedStates);
                ScanStatus = "Refreshing last known states";
            }
            else
            {
                ScanStatus = "Reading current optimization states";
            }

            // The core phase takes tweaks that are not deferred audits, not process-heavy and not
            // lazy. The later phase takes only process-heavy ones, so deferred and lazy tweaks are
            // skipped by both and left for on-demand refresh.
            Task coreDetectionTask = TrackStartupStageAsync(
                "CoreLocalTweakDetection",
                DetectTweakStatesAsync(
                    fastProfile,
                    diagnostics,
                    CancellationToken.None,
                    tweak =>
                        !IsDeferredStartupAudit(tweak) &&
                        !IsProcessHeavyStartupDetection(tweak) &&
                        !IsLazyStartupDetection(tweak),
                    "Reading local optimization states",
                    GetLocalStartupParallelism()),
                diagnostics);
            Task restoreHistoryTask = TrackStartupStageAsync(
                "RestoreHistory",
                RefreshGeneralSafeActionHistoryAsync(),
                diagnostics);

            // Both tasks must finish before the first summary, so its counts reflect core states
            // and the command states see the restore history.
            await Task.WhenAll(coreDetectionTask, restoreHistoryTask);

            // One timestamp is shared by the summary and the plan, so both report the same read
            // time.
            DateTimeOffset readAtUtc = DateTimeOffset.UtcNow;
            ScanSummary = _scanSummaryFactory.Create(
                Cards.Select(card => card.Contract),
                readAtUtc,
                fastProfile.IsElevated);
            OptimizationPlan = _optimizationPlanFactory.Create(
                Cards.Select(card => card.Contract),
                readAtUtc);

            // The elapsed time at core-ready is kept for the diagnostics write in the finally
            // block. It stays 0 if the scan fails earlier.
            coreReadyMilliseconds = diagnostics.ElapsedMilliseconds;
            diagnostics.Record("CoreReady", coreReadyMilliseconds);
            // This flag picks which failure message the catch block shows.
            coreReady = true;
            IsScanning = false;
            ScanStatus = "Core controls ready · finishing external-process states";
            OnPropertyChanged(nameof(DashboardHeadline));
            OnPropertyChanged(nameof(DashboardDescription));
            RaiseGeneralSafeActionCommandStates();

            // Queued only once core states exist, so the current page's on-demand refresh starts
            // from detected values.
            QueueOnDemandRefreshForCurrentPage();

            // The first cache save is started but not awaited. ToArray fixes which contracts are
            // saved at this point, before process-heavy detection updates the cards.
            cacheSaveTask = _startupCache.SaveAsync(
                fastProfile,
                Cards.Select(card => card.Contract).ToArray(),
                CancellationToken.None);

            // Process-heavy detections run at most two at a time, and the concurrency key selector
            // groups detections that share a key.
            Task processHeavyTask = TrackStartupStageAsync(
                "ProcessHeavyTweakDetection",
                DetectTweakStatesAsync(
                    fastProfile,
                    diagnostics,
                    CancellationToken.None,
                    tweak =>
                        !IsDeferredStartupAudit(tweak) &&
                        IsProcessHeavyStartupDetection(tweak) &&
                        !IsLazyStartupDetection(tweak),
                    "Refreshing external-process states",
                    maxParallelism: 2,
                    concurrencyKeySelector: GetStartupDetectionConcurrencyKey),
                diagnostics);
            // Zero-duration entries record in the diagnostics that these stages were left for
            // on-demand loading.
            diagnostics.Record("DetailedHardwareInventoryDeferredOnDemand", 0);
            diagnostics.Record("DeferredAuditsOnDemand", 0);
            diagnostics.Record("NetworkHeavyDeferredOnDemand", 0);
            diagnostics.Record("MMAgentDeferredOnDemand", 0);
            diagnostics.Record("GpuRuntimeDeferredOnDemand", 0);
            diagnostics.Record("NvidiaProfileLiveDetectionDeferredOnDemand", 0);

            // Waits for both the process-heavy phase and the game profile load before the final
            // publication.
            await Task.WhenAll(processHeavyTask, gameProfilesTask);

            // Republishes with a fresh timestamp so the summary and plan include the process-heavy
            // states.
            readAtUtc = DateTimeOffset.UtcNow;
            ScanSummary = _scanSummaryFactory.Create(
                Cards.Select(card => card.Contract),
                readAtUtc,
                fastProfile.IsElevated);
            OptimizationPlan = _optimizationPlanFactory.Create(
                Cards.Select(card => card.Contract),
                readAtUtc);

            // The first save is awaited before the second begins, so the two writes never overlap
            // and the later snapshot is written last.
            await cacheSaveTask;
            await _startupCache.SaveAsync(
                fastProfile,
                Cards.Select(card => card.Contract).ToArray(),
                CancellationToken.None);
            ScanStatus = CoreScanCompleteOnDemandStatus;
        }
        catch (Exception exception)
        {
            // Only the exception type name is shown. A failure after core-ready keeps the core
            // results and reports only the background part as unavailable.
            ScanStatus = coreReady
                ? "Core controls ready · background inventory unavailable (" + exception.GetType().Name + ")"
                : "System scan unavailable (" + exception.GetType().Name + ")";
        }
        finally
        {
            // The flags are reset on every path so the dashboard never stays in a scanning state
            // after a failure.
            IsScanning = false;
            IsBackgroundInventoryRunning = false;
            OnPropertyChanged(nameof(DashboardHeadline));
            OnPropertyChanged(nameof(DashboardDescription));
            await diagnostics.WriteAsync(coreReadyMilliseconds, CancellationToken.None);
            // Released before the pre-flight reads and the BIOS prewarm are queued, so a new
            // InitializeAsync call can start while they run.
            _startupScanGate.Release();
            QueueOverviewPreFlightReads();
            QueueBiosPrewarm();
        }
    }
}
