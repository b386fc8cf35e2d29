/*
 * Drives the Play surface of the shell view model. It derives a status word, button label, hint
 * and plan list from session, recovery, check and profile state. It dispatches one primary button
 * to add, recover, start or stop a session, and turns user changes to boost switches into
 * persisted settings for a play-boost engine. None of the derived properties is stored, so each
 * state change must be followed by RaisePlayProperties, which notifies the bindings and refreshes
 * the primary and toggle commands. ConfigurePlayBoosts supplies the engine, loads the settings,
 * starts recovery and the auto-boost watcher, and ShutdownPlayBoosts stops the watchers and asks
 * the engine to restore what it changed.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using Molds.Application.Licensing;
using Molds.Core.Domain;
using Molds.Core.Gaming;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Button text for each primary action. Only Recover varies by state, showing progress while
    /// recovery runs, and any action not listed falls through to "Working…".
    /// </summary>
    public string PlayPrimaryLabel => PlayPrimaryAction switch
    {
        PlayPrimaryAction.AddGame => "Add a game",
        PlayPrimaryAction.Start => "Start Boost Session",
        PlayPrimaryAction.Stop => "Stop & Restore Session",
        PlayPrimaryAction.Recover => IsGameModeRecoveryRunning ? "Recovering previous session…" : "Recover previous session",
        PlayPrimaryAction.ReviewGame => "Check the game file first",
        PlayPrimaryAction.GameMissing => "Choose the game's new .exe",
        PlayPrimaryAction.Unsupported => "Not available for this game",
        PlayPrimaryAction.ComparisonRunning => "Comparison in progress",
        _ => "Working…"
    };

    /// <summary>
    /// Start names the selected profile, or "the game" when none is selected. GameMissing reuses
    /// MissingGameExecutableMessage, so the hint and the refusal status say the same thing.
    /// </summary>
    public string PlayPrimaryHint => PlayPrimaryAction switch
    {
        PlayPrimaryAction.AddGame => "Choose the game's .exe file. MOLDS checks it and remembers it.",
        PlayPrimaryAction.Start => $"MOLDS waits for {SelectedGameProfile?.DisplayName ?? "the game"}, applies the boosts below while it runs, and puts everything back when it closes.",
        PlayPrimaryAction.Stop => "Boost session is on. Close the game, or stop now to put everything back.",
        PlayPrimaryAction.Recover => "The last session didn't close normally. Recover it before starting another.",
        PlayPrimaryAction.ReviewGame => "The game file changed. Check it in the game panel before starting.",
        PlayPrimaryAction.GameMissing => MissingGameExecutableMessage(SelectedGameProfile),
        PlayPrimaryAction.Unsupported => "The compatibility check found this game unsupported. Details are below.",
        PlayPrimaryAction.ComparisonRunning => "A measured comparison owns the session until it finishes.",
        _ => "One moment…"
    };

    public string PlayStatus
    {
        get
        {
            // The checks form a priority ladder and the first match wins, so a pending recovery
            // outranks a running session, a benchmark and every readiness check.
            if (HasPendingGameModeRecovery) return "Recover";
            // A running session reports "On" only once its state is Monitoring; any earlier state
            // of a running session reads as "Waiting".
            if (IsGameModeProcessSessionRunning) return _gameModeProcessSession?.State == GameModeProcessSessionState.Monitoring ? "On" : "Waiting";
            if (IsGameModePresetBenchmarkActive) return "Measuring";
            // With no profile selected the status is "Off" even if checks are busy, because
            // "Checking" is tested after this line.
            if (SelectedGameProfile is null) return "Off";
            // Busy work outranks "Missing" and "Review", so a file that is still being checked is
            // not reported as missing or changed too early.
            if (_isPlayPrimaryStarting || IsGameModeSetupBusy || IsGameModeIdentityChecking || IsGameModeCompatibilityCheckRunning) return "Checking";
            if (IsSelectedGameExecutableMissing) return "Missing";
            // "Review" covers two cases: the executable's identity no longer matches, or the
            // compatibility check did not allow a session.
            if (!IsSelectedGameModeIdentityCurrent || !IsGameModeSessionCompatibilityAllowed) return "Review";
            return "Ready";
        }
    }

    /// <summary>
    /// "Ready" and any unexpected word fall to the default, "Ready to play".
    /// </summary>
    public string PlayStatusTitle => PlayStatus switch
    {
        "Recover" => "Recovery needed",
        "On" => "Game Mode is on",
        "Waiting" => "Waiting for the game",
        "Measuring" => "Measuring presets",
        "Off" => "Game Mode is off",
        "Checking" => "Checking…",
        "Review" => "Needs a look",
        "Missing" => "Game not found",
        _ => "Ready to play"
    };

    // The profile exists but its .exe is gone (removed, renamed or moved).
    public bool IsSelectedGameExecutableMissing =>
        SelectedGameProfile is not null &&
        _selectedGameIdentityAssessment?.Kind == GameExecutableIdentityChangeKind.ExecutableMissing;

    /// <summary>
    /// A null profile gets a generic message. Otherwise both the display name and the executable
    /// file name appear, so the user can see which file was not found.
    /// </summary>
    internal static string MissingGameExecutableMessage(GameModeProfile? profile) =>
        profile is null
            ? "The game's .exe is no longer on this PC. Remove it with the bin button, or choose its new .exe."
            : $"{profile.DisplayName} is no longer on this PC ({profile.ExecutableFileName} was not found). It may have been uninstalled or moved. Remove it with the bin button, or choose its new .exe.";

    // Refuses before any side effect when the exact executable path is gone.
    private bool RefuseMissingGameExecutable(string? executablePath)
    {
        // Returns false, meaning nothing was refused, when the path is blank or the file exists. A
        // blank path is therefore never reported as missing.
        if (string.IsNullOrWhiteSpace(executablePath) || System.IO.File.Exists(executablePath)) return false;
        // The assessment and compatibility state are reset only when the path is the selected
        // profile's own path, compared case-insensitively. For any other path only the status
        // message changes.
        if (SelectedGameProfile is { } profile && string.Equals(profile.ExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase))
        {
            _selectedGameIdentityAssessment = GameExecutableIdentityAssessment.Missing(executablePath);
            ClearGameModeCompatibilityState();
        }

        // The message is always built from the selected profile, even when the refused path came
        // from elsewhere.
        GameModeSetupStatus = $"{MissingGameExecutableMessage(SelectedGameProfile)} Nothing was started or changed.";
        // The assessment changed, so every derived Game Mode property has to be re-raised for the
        // status to become "Missing".
        RaiseGameModeProperties();
        return true;
    }

    public string PlayIdleSetupPrompt =>
        "Select the exact game executable to create a safe local profile.";

    /// <summary>
    /// Yields null when no profile is selected; the null! only silences the nullable warning.
    /// </summary>
    public string PlayReadySetupPrompt =>
        SelectedGameProfile is null
            ? null!
            : $"{SelectedGameProfile.DisplayName} is verified. Prepare a session, then start monitoring before you launch the game.";

    /// <summary>
    /// Mirrors the dispatch in RunPlayPrimaryAsync, so the button is enabled only when the command
    /// it would run can execute. Start checks Prepare until a prepared session exists and Start
    /// after that.
    /// </summary>
    public bool CanRunPlayPrimary => PlayPrimaryAction switch
    {
        PlayPrimaryAction.AddGame or PlayPrimaryAction.GameMissing => AddGameProfileCommand.CanExecute(null),
        PlayPrimaryAction.Recover => RecoverGameModeSessionCommand.CanExecute(null),
        PlayPrimaryAction.Stop => CancelGameModeProcessSessionCommand.CanExecute(null),
        PlayPrimaryAction.Start => HasPreparedGameModeSession
            ? StartGameModeProcessSessionCommand.CanExecute(null)
            : PrepareGameModeSessionCommand.CanExecute(null),
        _ => false
    };

    public string PlayProcessorTopologyLabel
    {
        get
        {
            // A null topology means the system profile or its processor data has not been read
            // yet.
            var topology = _currentSystemProfile?.ProcessorTopology;
            if (topology is null) return "Processor not read yet";
            // The PC counts as hybrid only when both core counts are positive. A machine reporting
            // 8 performance and 0 efficiency cores shows the single-core-type text.
            return topology is { PerformanceCoreCount: > 0, EfficiencyCoreCount: > 0 }
                ? $"This PC: {topology.PerformanceCoreCount} performance + {topology.EfficiencyCoreCount} efficiency cores"
                : "This PC: one core type · Windows keeps control";
        }
    }

    /// <summary>
    /// These three flags compare ordinally against the same option values that TogglePlayPolicy
    /// writes, so the strings must stay in step.
    /// </summary>
    public bool IsPlayPerformanceCoresOn => SelectedGameModeCpuSetPolicy.Value.Equals("prefer-performance", StringComparison.Ordinal);

    public bool IsPlayPowerPlanOn => SelectedGameModePowerPolicy.Value.Equals("molds-performance-ac", StringComparison.Ordinal);

    public bool IsPlayGameTrafficOn => SelectedGameModeNetworkPolicy.Value.Equals("molds-game-traffic-priority", StringComparison.Ordinal);

    public IReadOnlyList<string> PlayPlanItems
    {
        get
        {
            // The first two entries and the closing "Put back on close" always appear. With only
            // the power plan on, the list is Game priority, Precise timer, Plugged-in power plan,
            // Put back on close.
            var items = new List<string> { "Game priority", "Precise timer" };
            if (IsPlayPerformanceCoresOn) items.Add("Performance cores");
            if (IsPlayPowerPlanOn) items.Add("Plugged-in power plan");
            if (IsPlayGameTrafficOn) items.Add("Game traffic priority");
            items.Add("Put back on close");
            return items;
        }
    }

    /// <summary>
    /// Runs the action behind the primary button. Actions without a case here (ReviewGame,
    /// Unsupported, ComparisonRunning, busy) do nothing.
    /// </summary>
    private async Task RunPlayPrimaryAsync()
    {
        switch (PlayPrimaryAction)
        {
            // A missing executable is handled like adding a game: the user picks the new .exe
            // through the same command.
            case PlayPrimaryAction.AddGame or PlayPrimaryAction.GameMissing:
                if (AddGameProfileCommand.CanExecute(null)) AddGameProfileCommand.Execute(null);
                return;
            case PlayPrimaryAction.Recover:
                if (RecoverGameModeSessionCommand.CanExecute(null)) RecoverGameModeSessionCommand.Execute(null);
                return;
            case PlayPrimaryAction.Start:
                // The executable is checked before the tier gates, so a missing game is refused
                // without opening the upgrade prompt.
                if (RefuseMissingGameExecutable(SelectedGameProfile?.ExecutablePath)) return;
                if (_runtimeProtectionCloseRequested) return;
                // Synchronous tier gate, evaluated on the same UI turn as the click (the async
                // ConfirmLicensedTierAsync below awaits, so it can only ever run later).
                if (OpenUpgradeIfBelow(MoldsTier.Premium, "Play · Game Mode")) return;
                // A close can be requested while the licence confirmation awaits, so the close
                // flag is checked again after the await.
                if (!await ConfirmLicensedTierAsync(MoldsTier.Premium, "Play · Game Mode") || _runtimeProtectionCloseRequested) return;
                // While this flag is set PlayStatus reports "Checking". The finally block clears
                // it on every exit, including early returns and exceptions.
                _isPlayPrimaryStarting = true;
                RaisePlayProperties();
                try
                {
                    if (!HasPreparedGameModeSession)
                    {
                        // If preparation cannot run, or runs without leaving a prepared session,
                        // the start is abandoned rather than starting unprepared.
                        if (!PrepareGameModeSessionCommand.CanExecute(null)) return;
                        await PrepareGameModeSessionAsync();
                        if (!HasPreparedGameModeSession) return;
                    }
                    // The close flag is checked once more because preparation awaited, and Start
                    // must still be executable after preparing.
                    if (!_runtimeProtectionCloseRequested && StartGameModeProcessSessionCommand.CanExecute(null)) await StartGameModeProcessSessionAsync();
                }
                finally
                {
                    _isPlayPrimaryStarting = false;
                    RaisePlayProperties();
                }
                return;
            case PlayPrimaryAction.Stop:
                if (CancelGameModeProcessSessionCommand.CanExecute(null)) CancelGameModeProcessSessionCommand.Execute(null);
                return;
        }
    }

    /// <summary>
    /// Each policy flips between "windows-managed" and its own boosted value. The current state is
    /// read through the Is… flags, so the toggle always moves to the opposite state.
    /// </summary>
    private void TogglePlayPolicy(string policy)
    {
        // No changes are made while the plan is locked; CanChangePlayPlan is among the properties
        // RaisePlayProperties refreshes.
        if (!CanChangePlayPlan) return;
        // An unrecognised policy name changes nothing, but the properties are still raised.
        switch (policy)
        {
            case PlayCoresPolicy:
                SelectedGameModeCpuSetPolicy = FindPlayPolicyOption(GameModeCpuSetPolicyOptions, IsPlayPerformanceCoresOn ? "windows-managed" : "prefer-performance");
                break;
            case PlayPowerPolicy:
                SelectedGameModePowerPolicy = FindPlayPolicyOption(GameModePowerPolicyOptions, IsPlayPowerPlanOn ? "windows-managed" : "molds-performance-ac");
                break;
            case PlayTrafficPolicy:
                SelectedGameModeNetworkPolicy = FindPlayPolicyOption(GameModeNetworkPolicyOptions, IsPlayGameTrafficOn ? "windows-managed" : "molds-game-traffic-priority");
                break;
        }
        RaisePlayProperties();
    }

    /// <summary>
    /// First throws InvalidOperationException when no option carries the value, so each option list
    /// must contain both the managed and the boosted value.
    /// </summary>
    private static SelectionOptionViewModel FindPlayPolicyOption(IReadOnlyList<SelectionOptionViewModel> options, string value) =>
        options.First(option => option.Value.Equals(value, StringComparison.Ordinal));

    /// <summary>
    /// Every property derived from Play state is raised here. Adding a new derived property without
    /// raising it leaves its binding stale.
    /// </summary>
    private void RaisePlayProperties()
    {
        OnPropertyChanged(nameof(PlayPrimaryAction));
        OnPropertyChanged(nameof(PlayStatus));
        OnPropertyChanged(nameof(PlayStatusTitle));
        OnPropertyChanged(nameof(PlayPrimaryLabel));
        OnPropertyChanged(nameof(PlayPrimaryHint));
        OnPropertyChanged(nameof(CanRunPlayPrimary));
        OnPropertyChanged(nameof(CanChangePlayPlan));
        OnPropertyChanged(nameof(IsPlayPerformanceCoresOn));
        OnPropertyChanged(nameof(IsPlayPowerPlanOn));
        OnPropertyChanged(nameof(IsPlayGameTrafficOn));
        OnPropertyChanged(nameof(PlayPlanItems));
        OnPropertyChanged(nameof(PlayReadySetupPrompt));
        OnPropertyChanged(nameof(IsSelectedGameExecutableMissing));
        OnPropertyChanged(nameof(IsGameModeRecoveryRunning));
        // The commands are null-conditional because they may not have been created yet.
        _playPrimaryCommand?.RaiseCanExecuteChanged();
        _togglePlayPolicyCommand?.RaiseCanExecuteChanged();
    }

    // The boost switches on the Play surface and their wiring to the session engine.
    public ObservableCollection<PlayBoostItemViewModel> PlayBoostItems => _playBoostItems ??= CreatePlayBoostItems();

    public SelectionOptionViewModel SelectedPlayBoostMode
    {
        // Matches the mode by enum name, so each mode's option Value must equal its PlayBoostMode
        // name, or First throws.
        get => PlayBoostModes.First(mode => mode.Value == _playBoostSettings.Mode.ToString());
        set
        {
            // A null selection from the binding is ignored, leaving the current mode in place.
            if (value is null) return;
            SelectPlayBoostMode(value.Value);
            // An upgrade gate declines the selection; snap the radios back to the mode actually in effect.
            if (value.Value != _playBoostSettings.Mode.ToString())
                Dispatcher.CurrentDispatcher.BeginInvoke(() => OnPropertyChanged(nameof(SelectedPlayBoostMode)));
        }
    }

    /// <summary>
    /// A non-string parameter becomes null, which fails the enum parse in SelectPlayBoostMode and
    /// is ignored.
    /// </summary>
    public ICommand SelectPlayBoostModeCommand => _selectPlayBoostModeCommand ??= new RelayCommand(
        parameter => SelectPlayBoostMode(parameter as string), _ => CanChangePlayBoosts);

    public ICommand TogglePlayBoostCommand => _togglePlayBoostCommand ??= new RelayCommand(
        parameter => TogglePlayBoost(parameter as string), _ => CanChangePlayBoosts);

    /// <summary>
    /// Unlike the other boost commands this one has no CanExecute guard, so auto-boost can be
    /// toggled while a session runs.
    /// </summary>
    public ICommand ToggleAutoBoostCommand => _toggleAutoBoostCommand ??= new RelayCommand(_ => ToggleAutoBoost());

    /// <summary>
    /// Only flips local expansion state; SetProperty raises the change.
    /// </summary>
    public ICommand TogglePreFlightExpandedCommand => _togglePreFlightExpandedCommand ??= new RelayCommand(_ => IsPreFlightExpanded = !IsPreFlightExpanded);

    /// <summary>
    /// Boost switches and modes are frozen while a session runs or a recovery is pending, so
    /// settings cannot change under an active session.
    /// </summary>
    public bool CanChangePlayBoosts => !IsGameModeProcessSessionRunning && !HasPendingGameModeRecovery;

    public bool IsAutoBoostOn => _playBoostSettings.AutoBoost;

    public string AutoBoostStatus
    {
        get => _autoBoostStatus;
        // The setter is private; only the auto-boost code updates this text.
        private set => SetProperty(ref _autoBoostStatus, value);
    }

    public bool IsPreFlightExpanded
    {
        get => _isPreFlightExpanded;
        set => SetProperty(ref _isPreFlightExpanded, value);
    }

    public string PreFlightCompactTitle
    {
        get
        {
            // Unavailable items are removed from both counts. Five included items with one
            // unavailable and three ready give "3 of 4 Ready".
            var included = PreFlightItems.Where(item => item.IsIncluded && item.StatusKey != "Unavailable").ToArray();
            return $"System Pre-Flight Check ({included.Count(item => item.StatusKey == "Ready")} of {included.Length} Ready)";
        }
    }

    /// <summary>
    /// Counts what PreFlightBoostCards returns, and the "Optimize Remaining (n)" label uses this
    /// number.
    /// </summary>
    public int PreFlightRemainingCount => PreFlightBoostCards().Count();

    public string OptimizeRemainingLabel => $"Optimize Remaining ({PreFlightRemainingCount})";

    // The Pre-Flight Check belongs to Premium.
    private MoldsTier? OptimizeRemainingLockedTier
    {
        get
        {
            // Below Premium the whole check is locked at Premium, whatever tiers the cards need.
            if (EffectiveTier < MoldsTier.Premium) return MoldsTier.Premium;
            MoldsTier? requiredTier = null;
            // At Premium or above, returns the highest RequiredTier among the locked cards, or
            // null when none is locked.
            foreach (var card in PreFlightBoostCards())
                if (IsTierLocked(card) && (requiredTier is null || card.RequiredTier > requiredTier))
                    requiredTier = card.RequiredTier;
            return requiredTier;
        }
    }

    /// <summary>
    /// An empty badge means nothing remaining is locked.
    /// </summary>
    public string OptimizeRemainingTierBadge => OptimizeRemainingLockedTier is { } tier ? MoldsTiers.BadgeLabel(tier) : string.Empty;

    public bool OptimizeRemainingTierIsPremium => OptimizeRemainingLockedTier == MoldsTier.Premium;

    /// <summary>
    /// The tooltip separates a partly locked set (the user has Premium) from a fully locked check
    /// (the user is below Premium).
    /// </summary>
    public string OptimizeRemainingTierToolTip => OptimizeRemainingLockedTier is { } tier
        ? EffectiveTier >= MoldsTier.Premium
            ? $"Some remaining settings are part of {MoldsTiers.ProductName(tier)}; the others are applied."
            : "The System Pre-Flight Check is part of MOLDS Premium."
        : string.Empty;

    /// <summary>
    /// Uses the same status words as PlayStatusTitle but with wording for the boost panel, naming
    /// the game while a session is active.
    /// </summary>
    public string PlayBoostStateTitle => PlayStatus switch
    {
        "On" => "Active Session · Boosting " + (SelectedGameProfile?.DisplayName ?? "your game"),
        "Waiting" => "Active Session · Waiting for " + (SelectedGameProfile?.DisplayName ?? "your game"),
        "Recover" => "Recovery needed",
        "Off" => "Add a game to boost",
        "Checking" => "Checking…",
        "Review" => "Check the game file",
        "Missing" => "Game not found on this PC",
        _ => "Ready to Boost"
    };

    /// <summary>
    /// Both running states count as active, but only "On" means the game process is attached.
    /// </summary>
    public bool IsPlayBoostSessionActive => PlayStatus is "On" or "Waiting";

    public bool IsPlayGameAttached => PlayStatus == "On";

    /// <summary>
    /// True whenever a session object exists, including a "Waiting" session, not only a monitoring
    /// one.
    /// </summary>
    public bool HasPlayBoostSessionDetails => _gameModeProcessSession is not null;

    public string PlayBoostSummary
    {
        get
        {
            // Counts the switches shown as on. With four of ten on in Custom mode the summary
            // reads "4 of 10 boosts on · " followed by that mode's label.
            var on = PlayBoostItems.Count(item => item.IsOn);
            return $"{on} of {PlayBoostItems.Count} boosts on · {SelectedPlayBoostMode.Label}";
        }
    }

    public void ConfigurePlayBoosts(IPlayBoostEngine engine, string settingsPath)
    {
        // Both arguments are validated before any field is assigned, so a failed call leaves the
        // previous configuration untouched.
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsPath);
        _playBoostEngine = engine;
        _playBoostSettingsPath = settingsPath;
        // Settings are loaded before the items sync and the timer switch is applied, because both
        // read _playBoostSettings.
        _playBoostSettings = LoadPlayBoostSettings(settingsPath);
        SyncPlayBoostItems();
        ApplyTimerSwitchToRunner();
        // Recovery of interrupted boosts starts here and its task is kept in a field rather than
        // awaited, so configuration returns at once.
        _playBoostStartupRecovery = RecoverInterruptedPlayBoostsAsync();
        // The watcher resumes at startup only when the loaded settings have auto-boost enabled.
        if (IsAutoBoostOn) StartAutoBoostWatcher();
    }

    public void ShutdownPlayBoosts()
    {
        // The watcher and key shield are stopped first so neither can act while the engine
        // restores.
        _autoBoostWatcher?.Cancel();
        _windowsKeyShield?.Stop();
        var engine = _playBoostEngine;
        // Without a configured engine there is nothing else to restore.
        if (engine is null) return;
        try
        {
            engine.RestoreBackground();
            engine.RestoreIdleHold();
            // Passing three empty sets reconciles launch boosts against no games at all.
            engine.ReconcileLaunchBoosts([], [], []);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException) { }
    }

    private ObservableCollection<PlayBoostItemViewModel> CreatePlayBoostItems()
    {
        // Each entry is an id, a title, a badge (empty for none), a description and a glyph. The
        // ids are what IsPlayBoostOn and TogglePlayBoost look up.
        var items = new ObservableCollection<PlayBoostItemViewModel>
        {
            new("kernel-priority", "Kernel IFEO High CPU, I/O & Memory Priority Boost",
                "Anti-Cheat Safe", "Windows starts the game at High CPU priority, High I/O priority and normal memory priority from its own launch options (IFEO PerfOptions 3 / 3 / 5). MOLDS opens no handle into the game.", "\uE945"),
            new("performance-cores", "Hybrid P-Core Game Pinning",
                string.Empty, "The game prefers the performance cores; Windows keeps the efficiency cores for everything else.", "\uE950"),
            new("background-efficiency", "Background Apps to Efficiency Cores (E-Cores)",
                string.Empty, "Browsers, chat and other background apps move to the efficiency cores at Below Normal priority while you play.", "\uE9F5"),
            new("power-plan", "Dynamic MOLDS Performance Power Plan (0% EPP & PCIe ASPM Off)",
                string.Empty, "A temporary plugged-in plan with 0% energy-performance preference, full boost, no core parking and PCI Express link power management off, so the GPU link does not drop to a low-power state mid-game. Removed when the game closes.", "\uE9E9"),
            new("memory-purge", "RAM Working-Set Trim & Standby Memory Purge",
                string.Empty, "When the game starts, background apps are trimmed and the standby list is purged once. Windows refills memory as needed.", "\uE964"),
            new("timer-mmcss", "High-Precision Timer & MMCSS Pro Gaming Boost",
                string.Empty, "MOLDS requests timer resolution for this session. Its effect on the game is unverified. The MMCSS Games profile stays with Tune > Advanced.", "\uE916"),
            new("network-qos", "Low-Latency Network QoS (DSCP 46)",
                string.Empty, "A temporary Windows QoS policy asks for DSCP 46 (Expedited Forwarding) on game traffic. Routers and providers may ignore or rewrite it.", "\uE968"),
            new("fullscreen-shield", "Fullscreen Exclusive Flip & Windows Key Shield",
                string.Empty, "Fullscreen optimizations are turned off for the game and the Windows key is blocked while the game is in front.", "\uE7FC"),
            new("segment-heap", "Segment Heap Bypass & Low-Overhead Memory Allocator",
                "Experimental", "The game starts on the classic Windows heap (IFEO FrontEndHeapDebugOptions 0x04, read when the game starts) instead of the segment heap. Most desktop games already use the classic heap; its effect on your game is unverified. Removed when the session ends.", "\uE9D9"),
            new("idle-hold", "Zero Processor & Platform Idle Hold (C-State & Throttle Lock)",
                "Experimental", "While the game runs, a Windows power request keeps the PC and display out of idle, and on your own active plan processor idle (C-states) and throttle states are turned off on AC. Put back when the game closes. Runs hotter and louder on laptops.", "\uE7E8"),
        };
        foreach (var item in items)
        {
            // Initial states come from IsPlayBoostOn, so three switches reflect the selected
            // profile's policies rather than the saved settings.
            item.IsOn = IsPlayBoostOn(item.Id);
        }
        // Subscribes once per creation; PlayBoostItems caches the collection with ??=, so the
        // handler is not attached twice.
        PropertyChanged += OnPlayBoostShellPropertyChanged;
        return items;
    }

    /// <summary>
    /// When a profile is selected, the cores, power and traffic switches follow its policy
    /// selections. Otherwise, and for every other id, the saved settings decide.
    /// </summary>
    private bool IsPlayBoostOn(string id) => id switch
    {
        "performance-cores" when SelectedGameProfile is not null => IsPlayPerformanceCoresOn,
        "power-plan" when SelectedGameProfile is not null => IsPlayPowerPlanOn,
        "network-qos" when SelectedGameProfile is not null => IsPlayGameTrafficOn,
        _ => _playBoostSettings.IsOn(id)
    };

    private void SelectPlayBoostMode(string? value)
    {
        // A null or unparsable value fails TryParse and is ignored.
        if (!CanChangePlayBoosts || !Enum.TryParse<PlayBoostMode>(value, out var mode)) return;
        if (OpenUpgradeIfBelow(MoldsTier.Premium, "Play · Session Mode")) return;
        // A preset is copied into a new dictionary so later toggles cannot alter the shared
        // preset. A mode without a preset keeps a copy of the current switches.
        var switches = PlayBoostPresets.For(mode) is { } preset
            ? new Dictionary<string, bool>(preset, StringComparer.Ordinal)
            : new Dictionary<string, bool>(_playBoostSettings.Switches, StringComparer.Ordinal);
        // The with-expression builds a new settings record; UpdatePlayBoostSettings receives the
        // whole replacement.
        UpdatePlayBoostSettings(_playBoostSettings with { Mode = mode, Switches = switches });
    }

    private void TogglePlayBoost(string? id)
    {
        // Ids outside PlayBoostIds.All are ignored, which also keeps the indexer below from
        // throwing.
        if (!CanChangePlayBoosts || id is null || !PlayBoostIds.All.Contains(id)) return;
        // Touching an individual switch is the custom mode.
        if (OpenUpgradeIfBelow(MoldsTier.Premium, "Play · Live Boost Controls")) return;
        // The snapshot uses the effective states, including the policy-backed ones. If performance
        // cores are on through the profile policy, toggling that id stores false in the Custom
        // switches.
        var switches = PlayBoostIds.All.ToDictionary(key => key, IsPlayBoostOn, StringComparer.Ordinal);
        switches[id] = !switches[id];
        UpdatePlayBoostSettings(_playBoostSettings with { Mode = PlayBoostMode.Custom, Switches = switches });
    }

    private void ToggleAutoBoost()
    {
        // The target state is taken before the gate. A declined upgrade returns without changing
        // settings, the watcher or the status text.
        var autoBoost = !IsAutoBoostOn;
        if (OpenUpgradeIfBelow(MoldsTier.Premium, "Play · Auto-Boost")) return;
        UpdatePlayBoostSettings(_playBoostSettings with { AutoBoost = autoBoost });
        // The watcher runs only while auto-boost is on. Turning it off cancels a running watcher.
        if (autoBoost) StartAutoBoostWatcher(); else _autoBoostWatcher?.Cancel();
        AutoBoostStatus = autoBoost ? "Watching for your games…" : "";
        // Launch boosts are reconciled after the setting changes, in either direction.
        ReconcileLaunchBoostsAsync();
    }
}
