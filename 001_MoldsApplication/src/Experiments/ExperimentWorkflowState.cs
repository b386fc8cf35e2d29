using System.Text.Json.Serialization;

namespace Molds.Application.Experiments;

/// <summary>
/// Discrete stages of the guided A/B validation workflow.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ExperimentWorkflowStage>))]
public enum ExperimentWorkflowStage
{
    /// <summary>Collecting the current (baseline) implementation before any change.</summary>
    CollectingBaseline,

    /// <summary>Baseline captured; host is in a clean (unchanged) state, ready to apply candidate.</summary>
    ReadyToApplyCandidate,

    /// <summary>Candidate applied and confirmed; collecting candidate samples.</summary>
    CollectingCandidate,

    /// <summary>Candidate complete; baseline restoration has not run.</summary>
    ReadyToRestoreBaseline,

    /// <summary>Baseline restoration is in progress.</summary>
    RestoringBaseline,

    /// <summary>Both samples collected; finalize to view the verdict.</summary>
    ReadyToFinalize,

    /// <summary>Final report generated and exported; workflow is done.</summary>
    Completed,

    /// <summary>A recoverable error or unsafe condition requires user action.</summary>
    RecoveryRequired
}

/// <summary>
/// Single source of truth for the live A/B experiment.
/// </summary>
/// <remarks>
/// Built as an immutable record with required properties — the "constructor" is
/// the object initializer. <c>with</c> gives cheap immutable updates.
/// </remarks>
public sealed record ExperimentWorkflowState
{
    /// <summary>Schema version for forward-compatibility detection.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Unique identifier for this workflow instance.</summary>
    public required Guid WorkflowId { get; init; }

    /// <summary>Benchmark session identifier.</summary>
    public required Guid SessionId { get; init; }

    /// <summary>Experiment identifier.</summary>
    public required string ExperimentId { get; init; }

    /// <summary>Variant ID of the baseline (current) implementation.</summary>
    public required string BaselineVariantId { get; init; }

    /// <summary>Variant ID of the candidate implementation.</summary>
    public required string CandidateVariantId { get; init; }

    /// <summary>Number of samples required for each variant.</summary>
    public required int RequiredSamplesPerVariant { get; init; }

    /// <summary>Number of samples collected for the baseline stage.</summary>
    public required int BaselineSamples { get; init; }

    /// <summary>Number of samples collected for the candidate stage.</summary>
    public required int CandidateSamples { get; init; }

    /// <summary>Current workflow stage.</summary>
    public required ExperimentWorkflowStage Stage { get; init; }

    /// <summary>Timestamp when this workflow was created.</summary>
    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>Timestamp when this state was last updated.</summary>
    public required DateTimeOffset UpdatedAtUtc { get; init; }

    /// <summary>
    /// Stable journal transaction for the experimental candidate application.
    /// A non-null value means baseline restoration is still mandatory.
    /// </summary>
    public Guid? CandidateTransactionId { get; init; }

    /// <summary>Whether the baseline has been restored. False if restoration is pending.</summary>
    public bool BaselineRestored { get; init; }

    /// <summary>Absolute path to the exported final report, or null if not yet generated.</summary>
    public string? FinalReportPath { get; init; }

    /// <summary>Plain-language recommendation from the verdict, or null if not yet finalised.</summary>
    public string? Recommendation { get; init; }

    /// <summary>Last recoverable error summary, or null if no error.</summary>
    public string? LastError { get; init; }

    /// <summary>
    /// True when a candidate transaction exists but baseline restoration has not
    /// been reconciled locally. Closing is unsafe in this state.
    /// </summary>
    public bool HasUnrestoredExperimentalMutation => CandidateTransactionId is not null && !BaselineRestored;

    /// <summary>
    /// True when the workflow can be closed without stranding an experimental
    /// mutation. Baseline stages must have no candidate transaction; candidate
    /// stages must have one and must not yet be locally restored; completed stages
    /// must have one and must be locally restored.
    /// </summary>
    public bool CanCloseSafely => HasConsistentStageOwnership &&
        !HasUnrestoredExperimentalMutation;

    /// <summary>
    /// Maps each stage to the only transaction/restoration pairing it allows. Baseline stages have
    /// no transaction and count as restored, candidate and recovery stages hold one that is still
    /// unrestored, and finalize or completed stages hold one that has been restored. Any undefined
    /// stage value maps to false, so unknown stages always fail.
    /// </summary>
    private bool HasConsistentStageOwnership => Stage switch
    {
        ExperimentWorkflowStage.CollectingBaseline or
        ExperimentWorkflowStage.ReadyToApplyCandidate =>
            CandidateTransactionId is null && BaselineRestored,
        ExperimentWorkflowStage.CollectingCandidate or
        ExperimentWorkflowStage.ReadyToRestoreBaseline or
        ExperimentWorkflowStage.RestoringBaseline or
        ExperimentWorkflowStage.RecoveryRequired =>
            HasCandidateTransaction && !BaselineRestored,
        ExperimentWorkflowStage.ReadyToFinalize or
        ExperimentWorkflowStage.Completed =>
            HasCandidateTransaction && BaselineRestored,
        _ => false,
    };

    /// <summary>
    /// Guid.Empty counts as no transaction here, so a state carrying an all-zero id fails every
    /// candidate-stage check. HasUnrestoredExperimentalMutation still treats that same value as a
    /// live mutation.
    /// </summary>
    private bool HasCandidateTransaction => CandidateTransactionId is { } transactionId &&
        transactionId != Guid.Empty;

    /// <summary>Validates the state for internal consistency.</summary>
    /// <exception cref="InvalidOperationException">Thrown if state is internally inconsistent.</exception>
    public void Validate()
    {
        // Only schema 1 is accepted, so a state saved by a newer schema is rejected here and never
        // interpreted.
        if (SchemaVersion != 1)
            throw new InvalidOperationException("The workflow state schema version is unsupported.");
        // Enum.IsDefined guards against a numeric stage that deserialized without matching any
        // named member.
        if (!Enum.IsDefined(Stage) || !HasConsistentStageOwnership)
            throw new InvalidOperationException(
                "The workflow stage, candidate transaction and baseline restoration state are inconsistent.");

        // Empty identifiers would let unrelated workflows or sessions collide, so both must be
        // set.
        if (WorkflowId == Guid.Empty || SessionId == Guid.Empty)
            throw new InvalidOperationException("Workflow and benchmark session IDs are required.");
        ArgumentException.ThrowIfNullOrWhiteSpace(ExperimentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(BaselineVariantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(CandidateVariantId);
        // Compared case-insensitively, so "Fast" and "fast" count as the same variant and are
        // rejected.
        if (string.Equals(BaselineVariantId, CandidateVariantId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Baseline and candidate variants must be different.");
        // Counts must stay within 0..RequiredSamplesPerVariant. With 10 required, 10 is valid and
        // 11 throws, and a required count of zero is rejected outright.
        if (RequiredSamplesPerVariant <= 0 ||
            BaselineSamples < 0 || CandidateSamples < 0 ||
            BaselineSamples > RequiredSamplesPerVariant ||
            CandidateSamples > RequiredSamplesPerVariant)
            throw new InvalidOperationException("The workflow sample counts are invalid.");
        // Equal timestamps are allowed, which covers a state saved in the same instant it was
        // created.
        if (UpdatedAtUtc < CreatedAtUtc)
            throw new InvalidOperationException("The workflow update time precedes its creation time.");

        // Completion needs a report path on top of the ownership check, and restoration is checked
        // again here as well.
        if (Stage == ExperimentWorkflowStage.Completed)
        {
            if (!BaselineRestored || string.IsNullOrWhiteSpace(FinalReportPath))
                throw new InvalidOperationException(
                    "A completed experiment requires verified baseline restoration and a final report.");
        }
    }
}
