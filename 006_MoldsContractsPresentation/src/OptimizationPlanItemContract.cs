/*
 * Each plan row stores raw facts at initialization and derives its display labels from them.
 * Validate enforces the required text and the default-selection rule, but only when it is called.
 */
namespace Molds.Contracts.Presentation;

/// <summary>
/// One row in the optimization plan. The UI renders this contract directly so
/// every visible safety fact comes from the same immutable projection.
/// </summary>
public sealed record OptimizationPlanItemContract
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public required UiCategory Category { get; init; }

    public required UiRiskLevel RiskLevel { get; init; }

    public required OptimizationPlanBucket Bucket { get; init; }

    public required string Reason { get; init; }

    public bool RequiresRestart { get; init; }

    public bool IsReversible { get; init; }

    public bool RequiresBenchmark { get; init; }

    /// <summary>
    /// Only immediate, reversible, restart-free tweaks that need no benchmark
    /// may be preselected.
    /// </summary>
    public bool SelectedByDefault { get; init; }

    /// <summary>
    /// Three categories get hand-written labels, and any other value shows its enum name.
    /// </summary>
    public string CategoryLabel => Category switch
    {
        UiCategory.Gpu => "GPU",
        UiCategory.Cpu => "CPU",
        UiCategory.InputAndUsb => "Input & USB",
        _ => Category.ToString()
    };

    /// <summary>
    /// Immediate rows show "Selected" when SelectedByDefault is true and "Ready" otherwise.
    /// </summary>
    public string BucketLabel => Bucket switch
    {
        OptimizationPlanBucket.Immediate => SelectedByDefault ? "Selected" : "Ready",
        OptimizationPlanBucket.Benchmark => "Benchmark",
        OptimizationPlanBucket.Review => "Manual review",
        OptimizationPlanBucket.Blocker => "Blocked",
        _ => Bucket.ToString()
    };

    /// <summary>
    /// A risk level named X renders as "X risk".
    /// </summary>
    public string RiskLabel => $"{RiskLevel} risk";

    public string RestartLabel => RequiresRestart
        ? "Restart may be required"
        : "No restart";

    public string RestoreLabel => IsReversible
        ? "Reversible"
        : "No automatic restore";

    public void Validate()
    {
        // Required members must be assigned but can still be null, empty or whitespace, so these
        // checks reject such text.
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(Reason);

        // The bucket check runs first, so a preselected non-immediate row fails with this message
        // even if it is also irreversible.
        if (SelectedByDefault && Bucket != OptimizationPlanBucket.Immediate)
            throw new ArgumentException("Only immediate plan items may be selected by default.");

        // For example, a preselected Immediate, reversible row with RequiresRestart set passes the
        // bucket check but throws here.
        if (SelectedByDefault &&
            (!IsReversible || RequiresBenchmark || RequiresRestart))
        {
            throw new ArgumentException(
                "Default-selected plan items must be reversible, immediate, and restart-free.");
        }
    }
}
