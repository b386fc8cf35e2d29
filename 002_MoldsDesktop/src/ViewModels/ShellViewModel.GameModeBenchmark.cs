/*
 * Presents a two-variant preset A/B benchmark, "supervised-baseline" against
 * "full-performance-candidate", driven by a stored workflow and a planner. Progress labels rebuild
 * the capture schedule from the workflow's stored parameters and ask the planner for the next
 * step. Recommendation labels read the last completed result only while it applies to the selected
 * profile. Button labels and start and apply gates combine workflow state, the prepared session
 * draft and the compatibility confirmation. All of it derives from the workflow, the last result
 * and the draft, so callers must re-raise these properties after changing any of them.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Molds.Core.Gaming;
using Molds.Core.Benchmarking;
using Molds.Application.Gaming;
using Molds.Platform.Windows.Gaming;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    public ICommand StartGameModePresetBenchmarkCommand { get; private set; } = null!;
    public ICommand PrepareGameModePresetBenchmarkSessionCommand { get; private set; } = null!;
    public ICommand CaptureGameModePresetBenchmarkSampleCommand { get; private set; } = null!;
    public ICommand CancelGameModePresetBenchmarkCommand { get; private set; } = null!;
    public ICommand UseGameModeRecommendedPresetCommand { get; private set; } = null!;

    /// <summary>
    /// ReadyToEvaluate still counts as active, so a finished capture sequence keeps blocking a new
    /// start until the workflow leaves that state. A null workflow is inactive.
    /// </summary>
    public bool IsGameModePresetBenchmarkActive =>
        _gameModePresetBenchmarkWorkflow?.State is GameModePresetBenchmarkWorkflowState.Active or GameModePresetBenchmarkWorkflowState.ReadyToEvaluate;

    public bool HasCompletedGameModePresetBenchmark => _lastGameModePresetBenchmarkResult is not null;

    /// <summary>
    /// A draft counts as prepared only while the workflow is Active (not ReadyToEvaluate) and the
    /// planner has a next step. The Ready draft must also match the workflow's profile and that
    /// step's preset id (ordinal), the bundle definitions must still be current, and the draft's
    /// intent must be semantically equal to the requested one. Single requires exactly one
    /// requested intent per preset id.
    /// </summary>
    private bool HasPreparedGameModePresetBenchmarkDraftForNextStep =>
        IsGameModePresetBenchmarkActive
        && _gameModePresetBenchmarkWorkflow is not null
        && _gameModePresetBenchmarkWorkflow.State == GameModePresetBenchmarkWorkflowState.Active
        && _gameModePresetBenchmarkPlanner.GetNextStep(_gameModePresetBenchmarkWorkflow) is { } step
        && _gameModeSessionDraft is { State: GameModeSessionDraftState.Ready } draft
        && draft.ProfileId == _gameModePresetBenchmarkWorkflow.ProfileId
        && draft.PresetId.Equals(step.PresetId, StringComparison.Ordinal)
        && _gameModePresetBenchmarkWorkflow.MatchesCurrentBundleDefinitions()
        && draft.RequestedBundleIntent is { } draftIntent
        && draftIntent.SemanticallyEquals(_gameModePresetBenchmarkWorkflow.RequestedVariantIntents
            .Single(item => item.PresetId == step.PresetId));

    public bool IsGameModeBenchmarkAwaitingRun =>
        IsGameModePresetBenchmarkActive
        && !IsGameModeProcessSessionRunning
        && !HasPendingGameModeRecovery;

    /// <summary>
    /// With no benchmark active, a selected game without confirmed compatibility shows the
    /// pre-flight prompt instead of the stored message.
    /// </summary>
    public string GameModePresetBenchmarkStatusLabel =>
        !IsGameModePresetBenchmarkActive
        && SelectedGameProfile is not null
        && !IsGameModeBenchmarkCompatibilityConfirmed
            ? "Run the read-only compatibility pre-flight before starting a new A/B benchmark for this executable identity."
            : _gameModePresetBenchmarkMessage;

    public int GameModePresetBenchmarkCompletedCaptureCount =>
        _gameModePresetBenchmarkWorkflow?.Captures.Count ?? 0;

    public int GameModePresetBenchmarkTotalCaptureCount
    {
        get
        {
            var workflow = _gameModePresetBenchmarkWorkflow;
            // With no workflow the minimum of 8 is shown, and schema-1 workflows use a fixed 14.
            if (workflow is null)
                return 8;
            if (workflow.SchemaVersion == 1)
                return 14;
            if (workflow.State == GameModePresetBenchmarkWorkflowState.ReadyToEvaluate)
                return workflow.Captures.Count;

            // The total grows in stages. For example, with 1 warm-up, a minimum of 3 and 5
            // measured runs per variant, minimumTotal is 8 and fullTotal is 12. Below 8 captures
            // it shows 8, at 8 or 9 it shows 10 (one confirmation pair), and from 10 on it shows
            // 12.
            var minimumTotal = workflow.WarmupRunsPerVariant * 2
                               + workflow.MinimumMeasuredRunsPerVariant * 2;
            var fullTotal = workflow.WarmupRunsPerVariant * 2
                            + workflow.MeasuredRunsPerVariant * 2;
            if (workflow.Captures.Count < minimumTotal)
                return minimumTotal;
            var minimumConfirmationCount = minimumTotal + 2;
            return workflow.Captures.Count < minimumConfirmationCount
                ? minimumConfirmationCount
                : fullTotal;
        }
    }

    /// <summary>
    /// This is a fixed value and does not vary with the workflow.
    /// </summary>
    public int GameModePresetBenchmarkMinimumCaptureCount => 8;

    public string GameModePresetBenchmarkProgressLabel
    {
        get
        {
            if (_gameModePresetBenchmarkWorkflow is null)
            {
                return _lastGameModePresetBenchmarkResult is null
                    ? "0 captures · smart benchmark not active"
                    : "Last smart benchmark completed · start a new run only when the workload can be repeated.";
            }

            var workflow = _gameModePresetBenchmarkWorkflow;
            // The schedule is recreated from the workflow's stored parameters and measured order.
            // Accepted captures are then counted per variant and split into warm-up and measured
            // runs.
            var schedule = GameModePresetBenchmarkSchedule.Create(
                workflow.WarmupRunsPerVariant, workflow.MeasuredRunsPerVariant,
                workflow.MinimumMeasuredRunsPerVariant, workflow.MeasuredOrder);
            var captureCount = workflow.Captures.Count;
            var baselineMeasured = CountAccepted(workflow, schedule, "supervised-baseline", isWarmup: false);
            var candidateMeasured = CountAccepted(workflow, schedule, "full-performance-candidate", isWarmup: false);
            var baselineWarmups = CountAccepted(workflow, schedule, "supervised-baseline", isWarmup: true);
            var candidateWarmups = CountAccepted(workflow, schedule, "full-performance-candidate", isWarmup: true);
            var measuredCount = baselineMeasured + candidateMeasured;
            var warmupCount = baselineWarmups + candidateWarmups;
            var minimumMeasuredCount = workflow.MinimumMeasuredRunsPerVariant * 2;
            var measuredCapacity = workflow.MeasuredRunsPerVariant * 2;
            // Rejected attempts are shown only for schema 4 or later, with a singular or plural
            // suffix.
            var rejectedText = workflow.SchemaVersion >= 4
                && workflow.RejectedCaptureAttempts.Count > 0
                    ? $" · {workflow.RejectedCaptureAttempts.Count} rejected attempt{(workflow.RejectedCaptureAttempts.Count == 1 ? string.Empty : "s")}"
                    : string.Empty;

            // The label switches only when measured runs exceed the minimum. With a minimum of 3
            // per variant, 6 measured still reads "6/6 minimum measured runs" and 7 switches to
            // "7/10 measured/confirmation runs" for a capacity of 5 per variant.
            return measuredCount > minimumMeasuredCount
                ? $"{captureCount} captures · minimum complete · {measuredCount}/{measuredCapacity} measured/confirmation runs{rejectedText}"
                : $"{captureCount} captures · {warmupCount}/{workflow.WarmupRunsPerVariant * 2} warm-ups · {measuredCount}/{minimumMeasuredCount} minimum measured runs{rejectedText}";
        }
    }

    public string GameModePresetBenchmarkNextStepLabel
    {
        get
        {
            if (_gameModePresetBenchmarkWorkflow is null)
                return "Start a smart benchmark to create a trusted adaptive capture sequence.";
            if (_gameModePresetBenchmarkWorkflow.State == GameModePresetBenchmarkWorkflowState.ReadyToEvaluate)
            {
                // In ReadyToEvaluate, the planner's adaptive-readiness reason is appended to the
                // instruction.
                var assessment = _gameModePresetBenchmarkPlanner.AssessAdaptiveReadiness(_gameModePresetBenchmarkWorkflow);
                return $"Enough trusted data accepted · finish the current supervised session so restore can be verified. {assessment.Reason}";
            }
            var nextStep = _gameModePresetBenchmarkPlanner.GetNextStep(_gameModePresetBenchmarkWorkflow);
            return nextStep is null
                ? "No capture step remains."
                : $"Next · {nextStep.Label}";
        }
    }

    public string GameModePresetBenchmarkRecommendationLabel
    {
        get
        {
            if (_lastGameModePresetBenchmarkResult is null)
                return "No completed A/B recommendation yet";
            if (SelectedGameProfile is null)
                return "Select a game to view its local recommendation";
            // The recommendation text is shown only when it can apply to the selected profile.
            // Otherwise the message depends on whether a result exists for the same executable
            // path.
            if (HasApplicableGameModePresetBenchmarkRecommendation)
                return _lastGameModePresetBenchmarkResult.RecommendationLabel;
            return LatestBenchmarkMatchesExecutablePath(SelectedGameProfile)
                ? "Previous recommendation is legacy for this executable or policy bundle"
                : "No recommendation exists for this executable identity";
        }
    }

    public bool HasApplicableGameModePresetBenchmarkRecommendation =>
        _lastGameModePresetBenchmarkResult is not null
        && SelectedGameProfile is not null
        && _lastGameModePresetBenchmarkResult.CanUseCurrentRecommendation(SelectedGameProfile);

    /// <summary>
    /// Anything other than UseFullPerformanceCandidate, including having no result, reads as the
    /// baseline.
    /// </summary>
    public string GameModePresetBenchmarkRecommendedPresetLabel =>
        _lastGameModePresetBenchmarkResult?.Recommendation == GameModePresetBenchmarkRecommendation.UseFullPerformanceCandidate
            ? "Full Performance Candidate"
            : "Supervised Baseline";

    /// <summary>
    /// This is also false when the selected preset already equals the recommended id (ordinal
    /// comparison), so the command never reapplies the current preset.
    /// </summary>
    public bool CanUseGameModeRecommendedPreset =>
        HasApplicableGameModePresetBenchmarkRecommendation
        && !IsGameModePresetBenchmarkActive
        && !IsGameModeCompatibilityCheckRunning
        && !IsGameModeProcessSessionRunning
        && !IsGameModeSetupBusy
        && !HasPendingGameModeRecovery
        && CanSelectGameModeCpuPolicy
        && !SelectedGameModePreset.Value.Equals(GetRecommendedPresetId(), StringComparison.Ordinal);

    public string GameModePresetBenchmarkMetricsLabel
    {
        get
        {
            var result = _lastGameModePresetBenchmarkResult;
            // The metric comparison is shown only for an applicable result. Otherwise the text
            // explains why no guidance is shown.
            if (result is null)
                return "A completed result will compare median FPS, p95/p99 frame time, and run-to-run FPS variation.";
            if (!HasApplicableGameModePresetBenchmarkRecommendation)
            {
                if (SelectedGameProfile is null)
                    return "Select a game to view or apply a local recommendation.";
                return LatestBenchmarkMatchesExecutablePath(SelectedGameProfile)
                    ? "A previous result exists for this executable path, but its executable or policy-bundle evidence is legacy. Capture a new baseline before using benchmark guidance."
                    : "No completed A/B recommendation exists for this selected executable identity.";
            }

            var averageFps = FindMetric(result, "average-fps");
            var p95 = FindMetric(result, "p95-frame-time");
            var p99 = FindMetric(result, "p99-frame-time");
            // Schema below 2 adds nothing. An early stop reads "conservative" from schema 3 on and
            // "adaptive" for schema 2, and a run without early stop reads "after confirmation".
            // All of them use the baseline's measured run count.
            var adaptiveText = result.SchemaVersion >= 2
                ? result.WasAdaptiveEarlyStop
                    ? result.SchemaVersion >= 3
                        ? $" · conservative stop after {result.Baseline.MeasuredRunCount} runs/preset"
                        : $" · adaptive stop after {result.Baseline.MeasuredRunCount} runs/preset"
                    : $" · {result.Baseline.MeasuredRunCount} runs/preset after confirmation"
                : string.Empty;
            // Fps is formatted to one decimal and frame times to two, comparing the baseline
            // median to the candidate median, followed by each metric's formatted improvement.
            return $"Median FPS {result.Baseline.MedianAverageFps:F1} → {result.Candidate.MedianAverageFps:F1} ({FormatImprovement(averageFps)}); "
                   + $"p95 {result.Baseline.MedianP95FrameTimeMilliseconds:F2} → {result.Candidate.MedianP95FrameTimeMilliseconds:F2} ms ({FormatImprovement(p95)}); "
                   + $"p99 {result.Baseline.MedianP99FrameTimeMilliseconds:F2} → {result.Candidate.MedianP99FrameTimeMilliseconds:F2} ms ({FormatImprovement(p99)}); "
                   + $"FPS σ {result.Baseline.FpsStandardDeviation:F2} → {result.Candidate.FpsStandardDeviation:F2}{adaptiveText}.";
        }
    }

    public string GameModePresetBenchmarkResultPathLabel =>
        !string.IsNullOrWhiteSpace(_lastGameModePresetBenchmarkResultPath)
            ? _lastGameModePresetBenchmarkResultPath
            : "No result path for this application session";

    /// <summary>
    /// Both provider labels read the display name and version from the benchmark provider's
    /// descriptor.
    /// </summary>
    public string GameModeBenchmarkProviderLabel =>
        _gameModeBenchmarkProvider.Descriptor.DisplayName + " · provider v" + _gameModeBenchmarkProvider.Descriptor.ProviderVersion;
    public string GameModeBenchmarkProviderAvailabilityLabel =>
        "Manual scene available · replay, built-in, and opt-in background providers activate only after game-specific validation";
    public string GameModePresetBenchmarkMethodLabel =>
        "Provider: " + _gameModeBenchmarkProvider.Descriptor.DisplayName + " v" + _gameModeBenchmarkProvider.Descriptor.ProviderVersion + ". "
        + "Conservative adaptive schedule: one mirrored ABBA-style order is selected and stored before capture. "
        + "A repeatable required regression may stop after 3/3 or 4/4 and keep Baseline; Full Performance is considered only after the complete 5/5 set. "
        + "The 75% cross-run direction gate is a deterministic repeatability rule, not a formal confidence level. Exact-PID PresentMon evidence and verified restore remain mandatory.";

    public string GameModePresetBenchmarkPrimaryButtonLabel =>
        IsGameModePresetBenchmarkActive
            ? "Smart benchmark active"
            : "Start smart A/B benchmark";

    public string GameModePresetBenchmarkMonitorButtonLabel
    {
        get
        {
            // The order matters. Waiting for the process is checked before general running, and
            // "Start monitored run" appears only when a matching draft is prepared.
            if (_gameModeProcessSession?.State == GameModeProcessSessionState.WaitingForProcess)
                return "Waiting for game";
            if (IsGameModeProcessSessionRunning)
                return "Monitoring active";
            return HasPreparedGameModePresetBenchmarkDraftForNextStep
                ? "Start monitored run"
                : "Prepare first";
        }
    }

    /// <summary>
    /// The label names the preset of the planner's next step when there is one.
    /// </summary>
    public string GameModePresetBenchmarkPrepareButtonLabel =>
        GetGameModePresetBenchmarkNextStep() is { } nextStep
            ? "Prepare " + ShortPresetName(nextStep.PresetId)
            : "Prepare next benchmark session";

    public string GameModePresetBenchmarkCaptureButtonLabel
    {
        get
        {
            // "Capturing" appears only while a benchmark capture is armed and frame telemetry is
            // actually running.
            if (_gameModePresetBenchmarkCaptureArmed && IsGameModeFrameTelemetryRunning)
                return "Capturing benchmark sample…";

            // The denominators are literal. Warm-ups read "/1", ordinals 1 to 3 read "/3", and
            // higher ordinals read as confirmations out of 5, so ordinal 4 gives "Capture
            // confirmation 4/5".
            return GetGameModePresetBenchmarkNextStep() is { } nextStep
                ? nextStep.IsWarmup
                    ? $"Capture warm-up {nextStep.VariantOrdinal}/1"
                    : nextStep.VariantOrdinal > 3
                        ? $"Capture confirmation {nextStep.VariantOrdinal}/5"
                        : $"Capture measured run {nextStep.VariantOrdinal}/3"
                : "Capture benchmark sample";
        }
    }

    /// <summary>
    /// A new benchmark needs a current executable identity, a confirmed compatibility report and no
    /// other game-mode activity, setup or pending recovery.
    /// </summary>
    public bool CanStartGameModePresetBenchmark =>
        SelectedGameProfile is not null
        && IsSelectedGameModeIdentityCurrent
        && IsGameModeBenchmarkCompatibilityConfirmed
        && !IsGameModePresetBenchmarkActive
        && !IsGameModeCompatibilityCheckRunning
        && !IsGameModeProcessSessionRunning
        && !IsGameModeFrameTelemetryRunning
        && !IsGameModeSetupBusy
        && !HasPendingGameModeRecovery;
}
