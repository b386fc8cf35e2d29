/*
 * Checks a benchmark session document for structural and numeric problems and returns readable
 * messages. It throws only for a null session or a null expected definition. Validate collects
 * every problem it can, and returns early only when a missing experiment, metric list or variant
 * would make later checks meaningless. Before returning it drops repeated messages.
 * ValidateAgainstDefinition runs Validate, then compares the submitted experiment field by field
 * with an expected definition and reports any changed IDs, run counts, restart flag or metric
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Molds.Core.Benchmarking;

/// <summary>
/// Validates imported benchmark documents. Metadata and numeric range checks produce errors that the caller can
/// show verbatim.
/// </summary>
public sealed class BenchmarkSessionValidator
{
    public IReadOnlyList<string> Validate(BenchmarkSessionDocument session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var errors = new List<string>();
        if (session.SessionId == Guid.Empty)
        {
            errors.Add("The session ID must not be empty.");
        }

        var experiment = session.Experiment;
        if (experiment is null)
        {
            errors.Add("The experiment definition is required.");
            // Returns at once because every later check reads the experiment. At most two messages
            // exist here, so skipping Distinct changes nothing.
            return errors;
        }

        if (string.IsNullOrWhiteSpace(experiment.Id))
        {
            errors.Add("The experiment ID is required.");
        }
        // The evaluator treats this value as the number of samples needed per variant, so a floor
        // of 3 keeps every median computed over at least three values.
        if (experiment.MinimumMeasuredRuns < 3)
        {
            errors.Add("MinimumMeasuredRuns must be at least 3.");
        }
        if (experiment.WarmupRuns < 0)
        {
            errors.Add("WarmupRuns must not be negative.");
        }
        // Gathers all variant problems into one message. Because of short-circuiting, the ordinal
        // equality check runs only after both IDs are known to be non-null.
        if (experiment.Baseline is null || experiment.Candidate is null ||
            string.IsNullOrWhiteSpace(experiment.Baseline.Id) || string.IsNullOrWhiteSpace(experiment.Candidate.Id) ||
            experiment.Baseline.Id.Equals(experiment.Candidate.Id, StringComparison.Ordinal))
        {
            errors.Add("Baseline and candidate variants require distinct non-empty IDs.");
        }
        // Stops here because the duplicate and observation checks below need a metric list.
        if (experiment.Metrics is null || experiment.Metrics.Count == 0)
        {
            errors.Add("At least one metric is required.");
            return errors.Distinct(StringComparer.Ordinal).ToArray();
        }

        foreach (var metric in experiment.Metrics)
        {
            if (metric is null)
            {
                errors.Add("Metric entries must not be null.");
                continue;
            }

            if (string.IsNullOrWhiteSpace(metric.Id) || string.IsNullOrWhiteSpace(metric.Name))
            {
                errors.Add("Metric IDs and names are required.");
            }
            // IsFinite rejects NaN and infinities. A positive value keeps the evaluator's Improved
            // and Regressed bands apart; with a threshold of 0, an unchanged median would count as
            // Improved.
            if (!double.IsFinite(metric.MeaningfulChangePercent) || metric.MeaningfulChangePercent <= 0)
            {
                errors.Add($"Metric '{metric.Id}' requires a positive finite threshold.");
            }
        }

        // Reports only the first duplicated ID in list order. Null entries and blank IDs are
        // skipped because the loop above already reported them.
        var duplicateMetric = experiment.Metrics
            .Where(metric => metric is not null && !string.IsNullOrWhiteSpace(metric.Id))
            .GroupBy(metric => metric.Id, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicateMetric is not null)
        {
            errors.Add($"Duplicate metric ID: {duplicateMetric.Key}.");
        }

        // The variant set below needs both variant objects, and a missing one already has its
        // error recorded.
        if (experiment.Baseline is null || experiment.Candidate is null)
        {
            return errors.Distinct(StringComparer.Ordinal).ToArray();
        }

        // Blank or identical variant IDs still form this set. Such documents already carry an
        // error, and the set only keeps the observation checks running.
        var variants = new HashSet<string>([experiment.Baseline.Id, experiment.Candidate.Id], StringComparer.Ordinal);
        var metricIds = experiment.Metrics
            .Where(metric => metric is not null)
            .Select(metric => metric.Id)
            .ToHashSet(StringComparer.Ordinal);
        if (session.Observations is null)
        {
            errors.Add("The observations collection must not be null.");
        }

        // A null collection is reported once and then iterated as empty, so the method still
        // returns normally.
        foreach (var observation in session.Observations ?? [])
        {
            if (observation is null)
            {
                errors.Add("Observation entries must not be null.");
                continue;
            }

            if (!variants.Contains(observation.VariantId))
            {
                errors.Add($"Unknown observation variant: {observation.VariantId}.");
            }
            if (!metricIds.Contains(observation.MetricId))
            {
                errors.Add($"Unknown observation metric: {observation.MetricId}.");
            }
            // Rejecting non-finite values keeps the evaluator's medians and percentages finite.
            if (!double.IsFinite(observation.Value))
            {
                errors.Add($"Observation '{observation.VariantId}/{observation.MetricId}' is not finite.");
            }
        }

        // Identical messages collapse here. Many observations naming the same unknown variant
        // produce one error, because that message depends only on the variant ID.
        return errors.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Adds catalog checks on top of Validate, which throws for a null session at its first step.
    /// The expected definition is read without null checks on its variants or metric list.
    /// </summary>
    public IReadOnlyList<string> ValidateAgainstDefinition(
        BenchmarkSessionDocument session,
        BenchmarkExperimentDefinition expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        var errors = Validate(session).ToList();
        var experiment = session.Experiment;
        if (experiment is null)
        {
            // Without an experiment there is nothing to compare, and Validate's error is already
            // in the list.
            return errors;
        }

        Compare(string.Equals(experiment.Id, expected.Id, StringComparison.Ordinal),
            "The session experiment ID does not match the trusted catalog definition.", errors);
        // The ?. lets a missing submitted variant compare as null and produce a mismatch instead
        // of an exception.
        Compare(string.Equals(experiment.Baseline?.Id, expected.Baseline.Id, StringComparison.Ordinal),
            "The baseline variant does not match the trusted catalog definition.", errors);
        Compare(string.Equals(experiment.Candidate?.Id, expected.Candidate.Id, StringComparison.Ordinal),
            "The candidate variant does not match the trusted catalog definition.", errors);
        Compare(experiment.WarmupRuns == expected.WarmupRuns,
            "WarmupRuns does not match the trusted catalog definition.", errors);
        Compare(experiment.MinimumMeasuredRuns == expected.MinimumMeasuredRuns,
            "MinimumMeasuredRuns does not match the trusted catalog definition.", errors);
        Compare(experiment.RequiresRestartBetweenVariants == expected.RequiresRestartBetweenVariants,
            "The restart requirement does not match the trusted catalog definition.", errors);

        // Equal counts and no null entries must hold before the positional loop, which would
        // otherwise index past the submitted list or dereference null.
        if (experiment.Metrics is null || experiment.Metrics.Count != expected.Metrics.Count ||
            experiment.Metrics.Any(metric => metric is null))
        {
            errors.Add("The metric set does not match the trusted catalog definition.");
            return errors.Distinct(StringComparer.Ordinal).ToArray();
        }

        // Metrics are compared by position, so the same metrics in a different order are reported
        // as mismatches. Name is not compared, so a metric renamed with the same ID, unit,
        // direction, threshold and Required flag passes.
        for (var index = 0; index < expected.Metrics.Count; index++)
        {
            var submitted = experiment.Metrics[index];
            var trusted = expected.Metrics[index];
            // The threshold is compared with exact floating-point equality, so 5.0 and 5.0000001
            // count as different.
            if (!string.Equals(submitted.Id, trusted.Id, StringComparison.Ordinal) ||
                !string.Equals(submitted.Unit, trusted.Unit, StringComparison.Ordinal) ||
                submitted.Direction != trusted.Direction ||
                submitted.MeaningfulChangePercent != trusted.MeaningfulChangePercent ||
                submitted.Required != trusted.Required)
            {
                errors.Add($"Metric '{trusted.Id}' does not match the trusted catalog definition.");
            }
        }

        return errors.Distinct(StringComparer.Ordinal).ToArray();
    }

    private static void Compare(bool condition, string error, ICollection<string> errors)
    {
        if (!condition)
        {
            errors.Add(error);
        }
    }
}
