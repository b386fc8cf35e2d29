/*
 * Builds the ordered step list for benchmarking two presets and accepts only two parameter sets: 2
 * warm-ups plus 5 measured runs, baseline-first only, or 1 warm-up plus 3 minimum and 5 measured
 * runs, either order. In the first set all warm-ups come before any measured run. In the adaptive
 * set each preset's single warm-up is inserted just before its first measured run. Measured runs
 * follow a fixed counterbalanced pattern, and every step gets a SequenceIndex equal to its list
 * position and is validated before the list is returned.
 */
namespace Molds.Core.Gaming;

/// <summary>Creates the auditable schedule for preset-per-run benchmarking.</summary>
public static class GameModePresetBenchmarkSchedule
{
    public static IReadOnlyList<GameModePresetBenchmarkStep> Create(
        int warmupRunsPerVariant = 1,
        int measuredRunsPerVariant = 5,
        int minimumMeasuredRunsPerVariant = 3,
        GameModePresetBenchmarkMeasuredOrder measuredOrder = GameModePresetBenchmarkMeasuredOrder.BaselineFirst)
    {
        // Both combinations are matched exactly, so any other value, such as 4 measured runs,
        // reaches the throw below.
        bool requestsPersistedV065Schedule = warmupRunsPerVariant == 2 &&
                                             minimumMeasuredRunsPerVariant == 5 &&
                                             measuredRunsPerVariant == 5;
        bool requestsAdaptiveSchedule = warmupRunsPerVariant == 1 &&
                                        minimumMeasuredRunsPerVariant == 3 &&
                                        measuredRunsPerVariant == 5;
        if (!requestsPersistedV065Schedule && !requestsAdaptiveSchedule)
        {
            throw new ArgumentOutOfRangeException(nameof(measuredRunsPerVariant), "Trusted Game Mode schedules are either v0.65 (2 warmups + 5 runs) or v0.66 adaptive (1 warmup + 3-to-5 runs) per preset.");
        }

        // Rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(typeof(GameModePresetBenchmarkMeasuredOrder), measuredOrder))
        {
            throw new ArgumentOutOfRangeException(nameof(measuredOrder));
        }

        if (requestsPersistedV065Schedule && measuredOrder != GameModePresetBenchmarkMeasuredOrder.BaselineFirst)
        {
            throw new ArgumentOutOfRangeException(nameof(measuredOrder), "The persisted v0.65 schedule is baseline-first and cannot be reordered.");
        }

        // The capacity equals the final count: 2×(2+5)=14 steps for the v0.65 set and 2×(1+5)=12
        // for the adaptive set.
        var steps = new List<GameModePresetBenchmarkStep>((warmupRunsPerVariant + measuredRunsPerVariant) * 2);
        if (requestsPersistedV065Schedule)
        {
            // Keep this exact prefix independent of the adaptive v0.66 path so a
            // malicious resume can only request the already shipped sequence.
            AddWarmups(steps, "supervised-baseline", "Supervised Baseline", warmupRunsPerVariant);
            AddWarmups(steps, "full-performance-candidate", "Full Performance Candidate", warmupRunsPerVariant);
        }

        // The persisted v0.65 protocol keeps its original baseline-first
        // counterbalance in every supported order mode.  Candidate-first
        // confirmation is a separate optional v0.66 schedule and therefore
        // requires a new explicit artifact/resume binding instead of silently
        // resuming an old durable v0.65 measured cell under inverted semantics.
        string[] orderedMeasuredCellsBaselineFirst =
        [
            "supervised-baseline",
            "full-performance-candidate",
            "full-performance-candidate",
            "supervised-baseline",
            "supervised-baseline",
            "full-performance-candidate",
            "full-performance-candidate",
            "supervised-baseline",
            "supervised-baseline",
            "full-performance-candidate"
        ];
        // This is the baseline-first pattern with the presets swapped, and each preset appears
        // five times in either array.
        string[] orderedMeasuredCellsCandidateFirst =
        [
            "full-performance-candidate",
            "supervised-baseline",
            "supervised-baseline",
            "full-performance-candidate",
            "full-performance-candidate",
            "supervised-baseline",
            "supervised-baseline",
            "full-performance-candidate",
            "full-performance-candidate",
            "supervised-baseline"
        ];
        // Undefined order values were rejected above, so anything other than CandidateFirst takes
        // the baseline-first array.
        string[] orderedMeasuredCells = measuredOrder == GameModePresetBenchmarkMeasuredOrder.CandidateFirst
            ? orderedMeasuredCellsCandidateFirst
            : orderedMeasuredCellsBaselineFirst;

        // These per-preset counters give each measured run its 1-based VariantOrdinal.
        var measuredCounts = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["supervised-baseline"] = 0,
            ["full-performance-candidate"] = 0
        };
        var warmedUpPresets = new HashSet<string>(StringComparer.Ordinal);
        // Both accepted sets use 5 measured runs, so this takes all ten cells.
        foreach (string presetId in orderedMeasuredCells.Take(measuredRunsPerVariant * 2))
        {
            string presetLabel = presetId == "supervised-baseline"
                ? "Supervised Baseline"
                : "Full Performance Candidate";
            // HashSet.Add is true only on a preset's first appearance. Baseline-first adaptive
            // therefore gives: baseline warm-up, baseline run 1, candidate warm-up, candidate run
            // 1, and so on.
            if (requestsAdaptiveSchedule && warmedUpPresets.Add(presetId))
            {
                AddWarmups(steps, presetId, presetLabel, warmupRunsPerVariant);
            }
            measuredCounts[presetId]++;
            int ordinal = measuredCounts[presetId];
            // With 5 of 5 the label reads "measured run 3/5". In the adaptive set, ordinals 1–3
            // read "measured run n/3", and 4 and 5 read "confirmation run 4/5" and "5/5".
            string label = minimumMeasuredRunsPerVariant == measuredRunsPerVariant
                ? $"{presetLabel} · measured run {ordinal}/{measuredRunsPerVariant}"
                : ordinal <= minimumMeasuredRunsPerVariant
                    ? $"{presetLabel} · measured run {ordinal}/{minimumMeasuredRunsPerVariant}"
                    : $"{presetLabel} · confirmation run {ordinal}/{measuredRunsPerVariant}";
            // SequenceIndex is read before the add, so indices stay contiguous from 0 across
            // warm-ups and measured runs.
            steps.Add(new GameModePresetBenchmarkStep
            {
                SequenceIndex = steps.Count,
                PresetId = presetId,
                IsWarmup = false,
                VariantOrdinal = ordinal,
                Label = label
            });
        }
        // Every built step goes through its own Validate before the list is handed out.
        foreach (GameModePresetBenchmarkStep step in steps)
        {
            step.Validate();
        }

        return steps;
    }

    /// <summary>
    /// Appends count warm-up steps with ordinals 1 to count, labelled like "warm-up 1/2", and
    /// appends nothing when count is 0.
    /// </summary>
    private static void AddWarmups(ICollection<GameModePresetBenchmarkStep> steps, string presetId, string presetLabel, int count)
    {
        for (int warmup = 1; warmup <= count; warmup++)
        {
            steps.Add(new GameModePresetBenchmarkStep
            {
                SequenceIndex = steps.Count,
                PresetId = presetId,
                IsWarmup = true,
                VariantOrdinal = warmup,
                Label = $"{presetLabel} · warm-up {warmup}/{count}"
            });
        }
    }
}
