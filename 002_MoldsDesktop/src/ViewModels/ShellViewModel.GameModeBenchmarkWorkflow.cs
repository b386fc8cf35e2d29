/*
 * Runs the A/B preset benchmark from the shell view model. A workflow is created from the selected
 * game profile and saved through the profile store after each change. The planner then advances it
 * one scheduled step at a time. Each step is prepared by applying that step's preset and building
 * a session draft, then captured through frame telemetry while an armed flag routes the resulting
 * report into acceptance or rejection. Evaluation runs only after the supervised session holding
 * the last capture ends with a verified, terminal restore; the result is then saved and the active
 * workflow deleted. Status text lives in one message field, and most state changes end by raising
 * the benchmark property notifications so bindings re-read it.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using Molds.Core.Benchmarking;
using Molds.Core.Diagnostics;
using Molds.Core.Display;
using Molds.Core.Gaming;
using Molds.Platform.Windows;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// The setter is private, so only members of this partial class can replace the command
    /// instance.
    /// </summary>
    public ICommand RequestCardActionCommand { get; private set; }

    public ICommand ConfirmGeneralActionCommand { get; private set; }

    public ICommand CancelGeneralActionCommand { get; private set; }

    public ICommand RestoreLatestGeneralTransactionCommand { get; private set; }

    public ICommand RestoreGeneralHistoryTransactionCommand { get; private set; }

    /// <summary>
    /// Preparing builds a new session draft, so this stays false while any monitored run, telemetry
    /// capture, compatibility check, setup work or pending recovery is in progress. It is also
    /// false once a draft for the next step already exists, and when the planner reports no
    /// remaining step.
    /// </summary>
    public bool CanPrepareGameModePresetBenchmarkSession =>
        IsSelectedGameModeIdentityCurrent && IsGameModePresetBenchmarkActive &&
        _gameModePresetBenchmarkWorkflow?.State == GameModePresetBenchmarkWorkflowState.Active &&
        !IsGameModeProcessSessionRunning && !IsGameModeFrameTelemetryRunning && !IsGameModeCompatibilityCheckRunning &&
        !IsGameModeSetupBusy && !HasPendingGameModeRecovery && !HasPreparedGameModePresetBenchmarkDraftForNextStep && GetGameModePresetBenchmarkNextStep() is not null;

    /// <summary>
    /// Capture is allowed only when the live session is monitoring the next step's preset and the
    /// workflow still matches the current bundle definitions. The session's requested bundle intent
    /// must also semantically equal the intent frozen in the workflow for that preset. Single
    /// throws if the workflow holds no intent, or more than one, for that preset id. The armed
    /// check keeps a second capture from starting while one is pending.
    /// </summary>
    public bool CanCaptureGameModePresetBenchmarkSample =>
        IsGameModePresetBenchmarkActive && _gameModePresetBenchmarkWorkflow?.State == GameModePresetBenchmarkWorkflowState.Active &&
        CanCaptureGameModeFrameTelemetry && !_gameModePresetBenchmarkCaptureArmed && GetGameModePresetBenchmarkNextStep() is { } next &&
        _gameModeProcessSession is { State: GameModeProcessSessionState.Monitoring } session && session.PresetId.Equals(next.PresetId, StringComparison.Ordinal) &&
        _gameModePresetBenchmarkWorkflow.MatchesCurrentBundleDefinitions() &&
        session.RequestedBundleIntent is { } boundIntent &&
        boundIntent.SemanticallyEquals(_gameModePresetBenchmarkWorkflow.RequestedVariantIntents.Single(item => item.PresetId == next.PresetId));

    /// <summary>
    /// Unlike preparing, cancelling does not depend on the workflow state or a next step, only on
    /// no session, capture, check or setup work running.
    /// </summary>
    public bool CanCancelGameModePresetBenchmark =>
        IsGameModePresetBenchmarkActive && !IsGameModeProcessSessionRunning && !IsGameModeFrameTelemetryRunning &&
        !IsGameModeCompatibilityCheckRunning && !IsGameModeSetupBusy;

    /// <summary>
    /// Each async handler's task is discarded, so Execute returns before the work finishes. The
    /// predicates are re-evaluated only when RaiseGameModePresetBenchmarkCommandStates or other
    /// CanExecute raises fire.
    /// </summary>
    private void InitializeGameModePresetBenchmarkCommands()
    {
        StartGameModePresetBenchmarkCommand = new RelayCommand(
            _ => _ = StartGameModePresetBenchmarkAsync(),
            _ => CanStartGameModePresetBenchmark);
        PrepareGameModePresetBenchmarkSessionCommand = new RelayCommand(
            _ => _ = PrepareNextGameModePresetBenchmarkSessionAsync(),
            _ => CanPrepareGameModePresetBenchmarkSession);
        CaptureGameModePresetBenchmarkSampleCommand = new RelayCommand(
            _ => StartGameModePresetBenchmarkCapture(),
            _ => CanCaptureGameModePresetBenchmarkSample);
        CancelGameModePresetBenchmarkCommand = new RelayCommand(
            _ => _ = CancelGameModePresetBenchmarkAsync(),
            _ => CanCancelGameModePresetBenchmark);
        UseGameModeRecommendedPresetCommand = new RelayCommand(
            _ => UseGameModeRecommendedPreset(),
            _ => CanUseGameModeRecommendedPreset);
    }

    /// <summary>
    /// Restores the saved workflow and latest result at startup, discarding workflows that are
    /// already terminal or whose game identity no longer matches a loaded profile.
    /// </summary>
    private async Task LoadGameModePresetBenchmarkStateAsync()
    {
        var workflow = await _gameModeProfileStore.LoadActivePresetBenchmarkWorkflowAsync(CancellationToken.None);
        var latestResult = await _gameModeProfileStore.LoadLatestPresetBenchmarkResultAsync(CancellationToken.None);
        // Completed or cancelled workflows are deleted here, so only an unfinished workflow is
        // ever resumed.
        if (workflow?.State is GameModePresetBenchmarkWorkflowState.Completed or GameModePresetBenchmarkWorkflowState.Cancelled)
        {
            await _gameModeProfileStore.DeleteActivePresetBenchmarkWorkflowAsync(CancellationToken.None);
            workflow = null;
        }

        if (workflow is not null)
        {
            var profile = GameModeProfiles.FirstOrDefault(item => item.ProfileId == workflow.ProfileId);
            // Identity requires the same profile id, the same executable after full-path
            // normalisation (compared case-insensitively), and the same SHA-256 hash. For example,
            // "C:\Games\..\Games\x.exe" and "C:\Games\x.exe" normalise to the same path.
            if (profile is null ||
                !Path.GetFullPath(profile.ExecutablePath).Equals(Path.GetFullPath(workflow.ExecutablePath), StringComparison.OrdinalIgnoreCase) ||
                !profile.ExecutableSha256.Equals(workflow.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            {
                await _gameModeProfileStore.DeleteActivePresetBenchmarkWorkflowAsync(CancellationToken.None);
                workflow = null;
                _gameModePresetBenchmarkMessage = "A saved A/B benchmark was discarded because its exact game profile identity is no longer available.";
            }
            else if (SelectedGameProfile?.ProfileId != profile.ProfileId &&
                     _gameModeProcessSession is null &&
                     _gameModeSessionDraft is null)
            {
                SelectedGameProfile = profile;
            }
        }

        _gameModePresetBenchmarkWorkflow = workflow;
        _lastGameModePresetBenchmarkResult = latestResult;
        // The store load returns no result path, so the path label stays empty until a result is
        // saved in this run.
        _lastGameModePresetBenchmarkResultPath = null;
        if (workflow is not null)
        {
            var nextStep = _gameModePresetBenchmarkPlanner.GetNextStep(workflow);
            // Chooses among three resume messages. A bundle mismatch wins over everything else;
            // otherwise the text reports no remaining steps (awaiting evaluation) or the next
            // step's label.
            _gameModePresetBenchmarkMessage = !workflow.MatchesCurrentBundleDefinitions()
                ? "Saved benchmark evidence is legacy for its policy bundle. Existing captures are preserved; cancel this workflow and start a new bound benchmark before preparing another run."
                : nextStep is null
                    ? "Saved benchmark captures are complete. Finish/restore the terminal supervised session to evaluate them."
                    : $"Saved smart A/B benchmark resumed. {nextStep.Label} is next.";
        }

        RaiseGameModePresetBenchmarkProperties();
    }

    /// <summary>
    /// Creates and persists a new workflow for the selected profile, then immediately prepares its
    /// first step.
    /// </summary>
    private async Task StartGameModePresetBenchmarkAsync()
    {
        if (!CanStartGameModePresetBenchmark || SelectedGameProfile is not { } profile)
        {
            return;
        }

        // The collector status is refreshed before anything is created, so a missing PresentMon
        // collector stops the start without saving a workflow.
        _gameModeFrameTelemetryCollectorStatus = _gameModeFrameTelemetryCollector.GetStatus();
        OnPropertyChanged(nameof(GameModeFrameTelemetryCollectorLabel));
        if (!_gameModeFrameTelemetryCollectorStatus.IsAvailable)
        {
            _gameModePresetBenchmarkMessage = "PresentMon is not ready. Install/configure the external collector before starting the smart A/B benchmark.";
            RaiseGameModePresetBenchmarkProperties();
            return;
        }

        try
        {
            var workflow = _gameModeBenchmarkProvider.CreateWorkflow(profile, DateTimeOffset.UtcNow);
            // The workflow is saved before it is assigned in memory, so a save failure leaves no
            // active workflow in either place.
            await _gameModeProfileStore.SaveActivePresetBenchmarkWorkflowAsync(workflow, CancellationToken.None);
            _gameModePresetBenchmarkWorkflow = workflow;
            _gameModePresetBenchmarkMessage = "Smart A/B benchmark started. MOLDS stored a mirrored measured order before capture. Repeatable regressions may stop conservatively at 3/3 or 4/4; recommending Full Performance always requires the complete 5/5 set.";
            RaiseGameModePresetBenchmarkProperties();
            // Prepare re-checks its own gate, which now sees the Active workflow just assigned.
            await PrepareNextGameModePresetBenchmarkSessionAsync();
        }
        catch (Exception exception)
        {
            _gameModePresetBenchmarkMessage = $"A/B benchmark could not start: {exception.Message}";
            RaiseGameModePresetBenchmarkProperties();
        }
    }

    /// <summary>
    /// Applies the next step's preset, builds a session draft and verifies the draft carries
    /// exactly the intent frozen for that step.
    /// </summary>
    private async Task PrepareNextGameModePresetBenchmarkSessionAsync()
    {
        if (!CanPrepareGameModePresetBenchmarkSession || SelectedGameProfile is not { } profile ||
            _gameModePresetBenchmarkWorkflow is not { } workflow)
        {
            return;
        }

        var nextStep = _gameModePresetBenchmarkPlanner.GetNextStep(workflow);
        if (nextStep is null)
        {
            return;
        }

        // The workflow is bound to the profile it started with; preparing under another profile
        // would mix evidence across games.
        if (profile.ProfileId != workflow.ProfileId)
        {
            _gameModePresetBenchmarkMessage = "Select the exact profile used to start this benchmark before preparing the next variant.";
            RaiseGameModePresetBenchmarkProperties();
            return;
        }

        try
        {
            // Throwing here routes the bundle mismatch through the same catch and message as any
            // other preparation failure.
            if (!workflow.MatchesCurrentBundleDefinitions())
            {
                throw new InvalidOperationException("The saved benchmark does not match the current reviewed policy bundle. Existing evidence is preserved; start a new benchmark.");
            }
            ApplyBenchmarkPresetWithoutPersisting(nextStep.PresetId);
            // PrepareGameModeSessionAsync produces the draft read below; if it leaves no draft,
            // the null intent fails the check that follows.
            await PrepareGameModeSessionAsync();
            var preparedIntent = _gameModeSessionDraft?.RequestedBundleIntent;
            // Comparing against the frozen intent catches a preset whose current definition no
            // longer produces the variant the workflow was started with.
            if (preparedIntent is null || !preparedIntent.SemanticallyEquals(workflow.RequestedVariantIntents.Single(item => item.PresetId == nextStep.PresetId)))
            {
                throw new InvalidOperationException("The prepared session does not match the frozen benchmark variant.");
            }
            _gameModePresetBenchmarkMessage = $"{nextStep.Label} is prepared. Start the monitored run below, launch the game normally, reproduce the same scene/settings, then capture the scheduled sample.";
            RaiseGameModePresetBenchmarkProperties();
        }
        catch (Exception exception)
        {
            _gameModePresetBenchmarkMessage = $"The next benchmark session could not be prepared: {exception.Message}";
            RaiseGameModePresetBenchmarkProperties();
        }
    }

    /// <summary>
    /// Writes the preset backing field directly instead of the SelectedGameModePreset setter used
    /// by UseGameModeRecommendedPreset, then raises the dependent notifications by hand. First
    /// throws if no option carries the preset id.
    /// </summary>
    private void ApplyBenchmarkPresetWithoutPersisting(string presetId)
    {
        _selectedGameModePreset = GameModePresetOptions.First(item => item.Value.Equals(presetId, StringComparison.Ordinal));
        ApplyPresetDefinition(presetId);
        OnPropertyChanged(nameof(SelectedGameModePreset));
        OnPropertyChanged(nameof(GameModeSelectedPresetDescription));
        OnPropertyChanged(nameof(GameModePresetLabel));
        RaiseGameModeProperties();
    }

    /// <summary>
    /// Arms the capture flags and starts frame telemetry; the report later reaches
    /// AcceptGameModePresetBenchmarkCaptureIfArmedAsync.
    /// </summary>
    private void StartGameModePresetBenchmarkCapture()
    {
        if (!CanCaptureGameModePresetBenchmarkSample)
        {
            return;
        }

        // The flags are reset before telemetry starts, so callbacks from this attempt never see
        // the outcome of a previous one.
        _gameModePresetBenchmarkCaptureArmed = true;
        _gameModePresetBenchmarkCaptureAccepted = false;
        _gameModePresetBenchmarkCaptureFailureExplained = false;
        var nextStep = GetGameModePresetBenchmarkNextStep();
        _gameModePresetBenchmarkMessage = nextStep is null
            ? "Starting scheduled frame capture…"
            : $"Capturing {nextStep.Label} after a 3-second return-to-game countdown. Keep the game foreground and the workload as repeatable as possible.";
        RaiseGameModePresetBenchmarkProperties();
        StartGameModeFrameTelemetryCapture();
        // If capture neither runs nor left a task, the flag is cleared again, because
        // CanCaptureGameModePresetBenchmarkSample stays false while armed.
        if (!IsGameModeFrameTelemetryRunning && _gameModeFrameTelemetryTask is null)
        {
            _gameModePresetBenchmarkCaptureArmed = false;
            _gameModePresetBenchmarkMessage = "The scheduled benchmark capture did not start. Verify the live Game Mode session and PresentMon collector.";
            RaiseGameModePresetBenchmarkProperties();
        }
    }

    /// <summary>
    /// Records a telemetry report into the workflow, but only while a benchmark capture is armed.
    /// </summary>
    private async Task AcceptGameModePresetBenchmarkCaptureIfArmedAsync(GameModeFrameTelemetryCaptureReport report)
    {
        if (!_gameModePresetBenchmarkCaptureArmed || _gameModePresetBenchmarkWorkflow is not { } workflow)
        {
            return;
        }

        // Reports without measured frame metrics are never appended as samples, so the schedule
        // does not advance.
        if (!report.HasMeasuredFrameMetrics)
        {
            // Only workflows with schema version 4 or later store rejected attempts; older ones
            // just get the message below.
            if (report.RequiresRepeat && workflow.SchemaVersion >= 4)
            {
                try
                {
                    var rejectedUpdatedWorkflow = _gameModePresetBenchmarkPlanner.RecordRejectedCaptureAttempt(workflow, report, DateTimeOffset.UtcNow);
                    await _gameModeProfileStore.SaveActivePresetBenchmarkWorkflowAsync(rejectedUpdatedWorkflow, CancellationToken.None);
                    _gameModePresetBenchmarkWorkflow = rejectedUpdatedWorkflow;
                }
                catch (Exception exception)
                {
                    _gameModePresetBenchmarkMessage = $"The rejected frame sample was saved as telemetry but its provider evidence could not be attached: {exception.Message}";
                    // Setting this flag keeps CompleteGameModePresetBenchmarkCaptureAttempt from
                    // replacing the specific reason with its generic text.
                    _gameModePresetBenchmarkCaptureFailureExplained = true;
                    return;
                }
            }
            _gameModePresetBenchmarkCaptureFailureExplained = true;
            _gameModePresetBenchmarkMessage = $"The scheduled capture was not accepted: {report.Message}";
            return;
        }

        try
        {
            // The step is read before AppendCapture, so its label names the step this report fills
            // rather than the one after it.
            var acceptedStep = _gameModePresetBenchmarkPlanner.GetNextStep(workflow)
                ?? throw new InvalidOperationException("The benchmark schedule has no remaining step.");
            var updatedWorkflow = _gameModePresetBenchmarkPlanner.AppendCapture(
                workflow,
                report,
                DateTimeOffset.UtcNow);
            await _gameModeProfileStore.SaveActivePresetBenchmarkWorkflowAsync(updatedWorkflow, CancellationToken.None);
            _gameModePresetBenchmarkWorkflow = updatedWorkflow;
            _gameModePresetBenchmarkCaptureAccepted = true;
            // Readiness supplies the adaptive reason text; HasMinimumData decides below whether
            // that reason is shown before the workflow is ready.
            var readiness = _gameModePresetBenchmarkPlanner.AssessAdaptiveReadiness(updatedWorkflow);
            if (updatedWorkflow.State == GameModePresetBenchmarkWorkflowState.ReadyToEvaluate)
            {
                _gameModePresetBenchmarkMessage = $"{acceptedStep.Label} accepted. {readiness.Reason} End the current supervised session normally (or stop monitoring safely) so restore can be verified before MOLDS publishes the result.";
            }
            else
            {
                var nextAfterAcceptance = _gameModePresetBenchmarkPlanner.GetNextStep(updatedWorkflow)!;
                var currentSession = _gameModeProcessSession;
                // No preset swap is needed when the live monitoring session already runs the next
                // step's preset. For example, if the accepted step and the next step both use the
                // same preset, the user can capture again without ending the session.
                var canCaptureNextWithoutSwap = currentSession is { State: GameModeProcessSessionState.Monitoring } &&
                                                 currentSession.PresetId.Equals(nextAfterAcceptance.PresetId, StringComparison.Ordinal);
                var adaptivePrefix = readiness.HasMinimumData ? $"{readiness.Reason} " : string.Empty;
                _gameModePresetBenchmarkMessage = canCaptureNextWithoutSwap
                    ? $"{acceptedStep.Label} accepted. {adaptivePrefix}{nextAfterAcceptance.Label} is next and uses the same preset, so you may capture again in this session."
                    : $"{acceptedStep.Label} accepted. {adaptivePrefix}{nextAfterAcceptance.Label} is next. End the current game session normally to verify restore, then prepare the requested preset.";
            }
        }
        catch (Exception exception)
        {
            _gameModePresetBenchmarkMessage = $"The frame sample was saved as telemetry but was not accepted into the A/B benchmark: {exception.Message}";
        }
        finally
        {
            RaiseGameModePresetBenchmarkProperties();
        }
    }

    /// <summary>
    /// Keeps a capture failure's own reason as the benchmark message, ignoring calls when nothing
    /// is armed or the message is blank.
    /// </summary>
    private void PreserveGameModePresetBenchmarkCaptureFailure(string message)
    {
        if (!_gameModePresetBenchmarkCaptureArmed || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        _gameModePresetBenchmarkCaptureFailureExplained = true;
        _gameModePresetBenchmarkMessage = $"The scheduled capture was not accepted: {message}";
        RaiseGameModePresetBenchmarkProperties();
    }

    /// <summary>
    /// Ends an armed capture attempt and clears all three flags so the next capture can arm.
    /// </summary>
    private void CompleteGameModePresetBenchmarkCaptureAttempt()
    {
        if (!_gameModePresetBenchmarkCaptureArmed)
        {
            return;
        }

        // The generic retry message appears only when the attempt was not accepted, the benchmark
        // is still active, and no specific reason was recorded.
        if (!_gameModePresetBenchmarkCaptureAccepted && IsGameModePresetBenchmarkActive && !_gameModePresetBenchmarkCaptureFailureExplained)
        {
            _gameModePresetBenchmarkMessage = "The scheduled benchmark step was not accepted. Retry the same expected step; the trusted sequence has not advanced.";
        }
        _gameModePresetBenchmarkCaptureArmed = false;
        _gameModePresetBenchmarkCaptureAccepted = false;
        _gameModePresetBenchmarkCaptureFailureExplained = false;
        RaiseGameModePresetBenchmarkProperties();
    }

    /// <summary>
    /// Evaluates the workflow once every sample is present and the session that produced the final
    /// capture has closed with a verified restore.
    /// </summary>
    private async Task FinalizeGameModePresetBenchmarkIfReadyAsync(GameModeProcessSession terminalSession)
    {
        if (_gameModePresetBenchmarkWorkflow is not { State: GameModePresetBenchmarkWorkflowState.ReadyToEvaluate } workflow)
        {
            return;
        }

        // Earlier sessions may also end while the workflow is ready; only the session that holds
        // the last capture may trigger evaluation.
        var lastCapture = workflow.Captures.LastOrDefault();
        if (lastCapture?.SessionId != terminalSession.SessionId)
        {
            _gameModePresetBenchmarkMessage = "All samples are present, but MOLDS is waiting for the supervised session containing the final capture to close with verified restore.";
            RaiseGameModePresetBenchmarkProperties();
            return;
        }

        // A failed session, or a recovery journal that is not both restore-verified and terminal,
        // blocks evaluation while leaving the workflow in place.
        if (terminalSession.State == GameModeProcessSessionState.Failed ||
            _gameModeRecoveryJournal is not { RestoreVerified: true, IsTerminal: true })
        {
            _gameModePresetBenchmarkMessage = "The final benchmark sample exists, but the supervised session did not finish with verified restore. Resolve recovery before evaluating the A/B result.";
            RaiseGameModePresetBenchmarkProperties();
            return;
        }

        try
        {
            var (updatedWorkflow, result) = _gameModePresetBenchmarkPlanner.Evaluate(workflow, DateTimeOffset.UtcNow);
            // The evaluated workflow is saved, then the result, and only then is the active
            // workflow deleted. In-memory state is cleared only after all three store calls
            // succeed.
            await _gameModeProfileStore.SaveActivePresetBenchmarkWorkflowAsync(updatedWorkflow, CancellationToken.None);
            var path = await _gameModeProfileStore.SavePresetBenchmarkResultAsync(result, CancellationToken.None);
            await _gameModeProfileStore.DeleteActivePresetBenchmarkWorkflowAsync(CancellationToken.None);
            _gameModePresetBenchmarkWorkflow = null;
            _lastGameModePresetBenchmarkResult = result;
            _lastGameModePresetBenchmarkResultPath = path;
            _gameModePresetBenchmarkMessage = $"Smart A/B benchmark completed after verified restore. {result.RecommendationLabel}. {result.AdaptiveDecisionReason} The result is evidence for this exact game/profile only.";
        }
        catch (Exception exception)
        {
            _gameModePresetBenchmarkMessage = $"A/B benchmark evaluation could not be finalized: {exception.Message}";
        }
        finally
        {
            RaiseGameModePresetBenchmarkProperties();
            RaiseGameModeProperties();
        }
    }

    /// <summary>
    /// Marks the workflow cancelled, persists that state and removes it; any running Game Mode
    /// session is left untouched.
    /// </summary>
    private async Task CancelGameModePresetBenchmarkAsync()
    {
        if (!CanCancelGameModePresetBenchmark || _gameModePresetBenchmarkWorkflow is not { } workflow)
        {
            return;
        }

        try
        {
            var cancelled = _gameModePresetBenchmarkPlanner.Cancel(
                workflow,
                DateTimeOffset.UtcNow,
                "Cancelled by the user. Game Mode monitoring, if active, remains a separate supervised session.");
            // Saving the cancelled state before deleting means that, if the delete fails,
            // LoadGameModePresetBenchmarkStateAsync still discards the stored workflow as terminal
            // on the next load.
            await _gameModeProfileStore.SaveActivePresetBenchmarkWorkflowAsync(cancelled, CancellationToken.None);
            await _gameModeProfileStore.DeleteActivePresetBenchmarkWorkflowAsync(CancellationToken.None);
            _gameModePresetBenchmarkWorkflow = null;
            _gameModePresetBenchmarkMessage = "Smart A/B benchmark cancelled. Existing frame telemetry files were not deleted, and any active Game Mode session must still be completed or cancelled separately.";
        }
        catch (Exception exception)
        {
            _gameModePresetBenchmarkMessage = $"The smart benchmark could not be cancelled cleanly: {exception.Message}";
        }
        finally
        {
            RaiseGameModePresetBenchmarkProperties();
            RaiseGameModeProperties();
        }
    }

    /// <summary>
    /// Any recommendation other than UseFullPerformanceCandidate, including having no result at
    /// all, maps to the baseline preset id.
    /// </summary>
    private string GetRecommendedPresetId()
    {
        return _lastGameModePresetBenchmarkResult?.Recommendation == GameModePresetBenchmarkRecommendation.UseFullPerformanceCandidate ? "full-performance-candidate" : "supervised-baseline";
    }

    /// <summary>
    /// Selects the recommended preset through the normal property setter, but only when the last
    /// result still applies to the selected profile.
    /// </summary>
    private void UseGameModeRecommendedPreset()
    {
        if (!CanUseGameModeRecommendedPreset)
        {
            return;
        }

        var result = _lastGameModePresetBenchmarkResult;
        if (result is null || SelectedGameProfile is not { } profile || !result.CanUseCurrentRecommendation(profile))
        {
            return;
        }

        var recommendedPresetId = GetRecommendedPresetId();
        // First throws if the preset options lack the recommended id.
        var option = GameModePresetOptions.First(item => item.Value.Equals(recommendedPresetId, StringComparison.Ordinal));
        SelectedGameModePreset = option;
        _gameModePresetBenchmarkMessage = $"{option.Label} selected from the matching locally measured policy bundle. Prepare a session to recheck actual applicability before use.";
        RaiseGameModePresetBenchmarkProperties();
    }

    /// <summary>
    /// Returns null whenever the workflow is absent or not Active, for example once it is
    /// ReadyToEvaluate.
    /// </summary>
    private GameModePresetBenchmarkStep? GetGameModePresetBenchmarkNextStep()
    {
        return _gameModePresetBenchmarkWorkflow is { State: GameModePresetBenchmarkWorkflowState.Active } workflow
            ? _gameModePresetBenchmarkPlanner.GetNextStep(workflow)
            : null;
    }

    /// <summary>
    /// Raises every benchmark-dependent binding, including the profile and CPU-policy selection
    /// gates and the OBS review command's CanExecute. The benchmark commands' own CanExecute events
    /// are raised separately by RaiseGameModePresetBenchmarkCommandStates.
    /// </summary>
    private void RaiseGameModePresetBenchmarkProperties()
    {
        OnPropertyChanged(nameof(IsGameModePresetBenchmarkActive));
        if (OpenObsConfigurationReviewCommand as RelayCommand is { } openObsReviewCommand)
        {
            openObsReviewCommand.RaiseCanExecuteChanged();
        }
        OnPropertyChanged(nameof(IsGameModeBenchmarkAwaitingRun));
        OnPropertyChanged(nameof(HasCompletedGameModePresetBenchmark));
        OnPropertyChanged(nameof(GameModePresetBenchmarkStatusLabel));
        OnPropertyChanged(nameof(GameModePresetBenchmarkCompletedCaptureCount));
        OnPropertyChanged(nameof(GameModePresetBenchmarkTotalCaptureCount));
        OnPropertyChanged(nameof(GameModePresetBenchmarkProgressLabel));
        OnPropertyChanged(nameof(GameModePresetBenchmarkNextStepLabel));
        OnPropertyChanged(nameof(GameModePresetBenchmarkRecommendationLabel));
        OnPropertyChanged(nameof(HasApplicableGameModePresetBenchmarkRecommendation));
        OnPropertyChanged(nameof(GameModePresetBenchmarkRecommendedPresetLabel));
        OnPropertyChanged(nameof(CanUseGameModeRecommendedPreset));
        OnPropertyChanged(nameof(GameModePresetBenchmarkMetricsLabel));
        OnPropertyChanged(nameof(GameModePresetBenchmarkResultPathLabel));
        OnPropertyChanged(nameof(GameModeBenchmarkProviderLabel));
        OnPropertyChanged(nameof(GameModeBenchmarkProviderAvailabilityLabel));
        OnPropertyChanged(nameof(GameModePresetBenchmarkMethodLabel));
        OnPropertyChanged(nameof(GameModePresetBenchmarkPrimaryButtonLabel));
        OnPropertyChanged(nameof(GameModePresetBenchmarkMonitorButtonLabel));
        OnPropertyChanged(nameof(GameModePresetBenchmarkPrepareButtonLabel));
        OnPropertyChanged(nameof(GameModePresetBenchmarkCaptureButtonLabel));
        OnPropertyChanged(nameof(CanStartGameModePresetBenchmark));
        OnPropertyChanged(nameof(CanPrepareGameModePresetBenchmarkSession));
        OnPropertyChanged(nameof(CanCaptureGameModePresetBenchmarkSample));
        OnPropertyChanged(nameof(CanCancelGameModePresetBenchmark));
        OnPropertyChanged(nameof(CanSelectGameModeProfile));
        OnPropertyChanged(nameof(CanSelectGameModeCpuPolicy));
    }

    private void RaiseGameModePresetBenchmarkCommandStates()
    {
        if (StartGameModePresetBenchmarkCommand as RelayCommand is { } startCommand)
        {
            startCommand.RaiseCanExecuteChanged();
        }

        if (PrepareGameModePresetBenchmarkSessionCommand as RelayCommand is { } prepareCommand)
        {
            prepareCommand.RaiseCanExecuteChanged();
        }

        if (CaptureGameModePresetBenchmarkSampleCommand as RelayCommand is { } captureCommand)
        {
            captureCommand.RaiseCanExecuteChanged();
        }

        if (CancelGameModePresetBenchmarkCommand as RelayCommand is { } cancelCommand)
        {
            cancelCommand.RaiseCanExecuteChanged();
        }

        if (UseGameModeRecommendedPresetCommand as RelayCommand is { } useRecommendedCommand)
        {
            useRecommendedCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Pairs each capture with the schedule entry at the same index and counts those whose preset
    /// and warm-up flag both match. The schedule must have at least as many entries as there are
    /// captures. For example, with three captures against a schedule starting baseline-warmup,
    /// baseline, full, a baseline non-warmup query counts 1.
    /// </summary>
    private static int CountAccepted(
        GameModePresetBenchmarkWorkflow workflow,
        IReadOnlyList<GameModePresetBenchmarkStep> schedule,
        string presetId,
        bool isWarmup)
    {
        return workflow.Captures
            .Select((_, index) => schedule[index])
            .Count(step => step.IsWarmup == isWarmup && step.PresetId.Equals(presetId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns null when the evaluation has no metric with that exact id.
    /// </summary>
    private static BenchmarkMetricComparison? FindMetric(GameModePresetBenchmarkResult result, string metricId)
    {
        return result.Evaluation.Metrics.FirstOrDefault(metric => metric.MetricId.Equals(metricId, StringComparison.Ordinal));
    }

    /// <summary>
    /// A missing metric or a missing improvement both yield "not evaluated". Otherwise 3.456
    /// renders as "+3.46%", -1.2 as "-1.20%" and 0 as "0.00%", each followed by the outcome.
    /// </summary>
    private static string FormatImprovement(BenchmarkMetricComparison? metric)
    {
        return metric?.ImprovementPercent is { } value
            ? $"{value:+0.00;-0.00;0.00}% {metric.Outcome}"
            : "not evaluated";
    }

    /// <summary>
    /// Any id other than the baseline id, including an unknown one, is labelled Full Performance.
    /// </summary>
    private static string ShortPresetName(string presetId)
    {
        return presetId.Equals("supervised-baseline", StringComparison.Ordinal)
            ? "Baseline"
            : "Full Performance";
    }

}
