/*
 * Runs one supervised Game Mode process session from a prepared draft and defines the small
 * view-model types used for theme, language, hardware and memory-storage options. The session
 * method passes its tier and readiness checks, reuses or creates a waiting session, and arms and
 * saves a recovery journal before any monitoring starts. It then hands the session to the runner
 * with progress and checkpoint callbacks, and persists the outcome in order: the session, the
 * finalized journal, evidence, and benchmark results. The session field, journal field,
 * cancellation source and running flag are shared with the rest of the shell view model, and the
 * running flag blocks a second start while one is active.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Input;
using Molds.Application.Licensing;
using Molds.Core.Gaming;
using Molds.Contracts;
using Molds.Desktop.Services;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    public enum HardwareView
    {
        Inventory,
        Intel,
        Cpu,
        MemoryStorage,
    }

    private enum DetailedInventoryRequirement
    {
        None,
        Firmware,
        SmartSystem,
        Storage,
        Overview,
    }

    private enum GeneralRestoreIntent
    {
        History,
        SwitchOff,
        SwitchOn,
    }

    private enum OpenReceiptKind
    {
        Original,
        WindowsDefaultReset,
        Unreadable,
    }

    /// <summary>
    /// Returns early without any message when the tier check opens the upgrade prompt, when a
    /// readiness condition fails, or when the executable is refused.
    /// </summary>
    private async Task RunGameModeProcessSessionAsync()
    {
        if (OpenUpgradeIfBelow(MoldsTier.Premium, "Play · Game Mode"))
        {
            return;
        }

        var draft = _gameModeSessionDraft;
        // Any one of these conditions ends the call silently. While the running flag is set, this
        // check turns away a second concurrent start.
        if (draft is null
            || !IsGameModeSessionCompatibilityAllowed
            || IsGameModeSetupBusy
            || IsGameModeProcessSessionRunning
            || IsGameModeCompatibilityCheckRunning
            || HasPendingGameModeRecovery
            || (IsGameModePresetBenchmarkActive && !HasPreparedGameModePresetBenchmarkDraftForNextStep))
        {
            return;
        }

        if (RefuseMissingGameExecutable(draft.ExecutablePath))
        {
            return;
        }

        var durableSession = _gameModeProcessSession;
        // A saved session is reused only when it belongs to this same draft and is still waiting
        // or monitoring; any other state, or a different draft, gets a fresh waiting session.
        var previous = durableSession is not null
            && durableSession.DraftSessionId == draft.SessionId
            && durableSession.State is
                GameModeProcessSessionState.WaitingForProcess
                or GameModeProcessSessionState.Monitoring;
        var session = previous
            ? durableSession!
            : _gameModeProcessSessionPlanner.CreateWaitingSession(draft, DateTimeOffset.UtcNow);
        // The field is assigned before the saves below, so it still holds this session if arming
        // the journal fails.
        _gameModeProcessSession = session;
        _gameModeSessionFromEarlierRun = false;
        _gameModeProcessProgress = null;
        // Order matters here: the session is saved first, then the armed journal, then the journal
        // again with the waiting checkpoint recorded. The journal field is set only after both
        // journal saves succeed.
        try
        {
            await SaveGameModeProcessSessionAsync(session);
            var journal = _gameModeRecoveryJournalPlanner.CreateArmedJournal(
                session,
                DateTimeOffset.UtcNow);
            await SaveGameModeRecoveryJournalAsync(journal);
            journal = _gameModeRecoveryJournalPlanner.RecordProcessSession(
                journal,
                session,
                DateTimeOffset.UtcNow,
                "Waiting checkpoint saved before process supervision started.");
            await SaveGameModeRecoveryJournalAsync(journal);
            _gameModeRecoveryJournal = journal;
        }
        catch (Exception exception)
        {
            // If any save throws, monitoring is never started and the running flag is never
            // raised.
            GameModeSetupStatus =
                "Supervised monitoring was not started because its recovery "
                + $"journal could not be armed: {exception.Message}";
            RaiseGameModeProperties();
            return;
        }

        // Disposes any leftover cancellation source before replacing it, so only one token is live
        // at a time.
        _gameModeProcessSessionCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _gameModeProcessSessionCancellation = cancellation;
        // Set before the runner starts and cleared only in the finally block, whatever the
        // outcome.
        IsGameModeProcessSessionRunning = true;
        GameModeSetupStatus = session.State == GameModeProcessSessionState.Monitoring
            ? "Resuming exact process supervision. Timer, priority, CPU Set, temporary QoS, and temporary power policies will be reverified before use."
            : "Waiting for the exact selected executable. Launch the game normally through Steam or its usual launcher.";
        RaiseGameModeProperties();

        try
        {
            // Progress reports reach HandleGameModeProcessProgress through the Track wrapper. The
            // runner also receives PersistGameModeDurableCheckpointAsync to save checkpoints while
            // it runs.
            var progress = _gameModePresentedCheckpoints.Track(
                new Progress<GameModeProcessSessionProgress>(HandleGameModeProcessProgress));
            var finished = await _gameModeProcessSessionRunner.RunAsync(
                session,
                progress,
                PersistGameModeDurableCheckpointAsync,
                cancellation.Token);
            // The live frame is refreshed only when the session ends Cancelled or Failed, not when
            // it Completed.
            var shouldRefreshLiveFrame = finished.State is
                GameModeProcessSessionState.Cancelled
                or GameModeProcessSessionState.Failed;
            await AwaitFrameTelemetryClosureAsync(shouldRefreshLiveFrame);
            // The frame telemetry wait completes before the finished session replaces the stored
            // one.
            _gameModeProcessSession = finished;
            // Elapsed counts from attach time. With attach at T and finish at T+45 min it is 45
            // minutes. With no finish time it measures to now, and a session that never attached
            // gets zero.
            var update = new GameModeProcessSessionProgress
            {
                Session = finished,
                ObservedAtUtc = DateTimeOffset.UtcNow,
                Message = finished.State switch
                {
                    GameModeProcessSessionState.Completed => "Game process exited. Timer, priority, CPU Set, temporary QoS, and temporary power policies were restored or ended safely.",
                    GameModeProcessSessionState.Cancelled => "Monitoring cancelled. The game was not terminated; timer, priority, CPU Set, temporary QoS, and temporary power policies were restored.",
                    GameModeProcessSessionState.Failed => $"Process monitoring failed: {finished.FailureReason}",
                    _ => "The supervised process session stopped.",
                },
                Elapsed = finished.AttachedAtUtc is { } attachedAt
                    ? (finished.FinishedAtUtc ?? DateTimeOffset.UtcNow) - attachedAt
                    : TimeSpan.Zero,
            };
            _gameModeProcessProgress = update;
            // Persistence follows a fixed order: the session state, then the journal closing with
            // the same message, then evidence, then any pending benchmark finalization.
            await SaveGameModeProcessSessionAsync(finished);
            await FinalizeGameModeRecoveryJournalAsync(finished, update.Message);
            await PersistGameModeSessionEvidenceSafeAsync(finished);
            await FinalizeGameModePresetBenchmarkIfReadyAsync(finished);
            GameModeSetupStatus = update.Message;
        }
        catch (Exception exception)
        {
            // Fails the most recent stored session if there is one, so state the runner already
            // advanced is kept. Otherwise it fails the session created above.
            var failed = _gameModeProcessSessionPlanner.Fail(
                _gameModeProcessSession ?? session,
                DateTimeOffset.UtcNow,
                exception.Message);
            _gameModeProcessSession = failed;
            await PersistGameModeProcessSessionSafeAsync();
            await FinalizeGameModeRecoveryJournalSafeAsync(
                failed,
                $"Process monitoring failed: {exception.Message}");
            GameModeSetupStatus = $"Process monitoring failed: {exception.Message}";
        }
        finally
        {
            // Clears the flag and disposes the token on every path, so a later call can start a
            // fresh session.
            IsGameModeProcessSessionRunning = false;
            _gameModeProcessSessionCancellation?.Dispose();
            _gameModeProcessSessionCancellation = null;
            RaiseGameModeProperties();
        }
    }
}
/// <summary>
/// Builds the three preview brushes once in the constructor from the definition's hex colours. Only
/// the selection flag changes afterwards.
/// </summary>
public sealed class ThemeOptionViewModel : ObservableObject
{
    private bool _isSelected;
    public ThemeOptionViewModel(MoldsThemeDefinition definition, bool isSelected)
    {
        Definition = definition;
        _isSelected = isSelected;
        Swatch = new System.Windows.Media.SolidColorBrush(
            MoldsThemeCatalog.Parse(definition.AccentHex));
        SwatchSoft = new System.Windows.Media.SolidColorBrush(
            MoldsThemeCatalog.Parse(definition.AccentSoftHex));
        Base = new System.Windows.Media.SolidColorBrush(
            MoldsThemeCatalog.Parse(definition.WindowHex));
    }
    public MoldsThemeDefinition Definition
    {
        get;
    }
    public System.Windows.Media.Brush Swatch
    {
        get;
    }
    public System.Windows.Media.Brush SwatchSoft
    {
        get;
    }
    public System.Windows.Media.Brush Base
    {
        get;
    }
    public string Id => Definition.Id;
    public string Name => Definition.Name;
    public string Tagline => Definition.Tagline;
    /// <summary>
    /// SetProperty raises change notification so bound selectors update when the selection moves.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            SetProperty(ref _isSelected, value);
        }
    }
}
public sealed class LanguageOptionViewModel : ObservableObject
{
    private bool _isSelected;
    public LanguageOptionViewModel(
        MoldsLanguageDefinition definition,
        bool isSelected)
    {
        Definition = definition;
        _isSelected = isSelected;
    }
    public MoldsLanguageDefinition Definition
    {
        get;
    }
    public string Id => Definition.Id;
    public string NativeName => Definition.NativeName;
    /// <summary>
    /// Takes the text before the first hyphen and uppercases it, so "pt-BR" gives "PT". An Id with
    /// no hyphen is uppercased whole.
    /// </summary>
    public string Code => Definition.Id.Split('-', 2)[0].ToUpperInvariant();
    /// <summary>
    /// Drops a parenthesised qualifier: "Deutsch (Schweiz)" gives "Deutsch". A name that starts
    /// with " (" or has no marker is returned unchanged.
    /// </summary>
    public string ShortName
    {
        get
        {
            var marker = NativeName.IndexOf(" (", StringComparison.Ordinal);
            return marker > 0 ? NativeName[..marker] : NativeName;
        }
    }
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            SetProperty(ref _isSelected, value);
        }
    }
}
public sealed record AppSuiteChangeItem(
    string Title,
    string Action,
    string Description);
public sealed record HardwarePillViewModel(
    string Glyph,
    string Title,
    string Caption);
public sealed record VendorActionViewModel(string Label, ICommand Command);
/// <summary>
/// Selection is derived from the owner's current sub-area and is never stored on the option itself.
/// </summary>
public sealed class MemoryStorageSubAreaOption : ObservableObject
{
    private readonly ShellViewModel _owner;
    public MemoryStorageSubAreaOption(
        string key,
        string label,
        ShellViewModel owner)
    {
        Key = key;
        Label = label;
        _owner = owner;
    }
    public string Key
    {
        get;
    }
    public string Label
    {
        get;
    }
    /// <summary>
    /// Compared with ordinal string equality against the owner's MemoryStorageSubArea.
    /// </summary>
    public bool IsSelected => _owner.MemoryStorageSubArea == Key;
    /// <summary>
    /// Because IsSelected is computed, bindings only refresh when this is called after the owner
    /// changes its sub-area.
    /// </summary>
    internal void RaiseSelection() => OnPropertyChanged(nameof(IsSelected));
    /// <summary>
    /// Returns the label so the option shows readable text where it is rendered as a string.
    /// </summary>
    public override string ToString() => Label;
}
