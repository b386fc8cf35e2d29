/*
 * Holds the display state of one guarded execution together with its workflow steps, derives
 * progress and state flags from them, and checks their consistency in Validate. The properties are
 * init-only, so an update means building a new record, for example with a with expression.
 * Validate runs only when called. Percentage uses the optional override first and otherwise counts
 * finished steps. Validate ties each overall State to the step states it requires.
 */
namespace Molds.Contracts.Presentation;

/// <summary>
/// Application-owned presentation of a guarded optimization execution from explicit preflight opt-in through
/// verification, share preparation, or safe restoration.
/// </summary>
/// <remarks>
/// This model deliberately has no registry paths, service names, package identifiers, process handles, hardware
/// identifiers, or Windows configuration mutation capability.
/// </remarks>
public sealed record ExecutionExperienceContract
{
    public required Guid OperationId { get; init; }

    public required string Title { get; init; }

    public required string Subtitle { get; init; }

    public required string StageLabel { get; init; }

    public required string Message { get; init; }

    public required ExecutionExperienceState State { get; init; }

    public required IReadOnlyList<ExecutionStepContract> Steps { get; init; }

    /// <summary>
    /// Indicates this execution was only simulated. Preview executions never mutate Windows configuration.
    /// </summary>
    public bool IsPreviewOnly { get; init; }

    /// <summary>
    /// Indicates Molds successfully changed at least one approved Windows setting during this execution.
    /// </summary>
    public bool WindowsConfigurationChangesMade { get; init; }

    public int AppliedCount { get; init; }

    public int AlreadyOptimizedCount { get; init; }

    public int SkippedCount { get; init; }

    public bool RestartRequired { get; init; }

    /// <summary>
    /// Optional fixed display percentage. Null derives progress from completed workflow steps.
    /// </summary>
    public int? ProgressPercentageOverride { get; init; }

    /// <summary>
    /// Restored steps count as finished alongside completed ones, so a rolled-back run can still
    /// reach full progress.
    /// </summary>
    public int CompletedSteps => Steps.Count(step => step.State is ExecutionStepState.Completed or ExecutionStepState.Restored);

    public int TotalSteps => Steps.Count;

    /// <summary>
    /// An override takes priority and is clamped to 0 to 100. Otherwise the finished share goes
    /// through Math.Round's default banker's rounding: 1 of 8 steps gives 12.5, shown as 12, and 3
    /// of 8 gives 37.5, shown as 38. An empty step list yields 0 instead of dividing by zero.
    /// </summary>
    public int Percentage => ProgressPercentageOverride is { } percentageOverride
        ? Math.Clamp(percentageOverride, 0, 100)
        : TotalSteps is 0
            ? 0
            : Math.Clamp((int)Math.Round(CompletedSteps * 100d / TotalSteps), 0, 100);

    public bool IsRunning => State is ExecutionExperienceState.Running;

    public bool IsSucceeded => State is ExecutionExperienceState.Succeeded;

    public bool IsFailedAndRestored => State is ExecutionExperienceState.FailedAndRestored;

    public bool IsBlocked => State is ExecutionExperienceState.Blocked;

    public bool IsRecoveryRequired => State is ExecutionExperienceState.RecoveryRequired;

    public bool CanClose => !IsRunning;

    public void Validate()
    {
        if (OperationId == Guid.Empty)
        {
            throw new ArgumentException("The operation ID is required.", nameof(OperationId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(Subtitle);
        ArgumentException.ThrowIfNullOrWhiteSpace(StageLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(Message);
        ArgumentNullException.ThrowIfNull(Steps);

        // Idle is accepted only for previews; a real run must have moved past it.
        if (!IsPreviewOnly && State is ExecutionExperienceState.Idle)
        {
            throw new ArgumentException("A non-preview execution contract cannot remain idle.");
        }

        // Percentage clamps an out-of-range override, but Validate rejects it.
        if (ProgressPercentageOverride is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ProgressPercentageOverride),
                "Execution progress must be between 0 and 100.");
        }

        if (Steps.Count is 0)
        {
            throw new ArgumentException("At least one execution step is required.", nameof(Steps));
        }

        // Ids are compared ignoring case, so ids that differ only in letter case count as
        // duplicates.
        if (Steps.Select(step => step.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Steps.Count)
        {
            throw new ArgumentException("Execution step IDs must be unique.", nameof(Steps));
        }

        foreach (var step in Steps)
        {
            // Each step's own field checks run before the cross-step rules below.
            step.Validate();
        }

        // While running, zero active steps and two or more active steps both fail.
        if (State is ExecutionExperienceState.Running && Steps.Count(step => step.State is ExecutionStepState.Active) != 1)
        {
            throw new ArgumentException("A running execution must expose exactly one active step.");
        }

        // Only Completed satisfies success, so a Restored step fails here even though
        // CompletedSteps counts it.
        if (State is ExecutionExperienceState.Succeeded && Steps.Any(step => step.State is not ExecutionStepState.Completed))
        {
            throw new ArgumentException("A successful execution must complete every step.");
        }

        if (State is ExecutionExperienceState.FailedAndRestored
            && !Steps.Any(step => step.State is ExecutionStepState.Restored))
        {
            throw new ArgumentException("A restored failure must expose at least one restored step.");
        }

        // Blocked and RecoveryRequired both need at least one Failed step, and neither checks
        // which step failed.
        if (State is ExecutionExperienceState.Blocked
            && !Steps.Any(step => step.State is ExecutionStepState.Failed))
        {
            throw new ArgumentException("A blocked execution must expose a failed preflight step.");
        }

        if (State is ExecutionExperienceState.RecoveryRequired
            && !Steps.Any(step => step.State is ExecutionStepState.Failed))
        {
            throw new ArgumentException("A recovery-required execution must expose a failed step.");
        }

        // Keeps IsPreviewOnly and WindowsConfigurationChangesMade from both being true.
        if (IsPreviewOnly && WindowsConfigurationChangesMade)
        {
            throw new ArgumentException("A preview execution cannot report Windows configuration changes.");
        }
    }
}
