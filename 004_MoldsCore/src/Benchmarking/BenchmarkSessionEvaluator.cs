/*
 * Turns a benchmark session into a report that compares one baseline variant with one candidate
 * variant, metric by metric. Evaluate first runs the validator and stops with an Invalid report on
 * any error. Otherwise it compares each metric through CompareMetric, which gathers sorted samples
 * with Samples and takes their medians with Median. Only metrics marked Required decide the
 * overall outcome, and a required metric without both medians turns the whole report into
 * InsufficientData. Optional metrics are still compared and listed in the report but never change
 * its outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Molds.Core.Benchmarking;

/// <summary>
/// Applies explicit thresholds to two-variant benchmark samples. This avoids hidden scores or product-ranking logic
/// in the reusable engine.
/// </summary>
public sealed class BenchmarkSessionEvaluator
{
    /// <summary>
    /// Evaluate calls this before reading any samples. Any validation error stops evaluation, so
    /// later steps can rely on an experiment, two distinct non-empty variant IDs, unique metric
    /// IDs, positive thresholds and finite observation values.
    /// </summary>
    private readonly BenchmarkSessionValidator _validator = new();

    public BenchmarkEvaluationReport Evaluate(BenchmarkSessionDocument session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var validationErrors = _validator.Validate(session);
        if (validationErrors.Count > 0)
        {
            return Invalid(session, validationErrors);
        }

        var comparisons = session.Experiment.Metrics
            .Select(metric => CompareMetric(session, metric))
            .ToArray();
        // Ordinal, so lookups match the case-sensitive IDs that the validator checked for
        // duplicates.
        var requiredMetricIds = session.Experiment.Metrics
            .Where(metric => metric.Required)
            .Select(metric => metric.Id)
            .ToHashSet(StringComparer.Ordinal);

        // Medians are null only when CompareMetric returned early for too few samples. A
        // zero-baseline comparison still carries both medians, so it passes this check and is
        // later counted as inconclusive.
        if (comparisons.Any(comparison =>
                requiredMetricIds.Contains(comparison.MetricId) &&
                (comparison.BaselineMedian is null || comparison.CandidateMedian is null)))
        {
            return new BenchmarkEvaluationReport
            {
                SessionId = session.SessionId,
                ExperimentId = session.Experiment.Id,
                Status = BenchmarkEvaluationStatus.InsufficientData,
                OverallOutcome = BenchmarkOverallOutcome.NotEvaluated,
                Summary = $"Each required metric needs at least {session.Experiment.MinimumMeasuredRuns} finite samples for both variants.",
                Metrics = comparisons
            };
        }

        // Optional metrics are dropped here, so an optional regression can never make the overall
        // outcome Regressed or Mixed.
        var actionableResults = comparisons
            .Where(comparison => requiredMetricIds.Contains(comparison.MetricId))
            .ToArray();
        var hasImprovement = actionableResults.Any(comparison => comparison.Outcome == BenchmarkMetricOutcome.Improved);
        var hasRegression = actionableResults.Any(comparison => comparison.Outcome == BenchmarkMetricOutcome.Regressed);
        // For example, required outcomes Improved and Inconclusive give Improved, and Improved
        // plus Regressed give Mixed. If no metric is required, the list is empty and the result is
        // Inconclusive.
        var overall = hasImprovement && hasRegression
            ? BenchmarkOverallOutcome.Mixed
            : hasImprovement
                ? BenchmarkOverallOutcome.Improved
                : hasRegression
                    ? BenchmarkOverallOutcome.Regressed
                    : BenchmarkOverallOutcome.Inconclusive;

        return new BenchmarkEvaluationReport
        {
            SessionId = session.SessionId,
            ExperimentId = session.Experiment.Id,
            Status = BenchmarkEvaluationStatus.Succeeded,
            OverallOutcome = overall,
            Summary = overall switch
            {
                BenchmarkOverallOutcome.Improved => "The candidate crossed the configured improvement threshold without a measured regression.",
                BenchmarkOverallOutcome.Regressed => "The candidate regressed at least one metric and improved none.",
                BenchmarkOverallOutcome.Mixed => "The candidate improved and regressed different metrics; user priorities must decide.",
                _ => "No metric crossed its configured meaningful-change threshold."
            },
            Metrics = comparisons
        };
    }

    /// <summary>
    /// Builds the comparison for one metric. The early returns leave the medians or the improvement
    /// percentage unset, and Evaluate reads missing medians as missing data.
    /// </summary>
    private static BenchmarkMetricComparison CompareMetric(BenchmarkSessionDocument session, BenchmarkMetricDefinition metric)
    {
        var baseline = Samples(session, session.Experiment.Baseline.Id, metric.Id);
        var candidate = Samples(session, session.Experiment.Candidate.Id, metric.Id);
        var required = session.Experiment.MinimumMeasuredRuns;
        // A metric with no observations at all lands here with both counts at zero.
        if (baseline.Length < required || candidate.Length < required)
        {
            var consequence = metric.Required
                ? $"At least {required} samples per variant are required."
                : $"Optional metric: add at least {required} samples per variant to evaluate it.";
            return new BenchmarkMetricComparison
            {
                MetricId = metric.Id,
                Name = metric.Name,
                Unit = metric.Unit,
                BaselineSampleCount = baseline.Length,
                CandidateSampleCount = candidate.Length,
                Outcome = BenchmarkMetricOutcome.Inconclusive,
                Message = consequence
            };
        }

        var baselineMedian = Median(baseline);
        var candidateMedian = Median(candidate);
        // double.Epsilon is the smallest positive double, so only a median of exactly zero or the
        // tiniest subnormal is caught. A baseline of 0.001 still divides normally and can yield
        // very large percentages.
        if (Math.Abs(baselineMedian) <= double.Epsilon)
        {
            return new BenchmarkMetricComparison
            {
                MetricId = metric.Id,
                Name = metric.Name,
                Unit = metric.Unit,
                BaselineSampleCount = baseline.Length,
                CandidateSampleCount = candidate.Length,
                BaselineMedian = baselineMedian,
                CandidateMedian = candidateMedian,
                Outcome = BenchmarkMetricOutcome.Inconclusive,
                Message = "A zero baseline cannot produce a stable percentage comparison."
            };
        }

        // The sign is flipped by direction so that a positive result always means better. For
        // LowerIsBetter with baseline 200 and candidate 150, the result is (200-150)/200*100 = 25;
        // HigherIsBetter with the same numbers gives -25. Dividing by the absolute baseline keeps
        // the sign meaningful for negative baselines.
        var improvement = metric.Direction == BenchmarkMetricDirection.LowerIsBetter
            ? (baselineMedian - candidateMedian) / Math.Abs(baselineMedian) * 100
            : (candidateMedian - baselineMedian) / Math.Abs(baselineMedian) * 100;
        // Both bounds are inclusive. With MeaningfulChangePercent 5, a change of 5 is Improved, -5
        // is Regressed, and anything strictly between them is Inconclusive.
        var outcome = improvement >= metric.MeaningfulChangePercent
            ? BenchmarkMetricOutcome.Improved
            : improvement <= -metric.MeaningfulChangePercent
                ? BenchmarkMetricOutcome.Regressed
                : BenchmarkMetricOutcome.Inconclusive;

        return new BenchmarkMetricComparison
        {
            MetricId = metric.Id,
            Name = metric.Name,
            Unit = metric.Unit,
            BaselineSampleCount = baseline.Length,
            CandidateSampleCount = candidate.Length,
            BaselineMedian = baselineMedian,
            CandidateMedian = candidateMedian,
            ImprovementPercent = improvement,
            Outcome = outcome,
            Message = outcome switch
            {
                BenchmarkMetricOutcome.Improved => "Candidate median improved beyond the threshold.",
                BenchmarkMetricOutcome.Regressed => "Candidate median regressed beyond the threshold.",
                _ => "The median change remained inside the inconclusive band."
            }
        };
    }

    /// <summary>
    /// Matches observations on variant ID and metric ID ordinally, then sorts the values ascending,
    /// the order Median relies on.
    /// </summary>
    private static double[] Samples(BenchmarkSessionDocument session, string variantId, string metricId) =>
        session.Observations
            .Where(observation => observation.VariantId.Equals(variantId, StringComparison.Ordinal) &&
                                  observation.MetricId.Equals(metricId, StringComparison.Ordinal))
            .Select(observation => observation.Value)
            .OrderBy(value => value)
            .ToArray();

    /// <summary>
    /// Expects an ascending list with at least one value; callers pass at least MinimumMeasuredRuns
    /// values, which the validator keeps at 3 or more. For [1,3,8,9], middle is 2 and the result is
    /// (3+8)/2 = 5.5; for [1,3,8], the result is sorted[1] = 3.
    /// </summary>
    private static double Median(IReadOnlyList<double> sorted)
    {
        var middle = sorted.Count / 2;
        return sorted.Count % 2 == 0
            ? (sorted[middle - 1] + sorted[middle]) / 2
            : sorted[middle];
    }

    /// <summary>
    /// Handles a null experiment, one of the ways validation can fail, by falling back to
    /// string.Empty for the experiment ID.
    /// </summary>
    private static BenchmarkEvaluationReport Invalid(BenchmarkSessionDocument session, IReadOnlyList<string> errors) =>
        new()
        {
            SessionId = session.SessionId,
            ExperimentId = session.Experiment?.Id ?? string.Empty,
            Status = BenchmarkEvaluationStatus.Invalid,
            OverallOutcome = BenchmarkOverallOutcome.NotEvaluated,
            Summary = "The benchmark session document is invalid.",
            Metrics = [],
            ValidationErrors = errors
        };
}
