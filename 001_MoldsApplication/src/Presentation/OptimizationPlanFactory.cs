/*
 * Projects tweak cards into a preview-only optimization plan. Each card is validated and then
 * either dropped or placed in the Blocker, Benchmark, Immediate or Review bucket with a reason;
 * Item builds and validates each plan item. Create then clears default selection from immediate
 * items whenever any blocker exists, orders the items and validates the finished plan.
 */
using Molds.Contracts.Presentation;

namespace Molds.Application.Presentation;

public sealed class OptimizationPlanFactory
{
    public OptimizationPlanContract Create(
        IEnumerable<TweakCardContract> cards,
        DateTimeOffset? generatedAtUtc = null)
    {
        ArgumentNullException.ThrowIfNull(cards);

        // CreateItem returns null for cards that do not belong in the plan; Where and Cast drop
        // those and restore the non-nullable type.
        var projected = cards
            .Select(CreateItem)
            .Where(item => item is not null)
            .Cast<OptimizationPlanItemContract>()
            .ToArray();
        var hasBlocker = projected.Any(item => item.Bucket == OptimizationPlanBucket.Blocker);
        // When a blocker exists, immediate items are copied with SelectedByDefault set to false,
        // so nothing starts preselected while a failure or recovery is unresolved. Items are
        // ordered by bucket enum value, then category, then title ignoring case, so "apply" sorts
        // before "Beta".
        var ordered = projected
            .Select(item => hasBlocker && item.Bucket == OptimizationPlanBucket.Immediate
                ? item with { SelectedByDefault = false }
                : item)
            .OrderBy(item => item.Bucket)
            .ThenBy(item => item.Category)
            .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A missing timestamp falls back to the current UTC time.
        var plan = new OptimizationPlanContract
        {
            Items = ordered,
            GeneratedAtUtc = generatedAtUtc ?? DateTimeOffset.UtcNow,
            IsPreviewOnly = true
        };
        plan.Validate();
        return plan;
    }

    /// <summary>
    /// The rules are checked in order and the first match wins: excluded states, then blockers,
    /// then benchmark needs, then immediate, then review. For example, a Failed card that also
    /// requires a benchmark lands in Blocker.
    /// </summary>
    private static OptimizationPlanItemContract? CreateItem(TweakCardContract card)
    {
        ArgumentNullException.ThrowIfNull(card);
        card.Validate();

        // Cards that are scanning, not applicable, applied, restored, already optimized, or still
        // applying or verifying produce no plan item.
        if (card.State is TweakCardState.Scanning or TweakCardState.NotApplicable
            or TweakCardState.Applied or TweakCardState.Restored
            or TweakCardState.AlreadyOptimized or TweakCardState.Applying or TweakCardState.Verifying)
        {
            return null;
        }

        if (card.State is TweakCardState.RecoveryRequired or TweakCardState.Restoring
            or TweakCardState.Blocked
            or TweakCardState.Failed)
        {
            return Item(
                card,
                OptimizationPlanBucket.Blocker,
                "Resolve the incomplete or failed operation before preparing another optimization plan.",
                false);
        }

        // RequiresBenchmark routes a card here whatever its state, so a Recommended low-risk card
        // that needs a benchmark never reaches the immediate bucket.
        if (card.RequiresBenchmark || card.State == TweakCardState.BenchmarkRequired)
        {
            return Item(
                card,
                OptimizationPlanBucket.Benchmark,
                "A controlled automatic comparison is required before either state can be recommended.",
                false);
        }

        // This is the only branch that selects by default: recommended, reversible, Safe or Low
        // risk, and no restart.
        if (card.State == TweakCardState.Recommended
            && card.IsReversible
            && card.RiskLevel is UiRiskLevel.Safe or UiRiskLevel.Low
            && !card.RequiresRestart)
        {
            return Item(
                card,
                OptimizationPlanBucket.Immediate,
                "Detected as recommended, reversible, and suitable for a restart-free transaction after confirmation.",
                true);
        }

        if (card.State is TweakCardState.Available or TweakCardState.Recommended or TweakCardState.RestartRequired)
        {
            // The reason names the first matching concern: irreversibility, then Moderate or High
            // risk, then a restart, otherwise optional. For example, a reversible High-risk card
            // that needs a restart gets the risk message.
            return Item(
                card,
                OptimizationPlanBucket.Review,
                !card.IsReversible
                    ? "This item has no automatic exact-state restore and cannot be selected automatically."
                    : card.RiskLevel is UiRiskLevel.Moderate or UiRiskLevel.High
                        ? "The detected risk level requires explicit manual review."
                        : card.RequiresRestart || card.State == TweakCardState.RestartRequired
                            ? "This item may require a restart and remains outside the default immediate plan."
                            : "This item is optional and is not selected automatically.",
                false);
        }

        // Any state not handled above is left out of the plan.
        return null;
    }

    private static OptimizationPlanItemContract Item(
        TweakCardContract card,
        OptimizationPlanBucket bucket,
        string reason,
        bool selectedByDefault)
    {
        var projected = new OptimizationPlanItemContract
        {
            Id = card.Id,
            Title = card.Title,
            Category = card.Category,
            RiskLevel = card.RiskLevel,
            Bucket = bucket,
            Reason = reason,
            RequiresRestart = card.RequiresRestart,
            IsReversible = card.IsReversible,
            RequiresBenchmark = card.RequiresBenchmark,
            SelectedByDefault = selectedByDefault
        };
        // Each item is validated as it is built, before Create validates the whole plan.
        projected.Validate();
        return projected;
    }
}
