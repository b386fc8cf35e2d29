/*
 * Decides whether a requested BIOS/UEFI setting change may join a change plan, and checks a
 * finished plan again before anything is written to firmware. EvaluateAddition runs independent
 * checks against the machine context, an optional draft plan and the other known plans. It
 * collects every refusal and attention note rather than stopping at the first, except for
 * non-conditional catalog entries, which are refused at once. EvaluateBeforeWrite repeats the
 * checks whose answers can drift after planning, such as binding hash, catalog revision,
 * originals, acknowledgement and blocking plans. IsApplicable filters entries by CPU vendor and
 * then by form factor, and its reason text becomes the NotApplicable refusal message.
 */
namespace Molds.Core.Bios;

/// <summary>One audited state transition of a BIOS/UEFI plan.</summary>
public sealed record BiosPlanTransition(
    BiosPlanState From,
    BiosPlanState To,
    DateTimeOffset Utc,
    BiosPlanActor Actor,
    string? Reason);

// ---------------------------------------------------------------------------
// Admission. The single check every mutation passes through; returns
// every reason, not just the first.
// ---------------------------------------------------------------------------

/// <summary>
/// A requested change before a plan exists: the catalog entry, the value the user
/// proposes (exactly as catalogued), the chosen route and whether the written
/// capability qualified it.
/// </summary>
public sealed record BiosChangeRequest
{
    public required BiosSettingEntry Entry { get; init; }
    /// <summary>
    /// Matched ignoring case against the catalog's documented values, the capability's current
    /// reading and, on OEM routes, the capability's allowed values.
    /// </summary>
    public required string Proposed { get; init; }
    public required BiosApplicationRoute Route { get; init; }
    /// <summary>
    /// Supplies the current reading, the interface state and the allowed values that the admission
    /// checks consult. A missing current reading only adds an attention note; it does not refuse
    /// the change.
    /// </summary>
    public required BiosSettingCapability Capability { get; init; }

    /// <summary>True when the user acknowledged an advanced/critical item.</summary>
    public bool RiskAcknowledged { get; init; }
}

/// <summary>
/// Stateless rules that turn a request or plan into a BiosAdmissionDecision made of refusals, each
/// with a code, message, alternative and remedy, plus advisory attention notes.
/// </summary>
public static class BiosPlanAdmission
{
    /// <summary>
    /// May this change join this plan? Every refusal says what went wrong, why, and the
    /// action that honours the intent behind the request.
    /// </summary>
    public static BiosAdmissionDecision EvaluateAddition(
        BiosChangeRequest request,
        BiosMachineContext context,
        BiosChangePlan? draft,
        IEnumerable<BiosChangePlan> otherPlans,
        bool allowSimulatedContext = false)
    {
        // A null draft is valid and means no plan exists yet, so the draft-specific checks are
        // skipped.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);
        var entry = request.Entry;
        var refusals = new List<BiosRefusal>();
        var attention = new List<string>();

        // Only ConditionalOption entries can be planned. Any other recommendation returns a single
        // refusal with no attention notes, and none of the later checks run.
        if (entry.Recommendation != BiosRecommendation.ConditionalOption)
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.NotPlannable,
                $"{entry.Name} is {Describe(entry.Recommendation)} in the catalog and cannot be planned.",
                BiosAlternative.ReadInformation,
                "Read the mechanism and evidence instead."));
            return new BiosAdmissionDecision(refusals, attention);
        }
        if (!context.IsIdentified)
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.ContextUnidentified,
                "Motherboard and BIOS version are not identified.",
                BiosAlternative.ExternalRequirement,
                "Run the firmware scan first."));
        }
        // Simulated context is refused unless the caller opts in. EvaluateBeforeWrite has no such
        // opt-in, so an opted-in simulated plan is still stopped before writing.
        if (context.IsSimulated && !allowSimulatedContext)
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.SimulatedContext,
                "This is simulated preview data.",
                BiosAlternative.ExploreCatalog,
                "Simulated data can be explored but never planned for a real machine."));
        }
        // The value must be exactly one the catalog documents (numeric near-misses stop here).
        if (!entry.Values.Any(v => string.Equals(v.Value, request.Proposed, StringComparison.OrdinalIgnoreCase)))
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.InvalidValue,
                $"'{request.Proposed}' is not a documented value of {entry.Name}.",
                BiosAlternative.None,
                "Choose one of the listed values."));
        }
        // IsApplicable sets a non-null reason on both of its false paths, which is why the
        // null-forgiving operator is used below.
        if (!IsApplicable(entry, context, out var inapplicable))
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.NotApplicable,
                inapplicable!,
                BiosAlternative.ExploreCatalog,
                "The entry stays visible in Explore catalog only."));
        }
        var current = request.Capability.Current;
        // For example, a current reading of "Enabled" with a proposal of "enabled" is refused as
        // already at target, because the comparison ignores case.
        if (current.HasValue && string.Equals(current.Value, request.Proposed, StringComparison.OrdinalIgnoreCase))
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.AlreadyAtTarget,
                $"{entry.Name} already reads {current.Value}.",
                BiosAlternative.None,
                "Nothing to change."));
        }

        // Risk and acknowledgement.
        var risk = BiosRiskRules.Find(entry, current.HasValue ? current.Value : null, request.Proposed);
        // Find receives null as the current value when nothing has been read, so classification
        // may depend on whether the original is known.
        if (risk is null)
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.UnclassifiedChange,
                $"The change to '{request.Proposed}' has no risk classification.",
                BiosAlternative.ReadInformation,
                "Unclassified changes are never planned."));
        }
        else
        {
            var assessment = BiosRiskRules.Assess(risk);
            // R4 is allowed only through the firmware setup guide. An R4 request on an OEM route
            // without acknowledgement collects both this refusal and the acknowledgement refusal
            // below.
            if (assessment.Level == BiosRiskLevel.R4 && request.Route != BiosApplicationRoute.GuideUefi)
            {
                refusals.Add(new BiosRefusal(
                    BiosRefusalCode.PlatformCritical,
                    "Platform-critical changes are never automated.",
                    BiosAlternative.UseGuide,
                    "Use the firmware setup guide with its recovery notes."));
            }
            // The >= comparison relies on the risk levels being ordered, so both R3 and R4 require
            // acknowledgement.
            if (assessment.Level >= BiosRiskLevel.R3 && !request.RiskAcknowledged)
            {
                refusals.Add(new BiosRefusal(
                    BiosRefusalCode.AcknowledgementRequired,
                    $"{BiosRiskRules.Label(assessment.Level)} needs an explicit acknowledgement of its risk and recovery.",
                    BiosAlternative.AcknowledgeRisk,
                    "Review the change and acknowledge it."));
            }
            // R2 is never refused on risk grounds; it only adds an advisory note.
            if (assessment.Level == BiosRiskLevel.R2)
            {
                attention.Add("Conditioned change: validate it on this hardware and workload.");
            }
        }

        // Route availability. The remedy offered is the guide when the catalog has one,
        // and the catalog otherwise.
        if (!entry.ApplicationRoutes.Contains(request.Route))
        {
            // The route is absent from the catalog's list, so the route-specific checks in the
            // else branch are skipped.
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.RouteUnavailable,
                $"The catalog does not offer {request.Route} for {entry.Name}.",
                entry.ApplicationRoutes.Contains(BiosApplicationRoute.GuideUefi)
                    ? BiosAlternative.UseGuide
                    : BiosAlternative.ExploreCatalog,
                "Use an available route."));
        }
        else
        {
            // Only the OEM routes and InformationalOnly get extra checks here; any other
            // catalogued route, such as GuideUefi, passes through.
            switch (request.Route)
            {
                case BiosApplicationRoute.OemDocumented:
                case BiosApplicationRoute.OemProfile:
                    // The OEM routes write firmware, so they need a qualified interface
                    // that allows the proposed value.
                    if (request.Capability.State != BiosCapabilityState.OemSupported)
                    {
                        // The state must be exactly OemSupported. PendingValidation gets its own
                        // message, and every other state gets the generic one.
                        refusals.Add(new BiosRefusal(
                            BiosRefusalCode.WriteNotQualified,
                            request.Capability.State == BiosCapabilityState.PendingValidation
                                ? "The OEM interface is documented but its writes are not qualified on real hardware."
                                : "No qualified OEM interface for this setting on this machine.",
                            BiosAlternative.UseGuide,
                            "Use the firmware setup guide instead."));
                    }
                    else if (!request.Capability.AllowedValues.Contains(
                        request.Proposed, StringComparer.OrdinalIgnoreCase))
                    {
                        // The allowed-values list is consulted only once the interface is
                        // qualified, so at most one of these two refusals is added per request.
                        refusals.Add(new BiosRefusal(
                            BiosRefusalCode.InvalidValue,
                            "The OEM interface does not list this value as allowed.",
                            BiosAlternative.UseGuide,
                            "Check the value in firmware setup."));
                    }
                    break;
                case BiosApplicationRoute.InformationalOnly:
                    refusals.Add(new BiosRefusal(
                        BiosRefusalCode.RouteUnavailable,
                        "Informational entries are not planned.",
                        BiosAlternative.ReadInformation,
                        "Read the information."));
                    break;
            }
        }

        // The draft checks run together and can all fire at once: a route mismatch, a binding
        // mismatch, a duplicate entry and conflicts.
        if (draft is not null)
        {
            if (draft.Route != request.Route)
            {
                refusals.Add(new BiosRefusal(
                    BiosRefusalCode.RouteUnavailable,
                    "A plan uses one application route; this change uses another.",
                    BiosAlternative.None,
                    "Create a separate plan for this route."));
            }
            // BindingHash is recomputed from the current context and compared with the hash stored
            // when the draft was created.
            if (draft.MachineBindingHash != context.BindingHash())
            {
                refusals.Add(new BiosRefusal(
                    BiosRefusalCode.ContextChanged,
                    "The plan was made for a different board or firmware.",
                    BiosAlternative.ReResolvePlan,
                    "Discard the draft and plan again on this machine."));
            }
            // Conflicts are read only from the incoming entry's list. A single item can add both
            // an overlap refusal and a conflict refusal.
            foreach (var item in draft.Items)
            {
                if (item.EntryId == entry.Id)
                {
                    refusals.Add(new BiosRefusal(
                        BiosRefusalCode.OverlappingChange,
                        $"{entry.Name} is already in this plan.",
                        BiosAlternative.None,
                        "Edit the existing item instead."));
                }
                if (entry.Conflicts.Contains(item.EntryId))
                {
                    refusals.Add(new BiosRefusal(
                        BiosRefusalCode.Conflict,
                        $"{entry.Name} conflicts with {item.EntryName} in this plan.",
                        BiosAlternative.RemoveConflictingItem,
                        $"Remove {item.EntryName} first."));
                }
            }
        }

        // A write-reachable active plan blocks mutation unless identical.
        foreach (var active in otherPlans)
        {
            // The draft itself may appear among the other plans, and it is skipped so it does not
            // block its own edits.
            if (active.PlanId == draft?.PlanId)
            {
                continue;
            }
            // A blocking state refuses the change whatever entries that plan holds. The overlap
            // test below runs only when the plan does not block.
            if (BiosPlanStateMachine.BlocksNewMutation(active.State))
            {
                refusals.Add(new BiosRefusal(
                    BiosRefusalCode.BlockingPlanActive,
                    $"Plan {Short(active.PlanId)} is {BiosPlanStateMachine.Describe(active.State).ToLowerInvariant()}.",
                    BiosAlternative.FinishOrRecoverExistingPlan,
                    "Verify or recover that plan first."));
            }
            else if (BiosPlanStateMachine.IsWriteReachable(active.State)
                && active.State != BiosPlanState.StabilityObserved
                && active.Items.Any(i => i.EntryId == entry.Id && i.Outcome != BiosItemOutcome.Restored))
            {
                // StabilityObserved is the deliberate exception.
                refusals.Add(new BiosRefusal(
                    BiosRefusalCode.OverlappingChange,
                    $"{entry.Name} is still owned by plan {Short(active.PlanId)}; its original must not be replaced.",
                    BiosAlternative.FinishOrRecoverExistingPlan,
                    "Finish or restore that plan first."));
            }
        }

        // These notes are added even when refusals exist, so callers see every advisory as well as
        // the reasons for refusal.
        if (!current.HasValue)
        {
            attention.Add("Original value is not read yet: the guide asks you to record it in firmware setup before changing it.");
        }
        if (entry.Dependencies.Count > 0)
        {
            // For example, dependencies ["A", "B"] produce the note "Depends on: A; B".
            attention.Add("Depends on: " + string.Join("; ", entry.Dependencies));
        }
        return new BiosAdmissionDecision(refusals, attention);
    }

    /// <summary>
    /// Re-check a plan at confirmation or apply time, because the context may have moved
    /// and catalog metadata may have changed since the plan was made.
    /// </summary>
    public static BiosAdmissionDecision EvaluateBeforeWrite(
        BiosChangePlan plan,
        BiosMachineContext context,
        string catalogRevision,
        IEnumerable<BiosChangePlan> otherPlans)
    {
        // Unlike EvaluateAddition, this path never returns early, and it never produces attention
        // notes.
        ArgumentNullException.ThrowIfNull(plan);
        var refusals = new List<BiosRefusal>();
        if (plan.MachineBindingHash != context.BindingHash())
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.ContextChanged,
                "Board, firmware or boot mode changed since the plan was made.",
                BiosAlternative.ReResolvePlan,
                "Plan again on the current firmware."));
        }
        // The revision is compared ordinally, so a revision that differs only in letter case still
        // counts as changed.
        if (!string.Equals(plan.CatalogRevision, catalogRevision, StringComparison.Ordinal))
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.CatalogChanged,
                "The catalog revision changed since the plan was made.",
                BiosAlternative.ReResolvePlan,
                "Review the plan against the current catalog."));
        }
        // Either the current context or the machine recorded in the plan being simulated is enough
        // to refuse the write.
        if (context.IsSimulated || plan.Machine.IsSimulated)
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.SimulatedContext,
                "Simulated plans are never written.",
                BiosAlternative.ExploreCatalog,
                "Use simulation for preview only."));
        }
        // Only the OEM routes write firmware directly, so only they need every item's original to
        // be Verified. The guide route has the user record originals in firmware setup instead.
        if (plan.Route is BiosApplicationRoute.OemDocumented or BiosApplicationRoute.OemProfile)
        {
            // A firmware write needs a durable original for every item.
            if (plan.Items.Any(i => i.OriginalStatus != BiosOriginalStatus.Verified))
            {
                refusals.Add(new BiosRefusal(
                    BiosRefusalCode.OriginalNotDurable,
                    "An automated write needs every original read back and saved.",
                    BiosAlternative.UseGuide,
                    "Use the guide, which records originals in firmware setup."));
            }
        }
        // Acknowledgement is read from each stored item, not from a request, so a plan assembled
        // without it is caught here.
        if (plan.Items.Any(i => i.RiskLevel >= BiosRiskLevel.R3 && !i.RiskAcknowledged))
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.AcknowledgementRequired,
                "An advanced or critical item is not acknowledged.",
                BiosAlternative.AcknowledgeRisk,
                "Review and acknowledge each advanced item."));
        }
        // This repeats the addition-time R4 rule against item risk levels stored in the plan.
        if (plan.Route != BiosApplicationRoute.GuideUefi
            && plan.Items.Any(i => i.RiskLevel == BiosRiskLevel.R4))
        {
            refusals.Add(new BiosRefusal(
                BiosRefusalCode.PlatformCritical,
                "Platform-critical items are never automated.",
                BiosAlternative.UseGuide,
                "Use the guide."));
        }
        // Only blocking states are checked here. The per-entry ownership test from
        // EvaluateAddition is not repeated.
        foreach (var other in otherPlans)
        {
            if (other.PlanId != plan.PlanId && BiosPlanStateMachine.BlocksNewMutation(other.State))
            {
                refusals.Add(new BiosRefusal(
                    BiosRefusalCode.BlockingPlanActive,
                    $"Plan {Short(other.PlanId)} must be verified or recovered first.",
                    BiosAlternative.FinishOrRecoverExistingPlan,
                    "Open that plan."));
            }
        }
        return new BiosAdmissionDecision(refusals, []);
    }

    /// <summary>A machine platform scope is met when any of the entry's scopes applies.</summary>
    public static bool IsApplicable(BiosSettingEntry entry, BiosMachineContext context, out string? reason)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Vendor Any matches every CPU. An Unknown CPU vendor matches only Any, and that case gets
        // its own reason message below.
        if (!entry.Platforms.Any(p =>
            p.Vendor == BiosPlatformVendor.Any
            || (p.Vendor == BiosPlatformVendor.Intel && context.CpuVendor == BiosCpuVendor.Intel)
            || (p.Vendor == BiosPlatformVendor.Amd && context.CpuVendor == BiosCpuVendor.Amd)))
        {
            reason = context.CpuVendor == BiosCpuVendor.Unknown
                ? "The processor vendor is not identified, so platform applicability is not established."
                : $"Documented for {string.Join(" / ", entry.Platforms.Select(p => p.Vendor).Distinct())} platforms, not {context.CpuVendor}.";
            return false;
        }
        // Platform vendors are matched to the CPU vendor by enum name. Entries with vendor Any
        // always contribute their scope.
        var scopes = entry.Platforms
            .Where(p => p.Vendor == BiosPlatformVendor.Any || p.Vendor.ToString() == context.CpuVendor.ToString())
            .Select(p => p.Scope)
            .ToArray();
        // The form-factor check is skipped when the form factor is unknown, when no scope matched,
        // or when any matched scope is Both. A Laptop scope fits only a laptop, and any other
        // scope fits only a non-laptop. For example, scopes [Laptop] on a desktop are refused,
        // while [Laptop, Desktop] pass on either.
        if (context.FormFactor != BiosFormFactor.Unknown
            && scopes.Length > 0
            && scopes.All(s => s != BiosPlatformScope.Both)
            && !scopes.Any(s => (s == BiosPlatformScope.Laptop) == (context.FormFactor == BiosFormFactor.Laptop)))
        {
            // The message names only the first scope. For example, scopes [Laptop] on a desktop
            // yield "Documented for laptop systems only."
            reason = $"Documented for {scopes[0].ToString().ToLowerInvariant()} systems only.";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// The default arm also covers ConditionalOption, which EvaluateAddition never passes here.
    /// </summary>
    private static string Describe(BiosRecommendation r) => r switch
    {
        BiosRecommendation.Informational => "informational",
        BiosRecommendation.NotRecommended => "not recommended",
        BiosRecommendation.InsufficientEvidence => "insufficiently evidenced",
        _ => "a conditional option",
    };

    /// <summary>
    /// Messages show at most the first eight characters of a plan id; ids of eight or fewer
    /// characters are shown whole.
    /// </summary>
    private static string Short(string planId) => planId.Length <= 8 ? planId : planId[..8];
}
