using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Molds.Application.Gaming;
using Molds.Application.Licensing;
using Molds.Core.Domain;
using Molds.Core.Gaming;
using Molds.Desktop.Services;
using Molds.Platform.Windows.Gaming;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// The shell's game state: the Game Mode services and session fields, the navigation and section
/// selections, and the Play boost switches.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>Play policy switch names, passed by the Play page's policy toggles.</summary>
    private const string PlayCoresPolicy = "cores";
    private const string PlayPowerPolicy = "power";
    private const string PlayTrafficPolicy = "traffic";

    /// <summary>Timer label of a request that ended with the earlier MOLDS process that held it.</summary>
    private const string EndedTimerRequestLabel =
        "Ended · the earlier MOLDS process that held the timer request has exited, so Windows released it; external game timer precision remains unverified";

    /// <summary>The historical NVIDIA profile card, whose state follows the NVIDIA profile detection.</summary>
    private const string MoldsNvidiaCardId = "molds.nvidia.apply-nvpi";

    /// <summary>Pause between the stages of the execution preview.</summary>
    private static readonly TimeSpan ExecutionPreviewStageDelay = TimeSpan.FromMilliseconds(450);

    /// <summary>How often Auto-Boost looks for a saved game that has started.</summary>
    private static readonly TimeSpan AutoBoostPollInterval = TimeSpan.FromSeconds(3);

    private static readonly JsonSerializerOptions PlayBoostSettingsJson = new() { WriteIndented = true };

    #region Game Mode services
    private readonly IGameExecutablePicker _gameExecutablePicker;
    private readonly WindowsGameExecutableInspector _gameExecutableInspector;
    private readonly IGameModeProfileStore _gameModeProfileStore;
    private readonly IGameModeProcessSessionRunner _gameModeProcessSessionRunner;
    private readonly IGameModeFrameTelemetryCollector _gameModeFrameTelemetryCollector;
    private readonly IGameModeCompatibilityCheckRunner _gameModeCompatibilityCheckRunner;
    #endregion Game Mode services

    #region Game Mode state
    private GameModeProfile? _selectedGameProfile;
    private GameExecutableIdentityAssessment? _selectedGameIdentityAssessment;
    private GameModeSessionDraft? _gameModeSessionDraft;
    private GameModeProcessSession? _gameModeProcessSession;
    private GameModeProcessSessionProgress? _gameModeProcessProgress;
    private GameModeRecoveryJournal? _gameModeRecoveryJournal;
    private GameModePresetBenchmarkWorkflow? _gameModePresetBenchmarkWorkflow;
    private GameModePresetBenchmarkResult? _lastGameModePresetBenchmarkResult;
    private string? _lastGameModePresetBenchmarkResultPath;
    private GameModeCompatibilityCheckReport? _lastGameModeCompatibilityReport;
    private string? _lastGameModeCompatibilityReportPath;
    private GameModeSessionEvidenceReport? _lastGameModeSessionEvidenceReport;
    private string? _lastGameModeSessionEvidencePath;
    private GameModeFrameTelemetryCaptureReport? _lastGameModeFrameTelemetryReport;
    private string? _lastGameModeFrameTelemetryPath;
    private CancellationTokenSource? _gameModeProcessSessionCancellation;
    private CancellationTokenSource? _gameModeFrameTelemetryCancellation;
    private CancellationTokenSource? _gameModeCompatibilityCancellation;
    private Task? _gameModeFrameTelemetryTask;
    private Task? _gameModeRecoveryInFlight;
    private bool _gameModeProfilesLoaded;
    private bool _gameModeAutoRecoveryAttempted;
    /// <summary>True while the current process session was loaded from disk, not started by this window.</summary>
    private bool _gameModeSessionFromEarlierRun;
    private bool _isGameModeSetupBusy;
    private bool _isGameModeProcessSessionRunning;
    private bool _isGameModeIdentityChecking;
    private bool _isGameModeCompatibilityCheckRunning;
    private bool _gameModePresetBenchmarkCaptureArmed;
    private bool _gameModePresetBenchmarkCaptureAccepted;
    private bool _gameModePresetBenchmarkCaptureFailureExplained;
    private bool _suppressGameModeProfilePersistence;
    private bool _suppressGameModeProfileSelectionBinding;
    private bool _suppressGameModePolicyPersistence;
    #endregion Game Mode state

    #region Navigation and selection
    private NavigationItemViewModel? _selectedNavigation;
    private TweakCardViewModel? _selectedCard;
    private GeneralSectionViewModel? _selectedGeneralSection;
    private ProductAreaSectionViewModel? _selectedProductAreaSection;
    private bool _isUserMenuOpen;
    /// <summary>Bumped after each NVIDIA profile detection batch, so queued callers can reuse its result.</summary>
    private int _nvidiaProfileBatchGeneration;
    #endregion Navigation and selection

    #region Play boosts
    private ObservableCollection<PlayBoostItemViewModel>? _playBoostItems;
    private string? _playBoostSettingsPath;
    private bool _isPlayPrimaryStarting;
    private bool _isPreFlightExpanded;
    /// <summary>Cancels the Auto-Boost watch loop; null while Auto-Boost is not watching.</summary>
    private CancellationTokenSource? _autoBoostWatcher;
    private WindowsKeyShield? _windowsKeyShield;
    /// <summary>The boosts being applied to the attached game; awaited before the session's boosts are put back.</summary>
    private Task? _playBoostAttachTask;
    private RelayCommand? _selectPlayBoostModeCommand;
    private RelayCommand? _togglePlayBoostCommand;
    private RelayCommand? _toggleAutoBoostCommand;
    private RelayCommand? _togglePreFlightExpandedCommand;
    #endregion Play boosts

    #region Game Mode labels
    public string GameModeSetupButtonLabel => IsGameModeSetupBusy ? "Checking the game…" : "Add game";

    public string GameModeMonitorButtonLabel => !IsGameModeProcessSessionRunning
        ? "Start monitoring"
        : _gameModeProcessSession?.State == GameModeProcessSessionState.Monitoring
            ? "Monitoring the game"
            : "Waiting for the game";

    /// <summary>The line under the session badge: the game, and how long it has been supervised.</summary>
    public string GameModeSessionBadgeSubLabel => _gameModeProcessSession is null
        ? GameModeDetectedGameLabel
        : $"{GameModeDetectedGameLabel} · {GameModeElapsedLabel}";

    // The quick labels are the first segment of the full policy labels, e.g. "Active" or
    // "Recovery required".
    public string GameModeQuickProcessLabel => FirstLabelSegment(GameModeProcessIdentityLabel);

    public string GameModeQuickPriorityLabel => FirstLabelSegment(GameModeCpuPolicyLabel);

    public string GameModeQuickCpuLabel => FirstLabelSegment(GameModeCpuSetPolicyLabel);

    public string GameModeQuickTimerLabel => FirstLabelSegment(GameModeTimerPolicyLabel);

    public string GameModeQuickPowerLabel => FirstLabelSegment(GameModePowerPolicyLabel);

    public string GameModeQuickNetworkLabel => FirstLabelSegment(GameModeNetworkPolicyLabel);

    public string GameModeQuickRecoveryLabel => FirstLabelSegment(GameModeRecoveryJournalLabel);

    public string GameModeSessionEvidenceLabel => _lastGameModeSessionEvidenceReport is { } report
        ? $"Last session {report.TerminalState} at {report.FinishedAtUtc.ToLocalTime():g} · "
            + (report.RestoreVerified ? "restore verified" : "restore not verified")
        : "No session evidence yet · it is saved when a session closes with verified restore";

    public string GameModeSessionEvidencePathLabel =>
        !string.IsNullOrWhiteSpace(_lastGameModeSessionEvidencePath)
            ? _lastGameModeSessionEvidencePath
            : "The evidence location appears here after a session closes in this application session.";

    /// <summary>
    /// A measured frame sample is reported first; without one, the last session's own
    /// performance conclusion, and otherwise the last capture's message.
    /// </summary>
    public string GameModePerformanceEvidenceLabel
    {
        get
        {
            var frame = _lastGameModeFrameTelemetryReport;
            if (frame is { HasMeasuredFrameMetrics: true, Summary: { } summary })
            {
                return FormattableString.Invariant(
                    $"{summary.FrameCount} frames · average {summary.AverageFps:F1} FPS · p95 {summary.P95FrameTimeMilliseconds:F2} ms · p99 {summary.P99FrameTimeMilliseconds:F2} ms");
            }

            return _lastGameModeSessionEvidenceReport?.PerformanceConclusion
                ?? frame?.Message
                ?? "No frame sample measured yet · no performance effect is claimed";
        }
    }

    public string GameModeFrameTelemetryCollectorLabel =>
        $"{_gameModeFrameTelemetryCollectorStatus.CollectorKind} · {_gameModeFrameTelemetryCollectorStatus.StatusMessage}";

    public string GameModeFrameTelemetryCaptureLabel => _gameModeFrameTelemetryProgress;

    public string GameModeFrameTelemetryCaptureButtonLabel =>
        IsGameModeFrameTelemetryRunning ? "Capturing frames…" : "Capture a 30-second frame sample";

    public string GameModeFrameTelemetryPathLabel =>
        !string.IsNullOrWhiteSpace(_lastGameModeFrameTelemetryPath)
            ? _lastGameModeFrameTelemetryPath
            : "The frame sample location appears here after a capture is saved.";

    /// <summary>
    /// A frame sample needs a running session attached to a verified exact process, and no other
    /// capture or compatibility check in flight.
    /// </summary>
    public bool CanCaptureGameModeFrameTelemetry =>
        IsGameModeProcessSessionRunning
        && !IsGameModeFrameTelemetryRunning
        && !IsGameModeCompatibilityCheckRunning
        && _gameModeFrameTelemetryTask is null
        && _gameModeProcessSession is
        {
            State: GameModeProcessSessionState.Monitoring,
            ProcessId: not null,
            ProcessStartTimeUtc: not null,
            ExactProcessIdentityVerified: true
        };

    private static string FirstLabelSegment(string label)
    {
        var separator = label.IndexOf(" · ", StringComparison.Ordinal);
        return separator > 0 ? label[..separator] : label;
    }

    private static string FormatCpuSetIds(IReadOnlyList<uint> ids) =>
        ids.Count == 0 ? "none" : string.Join(", ", ids);

    private static string FormatCpuSetPolicyMode(GameModeCpuSetPolicyMode mode) => mode switch
    {
        GameModeCpuSetPolicyMode.PreferPerformanceCores => "Prefer Performance Cores",
        _ => "Windows Managed"
    };

    /// <summary>Minutes and seconds under an hour, then hours and minutes; a negative span reads as zero.</summary>
    private static string FormatGameModeElapsed(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        return elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours} h {elapsed.Minutes:00} min"
            : $"{elapsed.Minutes} min {elapsed.Seconds:00} s";
    }

    private GameModeCpuSetPolicyMode ResolveGameModeCpuSetPolicyMode() =>
        SelectedGameModeCpuSetPolicy.Value.Equals("prefer-performance", StringComparison.Ordinal)
            ? GameModeCpuSetPolicyMode.PreferPerformanceCores
            : GameModeCpuSetPolicyMode.WindowsManaged;

    private GameModePowerPolicyMode ResolveGameModePowerPolicyMode() =>
        SelectedGameModePowerPolicy.Value.Equals("molds-performance-ac", StringComparison.Ordinal)
            ? GameModePowerPolicyMode.MoldsPerformanceAc
            : GameModePowerPolicyMode.WindowsManaged;

    private GameModeNetworkPolicyMode ResolveGameModeNetworkPolicyMode() =>
        SelectedGameModeNetworkPolicy.Value.Equals("molds-game-traffic-priority", StringComparison.Ordinal)
            ? GameModeNetworkPolicyMode.MoldsGameTrafficPriority
            : GameModeNetworkPolicyMode.WindowsManaged;

    private static string GetCompactGameModePresetDescription(string presetId) => presetId switch
    {
        GameModePresetIds.SupervisedBaseline => "Timer request and Above normal priority; everything else stays Windows-managed.",
        GameModePresetIds.HybridPerformance => "Adds performance cores and game traffic priority.",
        GameModePresetIds.FullPerformanceCandidate => "Adds a temporary plugged-in power plan; measured before it is recommended.",
        GameModePresetIds.Custom => "Your own choice of cores, power plan and traffic priority.",
        _ => GameModePresetCatalog.GetRequired(presetId).Description
    };

    private static string GetGameModePresetIconGlyph(string presetId) => presetId switch
    {
        GameModePresetIds.SupervisedBaseline => "\uE7FC",
        GameModePresetIds.HybridPerformance => "\uE950",
        GameModePresetIds.FullPerformanceCandidate => "\uE945",
        GameModePresetIds.Custom => "\uE713",
        _ => "\uE8D4"
    };
    #endregion Game Mode labels

    #region Game Mode session
    /// <summary>
    /// Starts a supervised session as a boosted Play session: the launch boosts are set for the
    /// game before it starts, the process boosts follow once the exact process is attached, and
    /// every boost is put back when the session ends, however it ends.
    /// </summary>
    private async Task StartGameModeProcessSessionAsync()
    {
        // A start the session itself would refuse (tier, busy state, missing executable) runs
        // without the boosts, so a refused click sets and removes no launch option.
        if (_playBoostSessionActive
            || _gameModeSessionDraft is not { } draft
            || !StartGameModeProcessSessionCommand.CanExecute(null)
            || EffectiveTier < MoldsTier.Premium
            || !File.Exists(draft.ExecutablePath))
        {
            await RunGameModeProcessSessionAsync();
            return;
        }

        _playBoostSessionActive = true;
        _playBoostAttachedProcessId = 0;
        foreach (var item in PlayBoostItems)
        {
            item.StateLabel = !item.IsOn
                ? string.Empty
                : item.Id is PlayBoostIds.KernelPriority or PlayBoostIds.FullscreenShield or PlayBoostIds.SegmentHeap
                    ? "Set in the game's launch options"
                    : "Waiting for the game";
        }

        try
        {
            await ReconcileLaunchBoostsAsync();
            await RunGameModeProcessSessionAsync();
        }
        finally
        {
            // Boosts still being applied to the game finish before they are put back, and they are
            // put back even when applying them failed.
            var attaching = _playBoostAttachTask;
            _playBoostAttachTask = null;
            try
            {
                if (attaching is not null)
                {
                    await attaching;
                }
            }
            finally
            {
                await EndPlayBoostSessionAsync();
                RaisePlayBoostProperties();
            }
        }
    }

    /// <summary>
    /// Applies the process boosts that are on to the attached game process. Each engine step runs
    /// on its own, so one that is skipped never stops the others.
    /// </summary>
    private async Task ApplyAttachedPlayBoostsAsync(int processId)
    {
        _playBoostAttachedProcessId = processId;
        var engine = _playBoostEngine;
        if (engine is not null)
        {
            if (IsPlayBoostOn(PlayBoostIds.BackgroundEfficiency))
            {
                SetPlayBoostItemState(PlayBoostIds.BackgroundEfficiency, (await RunBoostAsync(() => engine.ApplyBackgroundEfficiency(processId))).Message);
            }

            if (IsPlayBoostOn(PlayBoostIds.MemoryPurge))
            {
                SetPlayBoostItemState(PlayBoostIds.MemoryPurge, (await RunBoostAsync(() => engine.TrimAndPurgeMemory(processId))).Message);
            }

            if (IsPlayBoostOn(PlayBoostIds.IdleHold))
            {
                var temporaryScheme = _gameModeProcessSession?.TemporaryPowerSchemeGuid;
                SetPlayBoostItemState(PlayBoostIds.IdleHold, (await RunBoostAsync(() => engine.ApplyIdleHold(temporaryScheme))).Message);
            }
        }

        if (IsPlayBoostOn(PlayBoostIds.FullscreenShield) && _playBoostSessionActive)
        {
            try
            {
                _windowsKeyShield ??= new WindowsKeyShield();
                _windowsKeyShield.Start(processId);
                SetPlayBoostItemState(PlayBoostIds.FullscreenShield, "Windows key blocked while the game is in front");
            }
            catch (Win32Exception exception)
            {
                SetPlayBoostItemState(PlayBoostIds.FullscreenShield, $"The Windows key shield could not start: {exception.Message}");
            }
        }

        foreach (var id in new[] { PlayBoostIds.PerformanceCores, PlayBoostIds.PowerPlan, PlayBoostIds.NetworkQos, PlayBoostIds.TimerMmcss })
        {
            if (IsPlayBoostOn(id))
            {
                SetPlayBoostItemState(id, "Held by the supervised session");
            }
        }
    }

    private void SetPlayBoostItemState(string id, string label)
    {
        if (_playBoostItems?.FirstOrDefault(item => item.Id == id) is { } item)
        {
            item.StateLabel = label;
        }
    }
    #endregion Game Mode session

    #region Play boosts
    /// <summary>A missing, unreadable or invalid settings file falls back to the default switches.</summary>
    private static PlayBoostSettings LoadPlayBoostSettings(string settingsPath)
    {
        try
        {
            if (!File.Exists(settingsPath))
            {
                return PlayBoostSettings.Default.Normalize();
            }

            var settings = JsonSerializer.Deserialize<PlayBoostSettings>(File.ReadAllText(settingsPath), PlayBoostSettingsJson);
            return (settings ?? PlayBoostSettings.Default).Normalize();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return PlayBoostSettings.Default.Normalize();
        }
    }

    /// <summary>
    /// Stores the switches and, with a game selected, carries the cores, power plan and game
    /// traffic switches into that game's policy choices, which those switches show.
    /// </summary>
    private void UpdatePlayBoostSettings(PlayBoostSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _playBoostSettings = settings.Normalize();
        if (_playBoostSettingsPath is { } path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(_playBoostSettings, PlayBoostSettingsJson));
                File.Move(temporary, path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                AutoBoostStatus = $"The boost switches could not be saved: {exception.Message}";
            }
        }

        if (SelectedGameProfile is not null && CanSelectGameModeCpuPolicy)
        {
            if (_playBoostSettings.IsOn(PlayBoostIds.PerformanceCores) != IsPlayPerformanceCoresOn)
            {
                TogglePlayPolicy(PlayCoresPolicy);
            }

            if (_playBoostSettings.IsOn(PlayBoostIds.PowerPlan) != IsPlayPowerPlanOn)
            {
                TogglePlayPolicy(PlayPowerPolicy);
            }

            if (_playBoostSettings.IsOn(PlayBoostIds.NetworkQos) != IsPlayGameTrafficOn)
            {
                TogglePlayPolicy(PlayTrafficPolicy);
            }
        }

        SyncPlayBoostItems();
        ApplyTimerSwitchToRunner();
        RefreshPreFlight();
        RaisePlayBoostProperties();
    }

    private void SyncPlayBoostItems()
    {
        foreach (var item in PlayBoostItems)
        {
            item.IsOn = IsPlayBoostOn(item.Id);
        }

        OnPropertyChanged(nameof(PlayBoostSummary));
    }

    /// <summary>The timer switch decides whether the session runner takes its timer request.</summary>
    private void ApplyTimerSwitchToRunner()
    {
        if (_gameModeProcessSessionRunner is IGameModeTimerRequestSwitch timerSwitch)
        {
            timerSwitch.SkipTimerRequest = !_playBoostSettings.IsOn(PlayBoostIds.TimerMmcss);
        }
    }

    /// <summary>
    /// The switches follow the selected game's policies, and the process boosts are applied once a
    /// boosted session is attached to its game.
    /// </summary>
    private void OnPlayBoostShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SelectedGameProfile) or nameof(SelectedGameModeCpuSetPolicy)
                or nameof(SelectedGameModePowerPolicy) or nameof(SelectedGameModeNetworkPolicy):
                SyncPlayBoostItems();
                break;
            case nameof(PlayStatus):
                if (_playBoostSessionActive
                    && IsPlayGameAttached
                    && _gameModeProcessSession is { ProcessId: int processId }
                    && processId != _playBoostAttachedProcessId)
                {
                    _playBoostAttachTask = ApplyAttachedPlayBoostsAsync(processId);
                }

                break;
        }
    }

    /// <summary>The checklist settings that can still be improved and are not on yet.</summary>
    private IEnumerable<TweakCardViewModel> PreFlightBoostCards() =>
        PreFlightItems
            .Where(item => item.IsIncluded && item.StatusKey == "Improve")
            .Select(item => _cardsById.GetValueOrDefault(item.TweakId))
            .OfType<TweakCardViewModel>()
            .Where(card => !card.ToggleIsOn);

    private void StartAutoBoostWatcher()
    {
        if (_autoBoostWatcher is { IsCancellationRequested: false })
        {
            return;
        }

        var watcher = new CancellationTokenSource();
        _autoBoostWatcher = watcher;
        _ = WatchForSavedGamesAsync(watcher);
    }

    /// <summary>
    /// While Auto-Boost is on, a saved game that starts gets a boosted session of its own. A game
    /// process is handled once, so stopping its session does not start another one.
    /// </summary>
    private async Task WatchForSavedGamesAsync(CancellationTokenSource watcher)
    {
        try
        {
            while (!watcher.IsCancellationRequested)
            {
                await Task.Delay(AutoBoostPollInterval, watcher.Token);
                // Nothing starts beside a running session, a recovery, a comparison or another step.
                if (!IsAutoBoostOn
                    || PlayPrimaryAction is PlayPrimaryAction.Stop or PlayPrimaryAction.Recover
                        or PlayPrimaryAction.ComparisonRunning or PlayPrimaryAction.Working)
                {
                    continue;
                }

                var profiles = GameModeProfiles.ToArray();
                var handled = _autoBoostHandled.ToArray();
                var started = await Task.Run(() => FindStartedSavedGame(profiles, handled), watcher.Token);
                if (started is not { } game || watcher.IsCancellationRequested)
                {
                    continue;
                }

                _autoBoostHandled.Add((game.ProcessId, game.Profile.ExecutablePath));
                await AutoBoostGameAsync(game.Profile, watcher.Token);
            }
        }
        catch (OperationCanceledException) when (watcher.IsCancellationRequested)
        {
        }
        finally
        {
            if (ReferenceEquals(_autoBoostWatcher, watcher))
            {
                _autoBoostWatcher = null;
            }
        }
    }

    private async Task AutoBoostGameAsync(GameModeProfile profile, CancellationToken cancellationToken)
    {
        AutoBoostStatus = $"{profile.DisplayName} started · preparing its boost session…";
        if (SelectedGameProfile?.ProfileId != profile.ProfileId)
        {
            SelectedGameProfile = profile;
        }

        // The selection starts the game's identity check; the session waits for its result.
        for (var waited = 0; IsGameModeIdentityChecking && waited < 300; waited++)
        {
            await Task.Delay(100, cancellationToken);
        }

        if (SelectedGameProfile?.ProfileId != profile.ProfileId || PlayPrimaryAction != PlayPrimaryAction.Start)
        {
            AutoBoostStatus = $"{profile.DisplayName} started, but it needs a look before it can be boosted.";
            return;
        }

        await RunPlayPrimaryAsync();
        AutoBoostStatus = IsAutoBoostOn ? "Watching for your games…" : string.Empty;
    }

    /// <summary>The first saved game with a running process that Auto-Boost has not handled yet.</summary>
    private static (GameModeProfile Profile, int ProcessId)? FindStartedSavedGame(
        IReadOnlyList<GameModeProfile> profiles,
        IReadOnlyCollection<(int ProcessId, string Name)> handled)
    {
        foreach (var profile in profiles)
        {
            var expectedPath = Path.GetFullPath(profile.ExecutablePath);
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(expectedPath));
            try
            {
                foreach (var process in processes)
                {
                    string? path;
                    try
                    {
                        path = process.MainModule?.FileName;
                    }
                    catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
                    {
                        // A protected or exiting process cannot be read and is not boosted.
                        continue;
                    }

                    if (path is not null
                        && Path.GetFullPath(path).Equals(expectedPath, StringComparison.OrdinalIgnoreCase)
                        && !handled.Contains((process.Id, profile.ExecutablePath)))
                    {
                        return (profile, process.Id);
                    }
                }
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        return null;
    }
    #endregion Play boosts

    #region Shell
    private bool CanStartScan => !IsScanning;

    /// <summary>Plays the execution stages in the overlay; no Windows setting is changed.</summary>
    private async Task PreviewExecutionAsync()
    {
        if (IsExecutionRunning || IsExecutionOverlayOpen)
        {
            return;
        }

        var stages = _executionExperienceFactory.CreateSuccessfulPreview();
        _executionOperationId = stages[0].OperationId;
        ExecutionExperience = stages[0];
        IsExecutionOverlayOpen = true;
        foreach (var stage in stages.Skip(1))
        {
            await Task.Delay(ExecutionPreviewStageDelay);
            ExecutionExperience = stage;
        }
    }

    /// <summary>The overlay closes only once its operation has reached a state that may close.</summary>
    private void CloseExecutionOverlay()
    {
        if (CanCloseExecution)
        {
            IsExecutionOverlayOpen = false;
        }
    }

    /// <summary>The overview tiles: Windows, processor, graphics, memory, storage, network and permissions.</summary>
    private void RefreshSystemMetrics()
    {
        var overview = SystemOverview;
        SystemMetrics.Clear();
        foreach (var metric in new SystemMetricViewModel[]
        {
            new("Windows", overview.OperatingSystem, "\uE7F8"),
            new("Processor", overview.Cpu, "\uE950"),
            new("Graphics", overview.Gpu, "\uE7F4"),
            new("Memory", overview.Memory, "\uE964"),
            new("Storage", overview.Storage, "\uEDA2"),
            new("Network", overview.Network, "\uE839"),
            new("Permissions", overview.Elevation, "\uE72E")
        })
        {
            SystemMetrics.Add(metric);
        }
    }

    /// <summary>One tile per item the smart detection produced, with its status and facts.</summary>
    private void RefreshSmartSystemMetrics()
    {
        SmartSystemMetrics.Clear();
        foreach (var item in SystemOverview.DetectionItems)
        {
            SmartSystemMetrics.Add(new SystemMetricViewModel(item.Title, item.Value, item.IconGlyph, item.StatusLabel, item.Facts));
        }
    }

    /// <summary>
    /// The historical NVIDIA profile card shows the detected historical state: on while that
    /// profile is active, otherwise blocked, since the retired control applies nothing new.
    /// </summary>
    private void UpdateMoldsNvidiaCardFromProfileState(Molds.Platform.Windows.Gpu.NvidiaProfileDetectionResult state)
    {
        ArgumentNullException.ThrowIfNull(state);
        UpdateMoldsNvidiaCard(state.IsActive
            ? TweakDetection.AlreadyCompliant(state.Message)
            : TweakDetection.Blocked(state.Message));
    }

    private void UpdateMoldsNvidiaCardForNoCompatibleGpu() =>
        UpdateMoldsNvidiaCard(TweakDetection.NotApplicable("No compatible NVIDIA display adapter was detected on this PC."));

    private void UpdateMoldsNvidiaCard(TweakDetection detection)
    {
        if (_cardsById.TryGetValue(MoldsNvidiaCardId, out var card)
            && _tweaks.FirstOrDefault(tweak => tweak.Metadata.Id == MoldsNvidiaCardId) is { } tweak)
        {
            card.Update(new Molds.Application.Presentation.TweakCardContractFactory().Create(tweak.Metadata, detection));
        }
    }
    #endregion Shell
}
