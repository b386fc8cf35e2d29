/*
 * Turns a caller's chosen capability ids into a selection plan by resolving each id against a
 * catalog, then collecting blockers for unknown ids and missing consent, warnings for trade-offs,
 * and one conflict entry per clashing pair of chosen definitions. The status is "Ready" only when
 * there are no blockers and no conflicts; warnings never change it.
 */
namespace Molds.Core.Performance;

public sealed class PerformanceConflictEngine
{
    public PerformanceSelectionPlan BuildPlan(
        IEnumerable<PerformanceCapabilityDefinition> catalog,
        PerformanceSelectionRequest request)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(request);

        // Catalog ids that differ only by case collapse to their first entry, so a later "CPU"
        // after "cpu" is silently ignored.
        var byId = catalog
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Blank ids are dropped and repeats are removed case-insensitively, so each capability is
        // checked and added to the selection at most once.
        var selectedIds = request.SelectedCapabilityIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var blockers = new List<string>();
        var warnings = new List<string>();
        var selected = new List<PerformanceCapabilityDefinition>();

        foreach (var id in selectedIds)
        {
            // An unknown id blocks the plan but does not stop the loop, so every problem in the
            // request is reported in one pass.
            if (!byId.TryGetValue(id, out var capability))
            {
                blockers.Add("Unknown performance capability: " + id);
                continue;
            }

            selected.Add(capability);
            // Any tier other than Safe needs consent; an Extreme capability with neither flag set
            // therefore gets two separate blockers.
            if (capability.Tier != PerformanceTier.Safe && !request.ExplicitPerformanceConsent)
            {
                blockers.Add(capability.Title + " requires explicit performance consent.");
            }

            if (capability.Tier == PerformanceTier.Extreme && !request.ExtremeRiskAcknowledged)
            {
                blockers.Add(capability.Title + " requires acknowledgement of Extreme risks and trade-offs.");
            }

            if (capability.BenchmarkRecommended && !request.AllowUnmeasuredBenchmarkSelection)
            {
                warnings.Add("Benchmark recommended before enabling " + capability.Title + ".");
            }

            if (capability.SecurityTradeoff)
            {
                warnings.Add("Security trade-off: " + capability.Title + ".");
            }

            if (capability.FunctionalityTradeoff)
            {
                warnings.Add("Functionality, power, or compatibility trade-off: " + capability.Title + ".");
            }
        }

        // Built from resolved definitions only, so an id that was requested but missing from the
        // catalog can never take part in a conflict.
        var selectedIdSet = selected
            .Select(item => item.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var conflicts = new List<PerformanceSelectionConflict>();
        var seenPairs = new HashSet<(string Left, string Right)>();
        foreach (var capability in selected)
        {
            foreach (var conflictId in capability.ConflictsWith)
            {
                // A listed conflict counts only when that capability was also selected; references
                // to unselected or unknown ids are skipped.
                if (!selectedIdSet.Contains(conflictId) || !byId.TryGetValue(conflictId, out var other))
                {
                    continue;
                }

                if (string.Equals(capability.Id, other.Id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Ordering the ids makes mutual listings collapse: if "b" lists "a" and "a" lists
                // "b", both yield ("a","b") and the second Add returns false.
                var pair = string.Compare(capability.Id, other.Id, StringComparison.OrdinalIgnoreCase) < 0
                    ? (Left: capability.Id, Right: other.Id)
                    : (Left: other.Id, Right: capability.Id);

                if (seenPairs.Add(pair))
                {
                    conflicts.Add(new PerformanceSelectionConflict(
                        pair.Left,
                        pair.Right,
                        "The selected capabilities describe contradictory target states."));
                }
            }
        }

        // Blockers and warnings are deduplicated by exact text, which merges repeats from entries
        // sharing a title; a restart is needed if any selected capability needs one.
        return new PerformanceSelectionPlan
        {
            Status = blockers.Count == 0 && conflicts.Count == 0 ? "Ready" : "Blocked",
            SelectedCapabilities = selected,
            Conflicts = conflicts,
            Blockers = blockers.Distinct(StringComparer.Ordinal).ToArray(),
            Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray(),
            RequiresRestart = selected.Any(item => item.RequiresRestart)
        };
    }
}
