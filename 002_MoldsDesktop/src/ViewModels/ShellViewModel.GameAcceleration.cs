/*
 * Runs and presents a read-only compatibility check for the selected game profile. A report only
 * applies while it matches the selected profile's executable identity, and every label, gate and
 * confirmation flag reads through that match. LoadGameModeCompatibilityStateAsync restores the
 * latest saved report after a selection change. RunGameModeCompatibilityCheckAsync runs a new
 * check with progress text and saves the report, even when the check is cancelled. The last
 * report, its saved path, the progress string and the cancellation source are shared between the
 * run, cancel and load paths. Each of them ends by re-raising the dependent properties.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Molds.Core.Gaming;
using Molds.Application.Gaming;
using Molds.Platform.Windows.Gaming;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    public ICommand RunGameModeCompatibilityCheckCommand { get; private set; } = null!;
    public ICommand CancelGameModeCompatibilityCheckCommand { get; private set; } = null!;

    public bool IsGameModeCompatibilityCheckRunning
    {
        get => _isGameModeCompatibilityCheckRunning;
        private set
        {
            // SetProperty returns false when the value is unchanged, so dependent properties and
            // command states are raised only on a real transition.
            if (!SetProperty(ref _isGameModeCompatibilityCheckRunning, value))
                return;

            OnPropertyChanged(nameof(CanCloseApplication));
            OnPropertyChanged(nameof(CanSelectGameModeProfile));
            OnPropertyChanged(nameof(CanSelectGameModeCpuPolicy));
            RaiseGameModeCompatibilityProperties();
            RaiseGameModeCommandStates();
        }
    }

    /// <summary>
    /// A report for another profile or an earlier executable version is ignored, so none of the
    /// properties below can use a stale report.
    /// </summary>
    public bool HasApplicableGameModeCompatibilityReport =>
        _lastGameModeCompatibilityReport is not null
        && SelectedGameProfile is { } profile
        && _lastGameModeCompatibilityReport.MatchesExecutableIdentity(profile);

    /// <summary>
    /// Benchmarking needs a positive confirmation: with no applicable report this is false.
    /// </summary>
    public bool IsGameModeBenchmarkCompatibilityConfirmed =>
        HasApplicableGameModeCompatibilityReport
        && _lastGameModeCompatibilityReport?.CanRunBenchmark == true;

    /// <summary>
    /// This is permissive by default. With no applicable report it is true, and it becomes false
    /// only when an applicable report says a supervised session can't run.
    /// </summary>
    public bool IsGameModeSessionCompatibilityAllowed =>
        !HasApplicableGameModeCompatibilityReport
        || _lastGameModeCompatibilityReport?.CanRunSupervisedSession == true;

    public string GameModeCompatibilityStateLabel
    {
        get
        {
            // The order matters. A running check takes precedence over any report, so an older
            // report's title is not shown mid-check.
            if (SelectedGameProfile is null) return "NO GAME SELECTED";
            if (IsGameModeCompatibilityCheckRunning) return "CHECKING COMPATIBILITY";
            if (!HasApplicableGameModeCompatibilityReport) return "NOT CHECKED";
            return _lastGameModeCompatibilityReport!.Title;
        }
    }

    public string GameModeCompatibilitySummaryLabel
    {
        get
        {
            if (SelectedGameProfile is null)
                return "Add a game first. The check only reads; it changes nothing.";

            if (IsGameModeCompatibilityCheckRunning)
                return _gameModeCompatibilityProgress;

            if (!HasApplicableGameModeCompatibilityReport)
                return "Run this quick check before measuring presets. Supervised sessions stay available without it, unless the game turns out to be unsupported.";

            return _lastGameModeCompatibilityReport!.Summary;
        }
    }

    public string GameModeCompatibilityPlatformLabel
    {
        get
        {
            if (SelectedGameProfile is not { } profile)
                return "Platform not available";

            // For example, a Steam profile with app id 123 gives "Steam · App ID 123". If the
            // applicable report names a parent executable, " · parent" and that name are appended.
            var platform = profile.PlatformKind == GameExecutablePlatformKind.Steam
                ? (string.IsNullOrWhiteSpace(profile.PlatformAppId)
                    ? "Steam · App ID unavailable"
                    : $"Steam · App ID {profile.PlatformAppId}")
                : "Direct / unknown platform";
            var parent = HasApplicableGameModeCompatibilityReport
                ? _lastGameModeCompatibilityReport?.ProcessTopology?.ParentExecutableName
                : null;
            return string.IsNullOrWhiteSpace(parent) ? platform : $"{platform} · parent {parent}";
        }
    }

    public string GameModeCompatibilityTopologyLabel =>
        !HasApplicableGameModeCompatibilityReport
            ? "No process details recorded for this version yet."
            : _lastGameModeCompatibilityReport?.ProcessTopology?.TopologySummary
              ?? "Frame measurement wasn't available, so no process details were recorded.";

    public string GameModeCompatibilityTelemetryLabel
    {
        get
        {
            // With no applicable report, the live collector status is shown instead of report
            // data.
            if (!HasApplicableGameModeCompatibilityReport)
                return _gameModeFrameTelemetryCollectorStatus.StatusMessage;

            var report = _lastGameModeCompatibilityReport!;
            var capture = report.TelemetryCapture;
            // Only a capture with measured frame metrics gets the quality line. A capture without
            // integrity data is labelled as a legacy sample.
            if (capture is not null && capture.HasMeasuredFrameMetrics)
            {
                var quality = capture.Integrity?.Quality == GameModeFrameTelemetryCaptureQuality.AcceptedWithWarning
                    ? "Accepted with warning"
                    : "Accepted";
                return capture.Integrity is { } integrity
                    ? FormattableString.Invariant($"{quality} · exact PID {capture.ProcessId} · {capture.Summary.FrameCount} frames · dominant swap chain {integrity.DominantSwapChainShare:P0}")
                    : $"{quality} · exact PID {capture.ProcessId} · {capture.Summary.FrameCount} frames · legacy sample without integrity evidence";
            }

            // Otherwise the first issue that blocks benchmarking is shown, falling back to the
            // report's collector status.
            return report.Issues.FirstOrDefault(issue => issue.BlocksBenchmark)?.Message ?? report.CollectorStatus.StatusMessage;
        }
    }

    public string GameModeCompatibilityReportPathLabel =>
        !string.IsNullOrWhiteSpace(_lastGameModeCompatibilityReportPath)
            ? _lastGameModeCompatibilityReportPath
            : "The report location appears here after a check is saved.";

    public string GameModeCompatibilityButtonLabel =>
        IsGameModeCompatibilityCheckRunning
            ? "Checking…"
            : "Check compatibility";

    /// <summary>
    /// A check may only start for a current executable identity while no other game-mode activity,
    /// setup or pending recovery is in progress.
    /// </summary>
    public bool CanRunGameModeCompatibilityCheck =>
        SelectedGameProfile is not null
        && IsSelectedGameModeIdentityCurrent
        && !IsGameModeCompatibilityCheckRunning
        && !IsGameModeSetupBusy
        && !IsGameModeProcessSessionRunning
        && !IsGameModeFrameTelemetryRunning
        && !IsGameModePresetBenchmarkActive
        && !HasPendingGameModeRecovery;

    public bool CanCancelGameModeCompatibilityCheck => IsGameModeCompatibilityCheckRunning;

    private void InitializeGameModeCompatibilityCommands()
    {
        // The task is discarded. Failures while building, running or saving the check are caught
        // inside the method.
        RunGameModeCompatibilityCheckCommand = new RelayCommand(
            _ => _ = RunGameModeCompatibilityCheckAsync(),
            _ => CanRunGameModeCompatibilityCheck);
        CancelGameModeCompatibilityCheckCommand = new RelayCommand(
            _ => CancelGameModeCompatibilityCheck(),
            _ => CanCancelGameModeCompatibilityCheck);
    }

    private async Task LoadGameModeCompatibilityStateAsync(GameModeProfile? profile)
    {
        if (profile is null)
        {
            _lastGameModeCompatibilityReport = null;
            _lastGameModeCompatibilityReportPath = null;
            RaiseGameModeCompatibilityProperties();
            return;
        }

        var profileId = profile.ProfileId;
        GameModeCompatibilityCheckReport? loadedReport;
        try
        {
            // CancellationToken.None lets the load finish even if the selection moves on. The
            // result is checked after the await instead.
            loadedReport = await _gameModeProfileStore.LoadLatestCompatibilityReportAsync(
                profile,
                CancellationToken.None);
        }
        catch (Exception exception)
        {
            loadedReport = null;
            // A failed read is treated as having no saved report, and the progress text tells the
            // user to run the check again.
            _gameModeCompatibilityProgress =
                $"The saved check couldn't be read ({exception.GetType().Name}). Run the check again before measuring presets.";
        }

        // The selection can change during the await. The report is applied only if the profile id,
        // the full executable path (case-insensitive) and the SHA-256 still match the profile it
        // was loaded for.
        var currentProfile = SelectedGameProfile;
        if (currentProfile is null
            || currentProfile.ProfileId != profileId
            || !Path.GetFullPath(currentProfile.ExecutablePath).Equals(Path.GetFullPath(profile.ExecutablePath), StringComparison.OrdinalIgnoreCase)
            || !currentProfile.ExecutableSha256.Equals(profile.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastGameModeCompatibilityReport = loadedReport;
        // The path is cleared because only a check run in this session records where its report
        // was saved.
        _lastGameModeCompatibilityReportPath = null;
        RaiseGameModeCompatibilityProperties();
    }

    private void ClearGameModeCompatibilityState()
    {
        _lastGameModeCompatibilityReport = null;
        _lastGameModeCompatibilityReportPath = null;
        // Resets the progress text to its default so the next check starts from a neutral message.
        _gameModeCompatibilityProgress = "Not checked for this version of the game yet.";
        RaiseGameModeCompatibilityProperties();
    }

    private async Task RunGameModeCompatibilityCheckAsync()
    {
        // The guard is repeated because the command can fire on a CanExecute state that has since
        // changed.
        if (!CanRunGameModeCompatibilityCheck || SelectedGameProfile is not { } profile)
            return;

        // Any earlier cancellation source is disposed and replaced, so
        // CancelGameModeCompatibilityCheck always targets the current run.
        _gameModeCompatibilityCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _gameModeCompatibilityCancellation = cancellation;
        IsGameModeCompatibilityCheckRunning = true;
        _gameModeCompatibilityProgress =
            "Ready. Start the game normally, get into active gameplay and keep it in front for the short sample.";
        RaiseGameModeCompatibilityProperties();

        try
        {
            var request = new GameModeCompatibilityCheckRequest
            {
                CheckId = Guid.NewGuid(),
                ProfileId = profile.ProfileId,
                ExecutableIdentity = profile.CreateIdentitySnapshot(DateTimeOffset.UtcNow),
                RequestedAtUtc = DateTimeOffset.UtcNow
            };
            // Progress<T> captures the synchronization context current at construction, so
            // messages from the runner are posted back to the thread that created it.
            var progress = new Progress<string>(message =>
            {
                _gameModeCompatibilityProgress = message;
                OnPropertyChanged(nameof(GameModeCompatibilitySummaryLabel));
            });
            var report = await _gameModeCompatibilityCheckRunner
                .RunAsync(request, progress, cancellation.Token);
            // The report is saved with CancellationToken.None, so a cancelled check still has its
            // outcome written.
            var reportPath = await _gameModeProfileStore
                .SaveCompatibilityReportAsync(report, CancellationToken.None);
            // A cancelled report is saved and its path shown, but it does not replace the previous
            // applicable report.
            if (report.State != GameModeCompatibilityState.Cancelled)
                _lastGameModeCompatibilityReport = report;
            _lastGameModeCompatibilityReportPath = reportPath;
            _gameModeCompatibilityProgress = report.Summary;
            // Any state other than Compatible, Unsupported or Cancelled falls to the
            // limited-support message.
            GameModeSetupStatus = report.State switch
            {
                GameModeCompatibilityState.Compatible =>
                    "Compatible. MOLDS confirmed the game process and its frame timing without changing anything.",
                GameModeCompatibilityState.Unsupported =>
                    "Not supported. MOLDS couldn't safely confirm which process draws the game.",
                GameModeCompatibilityState.Cancelled =>
                    "Check cancelled. Nothing was changed.",
                _ =>
                    "Check finished with limited measurement support. Review the details before continuing."
            };
        }
        catch (Exception exception)
        {
            // The exception type and message become both the progress text and the setup status.
            _gameModeCompatibilityProgress =
                $"The check failed before its report was saved ({exception.GetType().Name}): {exception.Message}";
            GameModeSetupStatus = _gameModeCompatibilityProgress;
        }
        finally
        {
            // Clearing the running flag first re-raises the gates and command states before the
            // remaining properties are refreshed.
            IsGameModeCompatibilityCheckRunning = false;
            cancellation.Dispose();
            // The field is cleared only if it still refers to this run's source, so a source
            // installed by another run is left in place.
            if (ReferenceEquals(_gameModeCompatibilityCancellation, cancellation))
                _gameModeCompatibilityCancellation = null;
            RaiseGameModeCompatibilityProperties();
            RaiseGameModeProperties();
        }
    }

    private void CancelGameModeCompatibilityCheck()
    {
        // With no check running there is nothing to cancel.
        if (!IsGameModeCompatibilityCheckRunning)
            return;

        _gameModeCompatibilityProgress =
            "Cancelling the check. MOLDS will stop only its own collector and will not terminate the game.";
        OnPropertyChanged(nameof(GameModeCompatibilitySummaryLabel));
        // This only signals the token. The running run's finally block resets the flags and
        // disposes the source.
        _gameModeCompatibilityCancellation?.Cancel();
    }

    private void RaiseGameModeCompatibilityProperties()
    {
        OnPropertyChanged(nameof(IsGameModeCompatibilityCheckRunning));
        OnPropertyChanged(nameof(HasApplicableGameModeCompatibilityReport));
        OnPropertyChanged(nameof(IsGameModeBenchmarkCompatibilityConfirmed));
        OnPropertyChanged(nameof(IsGameModeSessionCompatibilityAllowed));
        OnPropertyChanged(nameof(GameModeCompatibilityStateLabel));
        OnPropertyChanged(nameof(GameModeCompatibilitySummaryLabel));
        OnPropertyChanged(nameof(GameModeCompatibilityPlatformLabel));
        OnPropertyChanged(nameof(GameModeCompatibilityTopologyLabel));
        OnPropertyChanged(nameof(GameModeCompatibilityTelemetryLabel));
        OnPropertyChanged(nameof(GameModeCompatibilityReportPathLabel));
        OnPropertyChanged(nameof(GameModeCompatibilityButtonLabel));
        OnPropertyChanged(nameof(CanRunGameModeCompatibilityCheck));
        OnPropertyChanged(nameof(CanCancelGameModeCompatibilityCheck));
        // CanStartGameModePresetBenchmark is included because benchmark start depends on
        // compatibility confirmation.
        OnPropertyChanged(nameof(CanStartGameModePresetBenchmark));
    }

    private void RaiseGameModeCompatibilityCommandStates()
    {
        // The type tests make each raise a no-op for a command that is not a RelayCommand.
        if (RunGameModeCompatibilityCheckCommand is RelayCommand run) run.RaiseCanExecuteChanged();
        if (CancelGameModeCompatibilityCheckCommand is RelayCommand cancel) cancel.RaiseCanExecuteChanged();
    }
}
