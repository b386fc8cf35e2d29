/*
 * Builds a desktop scan summary by counting tweak cards by state and by flag. Create copies the
 * cards into an array, validates each card, derives the counts and validates the finished summary
 * before returning it.
 */
using Molds.Contracts.Presentation;

namespace Molds.Application.Presentation;

public sealed class DesktopScanSummaryFactory
{
    public DesktopScanSummaryContract Create(
        IEnumerable<TweakCardContract> cards,
        DateTimeOffset? lastScanUtc = null,
        bool isElevated = false)
    {
        ArgumentNullException.ThrowIfNull(cards);

        // Copied once because several Count calls below enumerate the cards; a lazy source would
        // otherwise be re-run for each call.
        var materialized = cards.ToArray();
        foreach (var card in materialized)
            card.Validate();

        // Unsupported and NotSupported are both unavailable; supported is the rest, e.g. 40 cards with
        // 6 unavailable gives 34 supported.
        var unavailableCount = materialized.Count(card =>
            card.State is TweakCardState.Unsupported or TweakCardState.NotSupported);
        var summary = new DesktopScanSummaryContract
        {
            TotalCardCount = materialized.Length,
            SupportedCount = materialized.Length - unavailableCount,
            OptimizedCount = materialized.Count(card =>
                card.State is TweakCardState.AlreadyOptimized or TweakCardState.Applied or TweakCardState.RestartRequired),
            ReviewCount = materialized.Count(card =>
                card.State is TweakCardState.Recommended or TweakCardState.Optional or TweakCardState.RecoveryRequired
                    or TweakCardState.Failed),
            BenchmarkCount = materialized.Count(card => card.RequiresBenchmark),
            ReversibleCount = materialized.Count(card => card.IsReversible),
            UnavailableCount = unavailableCount,
            LastScanUtc = lastScanUtc,
            IsElevated = isElevated
        };
        summary.Validate();
        return summary;
    }
}
