/*
 * Turns a benchmark session into one recommendation by running it through a
 * BenchmarkSessionEvaluator and then reading the evaluation's status and the outcomes of the
 * required metrics. An Invalid or InsufficientData status ends the decision early. Otherwise a
 * regression on any required metric outweighs any improvement, an improvement selects the
 * candidate, and anything else keeps the baseline. Every branch builds its report through Create,
 * so the full evaluation always goes with the decision.
 */
namespace Molds.Core.Benchmarking;

/// <summary>
/// Produces a deterministic keep-or-rollback recommendation from benchmark evidence.
/// </summary>
public sealed class BenchmarkRecommendationEngine
{
    private readonly BenchmarkSessionEvaluator _evaluator = new();

    public BenchmarkRecommendationReport Recommend(BenchmarkSessionDocument session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var evaluation = _evaluator.Evaluate(session);

        if (evaluation.Status == BenchmarkEvaluationStatus.Invalid)
        {
            // No variant can be recommended from an invalid session, so the variant id is left
            // empty instead of naming the baseline.
            return Create(
                session,
                evaluation,
                BenchmarkRecommendationAction.Invalid,
                string.Empty,
                "The session is invalid and cannot produce a recommendation.");
        }

        if (
            evaluation.Status
            == BenchmarkEvaluationStatus.InsufficientData
        )
        {
            return Create(
                session,
                evaluation,
                BenchmarkRecommendationAction.InsufficientData,
                session.Experiment.Baseline.Id,
                "Keep the baseline until every required metric has enough samples for both variants.");
        }

        // Ordinal set of required metric ids, so comparisons for optional metrics never affect the
        // decision. If no metric is required, the set is empty and the code falls through to the
        // final KeepBaseline branch.
        var requiredMetricIds = session
            .Experiment
            .Metrics
            .Where(static metric => metric.Required)
            .Select(static metric => metric.Id)
            .ToHashSet(StringComparer.Ordinal);

        var requiredComparisons = evaluation
            .Metrics
            .Where(comparison => requiredMetricIds.Contains(comparison.MetricId))
            .ToArray();

        // Regressions are checked before improvements. If the candidate improves one required
        // metric and regresses another, the result is still KeepBaseline.
        if (
            requiredComparisons.Any(comparison =>
                comparison.Outcome == BenchmarkMetricOutcome.Regressed
            )
        )
        {
            return Create(
                session,
                evaluation,
                BenchmarkRecommendationAction.KeepBaseline,
                session.Experiment.Baseline.Id,
                "The candidate regressed at least one required metric. Restore and keep the baseline state.");
        }

        if (
            requiredComparisons.Any(comparison =>
                comparison.Outcome == BenchmarkMetricOutcome.Improved
            )
        )
        {
            return Create(
                session,
                evaluation,
                BenchmarkRecommendationAction.KeepCandidate,
                session.Experiment.Candidate.Id,
                "The candidate improved at least one required metric without a measured required-metric regression.");
        }

        // Reached when no required comparison is Regressed or Improved, for example when all of
        // them are unchanged.
        return Create(
            session,
            evaluation,
            BenchmarkRecommendationAction.KeepBaseline,
            session.Experiment.Baseline.Id,
            "No required metric demonstrated a repeatable improvement. Keep the known baseline state.");
    }

    private static BenchmarkRecommendationReport Create(
        BenchmarkSessionDocument session,
        BenchmarkEvaluationReport evaluation,
        BenchmarkRecommendationAction action,
        string variantId,
        string summary
    )
    {
        return new BenchmarkRecommendationReport
        {
            SessionId = session.SessionId,
            ExperimentId = session.Experiment.Id,
            Action = action,
            RecommendedVariantId = variantId,
            Summary = summary,
            Evaluation = evaluation
        };
    }
}
