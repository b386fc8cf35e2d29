using System;
using System.Collections.Generic;
using System.Linq;

namespace Molds.Core.Bios.Guide;

/// <summary>One step of the user-facing guide to follow in firmware setup.</summary>
public sealed record BiosGuideStep
{
    /// <summary>
    /// One-based position in the guide, assigned in plan order as steps are appended, so numbers
    /// stay consecutive.
    /// </summary>
    public required int Number { get; init; }
    public required string EntryId { get; init; }
    public required string Name { get; init; }
    public required string Category { get; init; }
    public required string RiskLabel { get; init; }
    public string MenuPath { get; init; } = "";
    /// <summary>
    /// The catalog name comes first, followed by the entry's aliases in catalog order, so users can
    /// find the setting under any label their firmware shows.
    /// </summary>
    public IReadOnlyList<string> SearchNames { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Either the recorded original's display text or a prompt telling the user to record the value
    /// first when the plan has no original.
    /// </summary>
    public required string Original { get; init; }
    /// <summary>
    /// True for every original status other than Verified, including when no original was recorded.
    /// </summary>
    public required bool OriginalToConfirm { get; init; }
    public required string Proposed { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Dependencies { get; init; } = Array.Empty<string>();
    public string Verification { get; init; } = "";
    public string ReturnToOriginal { get; init; } = "";
}

/// <summary>The user-facing checklist. The technical plan stays canonical.</summary>
public sealed record BiosGuide
{
    public required string PlanId { get; init; }
    public required string Title { get; init; }
    public required string MachineSummary { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required string CatalogRevision { get; init; }
    public IReadOnlyList<string> BeforeYouStart { get; init; } = Array.Empty<string>();
    public IReadOnlyList<BiosGuideStep> Steps { get; init; } = Array.Empty<BiosGuideStep>();
    public IReadOnlyList<string> Recovery { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Set when either the machine context or the plan's own machine is marked simulated.
    /// </summary>
    public bool IsSimulated { get; init; }
}

/// <summary>
/// Turns a change plan and its catalog into the user-facing checklist, adding fixed safety and
/// recovery text around the per-item steps.
/// </summary>
public static class BiosGuideBuilder
{
    /// <summary>
    /// Steps follow the plan's item order. The whole build fails if any item is missing from the
    /// catalog, so a partial guide is never returned.
    /// </summary>
    public static BiosGuide Build(
        BiosChangePlan plan, BiosCatalogDocument catalog, BiosMachineContext context, DateTimeOffset utc)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(context);

        // ToDictionary throws if two catalog entries share an Id. Matching is ordinal, so Ids
        // differing only in case are separate entries.
        var entries = catalog.Entries.ToDictionary(e => e.Id, StringComparer.Ordinal);
        var steps = new List<BiosGuideStep>();
        foreach (var item in plan.Items)
        {
            // An unknown entry aborts the build with the catalog revision in the message, rather
            // than skipping the item.
            if (!entries.TryGetValue(item.EntryId, out var entry))
            {
                throw new InvalidOperationException($"Plan item '{item.EntryId}' is not in catalog {catalog.CatalogRevision}.");
            }
            // When the plan recorded no original, null is passed, so the rule lookup relies only
            // on the entry and the proposed value.
            var risk = BiosRiskRules.Find(entry, item.Original.HasValue ? item.Original.Value : null, item.Proposed);
            var warnings = new List<string>();
            // Warnings keep a fixed order: tradeoff, rule rationale, cold boot, then physical
            // recovery. Any of these may be absent, so the list can be empty.
            if (!string.IsNullOrWhiteSpace(entry.Tradeoff))
            {
                warnings.Add(entry.Tradeoff);
            }
            // The rule's rationale is added only at R2 or higher, so a matching rule on a
            // lower-risk item adds no warning.
            if (risk is not null && item.RiskLevel >= BiosRiskLevel.R2)
            {
                warnings.Add(risk.Rationale);
            }
            if (entry.ColdBootRequired)
            {
                warnings.Add("Needs a full power-off (cold boot) to take effect.");
            }
            if (entry.PhysicalInterventionPossible)
            {
                warnings.Add("Recovery may need physical intervention; read the recovery section first.");
            }
            // Count is read before the add, so the first step gets 1 and the third gets 3.
            steps.Add(new BiosGuideStep
            {
                Number = steps.Count + 1,
                EntryId = entry.Id,
                Name = entry.Name,
                Category = entry.Category.ToString(),
                RiskLabel = BiosRiskRules.Label(item.RiskLevel),
                MenuPath = entry.MenuPath,
                SearchNames = new[] { entry.Name }.Concat(entry.Aliases).ToArray(),
                Original = item.Original.HasValue ? item.Original.DisplayText : "Record it before changing",
                OriginalToConfirm = item.OriginalStatus != BiosOriginalStatus.Verified,
                Proposed = item.Proposed,
                Warnings = warnings,
                Dependencies = entry.Dependencies,
                Verification = entry.Verification,
                ReturnToOriginal = entry.ReturnToOriginal
            });
        }
        // Steps is the same list filled above. BeforeYouStart and Recovery are fixed text that
        // does not depend on the plan.
        return new BiosGuide
        {
            PlanId = plan.PlanId,
            Title = "MOLDS firmware setup guide",
            MachineSummary = Summary(context),
            CreatedUtc = utc,
            CatalogRevision = catalog.CatalogRevision,
            IsSimulated = context.IsSimulated || plan.Machine.IsSimulated,
            BeforeYouStart = new[]
            {
                "Keep this guide on your phone: the PC will be in firmware setup while you follow it.",
                "Connect the charger and do not update firmware during these steps.",
                "If BitLocker or another disk encryption is on, have your recovery key available outside this PC. MOLDS never reads or stores it.",
                "Enter firmware setup with the key documented by your board or laptop manufacturer.",
                "For every step, write down the value you see BEFORE changing it. Ticking a step is your declaration; MOLDS verifies only what Windows can read after reboot.",
                "Change only the listed settings, then save and exit using the firmware's own save option."
            },
            Steps = steps,
            Recovery = new[]
            {
                "To undo a step, set the value you recorded as original and save.",
                "Load Defaults resets every setting to the manufacturer defaults, which may differ from your originals; it is not a guaranteed return to your previous state.",
                "If the PC does not start or shows no image, use only the recovery procedure in your manufacturer's manual for this model. MOLDS cannot run while Windows does not start."
            }
        };
    }

    /// <summary>
    /// Joins the board platform, BIOS version and CPU name with a middle dot, skipping blank parts.
    /// With an empty manufacturer, product "X1", version "1.2" and no CPU, it gives "X1 · BIOS
    /// 1.2".
    /// </summary>
    private static string Summary(BiosMachineContext context)
    {
        // Blank manufacturer or product parts are dropped, so platform is an empty string when
        // both are blank and the later filter then discards it.
        var platform = string.Join(' ', new[] { context.BoardManufacturer, context.BoardProduct }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        // A null result here is removed by the filter below instead of producing a bare "BIOS "
        // label.
        var bios = string.IsNullOrWhiteSpace(context.BiosVersion) ? null : $"BIOS {context.BiosVersion}";
        var pieces = new[] { platform, bios, context.CpuName };
        var summary = string.Join(" · ", pieces.Where(p => !string.IsNullOrWhiteSpace(p)));
        // Returned when every piece is blank, so the summary is never an empty string.
        return summary.Length == 0 ? "Unidentified machine" : summary;
    }
}
