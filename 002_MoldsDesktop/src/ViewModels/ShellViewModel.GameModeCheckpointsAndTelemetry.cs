/*
 * Coordinates Game Mode session recovery, cancellation, frame-telemetry capture and the durable
 * saving of the supervised process session and its recovery journal. Recovery first waits for the
 * running session and any busy setup step to go idle. It may then close a timer request left by an
 * earlier process, runs the session runner's recovery, closes the journal only after a verified
 * restore, and writes session evidence. Progress from the runner passes through a
 * presented-checkpoint tracker and staleness filters before it replaces the shared
 * `_gameModeProcessSession`; a checkpoint is saved when the state, process id or any policy field
 * changes. Saves go through two gates, with the process-session gate taken first whenever both are
 * held, and most saves recheck that the session they captured is still current so an older
 * snapshot cannot overwrite a newer one.
 */
using Molds.Core.Gaming;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using Molds.Application.Gaming;
using Molds.Core.Profiles;
using Microsoft.Win32;
namespace Molds.Desktop.ViewModels;
public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>Recovery needs an idle area even when the graceful wait times out (concurrent
    /// recover/cancel clicks): stop the waiting session, then dispatch recovery again.</summary>
    private async Task RecoverGameModeSessionWhenIdleAsync()
    {
        // A session that is still monitoring is asked to stop, and then polled until it ends,
        // because recovery needs the area idle.
        if (IsGameModeProcessSessionRunning)
        {
            CancelGameModeProcessSession();
            var waited = 0;
            // The post-increment allows at most 1200 waits of 100 ms, about 120 seconds, before
            // giving up with a message that asks for a retry.
            while (IsGameModeProcessSessionRunning && waited++ < 1200)
            {
                await Task.Delay(100);
            }

            if (IsGameModeProcessSessionRunning)
            {
                GameModeSetupStatus = "The waiting session is still stopping. Try Recover again in a moment.";
                return;
            }
        }

        {
            // This block scope lets `waited` be reused. It waits up to 600 × 100 ms, about 60
            // seconds, for a busy setup step, then continues either way; the
            // `CanDispatchGameModeRecovery` check below catches a step that is still running.
            var waited = 0;
            while (IsGameModeSetupBusy && waited++ < 600)
            {
                await Task.Delay(100);
            }
        }

        // The step that was waited on may already have settled the recovery, in which case there
        // is nothing left to do.
        if (!HasPendingGameModeRecovery)
        {
            return;
        }

        var recoverySession = _gameModeProcessSession;
        // A timer request that the runner cannot recover is closed only when it came from an
        // earlier process that has ended. Otherwise `CloseTimerRequestOfEndedProcessAsync` sets an
        // explanatory status, returns false, and recovery stops here.
        if (recoverySession is { HasUnrestoredTimerRequest: true }
            && !_gameModeProcessSessionRunner.CanRecoverTimerRequest(recoverySession)
            && !await CloseTimerRequestOfEndedProcessAsync(recoverySession))
        {
            return;
        }

        // Checked again because closing the timer request rewrites both the session and the
        // journal.
        if (!HasPendingGameModeRecovery)
        {
            return;
        }

        if (!CanDispatchGameModeRecovery)
        {
            // A pending timer-release label, when present, explains the block better than the
            // generic message.
            GameModeSetupStatus = PendingGameModeTimerReleaseLabel
                ?? "Recovery can't start while another Game Mode step is running. Try again in a moment.";
            return;
        }

        await RecoverGameModeSessionCoreAsync();
    }

    private async Task RecoverGameModeSessionCoreAsync()
    {
        // Repeated here because this method can be reached without passing through the idle wait.
        if (!CanDispatchGameModeRecovery)
        {
            return;
        }

        var journal = _gameModeRecoveryJournal;
        // With no journal, or one that no longer needs recovery, nothing is restored and the saved
        // material is left exactly as it is.
        if (journal is null || !journal.RequiresRecovery)
        {
            GameModeSetupStatus = "The recorded session still requires recovery, but its open journal is unavailable or conflicts with the saved result. Recovery material is preserved; no restore was attempted.";
            return;
        }

        // Set before the first await and cleared in `finally`, so the idle wait in
        // `RecoverGameModeSessionWhenIdleAsync` sees this step as busy on every path.
        IsGameModeSetupBusy = true;
        try
        {
            var session = _gameModeProcessSession
                ?? throw new InvalidOperationException("The interrupted session's recovery material is missing; its journal remains open.");
            // Any exception thrown from here on, validation included, reaches the generic catch
            // below before the journal is touched.
            _gameModeRecoveryJournalPlanner.ValidateRecoverySession(journal, session);
            // The tracker wraps the progress reporter, so runner updates reach
            // `HandleGameModeProcessProgress` filtered. Recovery checkpoints are persisted through
            // `PersistGameModeRecoveryCheckpointAsync`, and `CancellationToken.None` means the UI
            // cannot interrupt a restore midway.
            var progress = _gameModePresentedCheckpoints.Track(new Progress<GameModeProcessSessionProgress>(HandleGameModeProcessProgress));
            var recovered = await _gameModeProcessSessionRunner.RecoverAsync(
                session,
                progress,
                PersistGameModeRecoveryCheckpointAsync,
                CancellationToken.None);

            // A failed result, or a live policy that is still unrestored, leaves the journal open
            // and keeps the previous session record instead of `recovered`.
            if (recovered.State == GameModeProcessSessionState.Failed || recovered.HasUnrestoredLivePolicy)
            {
                GameModeSetupStatus = "Interrupted recovery remains incomplete: " + recovered.FailureReason;
                return;
            }

            // The field is reread because the awaited recovery and its checkpoint saves can
            // replace the journal.
            var openJournal = _gameModeRecoveryJournal
                ?? throw new InvalidOperationException("The recovery journal disappeared before verified closure.");
            var closedJournal = _gameModeRecoveryJournalPlanner.RecoverAfterVerifiedRestore(
                openJournal,
                recovered,
                DateTimeOffset.UtcNow,
                "The matching interrupted session closed its recorded recovery obligations without terminating the game. Unattempted assignments were not written; only recorded resources are covered.");
            // The recovered session becomes current before the closed journal is saved. Both
            // `SaveGameModeRecoveryJournalAsync` and the next assignment store the closed journal.
            _gameModeProcessSession = recovered;
            await SaveGameModeRecoveryJournalAsync(closedJournal);
            _gameModeRecoveryJournal = closedJournal;
            // Evidence is written only if the closed journal is terminal with a verified restore;
            // that check lives in `PersistGameModeSessionEvidenceSafeAsync`.
            if (_gameModeProcessSession is { } earlierSession)
            {
                await PersistGameModeSessionEvidenceSafeAsync(earlierSession);
            }
            GameModeSetupStatus = "The matching session's recorded recovery obligations are closed. The game was not terminated; unrecorded resources and effective performance are not certified.";
        }
        catch (GameModeRecoveryCheckpointException error)
        {
            // Adopts the session carried by the checkpoint exception, so the display shows the
            // point recovery reached and not the pre-recovery record.
            _gameModeProcessSession = error.Session;
            GameModeSetupStatus = $"{error.Message} {error.Session.FailureReason}";
        }
        catch (Exception error)
        {
            // Other failures leave the session and journal fields as they were before the closing
            // assignments.
            GameModeSetupStatus = "The interrupted Game Mode session could not be recovered: " + error.Message;
        }
        finally
        {
            // Runs on every path, including the early return for incomplete recovery.
            IsGameModeSetupBusy = false;
            RaiseGameModeProperties();
        }
    }

    /// <summary>
    /// Only signals cancellation, telemetry first and then process monitoring. Callers poll
    /// `IsGameModeProcessSessionRunning` to learn when the session has actually stopped.
    /// </summary>
    private void CancelGameModeProcessSession()
    {
        if (!IsGameModeProcessSessionRunning)
        {
            return;
        }

        GameModeSetupStatus = "Stopping process monitoring. The game will not be terminated.";
        _gameModeFrameTelemetryCancellation?.Cancel();
        _gameModeProcessSessionCancellation?.Cancel();
    }

    /// <summary>Probes whether another running MOLDS copy may be holding a timer request. Injectable
    /// seam for tests; the default looks at the process table for the Desktop or developer CLI.</summary>
    public Func<bool>? GameModeOtherMoldsProcessProbe { get; set; }

    /// <summary>True only for a timer request recorded by an earlier MOLDS window: Windows releases a
    /// process's request when it exits, so it can end with that process and
    /// MOLDS can then close its own record.</summary>
    private bool HasTimerResidueOfEarlierRun
        => _gameModeSessionFromEarlierRun && _gameModeProcessSession is { HasUnrestoredTimerRequest: true };

    /// <summary>
    /// Default probe: reports true when a process with either listed name exists with an id other
    /// than this process's own.
    /// </summary>
    private static bool IsAnotherMoldsProcessRunning()
    {
        var self = Environment.ProcessId;
        foreach (var name in new[] { "Molds.Desktop", "Molds.DevCli" })
        {
            Process[] processes;
            try
            {
                // If enumeration throws `InvalidOperationException`, the method returns true,
                // which keeps the timer record open.
                processes = Process.GetProcessesByName(name);
            }
            catch (InvalidOperationException)
            {
                // The process table could not be enumerated: assume presence (fail closed).
                return true;
            }

            try
            {
                if (processes.Any(process => process.Id != self))
                {
                    return true;
                }
            }
            finally
            {
                // Each `Process` object holds a handle, so all of them are disposed, even when the
                // check returns early from inside the try.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true only after the ended-timer session, and the journal checkpoint where one is
    /// needed, have been saved. A false result leaves the record unchanged and puts the reason in
    /// the status.
    /// </summary>
    private async Task<bool> CloseTimerRequestOfEndedProcessAsync(GameModeProcessSession session)
    {
        // A request recorded by this same window cannot have been released while the window is
        // still running.
        if (!_gameModeSessionFromEarlierRun)
        {
            GameModeSetupStatus = "This timer request belongs to this MOLDS window. Close MOLDS: Windows ends a program's timer request when it exits, and Recover then closes this record when MOLDS starts again.";
            return false;
        }

        // The settable probe lets tests substitute the process check; when it is null, the
        // process-table lookup is used.
        var otherMolds = GameModeOtherMoldsProcessProbe ?? IsAnotherMoldsProcessRunning;
        if (otherMolds())
        {
            GameModeSetupStatus = "Another MOLDS window is still running and may hold this timer request. Close it: Windows ends its timer request when it exits, and Recover then closes this record.";
            return false;
        }

        try
        {
            // The session is saved before the journal. The journal gets a recovery checkpoint only
            // while it still requires recovery.
            var ended = _gameModeProcessSessionPlanner.RecordTimerRequestEndedWithEarlierProcess(session);
            await SaveGameModeProcessSessionAsync(ended);
            _gameModeProcessSession = ended;
            var journal = _gameModeRecoveryJournal;
            if (journal is { RequiresRecovery: true })
            {
                await SaveGameModeRecoveryJournalAsync(
                    _gameModeRecoveryJournalPlanner.RecordRecoveryCheckpoint(
                        journal,
                        ended,
                        DateTimeOffset.UtcNow,
                        "The earlier MOLDS process that held the timer request is no longer running; Windows released its timer request when it exited."));
            }

            GameModeSetupStatus = "The timer request ended with the earlier MOLDS process (Windows releases it when a program exits). Closing the rest of the record.";
            RaiseGameModeProperties();
            return true;
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            GameModeSetupStatus = "The earlier session's timer record could not be closed: " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// The task field makes capture single-flight: while it is non-null, further start requests are
    /// ignored.
    /// </summary>
    private void StartGameModeFrameTelemetryCapture()
    {
        if (!CanCaptureGameModeFrameTelemetry || _gameModeFrameTelemetryTask is not null)
        {
            return;
        }

        _gameModeFrameTelemetryTask = CaptureGameModeFrameTelemetryAsync();
    }

    private async Task CaptureGameModeFrameTelemetryAsync()
    {
        await Task.Yield();
        try
        {
            // Capture needs a monitoring session with a verified exact process identity. The
            // pattern also binds the process id and start time used in the request.
            if (_gameModeProcessSession is not
                {
                    State: GameModeProcessSessionState.Monitoring,
                    ProcessId: { } processId,
                    ProcessStartTimeUtc: { } processStartTimeUtc,
                    ExactProcessIdentityVerified: true
                })
            {
                throw new InvalidOperationException("The exact supervised game process is no longer available for this capture.");
            }

            // When the collector is unavailable, the reason is stored as an armed-benchmark
            // failure and the method returns before any cancellation source exists; the `finally`
            // block still resets the running state.
            _gameModeFrameTelemetryCollectorStatus = _gameModeFrameTelemetryCollector.GetStatus();
            OnPropertyChanged(nameof(GameModeFrameTelemetryCollectorLabel));
            if (!_gameModeFrameTelemetryCollectorStatus.IsAvailable)
            {
                _gameModeFrameTelemetryProgress = _gameModeFrameTelemetryCollectorStatus.StatusMessage;
                PreserveGameModePresetBenchmarkCaptureFailure(_gameModeFrameTelemetryProgress);
                OnPropertyChanged(nameof(GameModeFrameTelemetryCaptureLabel));
                RaiseGameModeCommandStates();
                return;
            }

            // Disposes any source left from earlier use before a fresh one is created for this
            // capture.
            _gameModeFrameTelemetryCancellation?.Dispose();
            var cancellation = new CancellationTokenSource();
            _gameModeFrameTelemetryCancellation = cancellation;
            IsGameModeFrameTelemetryRunning = true;
            _gameModeFrameTelemetryProgress = "Starting exact-PID PresentMon capture…";
            OnPropertyChanged(nameof(GameModeFrameTelemetryCaptureLabel));
            // Requests 30 seconds of capture with at least 120 frame samples, an average of 4
            // frames per second. The bundle binding is captured only when the session carries a
            // requested bundle intent.
            var request = new GameModeFrameTelemetryCaptureRequest
            {
                BundleBinding = _gameModeProcessSession.RequestedBundleIntent is null
                    ? null
                    : GameModeBundleIdentity.Capture(_gameModeProcessSession, DateTimeOffset.UtcNow),
                CaptureId = Guid.NewGuid(),
                SessionId = _gameModeProcessSession.SessionId,
                ProfileId = _gameModeProcessSession.ProfileId,
                PresetId = _gameModeProcessSession.PresetId,
                ExecutablePath = _gameModeProcessSession.ExecutablePath,
                ExecutableSha256 = _gameModeProcessSession.ExecutableSha256,
                ProcessId = processId,
                ProcessStartTimeUtc = processStartTimeUtc,
                RequestedAtUtc = DateTimeOffset.UtcNow,
                Duration = TimeSpan.FromSeconds(30),
                MinimumFrameSamples = 120
            };
            // `Progress<T>` captures the synchronization context at construction, so collector
            // messages update the label on that context.
            var progress = new Progress<string>(message =>
            {
                _gameModeFrameTelemetryProgress = message;
                OnPropertyChanged(nameof(GameModeFrameTelemetryCaptureLabel));
            });
            var report = await _gameModeFrameTelemetryCollector.CaptureAsync(request, progress, cancellation.Token);
            // An update that arrived while the capture ran cannot have been presented (it was
            // flagged busy); reconcile the bound record now and name it as the settled record.
            report = report.ObserveMatchingSessionAfterCapture(_gameModeProcessSession);
            // Saved with `CancellationToken.None`, so a cancel that arrives after the capture
            // returns does not abandon the report.
            var savedPath = await _gameModeProfileStore.SaveFrameTelemetryReportAsync(report, CancellationToken.None);
            _lastGameModeFrameTelemetryReport = report;
            _lastGameModeFrameTelemetryPath = savedPath;
            _gameModeFrameTelemetryProgress = report.Message;
            OnPropertyChanged(nameof(GameModeFrameTelemetryCaptureLabel));
            OnPropertyChanged(nameof(GameModeFrameTelemetryPathLabel));
            OnPropertyChanged(nameof(GameModePerformanceEvidenceLabel));
            // Only a complete exact-process report that reached saved verification may settle
            // an armed benchmark; a rejected or material-unavailable report keeps it pending.
            await AcceptGameModePresetBenchmarkCaptureIfArmedAsync(report);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded as a benchmark failure so an armed benchmark is not settled
            // by a partial capture.
            _gameModeFrameTelemetryProgress = "Frame capture cancelled. No benchmark observation was accepted.";
            PreserveGameModePresetBenchmarkCaptureFailure(_gameModeFrameTelemetryProgress);
            OnPropertyChanged(nameof(GameModeFrameTelemetryCaptureLabel));
        }
        catch (Exception error)
        {
            _gameModeFrameTelemetryProgress = "Frame capture failed: " + error.Message;
            PreserveGameModePresetBenchmarkCaptureFailure(_gameModeFrameTelemetryProgress);
            OnPropertyChanged(nameof(GameModeFrameTelemetryCaptureLabel));
        }
        finally
        {
            // Clearing the task and the source here lets `StartGameModeFrameTelemetryCapture`
            // start a new capture. `CompleteGameModePresetBenchmarkCaptureAttempt` runs whether
            // the capture succeeded, failed or was cancelled.
            IsGameModeFrameTelemetryRunning = false;
            _gameModeFrameTelemetryCancellation?.Dispose();
            _gameModeFrameTelemetryCancellation = null;
            _gameModeFrameTelemetryTask = null;
            CompleteGameModePresetBenchmarkCaptureAttempt();
            RaiseGameModeProperties();
        }
    }

    private void CancelGameModeFrameTelemetry()
    {
        // With no capture running there is no source to cancel. Otherwise this only signals, and
        // the capture's own `finally` does the cleanup.
        if (!IsGameModeFrameTelemetryRunning)
        {
            return;
        }
        _gameModeFrameTelemetryProgress = "Stopping frame telemetry capture…";
        OnPropertyChanged(nameof(GameModeFrameTelemetryCaptureLabel));
        _gameModeFrameTelemetryCancellation?.Cancel();
    }

    /// <summary>Returns the loaded measured report when it belongs to the current session.</summary>
    private GameModeFrameTelemetryCaptureReport? CurrentSessionFrameTelemetryReport()
    {
        // Returns null when the last report has no measured metrics, when there is no current
        // session, or when the session ids differ; the evidence report then omits frame data.
        var report = _lastGameModeFrameTelemetryReport;
        return report is { HasMeasuredFrameMetrics: true }
            && _gameModeProcessSession is { } session
            && report.SessionId == session.SessionId
            ? report
            : null;
    }

    /// <summary>Ends the frame-capture task within a bounded wait before any composite must
    /// be written: acceptance IO has no upper bound of its own, so without a deadline a stuck
    /// capture could strand the composite persistence and the process-exit closure.</summary>
    private async Task AwaitFrameTelemetryClosureAsync(bool cancelFirst)
    {
        // With no capture task there is nothing to wait for.
        var task = _gameModeFrameTelemetryTask;
        if (task is null)
        {
            return;
        }

        if (cancelFirst)
        {
            _gameModeFrameTelemetryCancellation?.Cancel();
        }

        try
        {
            // `WaitAsync` with a timeout throws `TimeoutException` without stopping the task. That
            // leads to one forced cancel and a second 3-second wait, so the whole wait is bounded
            // at about 11 seconds.
            await task.WaitAsync(TimeSpan.FromSeconds(8));
        }
        catch (TimeoutException)
        {
            _gameModeFrameTelemetryCancellation?.Cancel();
            try
            {
                // Any outcome of this second wait, a fault included, is ignored so the caller can
                // go on.
                await task.WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch
            {
                // Stuck cooperative work is abandoned so the supervised session still closes:
                // only the acceptance wait changes, while completed records and settlements
                // remain intact.
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled before or while the exit handler ran: it has no report to reconcile.
        }
    }

    private void HandleGameModeProcessProgress(GameModeProcessSessionProgress update)
    {
        // Validation runs before any state is read, so a malformed update throws to the reporter
        // instead of being displayed.
        ArgumentNullException.ThrowIfNull(update);
        update.Validate();
        // A superseded checkpoint must never become the displayed record.
        if (_gameModePresentedCheckpoints.WasPresented(update)
            || _gameModePresentedCheckpoints.IsSuperseded(update))
        {
            return;
        }

        var previous = _gameModeProcessSession;
        // Updates from a session other than the current one are dropped.
        if (previous is null || update.Session.SessionId != previous.SessionId)
        {
            return;
        }

        // Once recovery or verified closure is authoritative, a late progress
        // callback captured while another session was running must not downgrade it.
        if (previous.State is GameModeProcessSessionState.Failed or GameModeProcessSessionState.Completed or GameModeProcessSessionState.Cancelled
            && update.Session.State != previous.State
            || previous.State == GameModeProcessSessionState.Monitoring
            && update.Session.State == GameModeProcessSessionState.WaitingForProcess)
        {
            // `&&` binds tighter than `||`. An update that would move a Failed, Completed or
            // Cancelled record to any other state is dropped, and so is a step back from
            // Monitoring to WaitingForProcess. For example, previous Completed with update
            // Monitoring is ignored, while Completed with Completed passes.
            return;
        }

        // The previous process id is kept so that a process change alone triggers a checkpoint
        // save.
        var previousProcessId = _gameModeProcessSession?.ProcessId;
        // True when any listed policy field differs from the current record. The CPU-set id
        // collections are compared element by element with `SequenceEqual`; every other field uses
        // `==`.
        var policyStatusChanged = !(_gameModeProcessSession is not null
            && _gameModeProcessSession.CpuPolicyEnabled == update.Session.CpuPolicyEnabled
            && _gameModeProcessSession.TimerPolicyEnabled == update.Session.TimerPolicyEnabled
            && _gameModeProcessSession.TimerReleaseState == update.Session.TimerReleaseState
            && _gameModeProcessSession.TimerReleaseReturnCode == update.Session.TimerReleaseReturnCode
            && _gameModeProcessSession.OriginalProcessPriorityClass
                == update.Session.OriginalProcessPriorityClass
            && _gameModeProcessSession.AppliedProcessPriorityClass
                == update.Session.AppliedProcessPriorityClass
            && _gameModeProcessSession.ProcessPriorityBackup == update.Session.ProcessPriorityBackup
            && _gameModeProcessSession.ProcessPriorityRestored == update.Session.ProcessPriorityRestored
            && _gameModeProcessSession.ProcessPriorityScopeEndReason
                == update.Session.ProcessPriorityScopeEndReason
            && _gameModeProcessSession.CpuSetPolicyEnabled == update.Session.CpuSetPolicyEnabled
            && _gameModeProcessSession.CpuSetPolicyRestored == update.Session.CpuSetPolicyRestored
            && _gameModeProcessSession.CpuSetScopeEndReason == update.Session.CpuSetScopeEndReason
            && _gameModeProcessSession.AppliedCpuSetPolicyMode == update.Session.AppliedCpuSetPolicyMode
            && _gameModeProcessSession.CpuSetPolicyBackup == update.Session.CpuSetPolicyBackup
            && _gameModeProcessSession.AppliedProcessDefaultCpuSetIds.SequenceEqual(update.Session.AppliedProcessDefaultCpuSetIds)
            && _gameModeProcessSession.NetworkPolicyEnabled == update.Session.NetworkPolicyEnabled
            && _gameModeProcessSession.NetworkPolicyRestored == update.Session.NetworkPolicyRestored
            && _gameModeProcessSession.NetworkPolicyChanged == update.Session.NetworkPolicyChanged
            && _gameModeProcessSession.AppliedNetworkPolicyMode == update.Session.AppliedNetworkPolicyMode
            && _gameModeProcessSession.AppliedNetworkQosTarget == update.Session.AppliedNetworkQosTarget
            && _gameModeProcessSession.PowerPolicyEnabled == update.Session.PowerPolicyEnabled
            && _gameModeProcessSession.PowerPolicyRestored == update.Session.PowerPolicyRestored
            && _gameModeProcessSession.PowerPolicyChanged == update.Session.PowerPolicyChanged
            && _gameModeProcessSession.TemporaryPowerSchemeGuid == update.Session.TemporaryPowerSchemeGuid);
        // The update becomes the current record before the save below, so that save's check that
        // its session is still current succeeds.
        _gameModeProcessSession = update.Session;
        _gameModeProcessProgress = update;
        GameModeSetupStatus = update.Message;
        // Here the update is only marked as observed. `MarkPresented` is reserved for updates
        // whose checkpoint was durably written.
        _gameModePresentedCheckpoints.RecordObserved(update);
        if (previous.State != update.Session.State
            || previousProcessId != update.Session.ProcessId
            || policyStatusChanged)
        {
            // Updates that change only the message refresh the display without writing. The
            // returned task is not awaited; the method records its own failures in the status.
            PersistGameModeProcessCheckpointSafeAsync(update.Session, update.Message);
        }

        RaiseGameModeProperties();
    }

    /// <summary>Persists the current live session and recovery journal before an active cleanup step.</summary>
    private ValueTask PersistGameModeDurableCheckpointAsync(GameModeProcessSessionProgress update)
        => PersistGameModeCheckpointAsync(update, recoveryCheckpoint: false);

    /// <summary>Records owner recovery without granting platform-idle authority or a completion fact.</summary>
    private ValueTask PersistGameModeRecoveryCheckpointAsync(GameModeProcessSessionProgress update)
        => PersistGameModeCheckpointAsync(update, recoveryCheckpoint: true);

    /// <summary>
    /// Validates the update, holds both gates, checks that the journal is open and matches the
    /// session, writes the session and then the journal, and only then adopts the update as
    /// current.
    /// </summary>
    private async ValueTask PersistGameModeCheckpointAsync(
        GameModeProcessSessionProgress update,
        bool recoveryCheckpoint)
    {
        ArgumentNullException.ThrowIfNull(update);
        update.Validate();
        await _gameModeProcessSessionSaveGate.WaitAsync();
        try
        {
            await _gameModeRecoveryJournalSaveGate.WaitAsync();
            try
            {
                var journal = _gameModeRecoveryJournal
                    ?? throw new InvalidOperationException("A durable Game Mode policy checkpoint requires an armed recovery journal.");
                // A mismatched or terminal journal throws before anything is written, so a closed
                // journal is never reopened by a late checkpoint.
                if (journal.SessionId != update.Session.SessionId || journal.IsTerminal)
                {
                    throw new InvalidOperationException("The durable Game Mode policy checkpoint does not match the active recovery journal.");
                }

                var updatedJournal = recoveryCheckpoint
                    ? _gameModeRecoveryJournalPlanner.RecordRecoveryCheckpoint(
                        journal,
                        update.Session,
                        DateTimeOffset.UtcNow,
                        update.Message)
                    : _gameModeRecoveryJournalPlanner.RecordProcessSession(
                        journal,
                        update.Session,
                        DateTimeOffset.UtcNow,
                        update.Message);
                // If the journal write fails after the session write succeeds, the session file is
                // updated but the in-memory fields and the presented receipt keep their earlier
                // values.
                await _gameModeProfileStore.SaveProcessSessionAsync(update.Session, CancellationToken.None);
                await _gameModeProfileStore.SaveRecoveryJournalAsync(updatedJournal, CancellationToken.None);
                _gameModeRecoveryJournal = updatedJournal;
                _gameModeProcessSession = update.Session;
                _gameModeProcessProgress = update;
                GameModeSetupStatus = update.Message;
                // A receipt is only granted after both artifacts are written, so a write
                // failure leaves it ungranted.
                _gameModePresentedCheckpoints.MarkPresented(update);
            }
            finally
            {
                _gameModeRecoveryJournalSaveGate.Release();
            }
        }
        finally
        {
            _gameModeProcessSessionSaveGate.Release();
        }

        // Raised only after both gates are released, and skipped when the method throws.
        RaiseGameModeProperties();
    }

    /// <summary>
    /// Exceptions propagate to the caller; `CloseTimerRequestOfEndedProcessAsync` filters the
    /// IO-related ones.
    /// </summary>
    private async Task SaveGameModeProcessSessionAsync(GameModeProcessSession session)
    {
        await _gameModeProcessSessionSaveGate.WaitAsync();
        try
        {
            await _gameModeProfileStore.SaveProcessSessionAsync(session, CancellationToken.None);
        }
        finally
        {
            _gameModeProcessSessionSaveGate.Release();
        }
    }

    private async Task PersistGameModeProcessSessionSafeAsync()
    {
        // This snapshot is compared after the gate wait, so that a newer session adopted in the
        // meantime wins.
        if (_gameModeProcessSession is not { } session)
        {
            return;
        }

        try
        {
            await _gameModeProcessSessionSaveGate.WaitAsync();
            try
            {
                // A newer supervised session must not be overwritten by a delayed close
                // snapshot from the session that created this persistence job.
                if (!object.Equals(_gameModeProcessSession, session))
                {
                    return;
                }

                await _gameModeProfileStore.SaveProcessSessionAsync(session, CancellationToken.None);
            }
            finally
            {
                _gameModeProcessSessionSaveGate.Release();
            }
        }
        catch (Exception error)
        {
            // Only the exception type name is shown in the status.
            GameModeSetupStatus = $"The process-session state could not be saved ({error.GetType().Name}).";
        }
    }

    private async Task SaveGameModeRecoveryJournalAsync(GameModeRecoveryJournal journal)
    {
        await _gameModeRecoveryJournalSaveGate.WaitAsync();
        try
        {
            await _gameModeProfileStore.SaveRecoveryJournalAsync(journal, CancellationToken.None);
            // The field is updated only after the write succeeds, so a failed save keeps the
            // previous journal current.
            _gameModeRecoveryJournal = journal;
        }
        finally
        {
            _gameModeRecoveryJournalSaveGate.Release();
        }
    }
    /// <summary>Saves a live checkpoint of the current session and refreshes its open recovery journal.</summary>
    private async Task PersistGameModeProcessCheckpointSafeAsync(GameModeProcessSession session, string message)
    {
        try
        {
            // Checked before waiting so a stale snapshot does not queue on the gate, and checked
            // again once the gate is held.
            if (!object.Equals(_gameModeProcessSession, session))
            {
                return;
            }

            await _gameModeProcessSessionSaveGate.WaitAsync();
            try
            {
                if (!object.Equals(_gameModeProcessSession, session))
                {
                    return;
                }

                await _gameModeProfileStore.SaveProcessSessionAsync(session, CancellationToken.None);
            }
            finally
            {
                _gameModeProcessSessionSaveGate.Release();
            }

            // The journal remains the crash-recovery authority for non-terminal checkpoints. A
            // matching live checkpoint may refresh its auditable display summary only while that
            // journal is still open. Terminal closure keeps priority and is never rewritten.
            if (!object.Equals(_gameModeProcessSession, session))
            {
                return;
            }

            await _gameModeRecoveryJournalSaveGate.WaitAsync();
            try
            {
                var journal = _gameModeRecoveryJournal;
                // A missing, terminal or foreign journal is left alone, and only the session file
                // is updated.
                if (journal is null || journal.IsTerminal || journal.SessionId != session.SessionId)
                {
                    return;
                }

                var updated = _gameModeRecoveryJournalPlanner.RecordProcessSession(
                    journal,
                    session,
                    DateTimeOffset.UtcNow,
                    message);
                await _gameModeProfileStore.SaveRecoveryJournalAsync(updated, CancellationToken.None);
                _gameModeRecoveryJournal = updated;
            }
            finally
            {
                _gameModeRecoveryJournalSaveGate.Release();
            }
        }
        catch (Exception error)
        {
            // Any failure here leaves the journal open, so recovery is still required.
            GameModeSetupStatus = $"The supervised process checkpoint could not be saved ({error.GetType().Name}). Recovery remains required.";
        }
        finally
        {
            // Runs even on the early returns, so the UI always reflects the latest fields.
            RaiseGameModeProperties();
        }
    }

    /// <summary>
    /// Unlike the checkpoint path, this does not skip a terminal journal. It throws only when the
    /// journal is missing or belongs to another session.
    /// </summary>
    private async Task FinalizeGameModeRecoveryJournalAsync(GameModeProcessSession session, string message)
    {
        await _gameModeRecoveryJournalSaveGate.WaitAsync();
        try
        {
            var journal = _gameModeRecoveryJournal
                ?? throw new InvalidOperationException("The supervised process session does not have an armed recovery journal.");
            if (journal.SessionId != session.SessionId)
            {
                throw new InvalidOperationException("The recovery journal does not match the supervised process session.");
            }

            var updated = _gameModeRecoveryJournalPlanner.RecordProcessSession(
                journal,
                session,
                DateTimeOffset.UtcNow,
                message);
            await _gameModeProfileStore.SaveRecoveryJournalAsync(updated, CancellationToken.None);
            _gameModeRecoveryJournal = updated;
        }
        finally
        {
            _gameModeRecoveryJournalSaveGate.Release();
        }
    }

    /// <summary>
    /// Turns any finalization failure into a status, so that process-exit handling can continue.
    /// </summary>
    private async Task FinalizeGameModeRecoveryJournalSafeAsync(GameModeProcessSession session, string message)
    {
        try
        {
            await FinalizeGameModeRecoveryJournalAsync(session, message);
        }
        catch (Exception error)
        {
            GameModeSetupStatus = $"The process session stopped, but its recovery journal could not be closed ({error.GetType().Name}).";
        }
    }

    /// <summary>Writes the terminal session-outcome record after the recovery journal is verified.</summary>
    private async Task PersistGameModeSessionEvidenceSafeAsync(GameModeProcessSession session)
    {
        try
        {
            // Evidence requires a journal that is terminal with a verified restore; otherwise this
            // returns without writing.
            if (_gameModeRecoveryJournal is not { IsTerminal: true, RestoreVerified: true } journal)
            {
                return;
            }

            // The frame report is included only when `CurrentSessionFrameTelemetryReport` matches
            // it to this session's id; otherwise null is passed.
            var report = _gameModeSessionEvidenceReportFactory.Create(
                session,
                journal,
                DateTimeOffset.UtcNow,
                CurrentSessionFrameTelemetryReport());
            var savedPath = await _gameModeProfileStore.SaveSessionEvidenceReportAsync(report, CancellationToken.None);
            _lastGameModeSessionEvidenceReport = report;
            _lastGameModeSessionEvidencePath = savedPath;
            OnPropertyChanged(nameof(GameModeSessionEvidenceLabel));
            OnPropertyChanged(nameof(GameModePerformanceEvidenceLabel));
            OnPropertyChanged(nameof(GameModeSessionEvidencePathLabel));
        }
        catch (Exception error)
        {
            // Appended to the current status, so the outcome message already shown is kept.
            GameModeSetupStatus += $" Session evidence could not be saved ({error.GetType().Name}).";
        }
    }
}
