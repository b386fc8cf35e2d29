/*
 * Holds a list of plan items and derives everything else from it on each read: per-bucket arrays,
 * their counts and flags, a status label and a summary sentence. Nothing is cached, so every
 * count, flag and text rebuilds its bucket arrays from Items. Validate checks the timestamp, the
 * preview flag and case-insensitive ID uniqueness, then calls each item's own Validate.
 */
namespace Molds.Contracts.Presentation;

public sealed record OptimizationPlanContract
{
    public required IReadOnlyList<OptimizationPlanItemContract> Items { get; init; }

    public required DateTimeOffset GeneratedAtUtc { get; init; }

    /// <summary>
    /// Defaults to true, and Validate throws for any instance where this was set to false.
    /// </summary>
    public bool IsPreviewOnly { get; init; } = true;

    /// <summary>
    /// Each bucket property filters Items again and copies the matches into a new array, so every
    /// read of a count or flag repeats the scan.
    /// </summary>
    public IReadOnlyList<OptimizationPlanItemContract> ImmediateItems =>
        Items.Where(item => item.Bucket == OptimizationPlanBucket.Immediate).ToArray();

    public IReadOnlyList<OptimizationPlanItemContract> BenchmarkItems =>
        Items.Where(item => item.Bucket == OptimizationPlanBucket.Benchmark).ToArray();

    public IReadOnlyList<OptimizationPlanItemContract> ReviewItems =>
        Items.Where(item => item.Bucket == OptimizationPlanBucket.Review).ToArray();

    public IReadOnlyList<OptimizationPlanItemContract> BlockerItems =>
        Items.Where(item => item.Bucket == OptimizationPlanBucket.Blocker).ToArray();

    public int ImmediateCount => ImmediateItems.Count;

    public int BenchmarkCount => BenchmarkItems.Count;

    public int ReviewCount => ReviewItems.Count;

    public int BlockerCount => BlockerItems.Count;

    public int SelectedCount => Items.Count(item => item.SelectedByDefault);

    public bool HasImmediateItems => ImmediateCount > 0;

    public bool HasBenchmarkItems => BenchmarkCount > 0;

    public bool HasReviewItems => ReviewCount > 0;

    public bool HasBlockers => BlockerCount > 0;

    /// <summary>
    /// The checks run in priority order, so blockers win even when immediate items exist. A plan
    /// with one blocker and three immediate items reads Recovery required.
    /// </summary>
    public string StatusLabel =>
        HasBlockers ? "Recovery required" :
        HasImmediateItems ? "Ready for review" :
        HasBenchmarkItems ? "Benchmarks pending" :
        HasReviewItems ? "Manual review" :
        "No changes recommended";

    public string Summary
    {
        get
        {
            if (HasBlockers)
            {
                return "The plan is blocked until the outstanding recovery state is resolved.";
            }

            if (!HasImmediateItems)
            {
                if (HasBenchmarkItems)
                {
                    // When BenchmarkCount is 1 the suffix is empty, giving experiment. When it is
                    // 2 the text reads experiments.
                    return $"No immediate changes are recommended. {BenchmarkCount} experiment{(BenchmarkCount == 1 ? string.Empty : "s")} require measurement before a decision.";
                }

                return HasReviewItems
                    ? "No automatic changes are selected. Optional or restart-sensitive items remain available for manual review."
                    : "No changes are selected in this preview.";
            }

            return $"{ImmediateCount} reversible recommendation{(ImmediateCount == 1 ? string.Empty : "s")} can be reviewed before execution is enabled.";
        }
    }

    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(Items);

        if (GeneratedAtUtc == default)
        {
            throw new ArgumentException("The optimization plan generation timestamp is required.");
        }

        if (!IsPreviewOnly)
        {
            throw new ArgumentException("The optimization plan must remain preview-only.");
        }

        // IDs that differ only in letter case count as duplicates. For example, IDs a and A
        // collapse to one distinct value, so two items give a distinct count of one and this
        // throws.
        if (Items.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Items.Count)
        {
            throw new ArgumentException("Optimization plan item IDs must be unique.");
        }

        foreach (OptimizationPlanItemContract item in Items)
        {
            item.Validate();
        }
    }
}
