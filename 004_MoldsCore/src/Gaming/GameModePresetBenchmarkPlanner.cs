/*
 * Runs a paired benchmark between the "supervised-baseline" and "full-performance-candidate"
 * presets for one game executable. All progress lives in an immutable workflow record, which each
 * public method validates and returns as a new copy. Callers start with Create, then repeatedly
 * ask GetNextStep for the expected run and pass the result to AppendCapture, or to
 * RecordRejectedCaptureAttempt when a sample must be repeated. The schedule is rebuilt from the
 * workflow's stored counts and order on every call, and the nth accepted capture is bound to the
 * nth schedule step by position. After each append, the adaptive check may end collection early by
 * moving the workflow to ReadyToEvaluate; Evaluate then produces the recommendation and marks the
 * workflow Completed, while Cancel ends it at any point before completion.
 */
using Molds.Core.Benchmarking;

namespace Molds.Core.Gaming;

/// <summary>
/// The planner holds no workflow state of its own; the three helper fields are its only instance
/// data, so one planner can serve many workflows.
/// </summary>
public sealed class GameModePresetBenchmarkPlanner
{
    // Stops adding repeats only when repeated cross-run comparisons agree on the
    // same directional result, while avoiding early stopping on one unusual scene.
    private const double AdaptiveDirectionalAgreementThreshold = 0.75;

    /// <summary>
    /// Supplies the experiment definition fetched by GetTrustedDefinition; its metrics decide which
    /// results are required and what change counts as meaningful.
    /// </summary>
    private readonly BenchmarkExperimentCatalog _catalog = new();
    /// <summary>
    /// Turns the session document built in EvaluateMeasured into per-metric outcomes, which drive
    /// both the adaptive check and the final recommendation.
    /// </summary>
    private readonly BenchmarkSessionEvaluator _evaluator = new();
    /// <summary>
    /// Converts each measured capture into benchmark observations tagged with the preset id of its
    /// scheduled step.
    /// </summary>
    private readonly GameModeFrameTelemetryBenchmarkObservationFactory _observationFactory = new();

    /// <summary>
    /// Convenience overload that uses the provider registered as "manual-scene" and captures the
    /// environment snapshot at the creation time.
    /// </summary>
    public GameModePresetBenchmarkWorkflow Create(
        GameModeProfile profile,
        DateTimeOffset createdAtUtc,
        GameModePresetBenchmarkMeasuredOrder? measuredOrder = null)
        => Create(
            profile,
            createdAtUtc,
            measuredOrder,
            GameModeBenchmarkProviderCatalog.GetRequired("manual-scene"),
            GameModeBenchmarkEnvironmentSnapshot.Capture(createdAtUtc));

    /// <summary>
    /// Builds a new Active workflow with no captures. Every argument is validated before anything
    /// is built, and a provider that is not Available is refused, so a workflow never starts
    /// against it.
    /// </summary>
    public GameModePresetBenchmarkWorkflow Create(
        GameModeProfile profile,
        DateTimeOffset createdAtUtc,
        GameModePresetBenchmarkMeasuredOrder? measuredOrder,
        GameModeBenchmarkProviderDescriptor provider,
        GameModeBenchmarkEnvironmentSnapshot environment)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(environment);
        profile.Validate();
        provider.Validate();
        environment.Validate();
        if (provider.Availability != GameModeBenchmarkProviderAvailability.Available)
        {
            throw new InvalidOperationException(
                "The selected benchmark provider is not available for an active v0.67 workflow.");
        }

        var benchmarkId = Guid.NewGuid();
        // When no order is given, the low bit of the new benchmark id's first byte picks one, so
        // the order varies per benchmark but is fixed once stored. An even byte such as 74 gives
        // BaselineFirst; an odd one such as 75 gives CandidateFirst.
        var resolvedOrder = measuredOrder ?? ((benchmarkId.ToByteArray()[0] & 1) == 0
            ? GameModePresetBenchmarkMeasuredOrder.BaselineFirst
            : GameModePresetBenchmarkMeasuredOrder.CandidateFirst);
        // New workflows always use schema 5, with one warmup per preset and three to five measured
        // runs. The path is stored in full form and the hash upper-cased; later identity matches
        // compare both ignoring case.
        var workflow = new GameModePresetBenchmarkWorkflow
        {
            SchemaVersion = 5,
            RequestedVariantIntents = GameModePresetCatalog.CreateBenchmarkIntents(),
            BenchmarkId = benchmarkId,
            ProfileId = profile.ProfileId,
            ExecutablePath = Path.GetFullPath(profile.ExecutablePath),
            ExecutableSha256 = profile.ExecutableSha256.ToUpperInvariant(),
            ExecutableIdentity = profile.CreateIdentitySnapshot(
                profile.LastIdentityConfirmedAtUtc ?? profile.AddedAtUtc),
            ProviderId = provider.ProviderId,
            ProviderVersion = provider.ProviderVersion,
            Environment = environment,
            RejectedCaptureAttempts = [],
            CreatedAtUtc = createdAtUtc,
            UpdatedAtUtc = createdAtUtc,
            State = GameModePresetBenchmarkWorkflowState.Active,
            WarmupRunsPerVariant = 1,
            MinimumMeasuredRunsPerVariant = 3,
            MeasuredRunsPerVariant = 5,
            MeasuredOrder = resolvedOrder,
            DecisionRuleVersion = "v0.66-conservative-repeatability-v2",
            Captures = []
        };
        // Validating the finished record makes an inconsistent combination of these values fail
        // here instead of on the first capture.
        workflow.Validate();
        return workflow;
    }

    /// <summary>
    /// Returns the step the next capture must satisfy, or null when the workflow is not Active or
    /// every scheduled step already has a capture.
    /// </summary>
    public GameModePresetBenchmarkStep? GetNextStep(GameModePresetBenchmarkWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        workflow.Validate();
        // ReadyToEvaluate, Completed and Cancelled workflows all return null here, so no further
        // capture can be matched to them.
        if (workflow.State != GameModePresetBenchmarkWorkflowState.Active)
        {
            return null;
        }

        var schedule = CreateSchedule(workflow);
        // Because captures are bound to steps by position, the next step is the schedule entry at
        // index Captures.Count; with three accepted captures it is schedule[3].
        return workflow.Captures.Count < schedule.Count ? schedule[workflow.Captures.Count] : null;
    }

    /// <summary>
    /// Decides whether enough measured evidence exists and whether collection should stop, and
    /// returns a reason string for display. AppendCapture uses ShouldStop to end collection early,
    /// and Evaluate reuses the eligibility, agreement and reason in its result.
    /// </summary>
    public GameModePresetBenchmarkAdaptiveAssessment AssessAdaptiveReadiness(
        GameModePresetBenchmarkWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        workflow.Validate();
        var schedule = CreateSchedule(workflow);
        // Pairs each accepted capture with the step at the same index and drops warmups, so only
        // measured runs feed the counts and the evaluation.
        var contexts = workflow.Captures
            .Select((capture, index) => (Capture: capture, Step: schedule[index]))
            .Where(static item => !item.Step.IsWarmup)
            .ToArray();
        // Preset ids are matched by exact string, so measured steps for any other preset id fall
        // into neither list.
        var baselineCaptures = contexts
            .Where(static item => item.Step.PresetId == "supervised-baseline")
            .Select(static item => item.Capture)
            .ToArray();
        var candidateCaptures = contexts
            .Where(static item => item.Step.PresetId == "full-performance-candidate")
            .Select(static item => item.Capture)
            .ToArray();
        // The measured count per preset is the smaller of the two, so 4 baseline runs and 3
        // candidate runs count as 3.
        var measuredRunCount = Math.Min(baselineCaptures.Length, candidateCaptures.Length);
        // v0.65 history remains readable but is explicitly marked as the fixed legacy schedule.
        if (workflow.SchemaVersion == 1)
        {
            // Schema 1 workflows never stop early. They are ready only when every scheduled step
            // holds a capture, and agreement is reported as 1 or 0 rather than computed.
            var legacyCompleted = workflow.Captures.Count == schedule.Count;
            return new GameModePresetBenchmarkAdaptiveAssessment
            {
                HasMinimumData = legacyCompleted,
                ShouldStop = legacyCompleted,
                CandidateRecommendationEligible = legacyCompleted,
                MeasuredRunsPerVariant = measuredRunCount,
                MinimumDirectionalAgreement = legacyCompleted ? 1 : 0,
                Reason = legacyCompleted
                    ? "Legacy v0.65 fixed schedule completed all five measured runs per preset."
                    : "Legacy v0.65 workflow still requires its fixed five-run schedule."
            };
        }

        // Data is insufficient until both presets have the same number of measured runs and that
        // number reaches the minimum. With a minimum of 3, counts of 3 and 2 wait for the
        // candidate's third run.
        if (baselineCaptures.Length != candidateCaptures.Length ||
            measuredRunCount < workflow.MinimumMeasuredRunsPerVariant)
        {
            return new GameModePresetBenchmarkAdaptiveAssessment
            {
                HasMinimumData = false,
                ShouldStop = false,
                CandidateRecommendationEligible = false,
                MeasuredRunsPerVariant = measuredRunCount,
                MinimumDirectionalAgreement = 0,
                Reason = $"Collect at least {workflow.MinimumMeasuredRunsPerVariant} measured runs for each preset before the adaptive repeatability check."
            };
        }

        // Reaching the stored maximum (5 for new workflows) means collection cannot extend
        // further, so every branch below returns ShouldStop as true when this is set.
        var maximumReached = measuredRunCount >= workflow.MeasuredRunsPerVariant;
        var definition = GetTrustedDefinition();
        // A failed evaluation still counts as minimum data, but the candidate can never be
        // eligible from it; at the maximum it stops and the baseline is kept.
        var evaluation = EvaluateMeasured(workflow, contexts, definition);
        if (evaluation.Status != BenchmarkEvaluationStatus.Succeeded)
        {
            return new GameModePresetBenchmarkAdaptiveAssessment
            {
                HasMinimumData = true,
                ShouldStop = maximumReached,
                CandidateRecommendationEligible = false,
                MeasuredRunsPerVariant = measuredRunCount,
                MinimumDirectionalAgreement = 0,
                Reason = maximumReached
                    ? "Maximum confirmation set reached without a trusted evaluation; keep the supervised baseline."
                    : "The current run set could not yet produce a trusted evaluation; collect one confirmation run per preset."
            };
        }

        // Required ids come from the trusted definition and are compared ordinally, so an
        // evaluator metric reported under a differently cased id is not treated as required.
        var requiredMetricIds = definition.Metrics
            .Where(static metric => metric.Required)
            .Select(static metric => metric.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Only required metrics the evaluator scored as Improved or Regressed take part. An
        // Inconclusive required metric neither blocks nor supports stopping here.
        var required = evaluation.Metrics
            .Where(metric =>
                requiredMetricIds.Contains(metric.MetricId) &&
                metric.Outcome is BenchmarkMetricOutcome.Improved or BenchmarkMetricOutcome.Regressed)
            .ToArray();
        // If no required metric crossed its threshold, there is no direction to confirm. Agreement
        // is reported as 0 and collection continues unless the maximum is reached.
        if (required.Length == 0)
        {
            return new GameModePresetBenchmarkAdaptiveAssessment
            {
                HasMinimumData = true,
                ShouldStop = maximumReached,
                CandidateRecommendationEligible = false,
                MeasuredRunsPerVariant = measuredRunCount,
                MinimumDirectionalAgreement = 0,
                Reason = maximumReached
                    ? "Maximum confirmation set reached without a meaningful required-metric change; keep the supervised baseline."
                    : "No required metric has crossed its meaningful-change threshold yet; collect one confirmation run per preset."
            };
        }

        // Agreement is the minimum across each required metric's cross-run comparisons.
        var directionalAgreement = required
            .Select(metric => PairwiseDirectionalAgreement(
                metric,
                definition.Metrics.First(item => item.Id.Equals(metric.MetricId, StringComparison.Ordinal)),
                baselineCaptures,
                candidateCaptures))
            .Min();
        // With 3 runs per preset, each metric has 3 × 3 = 9 cross-run pairs. Seven agreeing pairs
        // give about 0.78 and pass; six give about 0.67 and fail.
        var consistent = directionalAgreement >= AdaptiveDirectionalAgreementThreshold;
        // These flags look only at required metrics that crossed a threshold, so a required
        // regression alongside an improvement on another metric still counts as a regression.
        var hasRegression = required.Any(metric => metric.Outcome == BenchmarkMetricOutcome.Regressed);
        var hasImprovement = required.Any(metric => metric.Outcome == BenchmarkMetricOutcome.Improved);

        // Schema 2 stops early on any consistent direction, improvement or regression. At the
        // maximum it makes a clean improvement eligible whatever the agreement.
        if (workflow.SchemaVersion == 2)
        {
            if (maximumReached)
            {
                return new GameModePresetBenchmarkAdaptiveAssessment
                {
                    HasMinimumData = true,
                    ShouldStop = true,
                    CandidateRecommendationEligible = hasImprovement && !hasRegression,
                    MeasuredRunsPerVariant = measuredRunCount,
                    MinimumDirectionalAgreement = directionalAgreement,
                    Reason = "Maximum confirmation set reached; evaluate the five measured runs per preset."
                };
            }

            if (!consistent)
            {
                return new GameModePresetBenchmarkAdaptiveAssessment
                {
                    HasMinimumData = true,
                    ShouldStop = false,
                    CandidateRecommendationEligible = false,
                    MeasuredRunsPerVariant = measuredRunCount,
                    MinimumDirectionalAgreement = directionalAgreement,
                    Reason = $"A threshold was crossed, but run-to-run direction agreement is only {directionalAgreement:P0}; collect one confirmation run per preset."
                };
            }

            return new GameModePresetBenchmarkAdaptiveAssessment
            {
                HasMinimumData = true,
                ShouldStop = true,
                CandidateRecommendationEligible = hasImprovement && !hasRegression,
                MeasuredRunsPerVariant = measuredRunCount,
                MinimumDirectionalAgreement = directionalAgreement,
                Reason = hasRegression
                    ? $"A required regression is repeatable across at least {directionalAgreement:P0} of cross-run comparisons; stop early and keep the supervised baseline."
                    : $"A required improvement is repeatable across at least {directionalAgreement:P0} of cross-run comparisons with no required regression; stop early and evaluate the candidate."
            };
        }

        // Harmful results are not subject to the conservative candidate threshold.
        if (hasRegression && consistent)
        {
            // For schemas above 2, a consistent required regression ends collection at any run
            // count, and the candidate is never eligible.
            return new GameModePresetBenchmarkAdaptiveAssessment
            {
                HasMinimumData = true,
                ShouldStop = true,
                CandidateRecommendationEligible = false,
                MeasuredRunsPerVariant = measuredRunCount,
                MinimumDirectionalAgreement = directionalAgreement,
                Reason = maximumReached
                    ? $"Maximum confirmation set reached with a required regression repeatable across at least {directionalAgreement:P0} of cross-run comparisons; keep the supervised baseline."
                    : $"A required regression is repeatable across at least {directionalAgreement:P0} of cross-run comparisons; stop early and keep the supervised baseline."
            };
        }

        // For schemas above 2, only the final run set can make the candidate eligible. It needs a
        // clean, consistent improvement, and under schema 5 every measured candidate capture's
        // verified configuration must also cover the intent that capture requested.
        if (maximumReached)
        {
            // Warmup captures never enter this coverage check because contexts holds measured runs
            // only.
            var candidateEligible = hasImprovement && !hasRegression && consistent &&
                (workflow.SchemaVersion != 5 ||
                 contexts
                     .Where(static item => item.Step.PresetId == "full-performance-candidate")
                     .All(static item => item.Capture.BundleBinding.VerifiedConfiguration
                         .CoversRequestedIntent(item.Capture.BundleBinding.RequestedIntent)));
            return new GameModePresetBenchmarkAdaptiveAssessment
            {
                HasMinimumData = true,
                ShouldStop = true,
                CandidateRecommendationEligible = candidateEligible,
                MeasuredRunsPerVariant = measuredRunCount,
                MinimumDirectionalAgreement = directionalAgreement,
                Reason = candidateEligible
                    ? $"Maximum confirmation set reached; a clean required improvement remained repeatable across at least {directionalAgreement:P0} of cross-run comparisons."
                    : "Maximum confirmation set reached; candidate evidence did not satisfy the conservative repeatability rule, so keep the supervised baseline."
            };
        }

        // A consistent clean improvement before the maximum keeps collecting, so candidate
        // recommendations under these schemas always rest on the full measured set.
        if (hasImprovement && !hasRegression && consistent)
        {
            return new GameModePresetBenchmarkAdaptiveAssessment
            {
                HasMinimumData = true,
                ShouldStop = false,
                CandidateRecommendationEligible = false,
                MeasuredRunsPerVariant = measuredRunCount,
                MinimumDirectionalAgreement = directionalAgreement,
                Reason = $"A candidate improvement is repeatable across at least {directionalAgreement:P0} of cross-run comparisons, but the conservative rule requires all five measured runs per preset before recommending an experimental preset."
            };
        }

        // Every case reaching this point has agreement below the threshold, because any consistent
        // required set is either a regression or a clean improvement and was handled above.
        return new GameModePresetBenchmarkAdaptiveAssessment
        {
            HasMinimumData = true,
            ShouldStop = false,
            CandidateRecommendationEligible = false,
            MeasuredRunsPerVariant = measuredRunCount,
            MinimumDirectionalAgreement = directionalAgreement,
            Reason = $"Threshold-crossing direction agreement is {directionalAgreement:P0}; collect one confirmation run per preset."
        };
    }

    /// <summary>
    /// Logs a sample that failed and must be repeated against the step it was meant for. It is not
    /// added to Captures, so GetNextStep keeps returning the same step while the attempt stays in
    /// the evidence trail.
    /// </summary>
    public GameModePresetBenchmarkWorkflow RecordRejectedCaptureAttempt(
        GameModePresetBenchmarkWorkflow workflow,
        GameModeFrameTelemetryCaptureReport capture,
        DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(capture);
        workflow.Validate();
        capture.Validate();
        // Only schema 4 and newer workflows carry this list into their evidence envelope, so older
        // ones refuse the record.
        if (workflow.SchemaVersion < 4 ||
            workflow.State != GameModePresetBenchmarkWorkflowState.Active)
        {
            throw new InvalidOperationException(
                "Rejected-capture evidence can be recorded only for an active v0.67 benchmark workflow.");
        }

        // A workflow whose schedule is already full has no step the attempt could belong to, so it
        // is refused.
        var expected = GetNextStep(workflow) ?? throw new InvalidOperationException(
            "The Game Mode preset benchmark has no remaining capture step.");
        // The rejected sample must demand a repeat and match the workflow's profile, the expected
        // preset and the executable identity. Paths are compared after full-path normalization,
        // and the hash ignoring case.
        if (!capture.RequiresRepeat ||
            capture.ProfileId != workflow.ProfileId ||
            !capture.PresetId.Equals(expected.PresetId, StringComparison.Ordinal) ||
            !Path.GetFullPath(capture.ExecutablePath).Equals(
                Path.GetFullPath(workflow.ExecutablePath),
                StringComparison.OrdinalIgnoreCase) ||
            !capture.ExecutableSha256.Equals(
                workflow.ExecutableSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The rejected sample does not match the expected benchmark step '{expected.Label}'.");
        }

        // A capture id may appear only once across accepted and rejected records, so the same
        // sample cannot be logged twice or be both accepted and rejected.
        if (workflow.Captures.Any(existing => existing.CaptureId == capture.CaptureId) ||
            workflow.RejectedCaptureAttempts.Any(existing => existing.CaptureId == capture.CaptureId))
        {
            throw new InvalidOperationException(
                "The frame telemetry capture is already recorded in this benchmark.");
        }

        // The integrity reason is preferred when present, falling back to the capture's general
        // message.
        var reason = capture.Integrity?.Reason ?? capture.Message;
        // Step details are copied from the expected step rather than from the capture, so the
        // record shows which scheduled slot was retried.
        var updated = workflow with
        {
            UpdatedAtUtc = observedAtUtc,
            RejectedCaptureAttempts =
            [
                ..workflow.RejectedCaptureAttempts,
                new GameModeBenchmarkRejectedCaptureAttempt
                {
                    CaptureId = capture.CaptureId,
                    SequenceIndex = expected.SequenceIndex,
                    PresetId = expected.PresetId,
                    IsWarmup = expected.IsWarmup,
                    VariantOrdinal = expected.VariantOrdinal,
                    RecordedAtUtc = observedAtUtc,
                    Reason = reason
                }
            ]
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Accepts one capture for the expected step and returns the updated workflow. It is marked
    /// ReadyToEvaluate when the schedule is full or when the adaptive check says to stop.
    /// </summary>
    public GameModePresetBenchmarkWorkflow AppendCapture(
        GameModePresetBenchmarkWorkflow workflow,
        GameModeFrameTelemetryCaptureReport capture,
        DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(capture);
        workflow.Validate();
        capture.Validate();
        if (workflow.State != GameModePresetBenchmarkWorkflowState.Active)
        {
            throw new InvalidOperationException(
                "Only an active Game Mode preset benchmark can accept another capture.");
        }

        // The capture is checked against the step GetNextStep reports, which also re-checks that
        // the workflow still has an open slot.
        var expected = GetNextStep(workflow) ?? throw new InvalidOperationException(
            "The Game Mode preset benchmark has no remaining capture step.");
        // Unlike a rejected attempt, an accepted capture must carry measured frame metrics; the
        // same profile, preset and executable identity checks apply.
        if (!capture.HasMeasuredFrameMetrics ||
            capture.ProfileId != workflow.ProfileId ||
            !capture.PresetId.Equals(expected.PresetId, StringComparison.Ordinal) ||
            !Path.GetFullPath(capture.ExecutablePath).Equals(
                Path.GetFullPath(workflow.ExecutablePath),
                StringComparison.OrdinalIgnoreCase) ||
            !capture.ExecutableSha256.Equals(
                workflow.ExecutableSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The captured sample does not match the expected benchmark step '{expected.Label}'.");
        }

        // Duplicate ids among accepted captures are refused so one sample cannot fill two
        // scheduled steps.
        if (workflow.Captures.Any(existing => existing.CaptureId == capture.CaptureId))
        {
            throw new InvalidOperationException(
                "The frame telemetry capture is already part of this benchmark.");
        }

        var captures = workflow.Captures.Concat([capture]).ToArray();
        var schedule = CreateSchedule(workflow);
        // Filling the last scheduled step moves the workflow straight to ReadyToEvaluate without
        // needing the adaptive check.
        var updated = workflow with
        {
            UpdatedAtUtc = observedAtUtc,
            Captures = captures,
            State = captures.Length == schedule.Count
                ? GameModePresetBenchmarkWorkflowState.ReadyToEvaluate
                : GameModePresetBenchmarkWorkflowState.Active
        };
        // The new record is validated before the assessment, which validates it again and rebuilds
        // the schedule from it, so the new capture is already counted.
        updated.Validate();
        var assessment = AssessAdaptiveReadiness(updated);
        // An early stop changes state only while the workflow is still Active; a filled schedule
        // has already been marked ReadyToEvaluate.
        if (assessment.ShouldStop && updated.State == GameModePresetBenchmarkWorkflowState.Active)
        {
            updated = updated with { State = GameModePresetBenchmarkWorkflowState.ReadyToEvaluate };
            updated.Validate();
        }
        return updated;
    }

    /// <summary>
    /// Marks the workflow Cancelled with the given reason from any state except Completed,
    /// including one already Cancelled or ReadyToEvaluate.
    /// </summary>
    public GameModePresetBenchmarkWorkflow Cancel(
        GameModePresetBenchmarkWorkflow workflow,
        DateTimeOffset cancelledAtUtc,
        string reason)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // The reason must contain visible text; null, empty or whitespace-only values throw.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        workflow.Validate();
        if (workflow.State == GameModePresetBenchmarkWorkflowState.Completed)
        {
            throw new InvalidOperationException(
                "A completed Game Mode preset benchmark cannot be cancelled.");
        }

        var updated = workflow with
        {
            State = GameModePresetBenchmarkWorkflowState.Cancelled,
            UpdatedAtUtc = cancelledAtUtc,
            CancellationReason = reason
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Turns a ReadyToEvaluate workflow into its result plus a Completed copy. It rebuilds the same
    /// measured set as the adaptive check and throws when the evaluator fails, rather than
    /// returning an inconclusive result.
    /// </summary>
    public (
        GameModePresetBenchmarkWorkflow CompletedWorkflow,
        GameModePresetBenchmarkResult Result) Evaluate(
        GameModePresetBenchmarkWorkflow workflow,
        DateTimeOffset completedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        workflow.Validate();
        // In this class only AppendCapture sets ReadyToEvaluate, either by filling the schedule or
        // through an adaptive stop.
        if (workflow.State != GameModePresetBenchmarkWorkflowState.ReadyToEvaluate)
        {
            throw new InvalidOperationException(
                "The Game Mode preset benchmark is not ready to evaluate.");
        }

        var definition = GetTrustedDefinition();
        var schedule = CreateSchedule(workflow);
        var measured = workflow.Captures
            .Select((capture, index) => (Capture: capture, Step: schedule[index]))
            .Where(static item => !item.Step.IsWarmup)
            .ToArray();
        var evaluation = EvaluateMeasured(workflow, measured, definition);
        if (evaluation.Status != BenchmarkEvaluationStatus.Succeeded)
        {
            throw new InvalidOperationException(
                $"The trusted Game Mode preset benchmark could not be evaluated: {evaluation.Summary}");
        }

        var baseline = measured
            .Where(static item => item.Step.PresetId == "supervised-baseline")
            .Select(static item => item.Capture)
            .ToArray();
        var candidate = measured
            .Where(static item => item.Step.PresetId == "full-performance-candidate")
            .Select(static item => item.Capture)
            .ToArray();
        // The summaries and the early-stop flag below assume one baseline run per candidate run,
        // so unequal counts are refused.
        if (baseline.Length != candidate.Length)
        {
            throw new InvalidOperationException(
                "The benchmark cannot evaluate unequal measured-run counts.");
        }

        var requiredMetricIds = definition.Metrics
            .Where(static metric => metric.Required)
            .Select(static metric => metric.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Unlike the adaptive check, every required metric is kept here, but only Improved or
        // Regressed outcomes change the two flags.
        var requiredMetrics = evaluation.Metrics
            .Where(metric => requiredMetricIds.Contains(metric.MetricId))
            .ToArray();
        var hasRegression = requiredMetrics.Any(static metric =>
            metric.Outcome == BenchmarkMetricOutcome.Regressed);
        var hasImprovement = requiredMetrics.Any(static metric =>
            metric.Outcome == BenchmarkMetricOutcome.Improved);
        // The assessment is rerun on the ready workflow to reuse its eligibility, agreement and
        // reason; schemas below 3 ignore its eligibility.
        var adaptiveAssessment = AssessAdaptiveReadiness(workflow);
        // Schema 5 refuses to endorse the candidate if any measured candidate capture verified
        // only part of its requested configuration; earlier schemas skip this check.
        var compositionAllowsRecommendation = workflow.SchemaVersion != 5 ||
            measured
                .Where(static item => item.Step.PresetId == "full-performance-candidate")
                .All(static item => item.Capture.BundleBinding.VerifiedConfiguration
                    .CoversRequestedIntent(item.Capture.BundleBinding.RequestedIntent));
        // A required regression always keeps the baseline. Otherwise the candidate needs a
        // required improvement, full configuration coverage and, from schema 3, the adaptive
        // eligibility. For example, a schema 5 run stopped at 3 runs by a regression yields
        // KeepSupervisedBaseline.
        var recommendation = hasRegression
            ? GameModePresetBenchmarkRecommendation.KeepSupervisedBaseline
            : hasImprovement && compositionAllowsRecommendation &&
              (workflow.SchemaVersion < 3 ||
               adaptiveAssessment.CandidateRecommendationEligible)
                ? GameModePresetBenchmarkRecommendation.UseFullPerformanceCandidate
                : GameModePresetBenchmarkRecommendation.KeepSupervisedBaseline;
        // The baseline label names the first cause that applies, in order: partial configuration,
        // then regression, then no repeatable improvement. The default arm covers any other
        // recommendation value.
        var recommendationLabel = recommendation switch
        {
            GameModePresetBenchmarkRecommendation.UseFullPerformanceCandidate =>
                "Use Full Performance Candidate for this measured executable identity",
            GameModePresetBenchmarkRecommendation.KeepSupervisedBaseline =>
                !compositionAllowsRecommendation
                    ? "Keep Supervised Baseline · only a partial candidate configuration was measured"
                    : hasRegression
                    ? "Keep Supervised Baseline · a required metric regressed"
                    : "Keep Supervised Baseline · no required metric showed a meaningful repeatable improvement",
            _ => "Inconclusive · collect another controlled benchmark"
        };
        // The same limitation list goes into both the result and the evidence envelope.
        var limitations = new[]
        {
            "The recommendation applies only to this exact executable identity and measured system.",
            "MOLDS verifies exact PID and collector evidence, but it cannot prove that the user repeated an identical in-game scene.",
            "Graphics settings, frame cap, driver, overlays, thermal state, power source, and background workload must remain equivalent for a credible comparison.",
            "Frame telemetry measures frame cadence; it does not directly measure click-to-photon input latency or server/network latency.",
            "A result for one game or hardware configuration must not be generalized to every game or PC.",
            "Configuration evidence records requested intent and verified activation state; it does not continuously acquire Windows state during each frame sample or attribute benefit to an individual Power index."
        };
        // Accepted steps are the schedule prefix covered by captures, so an early stop lists only
        // the runs that actually happened.
        var acceptedSteps = schedule.Take(workflow.Captures.Count).ToArray();
        // Only schema 4 and newer workflows get an evidence envelope. Schema 5 writes envelope
        // schema 2 with per-capture configuration bindings, warmups included; schema 4 writes
        // envelope schema 1 with none.
        var evidenceEnvelope = workflow.SchemaVersion >= 4
            ? new GameModeBenchmarkEvidenceEnvelope
            {
                SchemaVersion = workflow.SchemaVersion == 5 ? 2 : 1,
                RequestedVariantIntents = workflow.RequestedVariantIntents,
                CaptureConfigurations = workflow.SchemaVersion == 5
                    ? workflow.Captures.Select((capture, index) => new
                    GameModeBenchmarkCaptureConfigurationEvidence
                    {
                        CaptureId = capture.CaptureId,
                        IsWarmup = acceptedSteps[index].IsWarmup,
                        Binding = capture.BundleBinding
                    }).ToArray()
                    : Array.Empty<GameModeBenchmarkCaptureConfigurationEvidence>(),
                ProviderId = workflow.ProviderId,
                ProviderVersion = workflow.ProviderVersion,
                ExecutableIdentity = workflow.ExecutableIdentity,
                Environment = workflow.Environment,
                AcceptedRunOrder = acceptedSteps.Select(static step => step.Label).ToArray(),
                AcceptedCaptureIds = workflow.Captures.Select(static capture => capture.CaptureId).ToArray(),
                RejectedCaptureAttempts = workflow.RejectedCaptureAttempts.ToArray(),
                WarmupCaptureCount = acceptedSteps.Count(static step => step.IsWarmup),
                MeasuredCaptureCount = acceptedSteps.Count(static step => !step.IsWarmup),
                Conditions =
                [
                    "Exact executable path, SHA-256, PID, and process start time are verified for every accepted capture.",
                    "The provider stores one mirrored measured order before capture and never changes it mid-workflow.",
                    "The user must keep scene, graphics settings, frame cap, power source, overlays, and thermal conditions comparable."
                ],
                Limitations = limitations
            }
            : null;
        // WasAdaptiveEarlyStop is true when a schema 2 or newer workflow ended with fewer baseline
        // runs than its maximum, such as 3 of 5. FinalMeasuredRunsPerVariant and
        // MinimumDirectionalAgreement are filled only from schema 3; older schemas get 0 and null.
        var result = new GameModePresetBenchmarkResult
        {
            SchemaVersion = workflow.SchemaVersion,
            BenchmarkId = workflow.BenchmarkId,
            ProfileId = workflow.ProfileId,
            ExecutablePath = workflow.ExecutablePath,
            ExecutableSha256 = workflow.ExecutableSha256,
            CompletedAtUtc = completedAtUtc,
            Baseline = Summarize("supervised-baseline", baseline),
            Candidate = Summarize("full-performance-candidate", candidate),
            Evaluation = evaluation,
            Recommendation = recommendation,
            RecommendationLabel = recommendationLabel,
            Summary = compositionAllowsRecommendation
                ? BuildSummary(evaluation, recommendation)
                : "A stable partial candidate configuration was measured. Observed metrics are retained; the complete current preset was not measured and cannot be endorsed.",
            AcceptedCaptureIds = measured.Select(static item => item.Capture.CaptureId).ToArray(),
            WasAdaptiveEarlyStop = workflow.SchemaVersion >= 2 &&
                baseline.Length < workflow.MeasuredRunsPerVariant,
            AdaptiveDecisionReason = workflow.SchemaVersion >= 2
                ? adaptiveAssessment.Reason
                : null,
            DecisionRuleVersion = workflow.SchemaVersion >= 3 ? workflow.DecisionRuleVersion : null,
            MeasuredOrder = workflow.MeasuredOrder,
            FinalMeasuredRunsPerVariant = workflow.SchemaVersion >= 3 ? baseline.Length : 0,
            MinimumDirectionalAgreement = workflow.SchemaVersion >= 3
                ? adaptiveAssessment.MinimumDirectionalAgreement
                : null,
            EvidenceEnvelope = evidenceEnvelope,
            Limitations = limitations
        };
        result.Validate();

        // The Completed copy is produced only after the result validates, so a result that fails
        // validation throws before any completed workflow is returned.
        var completed = workflow with
        {
            State = GameModePresetBenchmarkWorkflowState.Completed,
            UpdatedAtUtc = completedAtUtc
        };
        completed.Validate();
        return (completed, result);
    }

    /// <summary>
    /// Looks up the fixed experiment id in the catalog and throws rather than evaluating without a
    /// definition.
    /// </summary>
    private BenchmarkExperimentDefinition GetTrustedDefinition()
        => _catalog.Find("experiment.molds-game-mode-presets")
           ?? throw new InvalidOperationException(
               "The trusted MOLDS Game Mode preset benchmark definition is missing.");

    /// <summary>
    /// Builds one session from all measured captures and hands it to the evaluator; the session id
    /// and creation time are taken from the workflow.
    /// </summary>
    private BenchmarkEvaluationReport EvaluateMeasured(
        GameModePresetBenchmarkWorkflow workflow,
        IReadOnlyList<(GameModeFrameTelemetryCaptureReport Capture, GameModePresetBenchmarkStep Step)> measured,
        BenchmarkExperimentDefinition definition)
    {
        // The preset id comes from the scheduled step rather than the capture; the two match
        // because AppendCapture checks them before accepting.
        var observations = measured
            .SelectMany(item => _observationFactory.Create(item.Capture, item.Step.PresetId))
            .ToArray();
        // The schedule description is picked by schema version, and the decision rule falls back
        // to a fixed string when the workflow stores none.
        var session = new BenchmarkSessionDocument
        {
            SessionId = workflow.BenchmarkId,
            CreatedAtUtc = workflow.CreatedAtUtc,
            Experiment = definition,
            Observations = observations,
            Context = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["gameExecutablePath"] = workflow.ExecutablePath,
                ["gameExecutableSha256"] = workflow.ExecutableSha256,
                ["schedule"] = workflow.SchemaVersion == 1
                    ? "2 warmups per variant + 5 measured runs per variant in balanced ABBA-style order"
                    : workflow.SchemaVersion == 2
                        ? "1 warmup per variant + 3 minimum measured runs per variant; adaptive confirmation extends to 4 or 5 when directional agreement is insufficient"
                        : $"1 warmup per variant + 3 minimum measured runs; mirrored {workflow.MeasuredOrder} ABBA order; early stop is allowed only for a repeatable required regression and candidate recommendations require 5/5",
                ["decisionRule"] = workflow.DecisionRuleVersion ?? "v0.66-adaptive-pairwise-v1",
                ["collector"] = "PresentMon exact-PID frame telemetry",
                ["limitations"] = "Scene equivalence, graphics settings, thermal state, overlays, and background workload remain user-controlled."
            }
        };
        return _evaluator.Evaluate(session);
    }

    /// <summary>
    /// Summarizes one preset's measured runs. It refuses fewer than 3 or more than 5 runs, or any
    /// run without a summary, which also keeps Median and the deviation away from an empty set.
    /// </summary>
    private static GameModePresetBenchmarkVariantSummary Summarize(
        string presetId,
        IReadOnlyList<GameModeFrameTelemetryCaptureReport> captures)
    {
        if (captures.Count is < 3 or > 5 || captures.Any(static capture => capture.Summary is null))
        {
            throw new InvalidOperationException(
                "Between three and five measured frame samples are required per Game Mode preset.");
        }

        var averageFps = captures.Select(static capture => capture.Summary!.AverageFps).ToArray();
        var p95 = captures.Select(static capture => capture.Summary!.P95FrameTimeMilliseconds).ToArray();
        var p99 = captures.Select(static capture => capture.Summary!.P99FrameTimeMilliseconds).ToArray();
        // Worked example: fps runs of 58, 60 and 62 give a mean and median of 60 and a population
        // deviation of sqrt(8 / 3) ≈ 1.63.
        return new GameModePresetBenchmarkVariantSummary
        {
            PresetId = presetId,
            MeasuredRunCount = captures.Count,
            MeanAverageFps = averageFps.Average(),
            MedianAverageFps = Median(averageFps),
            FpsStandardDeviation = PopulationStandardDeviation(averageFps),
            MeanP95FrameTimeMilliseconds = p95.Average(),
            MedianP95FrameTimeMilliseconds = Median(p95),
            MeanP99FrameTimeMilliseconds = p99.Average(),
            MedianP99FrameTimeMilliseconds = Median(p99)
        };
    }

    /// <summary>
    /// Measures how often individual run pairs repeat the evaluator's overall outcome for one
    /// metric, comparing every baseline run with every candidate run. The result is the share of
    /// agreeing pairs, from 0 to 1.
    /// </summary>
    private static double PairwiseDirectionalAgreement(
        BenchmarkMetricComparison comparison,
        BenchmarkMetricDefinition definition,
        IReadOnlyList<GameModeFrameTelemetryCaptureReport> baseline,
        IReadOnlyList<GameModeFrameTelemetryCaptureReport> candidate)
    {
        var samples = 0;
        var agreements = 0;
        foreach (var baselineCapture in baseline)
        {
            foreach (var candidateCapture in candidate)
            {
                var baselineValue = MetricValue(baselineCapture, definition.Id);
                var candidateValue = MetricValue(candidateCapture, definition.Id);
                // Pairs with a zero baseline value are skipped because the percentage would divide
                // by zero; a missing baseline summary reads as 0 and is skipped the same way.
                if (Math.Abs(baselineValue) <= double.Epsilon)
                {
                    continue;
                }

                // The change is signed so that positive always means better. A lower-is-better p95
                // of 20 ms against 18 ms gives (20 − 18) / 20 × 100 = 10%, while higher-is-better
                // fps of 100 against 97 gives −3%.
                var improvementPercent = definition.Direction == BenchmarkMetricDirection.LowerIsBetter
                    ? (baselineValue - candidateValue) / Math.Abs(baselineValue) * 100
                    : (candidateValue - baselineValue) / Math.Abs(baselineValue) * 100;
                // The pair's outcome applies the definition's meaningful-change threshold in both
                // directions. With a threshold of 5, the 10% pair is Improved and the −3% pair is
                // Inconclusive.
                var outcome = improvementPercent >= definition.MeaningfulChangePercent
                    ? BenchmarkMetricOutcome.Improved
                    : improvementPercent <= -definition.MeaningfulChangePercent
                        ? BenchmarkMetricOutcome.Regressed
                        : BenchmarkMetricOutcome.Inconclusive;
                if (outcome == comparison.Outcome)
                {
                    agreements++;
                }
                samples++;
            }
        }
        // If every pair was skipped the agreement is 0, which falls below the threshold and keeps
        // collection going.
        return samples == 0 ? 0 : (double)agreements / samples;
    }

    /// <summary>
    /// Maps the three supported metric ids to capture summary fields, returning 0 when the summary
    /// is missing. Any other metric id in the trusted definition throws here.
    /// </summary>
    private static double MetricValue(GameModeFrameTelemetryCaptureReport capture, string metricId)
        => metricId switch
        {
            "average-fps" => capture.Summary?.AverageFps ?? 0,
            "p95-frame-time" => capture.Summary?.P95FrameTimeMilliseconds ?? 0,
            "p99-frame-time" => capture.Summary?.P99FrameTimeMilliseconds ?? 0,
            _ => throw new InvalidOperationException(
                $"Unsupported Game Mode preset-benchmark metric '{metricId}'.")
        };

    /// <summary>
    /// The schedule is never stored; it is recomputed from the workflow's warmup, maximum, minimum
    /// and order fields. Those values must therefore stay unchanged once captures exist, or earlier
    /// captures would map to different steps.
    /// </summary>
    private static IReadOnlyList<GameModePresetBenchmarkStep> CreateSchedule(
        GameModePresetBenchmarkWorkflow workflow)
        => GameModePresetBenchmarkSchedule.Create(
            workflow.WarmupRunsPerVariant,
            workflow.MeasuredRunsPerVariant,
            workflow.MinimumMeasuredRunsPerVariant,
            workflow.MeasuredOrder);

    /// <summary>
    /// Builds the result summary sentence: a fixed reason for the recommendation followed by the
    /// three metrics in a fixed order.
    /// </summary>
    private static string BuildSummary(
        BenchmarkEvaluationReport evaluation,
        GameModePresetBenchmarkRecommendation recommendation)
    {
        // Keyed by metric id; ToDictionary throws if the evaluator reports the same id twice.
        var metrics = evaluation.Metrics.ToDictionary(
            static metric => metric.MetricId,
            StringComparer.Ordinal);
        string MetricText(string id)
        {
            // A metric that is missing or has no improvement percent is reported as not evaluated
            // rather than failing the summary.
            if (!metrics.TryGetValue(id, out var metric) || metric.ImprovementPercent is not double percent)
            {
                return $"{id}: not evaluated";
            }
            // The section format always shows two decimals with an explicit sign: 3.456 becomes
            // +3.46, −1.2 becomes −1.20 and 0 stays 0.00.
            return $"{metric.Name}: {percent:+0.00;-0.00;0.00}% ({metric.Outcome})";
        }

        var reason = recommendation == GameModePresetBenchmarkRecommendation.UseFullPerformanceCandidate
            ? "The measured candidate crossed at least one trusted improvement threshold with no required regression."
            : "The conservative result keeps the supervised baseline because the candidate did not produce a clean required-metric win.";
        return $"{reason} {MetricText("average-fps")}; {MetricText("p95-frame-time")}; {MetricText("p99-frame-time")}.";
    }

    /// <summary>
    /// Sorts a copy and takes the middle value, or the mean of the two middle values for an even
    /// count. For 58, 60, 61 and 62 the middle index is 2, giving (60 + 61) / 2 = 60.5.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var ordered = values.OrderBy(static value => value).ToArray();
        if (ordered.Length == 0)
        {
            throw new InvalidOperationException("Cannot calculate a median from an empty sequence.");
        }

        var middle = ordered.Length / 2;
        return ordered.Length % 2 == 1
            ? ordered[middle]
            : (ordered[middle - 1] + ordered[middle]) / 2;
    }

    /// <summary>
    /// Divides by the count rather than count minus one, giving the population form; Summarize
    /// calls it only with 3 to 5 values.
    /// </summary>
    private static double PopulationStandardDeviation(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            throw new InvalidOperationException("Cannot calculate standard deviation from an empty sequence.");
        }

        var mean = values.Average();
        return Math.Sqrt(values.Sum(value => Math.Pow(value - mean, 2)) / values.Count);
    }
}
