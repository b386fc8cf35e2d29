/*
 * Turns BIOS catalog data and plan records into display-ready view models for the desktop BIOS
 * page. BiosSettingCardViewModel takes one catalog entry, its availability on this PC and the
 * whole catalog, and works out nearly all of its text and rows once, in the constructor.
 * Afterward, only its selection, acknowledgement, plan membership, pending and effective text and
 * disabled reason change, and each raises change notifications. BiosPresentation holds label
 * mappings that the card and other code share. The plan row, declaration row and active-plan types
 * wrap plan records and derive their text and command availability from plan state and route.
 */
using System.Collections.ObjectModel;
using Molds.Application.Bios;
using Molds.Core.Bios;

namespace Molds.Desktop.ViewModels.Bios;

/// <summary>
/// BIOS / UEFI page. One card per catalog entry.
/// </summary>
public sealed class BiosSettingCardViewModel : ObservableObject
{
    private string _selectedValue;
    private bool _isInPlan;
    private bool _isAcknowledged;
    /// <summary>
    /// Pending and effective text start as the same em dash placeholder that this class uses for
    /// empty values elsewhere.
    /// </summary>
    private string _pendingText = "—";
    private string _effectiveText = "—";
    /// <summary>
    /// An empty reason means adding is allowed; CanAddToPlan reads this field.
    /// </summary>
    private string _addDisabledReason = "";

    public BiosSettingCardViewModel(
        BiosSettingEntry entry,
        BiosSettingAvailability availability,
        BiosCatalogDocument catalog,
        bool applicable,
        string applicability)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        Availability = availability ?? throw new ArgumentNullException(nameof(availability));
        // The catalog is checked for null but not stored; the constructor uses it only to look up
        // conflict names and sources.
        ArgumentNullException.ThrowIfNull(catalog);

        IsApplicable = applicable;
        // When the entry applies, fixed text replaces the caller's applicability string, so that
        // string is shown only for non-applicable entries.
        ApplicabilityText = applicable ? "Applies to this PC" : applicability;
        // The initial selection falls back from the considered change's target, to the first
        // documented value, to an empty string. For example, an entry with no considered change
        // and values Enabled and Disabled starts on Enabled.
        _selectedValue = entry.ConsideredChange?.To ?? entry.Values.FirstOrDefault()?.Value ?? "";
        RiskLevel = BiosCatalogSearch.ConsideredRisk(entry);

        Mechanism = entry.Mechanism;
        Values = entry.Values.Select(v => v.Value).ToArray();
        // An empty alias list shows the em dash; otherwise the aliases are joined with a middle
        // dot.
        Aliases = entry.Aliases.Count == 0 ? "—" : string.Join(" · ", entry.Aliases);
        MenuPathText = entry.MenuPath
            ?? "Not documented for this model — use the names above to find it.";

        // Each impact pair from the validator becomes a row with readable name and expectation
        // labels, and its note is passed through unchanged.
        Impacts = BiosCatalogValidator.Impacts(entry.Impacts)
            .Select(i => new BiosImpactRow(ImpactLabel(i.Name), ExpectationText(i.Impact.Expectation), i.Impact.Note))
            .ToArray();
        Dependencies = Lines(entry.Dependencies);
        IndirectEffects = Lines(entry.IndirectEffects);
        Unknowns = Lines(entry.Unknowns);

        // Entry ids must be unique across the catalog, because ToDictionary throws on a duplicate
        // key.
        var names = catalog.Entries.ToDictionary(e => e.Id, e => e.Name, StringComparer.Ordinal);
        // Each conflicting id is shown as that entry's name; an id missing from the catalog is
        // shown as the raw id.
        Conflicts = Lines(entry.Conflicts.Select(c => names.GetValueOrDefault(c, c)).ToArray());

        var sources = catalog.Sources.ToDictionary(s => s.Id, StringComparer.Ordinal);
        // Source ids from the entry come first, followed by those from its evidence. Duplicates
        // are removed in first-seen order, and ids with no catalog source are silently dropped.
        Sources = entry.SourceIds.Concat(entry.Evidence.SourceIds)
            .Distinct()
            .Where(sources.ContainsKey)
            .Select(id => sources[id])
            .Select(s => new BiosSourceRow(s.Title, s.Organization, s.Url, s.Supports, s.Accessed, KindText(s.Kind)))
            .ToArray();

        RiskRows = entry.RiskByChange.Select(r =>
        {
            var a = BiosRiskRules.Assess(r);
            // A wildcard From is shown as Any, so a rule from "*" to Enabled becomes the label
            // "Any → Enabled".
            var from = r.From == "*" ? "Any" : r.From;
            return new BiosLabeledText($"{from} → {r.To}", $"{BiosRiskRules.Label(a.Level)} — {r.Rationale}");
        }).ToArray();
        // Dimension rows and reasons describe only the considered change. They stay empty when
        // there is no considered change or when Find returns no matching rule.
        var consideredRisk = entry.ConsideredChange is { } cc
            ? BiosRiskRules.Find(entry, cc.From, cc.To)
            : null;
        DimensionRows = consideredRisk is null
            ? Array.Empty<BiosDimensionRow>()
            : BiosRiskRules.Dimensions(consideredRisk.Dimensions)
                .Select(d => new BiosDimensionRow(DimensionLabel(d.Item1), d.Item2.ToString()))
                .ToArray();
        RiskReasons = consideredRisk is null
            ? Array.Empty<string>()
            : BiosRiskRules.Assess(consideredRisk).Reasons;
    }

    public BiosSettingEntry Entry { get; }
    public BiosSettingAvailability Availability { get; }

    public string Id => Entry.Id;
    public string Name => Entry.Name;
    public string Summary => Entry.Summary;
    public string CategoryLabel => BiosPresentation.CategoryLabel(Entry.Category);
    public bool IsApplicable { get; }
    public string ApplicabilityText { get; }
    public BiosRiskLevel RiskLevel { get; }
    /// <summary>
    /// Only ConditionalOption entries can be planned; the risk properties below show neutral values
    /// for every other recommendation.
    /// </summary>
    public bool IsPlannable => Entry.Recommendation == BiosRecommendation.ConditionalOption;

    public string RiskLabel => IsPlannable ? BiosRiskRules.Label(RiskLevel) : "Not planned";
    public string RiskShort => IsPlannable ? RiskLevel.ToString() : "—";
    /// <summary>
    /// Each of R1 to R3 gets its own glyph code point, any other level shares the fallback, and
    /// unplannable entries get a separate one.
    /// </summary>
    public string RiskGlyph => IsPlannable
        ? RiskLevel switch
        {
            BiosRiskLevel.R1 => "\uE73E",
            BiosRiskLevel.R2 => "\uE7BA",
            BiosRiskLevel.R3 => "\uE814",
            _ => "\uE783",
        }
        : "\uE946";
    /// <summary>
    /// Unplannable entries use None as their styling key instead of a risk level.
    /// </summary>
    public string RiskKey => IsPlannable ? RiskLevel.ToString() : "None";

    public string RecommendationLabel => Entry.Recommendation switch
    {
        BiosRecommendation.ConditionalOption => "Conditional option",
        BiosRecommendation.Informational => "Informational",
        BiosRecommendation.NotRecommended => "Not recommended",
        _ => "Insufficient evidence",
    };

    public string CapabilityLabel => BiosPresentation.CapabilityLabel(Availability.Capability.State);
    public string CapabilityReason => Availability.Capability.Reason;
    public string CapabilityKey => Availability.Capability.State.ToString();

    public string CurrentValueText => Availability.Capability.Current.DisplayText;
    public string CurrentOriginText
    {
        get
        {
            var current = Availability.Capability.Current;
            // An unread value gets a message that depends on whether a firmware guide exists; no
            // provenance or time is shown for it.
            if (current.State == BiosValueState.Unknown)
            {
                return Availability.GuideAvailable
                    ? "Windows cannot read it here; the guide records it in firmware setup."
                    : "Not read on this PC.";
            }
            // The observation time is converted to local time and formatted with the current
            // culture's short date and time pattern. A missing timestamp shows as unknown time.
            var seen = current.ObservedUtc?.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
                       ?? "unknown time";
            // The result joins provenance, provider and time, as in "Read · provider · time"; any
            // provenance not listed reads as Observed.
            return $"{current.Provenance switch { BiosValueProvenance.ProviderRead => "Read", BiosValueProvenance.UserDeclared => "Declared by you", BiosValueProvenance.Simulated => "Simulated", _ => "Observed" }} · {current.ProviderId ?? "—"} · {seen}";
        }
    }

    public string DefaultText => Entry.DocumentedDefault;
    public string BenefitText => string.IsNullOrWhiteSpace(Entry.BenefitContext)
        ? "Benefit not demonstrated in an identifiable context."
        : Entry.BenefitContext;
    public string TradeoffText => string.IsNullOrWhiteSpace(Entry.Tradeoff)
        ? "—"
        : Entry.Tradeoff;
    /// <summary>
    /// A required cold boot takes precedence over the reboot flag.
    /// </summary>
    public string RebootText => Entry.ColdBootRequired
        ? "Full power-off required"
        : Entry.RebootRequired ? "Reboot required" : "No reboot documented";
    public string RecoveryText => string.IsNullOrWhiteSpace(Entry.ReturnToOriginal)
        ? "—"
        : Entry.ReturnToOriginal;
    public string VerificationText => string.IsNullOrWhiteSpace(Entry.Verification)
        ? "—"
        : Entry.Verification;
    public bool PhysicalRecoveryPossible => Entry.PhysicalInterventionPossible;
    /// <summary>
    /// The capability state is checked first, so an OEM-supported or pending-validation entry never
    /// reports the plain guide route, even when a guide exists.
    /// </summary>
    public string RouteText => Availability.Capability.State switch
    {
        BiosCapabilityState.OemSupported => "OEM interface",
        BiosCapabilityState.PendingValidation => "Guide (OEM interface not yet validated)",
        _ when Availability.GuideAvailable => "Firmware setup guide",
        _ => IsPlannable ? "No route on this PC" : "Information only",
    };

    public string Mechanism { get; }
    public IReadOnlyList<string> Values { get; }
    public string Aliases { get; }
    public string MenuPathText { get; }
    public IReadOnlyList<BiosImpactRow> Impacts { get; }
    public string EvidenceBenefit => Or(Entry.Evidence.Benefit);
    public string EvidenceRegression => Or(Entry.Evidence.Regression);
    public string EvidenceLimitations => Or(Entry.Evidence.Limitations);
    public string Dependencies { get; }
    public string Conflicts { get; }
    public string IndirectEffects { get; }
    public string Unknowns { get; }
    public IReadOnlyList<BiosSourceRow> Sources { get; }
    public IReadOnlyList<BiosLabeledText> RiskRows { get; }
    public IReadOnlyList<BiosDimensionRow> DimensionRows { get; }
    public IReadOnlyList<string> RiskReasons { get; }

    /// <summary>
    /// Acknowledgement relies on the enum's ordering: any plannable level at or above R3 requires
    /// it.
    /// </summary>
    public bool RequiresAcknowledgement => IsPlannable && RiskLevel >= BiosRiskLevel.R3;

    public string SelectedValue
    {
        get => _selectedValue;
        set => SetProperty(ref _selectedValue, value);
    }

    public bool IsAcknowledged
    {
        get => _isAcknowledged;
        set => SetProperty(ref _isAcknowledged, value);
    }

    public bool IsInPlan
    {
        get => _isInPlan;
        set
        {
            // SetProperty reports whether the value changed, so the dependent button text is
            // re-announced only on a real change.
            if (SetProperty(ref _isInPlan, value))
            {
                OnPropertyChanged(nameof(PlanButtonText));
            }
        }
    }

    public string PlanButtonText => IsInPlan ? "In plan" : "Add to plan";

    public string PendingText
    {
        get => _pendingText;
        set => SetProperty(ref _pendingText, value);
    }

    public string EffectiveText
    {
        get => _effectiveText;
        set => SetProperty(ref _effectiveText, value);
    }

    public string AddDisabledReason
    {
        get => _addDisabledReason;
        set
        {
            // CanAddToPlan is computed from this value, so its change must be announced here or
            // bound controls would stay stale.
            if (SetProperty(ref _addDisabledReason, value))
            {
                OnPropertyChanged(nameof(CanAddToPlan));
            }
        }
    }

    public bool CanAddToPlan => string.IsNullOrEmpty(AddDisabledReason);

    /// <summary>
    /// Items become bullet lines separated by the platform newline; an empty list becomes the em
    /// dash.
    /// </summary>
    private static string Lines(IReadOnlyList<string> items)
        => items.Count == 0 ? "—" : string.Join(Environment.NewLine, items.Select(i => "• " + i));

    /// <summary>
    /// Blank text shows the em dash. Other text is passed through the brand sanitizer, and the
    /// original text is kept if the sanitizer returns null.
    /// </summary>
    private static string Or(string text)
        => string.IsNullOrWhiteSpace(text) ? "—" : Molds.Core.Branding.MoldsBrandDisplay.Sanitize(text) ?? text;

    /// <summary>
    /// Any name not matched above is labelled Boot.
    /// </summary>
    private static string ImpactLabel(string name) => name switch
    {
        "avgFps" => "Average FPS",
        "frametimeOnePercentLows" => "Frametime / 1% lows",
        "memoryLatency" => "Memory latency",
        "dpcIsr" => "DPC / ISR",
        "inputLatency" => "Input latency",
        "power" => "Power",
        "temperature" => "Temperature",
        "noise" => "Noise",
        _ => "Boot",
    };

    private static string ExpectationText(BiosImpactExpectation expectation) => expectation switch
    {
        BiosImpactExpectation.NotDemonstrated => "Not demonstrated",
        BiosImpactExpectation.Increase => "Increase",
        BiosImpactExpectation.Decrease => "Decrease",
        BiosImpactExpectation.Mixed => "Mixed",
        BiosImpactExpectation.NoneExpected => "None expected",
        _ => "Unknown",
    };

    /// <summary>
    /// Names not matched above are shown as they are.
    /// </summary>
    private static string DimensionLabel(string name) => name switch
    {
        "BootControl" => "Boot and control",
        "WearThermal" => "Wear and thermal",
        "RecoveryDifficulty" => "Recovery difficulty",
        _ => name,
    };

    /// <summary>
    /// Any kind not listed falls to the competitor-inventory label.
    /// </summary>
    private static string KindText(BiosSourceKind kind) => kind switch
    {
        BiosSourceKind.OfficialVendor => "Vendor documentation",
        BiosSourceKind.Standard => "Standard",
        BiosSourceKind.Microsoft => "Microsoft documentation",
        BiosSourceKind.OemManual => "OEM manual",
        BiosSourceKind.CommunityHint => "Community hint (not authority)",
        _ => "Competitor inventory (not authority)",
    };
}

public static class BiosPresentation
{
    public static string CategoryLabel(BiosCategory category) => category switch
    {
        BiosCategory.Cpu => "CPU",
        BiosCategory.Memory => "RAM",
        BiosCategory.PcieGpu => "PCIe / GPU",
        BiosCategory.PowerBoot => "Power & Boot",
        BiosCategory.Storage => "Storage",
        BiosCategory.Integrated => "Integrated devices",
        _ => "Security & compatibility",
    };

    public static string CapabilityLabel(BiosCapabilityState state) => state switch
    {
        BiosCapabilityState.ReadOnly => "Read-only",
        BiosCapabilityState.GuideUefi => "UEFI guide",
        BiosCapabilityState.OemSupported => "OEM supported",
        BiosCapabilityState.PendingValidation => "Pending validation",
        _ => "Unavailable",
    };
}

/// <summary>
/// Pairs a display label with the value it selects, for any option type.
/// </summary>
public sealed record BiosFilterOption<T>(string Label, T Value);

/// <summary>A category tab plus its populated-count badge.</summary>
public sealed class BiosCategoryTab : ObservableObject
{
    /// <summary>
    /// Backs the count badge; setting it notifies the view only when the number changes.
    /// </summary>
    private int _count;

    /// <summary>
    /// Category is nullable, so a tab can carry no category.
    /// </summary>
    public BiosCategoryTab(string label, BiosCategory? category)
    {
        Label = label;
        Category = category;
    }

    public string Label { get; }
    public BiosCategory? Category { get; }
    public int Count
    {
        get => _count;
        set => SetProperty(ref _count, value);
    }
}

/// <summary>One row of the plan editor.</summary>
public sealed class BiosPlanItemViewModel
{
    public BiosPlanItemViewModel(BiosPlannedChange item, BiosApplicationRoute route)
    {
        Item = item;
        _route = route;
    }

    private readonly BiosApplicationRoute _route;

    public BiosPlannedChange Item { get; }
    public string EntryId => Item.EntryId;
    public string Name => Item.EntryName;
    /// <summary>
    /// An original that has not been recorded yet shows placeholder text, for example "original to
    /// record → Enabled".
    /// </summary>
    public string Change => $"{(Item.Original.HasValue ? Item.Original.DisplayText : "original to record")} → {Item.Proposed}";
    public string Risk => BiosRiskRules.Label(Item.RiskLevel);
    public string RiskKey => Item.RiskLevel.ToString();
    /// <summary>
    /// Every route other than OemDocumented is shown as the firmware guide.
    /// </summary>
    public string Route => _route == BiosApplicationRoute.OemDocumented ? "OEM interface" : "Firmware guide";
}

/// <summary>The before/after declaration for one <c>Declared</c> item.
/// <see cref="SeenOriginal"/> is kept separate from the proposal and starts empty.</summary>
public sealed class BiosDeclarationRow : ObservableObject
{
    private string _seenOriginal = "";

    public BiosDeclarationRow(string entryId, string name, string proposed)
    {
        EntryId = entryId;
        Name = name;
        Proposed = proposed;
    }

    public string EntryId { get; }
    public string Name { get; }
    public string Proposed { get; }

    /// <summary>What <em>you</em> reported seeing at the plan's start. Not pre-filled.</summary>
    public string SeenOriginal
    {
        get => _seenOriginal;
        set => SetProperty(ref _seenOriginal, value);
    }
}

/// <summary>The monitor's view of the current in-progress plan.</summary>
public sealed class BiosActivePlanViewModel
{
    public BiosActivePlanViewModel(BiosChangePlan plan)
    {
        Plan = plan;
        // Declaration rows are built once, here, and only for items whose original is Declared;
        // items of other statuses get no row.
        Declarations = new ObservableCollection<BiosDeclarationRow>(
            plan.Items.Where(i => i.OriginalStatus == BiosOriginalStatus.Declared)
                .Select(i => new BiosDeclarationRow(i.EntryId, i.EntryName, i.Proposed)));
    }

    public BiosChangePlan Plan { get; }
    /// <summary>
    /// The title shows the first eight characters of the plan id, so an id shorter than eight
    /// characters throws when the title is read.
    /// </summary>
    public string Title => $"Plan {Plan.PlanId[..8]} · {(Plan.Route == BiosApplicationRoute.OemDocumented ? "OEM interface" : "Firmware guide")}";
    public string State => BiosPlanStateMachine.Describe(Plan.State);
    public string StateKey => Plan.State.ToString();
    public string Items => string.Join(Environment.NewLine, Plan.Items.Select(i =>
        $"• {i.EntryName}: {i.Proposed} — {OutcomeText(i)}"));
    /// <summary>
    /// Shows the reason from the last history entry, or an empty string when there is no history.
    /// </summary>
    public string LastReason => Plan.History.LastOrDefault()?.Reason ?? "";
    public bool CanDeclareDone => Plan.State == BiosPlanState.GuidedPending;
    /// <summary>
    /// Verification is offered after a reboot is pending, when the outcome is unknown, or during
    /// guided recovery.
    /// </summary>
    public bool CanVerify => Plan.State is BiosPlanState.PendingReboot
        or BiosPlanState.UnknownOutcome or BiosPlanState.RecoveryGuided;
    /// <summary>
    /// Reconciling needs both a pending reboot and the OEM route; guide-route plans cannot
    /// reconcile.
    /// </summary>
    public bool CanReconcile => Plan.State == BiosPlanState.PendingReboot && Plan.Route == BiosApplicationRoute.OemDocumented;
    public bool CanRecover => Plan.State is BiosPlanState.GuidedPending or BiosPlanState.Partial
        or BiosPlanState.UnknownOutcome or BiosPlanState.RecoveryGuided
        or BiosPlanState.DriftDetected or BiosPlanState.RecoveryRequired
        or BiosPlanState.Failed;
    /// <summary>
    /// Cancel and closed state defer to the state machine instead of a local list of states.
    /// </summary>
    public bool CanCancel => BiosPlanStateMachine.CanTransition(Plan.State, BiosPlanState.CancelledBeforeWrite);
    public bool IsClosed => BiosPlanStateMachine.IsTerminal(Plan.State);

    /// <summary>The before/after form for every <c>Declared</c> item, with its seen original input
    /// (empty until the user enters one).</summary>
    public ObservableCollection<BiosDeclarationRow> Declarations { get; }

    /// <summary>
    /// A VerifiedDifferent item shows the value last read, and any outcome not listed reads as
    /// restore not verified.
    /// </summary>
    private static string OutcomeText(BiosPlannedChange item) => item.Outcome switch
    {
        BiosItemOutcome.NotAttempted => "not applied",
        BiosItemOutcome.StagedAccepted => "accepted, pending reboot",
        BiosItemOutcome.StagedRejected => "rejected by firmware",
        BiosItemOutcome.UserDeclaredDone => "declared by you",
        BiosItemOutcome.VerifiedEqual => "verified after reboot",
        BiosItemOutcome.VerifiedDifferent => $"reads {item.LastVerified?.DisplayText ?? "something else"} after reboot",
        BiosItemOutcome.OutcomeUnknown => "outcome unknown",
        BiosItemOutcome.Restored => "restored and verified",
        _ => "restore not verified",
    };
}
