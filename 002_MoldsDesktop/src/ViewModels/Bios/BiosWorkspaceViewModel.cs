/*
 * Backs the BIOS options workspace. It builds setting cards from a validated catalog and filters
 * them. It holds two in-memory plan drafts, one for the firmware-guide route and one for the OEM
 * route, and drives saved plans through coordinator actions. ReloadAsync is the central path: it
 * reads the catalog once, creates or reuses a coordinator (per scenario in preview, production
 * otherwise), refreshes a snapshot off the UI thread, discards drafts bound to another machine,
 * and republishes through ApplySnapshot. Mutating commands set IsBusy, run coordinator calls via
 * Task.Run, then force a reload.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using Molds.Application.Bios;
using Molds.Core.Bios;
using Molds.Core.Bios.Guide;
using Molds.Desktop.Bios;

namespace Molds.Desktop.ViewModels.Bios;

/// <summary>
/// The "Change Options in BIOS" workspace. Loading never runs touch commands or
/// changes firmware; it reads the catalog, discovers providers, observes current
/// values, and enumerates saved plans. Plan drafts are held in memory until the
/// user explicitly prepares a guide or (preview-only) stages OEM values.
/// </summary>
public sealed class BiosWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Source of the catalog result, the preview flag and the coordinator factories.
    /// </summary>
    private readonly DesktopBiosServices _services;
    /// <summary>
    /// The guarded commands are kept as RelayCommand so RaiseCommands can re-evaluate their
    /// CanExecute when busy, review or draft state changes.
    /// </summary>
    private readonly RelayCommand _addToPlan;
    private readonly RelayCommand _openGuide;
    private readonly RelayCommand _prepareOem;
    private readonly RelayCommand _clearPlan;

    /// <summary>
    /// Null until a usable catalog is accepted. Once set, ReloadAsync never reads the catalog
    /// result again.
    /// </summary>
    private BiosCatalogDocument? _catalog;
    /// <summary>
    /// Created lazily in ReloadAsync and reused across reloads. In preview it is rebuilt when the
    /// selected scenario id differs from the id stored alongside it.
    /// </summary>
    private BiosPlanCoordinator? _coordinator;
    private string? _coordinatorScenario;
    /// <summary>
    /// Latest machine state. Plan admission, compatible-only filtering and card plan state all read
    /// it, and it stays null until the first successful refresh.
    /// </summary>
    private BiosWorkspaceSnapshot? _snapshot;
    /// <summary>
    /// Rebuilt by BuildCards with the current machine context. ApplyFilters does nothing while it
    /// is null.
    /// </summary>
    private BiosCatalogSearch? _search;
    /// <summary>
    /// Unsaved plan for the firmware-guide route. Each draft is replaced by the plan the
    /// coordinator returns, and is dropped when its machine binding hash stops matching the
    /// snapshot.
    /// </summary>
    private BiosChangePlan? _guideDraft;
    private BiosChangePlan? _oemDraft;
    /// <summary>
    /// Every catalog entry as a card. Cards holds only the filtered subset, drawn from these same
    /// instances.
    /// </summary>
    private List<BiosSettingCardViewModel> _allCards = [];

    private bool _isBusy;
    private string _status = "Not loaded";
    private string _searchText = "";
    private bool _showCompatibleOnly = true;
    private BiosCategoryTab _selectedCategory;
    private BiosFilterOption<BiosRiskLevel?> _selectedRisk;
    private BiosFilterOption<BiosRecommendation?> _selectedEvidence;
    private BiosFilterOption<BiosApplicationRoute?> _selectedRoute;
    private BiosSettingCardViewModel? _selectedCard;
    private bool _planReviewed;
    private string _boardText = "Reading motherboard and BIOS identity…";
    private string _firmwareText = "";
    private string _processorText = "";
    private string _detectionText = "";
    private string _capabilityText = "";
    private string _planMessage = "";
    private BiosGuide? _currentGuide;
    private BiosPreviewScenario _selectedScenario;
    private string _lastLoadTiming = "";
    /// <summary>
    /// First load, kept so repeated EnsureLoadedAsync calls share one task.
    /// </summary>
    private Task? _loading;

    public BiosWorkspaceViewModel(DesktopBiosServices services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));

        // The "All" tab carries a null category, which means no category filter. It sits at index
        // 0 because it is the default selection.
        var tabs = new List<BiosCategoryTab> { new("All", null) };
        tabs.AddRange(Enum.GetValues<BiosCategory>()
            .Select(c => new BiosCategoryTab(BiosPresentation.CategoryLabel(c), c)));
        Categories = tabs;
        _selectedCategory = Categories[0];

        // In each filter list a null value means no restriction, and the first option is that
        // default.
        RiskFilters =
        [
            new BiosFilterOption<BiosRiskLevel?>("Any risk", null),
            new BiosFilterOption<BiosRiskLevel?>("Up to R1", BiosRiskLevel.R1),
            new BiosFilterOption<BiosRiskLevel?>("Up to R2", BiosRiskLevel.R2),
            new BiosFilterOption<BiosRiskLevel?>("Up to R3", BiosRiskLevel.R3)
        ];
        _selectedRisk = RiskFilters[0];
        EvidenceFilters =
        [
            new BiosFilterOption<BiosRecommendation?>("Any evidence", null),
            new BiosFilterOption<BiosRecommendation?>("Conditional options", BiosRecommendation.ConditionalOption),
            new BiosFilterOption<BiosRecommendation?>("Informational", BiosRecommendation.Informational),
            new BiosFilterOption<BiosRecommendation?>("Not recommended", BiosRecommendation.NotRecommended),
            new BiosFilterOption<BiosRecommendation?>("Insufficient evidence", BiosRecommendation.InsufficientEvidence)
        ];
        _selectedEvidence = EvidenceFilters[0];
        RouteFilters =
        [
            new BiosFilterOption<BiosApplicationRoute?>("Any route", null),
            new BiosFilterOption<BiosApplicationRoute?>("Firmware guide", BiosApplicationRoute.GuideUefi),
            new BiosFilterOption<BiosApplicationRoute?>("OEM interface", BiosApplicationRoute.OemDocumented),
            new BiosFilterOption<BiosApplicationRoute?>("Information only", BiosApplicationRoute.InformationalOnly)
        ];
        _selectedRoute = RouteFilters[0];
        // Defaults to the second shared scenario, so that list needs at least two entries or
        // construction throws.
        _selectedScenario = DesktopBiosServices.Scenarios[1];

        // Passes force=true, which lets the reload run its full refresh through the coordinator.
        RefreshCommand = new RelayCommand(_ => _ = ReloadAsync(true), _ => !IsBusy);
        SelectCardCommand = new RelayCommand(p => SelectedCard = p as BiosSettingCardViewModel);
        CloseDetailCommand = new RelayCommand(_ => SelectedCard = null);
        // Acts on the card passed as parameter, falling back to the open detail card. It is
        // enabled only for a card that can be added, is not already in a draft, and only while not
        // busy.
        _addToPlan = new RelayCommand(
            p => AddToPlan(p as BiosSettingCardViewModel ?? SelectedCard),
            p => (p as BiosSettingCardViewModel ?? SelectedCard) is { CanAddToPlan: true, IsInPlan: false } && !IsBusy);
        AddToPlanCommand = _addToPlan;
        RemoveFromPlanCommand = new RelayCommand(p => RemoveFromPlan(p as BiosPlanItemViewModel));
        _clearPlan = new RelayCommand(_ => ClearPlan(), _ => HasPlan && !IsBusy);
        ClearPlanCommand = _clearPlan;
        // Opening a guide needs a non-empty guide draft that the user has marked reviewed.
        _openGuide = new RelayCommand(_ => _ = OpenGuideAsync(), _ => _guideDraft is { Items.Count: > 0 } && PlanReviewed && !IsBusy);
        OpenGuideCommand = _openGuide;
        // OEM staging has the same guard plus preview mode, so outside preview this command stays
        // disabled.
        _prepareOem = new RelayCommand(_ => _ = StageOemAsync(), _ => _oemDraft is { Items.Count: > 0 } && PlanReviewed && !IsBusy && _services.IsPreview);
        PrepareOemCommand = _prepareOem;

        // All five saved-plan actions share RunPlanAsync. A parameter that is not an active-plan
        // row makes it return without doing anything.
        DeclareDoneCommand = new RelayCommand(p => RunPlanAsync(p as BiosActivePlanViewModel, PlanAction.Declare));
        VerifyCommand = new RelayCommand(p => RunPlanAsync(p as BiosActivePlanViewModel, PlanAction.Verify));
        ReconcileCommand = new RelayCommand(p => RunPlanAsync(p as BiosActivePlanViewModel, PlanAction.Reconcile));
        RecoverCommand = new RelayCommand(p => RunPlanAsync(p as BiosActivePlanViewModel, PlanAction.Recover));
        CancelPlanCommand = new RelayCommand(p => RunPlanAsync(p as BiosActivePlanViewModel, PlanAction.Cancel));
        // Same forced reload as Refresh, but enabled only in preview.
        LoadScenarioCommand = new RelayCommand(_ => _ = ReloadAsync(true), _ => IsPreview && !IsBusy);
    }

    /// <summary>Signals a prepared guide for the shell to open.</summary>
    public event EventHandler<BiosGuide>? GuideReady;

    // ---- Preview -------------------------------------------------------------

    public bool IsPreview => _services.IsPreview;

    public string PreviewBanner =>
        "SIMULATED PREVIEW — sample firmware and plans, not this PC. Nothing here changes your machine.";

    public IReadOnlyList<BiosPreviewScenario> Scenarios => DesktopBiosServices.Scenarios;

    public BiosPreviewScenario SelectedScenario
    {
        get => _selectedScenario;
        set
        {
            // Only a real change in preview mode reloads. ReloadAsync then sees the new id and
            // rebuilds the preview coordinator.
            if (SetProperty(ref _selectedScenario, value) && IsPreview)
            {
                _ = ReloadAsync(true);
            }
        }
    }

    // ---- Catalog and filters -------------------------------------------------

    public IReadOnlyList<BiosCategoryTab> Categories { get; }
    public IReadOnlyList<BiosFilterOption<BiosRiskLevel?>> RiskFilters { get; }
    public IReadOnlyList<BiosFilterOption<BiosRecommendation?>> EvidenceFilters { get; }
    public IReadOnlyList<BiosFilterOption<BiosApplicationRoute?>> RouteFilters { get; }

    public ICommand RefreshCommand { get; }
    public ICommand SelectCardCommand { get; }
    public ICommand CloseDetailCommand { get; }
    public ICommand AddToPlanCommand { get; }
    public ICommand RemoveFromPlanCommand { get; }
    public ICommand ClearPlanCommand { get; }
    public ICommand OpenGuideCommand { get; }
    public ICommand PrepareOemCommand { get; }
    public ICommand DeclareDoneCommand { get; }
    public ICommand VerifyCommand { get; }
    public ICommand ReconcileCommand { get; }
    public ICommand RecoverCommand { get; }
    public ICommand CancelPlanCommand { get; }
    public ICommand LoadScenarioCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        // Most command guards include !IsBusy, so each busy transition re-evaluates them.
        private set { if (SetProperty(ref _isBusy, value)) RaiseCommands(); }
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string BoardText { get => _boardText; private set => SetProperty(ref _boardText, value); }
    public string FirmwareText { get => _firmwareText; private set => SetProperty(ref _firmwareText, value); }
    public string ProcessorText { get => _processorText; private set => SetProperty(ref _processorText, value); }
    public string DetectionText { get => _detectionText; private set => SetProperty(ref _detectionText, value); }
    public string CapabilityText { get => _capabilityText; private set => SetProperty(ref _capabilityText, value); }
    public string LastLoadTiming { get => _lastLoadTiming; private set => SetProperty(ref _lastLoadTiming, value); }

    public string SearchText
    {
        get => _searchText;
        // Every change re-runs the catalog search.
        set { if (SetProperty(ref _searchText, value)) ApplyFilters(); }
    }

    public bool ShowCompatibleOnly
    {
        get => _showCompatibleOnly;
        set
        {
            if (SetProperty(ref _showCompatibleOnly, value))
            {
                // The inverse property is raised as well so both radio buttons update.
                OnPropertyChanged(nameof(ShowExploreCatalog));
                ApplyFilters();
            }
        }
    }

    /// <summary>Radio-button form of <see cref="ShowCompatibleOnly"/> (inverse).</summary>
    public bool ShowExploreCatalog
    {
        get => !_showCompatibleOnly;
        set => ShowCompatibleOnly = !value;
    }

    public BiosCategoryTab SelectedCategory
    {
        get => _selectedCategory;
        // Null assignments are ignored, which keeps a category always available for ApplyFilters
        // to read.
        set { if (value is not null && SetProperty(ref _selectedCategory, value)) ApplyFilters(); }
    }

    public BiosFilterOption<BiosRiskLevel?> SelectedRisk
    {
        get => _selectedRisk;
        set { if (value is not null && SetProperty(ref _selectedRisk, value)) ApplyFilters(); }
    }

    public BiosFilterOption<BiosRecommendation?> SelectedEvidence
    {
        get => _selectedEvidence;
        set { if (value is not null && SetProperty(ref _selectedEvidence, value)) ApplyFilters(); }
    }

    public BiosFilterOption<BiosApplicationRoute?> SelectedRoute
    {
        get => _selectedRoute;
        set { if (value is not null && SetProperty(ref _selectedRoute, value)) ApplyFilters(); }
    }

    public ObservableCollection<BiosSettingCardViewModel> Cards { get; } = new ObservableCollection<BiosSettingCardViewModel>();

    public BiosSettingCardViewModel? SelectedCard
    {
        get => _selectedCard;
        set
        {
            if (SetProperty(ref _selectedCard, value))
            {
                OnPropertyChanged(nameof(IsDetailOpen));
                // Add-to-plan falls back to SelectedCard when it has no parameter, so its guard
                // must be re-checked here.
                _addToPlan.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsDetailOpen => SelectedCard is not null;
    public int ResultCount => Cards.Count;
    /// <summary>
    /// Stays false before a catalog is loaded, so the empty-results state is not shown while
    /// loading or after validation failure.
    /// </summary>
    public bool HasNoResults => Cards.Count == 0 && _catalog is not null;

    public ObservableCollection<string> CatalogIssues { get; } = [];

    // ---- Plan ----------------------------------------------------------------

    public ObservableCollection<BiosPlanItemViewModel> PlanItems { get; } = [];

    public bool HasPlan => PlanItems.Count > 0;

    public string PlanSummary
    {
        get
        {
            // An empty plan short-circuits before Max, which would throw on an empty sequence.
            if (PlanItems.Count == 0)
            {
                return "Nothing planned. Selecting a card never changes anything.";
            }

            var reboot = PlanItems.Any()
                ? " · reboot required"
                : "";
            // The highest risk comes from the enum ordering of RiskLevel across both drafts'
            // items.
            var highest = PlanItems.Max(i => i.Item.RiskLevel);
            return $"{PlanItems.Count} change(s) · highest {BiosRiskRules.Label(highest)}{reboot}";
        }
    }

    public string PlanMessage { get => _planMessage; private set => SetProperty(ref _planMessage, value); }

    public bool PlanReviewed
    {
        get => _planReviewed;
        set { if (SetProperty(ref _planReviewed, value)) RaiseCommands(); }
    }

    /// <summary>
    /// Text only; OEM availability is enforced by the PrepareOem guard and card capability, not by
    /// this property.
    /// </summary>
    public string OemUnavailableReason =>
        IsPreview
            ? "Simulated OEM interface."
            : "No qualified OEM interface on this PC. Changes go through the firmware setup guide.";

    public BiosGuide? CurrentGuide { get => _currentGuide; private set => SetProperty(ref _currentGuide, value); }

    public ObservableCollection<BiosActivePlanViewModel> ActivePlans { get; } = [];

    public bool HasActivePlans => ActivePlans.Count > 0;

    // ---- Loading -------------------------------------------------------------

    public Task EnsureLoadedAsync() => _loading ??= ReloadAsync(false);

    /// <summary>
    /// Loads or refreshes everything the workspace shows. Non-forced calls are skipped while busy,
    /// and forced calls proceed regardless. Failures surface in Status rather than propagating.
    /// </summary>
    public async Task ReloadAsync(bool force)
    {
        if (IsBusy && !force)
        {
            return;
        }

        IsBusy = true;
        var watch = Stopwatch.StartNew();
        try
        {
            // The catalog is validated and turned into cards only once. Later reloads reuse
            // _catalog and only refresh machine state.
            if (_catalog is null)
            {
                var result = _services.CatalogResult;
                CatalogIssues.Clear();
                // Only Error-severity issues are listed, capped at the first 20.
                foreach (var issue in result.Issues.Where(i => i.Severity == BiosCatalogIssueSeverity.Error).Take(20))
                {
                    CatalogIssues.Add(issue.Path + ": " + issue.Message);
                }

                // An unusable catalog stops here. The finally block still clears IsBusy, and
                // because _catalog stays null the next reload re-checks the catalog result.
                if (!result.IsUsable)
                {
                    Status = "The BIOS catalog failed validation and is not shown.";
                    return;
                }

                _catalog = result.Catalog;
                // Cards appear immediately with an empty context, before any machine state has
                // been read.
                BuildCards(null);
            }

            Status = IsPreview ? "Loading simulated scenario…" : "Reading firmware identity and documented interfaces…";
            var catalog = _catalog;
            if (IsPreview)
            {
                // A scenario change builds a new coordinator and drops both drafts, since they
                // were made against the previous scenario.
                if (_coordinator is null || _coordinatorScenario != SelectedScenario.Id)
                {
                    var scenario = SelectedScenario.Id;
                    _coordinator = await Task.Run(() => DesktopBiosServices.CreatePreviewCoordinatorAsync(catalog!, scenario, CancellationToken.None));
                    _coordinatorScenario = scenario;
                    _guideDraft = null;
                    _oemDraft = null;
                }
            }

            // In preview the coordinator is already set, so this only creates the production
            // coordinator, once.
            _coordinator ??= _services.CreateProductionCoordinator(catalog!);

            var coordinator = _coordinator!;
            // The refresh runs on a pool thread and receives the same force flag as this call.
            _snapshot = await Task.Run(() => coordinator.RefreshAsync(force, CancellationToken.None));
            var bindingHash = _snapshot.Context.BindingHash();
            // Each draft remembers the machine binding hash it was created under. Any difference
            // from the fresh snapshot discards it, so a plan never carries over to another
            // identity.
            if (_guideDraft is not null && _guideDraft.MachineBindingHash != bindingHash) _guideDraft = null;
            if (_oemDraft is not null && _oemDraft.MachineBindingHash != bindingHash) _oemDraft = null;

            ApplySnapshot(_snapshot);
            // Total wall time is shown next to the provider time the snapshot reports, truncated
            // to whole milliseconds.
            LastLoadTiming = $"Catalog and machine state in {watch.ElapsedMilliseconds} ms (providers {(int)_snapshot.Duration.TotalMilliseconds} ms)";
            Status = "Ready · " + _snapshot.Context.Source;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Cards, drafts and the previous snapshot keep their old values. Only the status
            // reports the failure.
            Status = "BIOS state unavailable: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Turns a snapshot into display text, rebuilds cards against the machine context, lists active
    /// plans, and re-derives plan items.
    /// </summary>
    private void ApplySnapshot(BiosWorkspaceSnapshot snapshot)
    {
        var context = snapshot.Context;
        // Joins the non-blank manufacturer and product. An unidentified context gets a fixed
        // message instead.
        BoardText = context.IsIdentified
            ? string.Join(" ", new[] { context.BoardManufacturer, context.BoardProduct }.Where(s => !string.IsNullOrWhiteSpace(s)))
            : "Motherboard or BIOS version not identified";
        // Combines version, release date in invariant year-month-day form, and boot mode with " ·
        // ", dropping null or blank parts.
        FirmwareText = string.Join(" · ", new[]
        {
            context.BiosVersion is null ? null : "BIOS " + context.BiosVersion,
            context.BiosReleaseDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            context.BootMode
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
        ProcessorText = context.CpuName ?? "Processor not identified";
        DetectionText = context.Source;

        // Only providers whose discovery reports presence are described.
        var discoveries = snapshot.Providers.Where(p => p.Discovery.IsPresent).Select(p => p.Discovery).ToArray();
        // Each provider yields "Name: read and write." or "Name: read-only.", with " (simulated)"
        // added for simulated providers.
        CapabilityText = discoveries.Length == 0
            ? "No documented firmware settings interface on this PC — settings are explained and changed through the firmware setup guide."
            : string.Join(" ", discoveries.Select(p => $"{p.DisplayName}: {(p.WritesQualified ? "read and write" : "read-only")}{(p.IsSimulated ? " (simulated)" : "")}."));

        BuildCards(snapshot);
        ActivePlans.Clear();
        // Shows non-terminal plans, plus RecoveryRequired plans whatever their terminal status,
        // newest first and capped at 10.
        foreach (var plan in snapshot.Plans
                     .Where(p => !BiosPlanStateMachine.IsTerminal(p.State) || p.State == BiosPlanState.RecoveryRequired)
                     .OrderByDescending(p => p.CreatedUtc)
                     .Take(10))
        {
            ActivePlans.Add(new BiosActivePlanViewModel(plan));
        }

        // Each unreadable path rewrites PlanMessage, so the message names the last path in the
        // list.
        foreach (var path in snapshot.UnreadablePlans)
        {
            PlanMessage = "A saved BIOS plan (" + path + ") is unreadable or was altered; it is kept and not used.";
        }

        // Recomputes card plan state against the new snapshot and re-raises the plan properties
        // and command guards.
        RefreshPlanItems();
        OnPropertyChanged(nameof(HasActivePlans));
    }

    /// <summary>
    /// Rebuilds every card. Without a snapshot it uses an empty machine context and capabilities
    /// built with no providers.
    /// </summary>
    private void BuildCards(BiosWorkspaceSnapshot? snapshot)
    {
        var catalog = _catalog!;
        var context = snapshot?.Context ?? new BiosMachineContext();
        _search = new BiosCatalogSearch(catalog, context);
        var availability = snapshot?.Availability ?? BiosCapabilityBuilder.Build(catalog, context, [], []);
        _allCards = catalog.Entries.Select(entry =>
        {
            var applicable = BiosPlanAdmission.IsApplicable(entry, context, out var applicabilityReason);
            // Availability is indexed by entry id, so every catalog entry needs an availability
            // record.
            var card = new BiosSettingCardViewModel(entry, availability[entry.Id], catalog, applicable, applicabilityReason);
            UpdatePlanState(card, snapshot);
            return card;
        }).ToList();

        // Tab counts reflect all cards, not the current filter.
        foreach (var tab in Categories)
        {
            tab.Count = tab.Category is null
                ? _allCards.Count
                : _allCards.Count(c => c.Entry.Category == tab.Category);
        }

        ApplyFilters();
    }

    /// <summary>
    /// Derives a card's pending and effective values, draft membership and add-blocker reason. The
    /// owner is the last non-terminal saved plan that contains this entry.
    /// </summary>
    private void UpdatePlanState(BiosSettingCardViewModel card, BiosWorkspaceSnapshot? snapshot)
    {
        var owner = snapshot?.Plans.LastOrDefault(p => p.Items.Any(i => i.EntryId == card.Id) && !BiosPlanStateMachine.IsTerminal(p.State));
        var item = owner?.Items.First(i => i.EntryId == card.Id);
        // Pending text appears only when the user declared the item done and its plan is waiting
        // for a reboot.
        card.PendingText = item is { Outcome: BiosItemOutcome.UserDeclaredDone } && owner?.State == BiosPlanState.PendingReboot
            ? item.Proposed + " (pending reboot)"
            : "—";
        // Outcomes map as follows: VerifiedEqual shows the proposed value as verified,
        // VerifiedDifferent shows the last read value as not as planned, and declared or unknown
        // outcomes show the proposed value as declared. Anything else shows "—".
        card.EffectiveText = item is { Outcome: BiosItemOutcome.VerifiedEqual }
            ? item.Proposed + " (verified)"
            : item is { Outcome: BiosItemOutcome.VerifiedDifferent }
                ? (item.LastVerified?.DisplayText ?? "different") + " (not as planned)"
                : item is { Outcome: BiosItemOutcome.UserDeclaredDone or BiosItemOutcome.OutcomeUnknown }
                    ? item.Proposed + " (declared, not readable)"
                    : "—";
        // Membership counts unsaved drafts only. Cards owned by a saved plan are blocked through
        // AddDisabledReason instead.
        card.IsInPlan = (_guideDraft?.Items.Any(i => i.EntryId == card.Id) == true)
            || (_oemDraft?.Items.Any(i => i.EntryId == card.Id) == true);
        // The first matching reason wins, in this order: not plannable, not applicable, capability
        // unavailable, no snapshot yet, owned by a saved plan. An empty string means nothing
        // blocks adding. The plan id slice needs at least eight characters.
        card.AddDisabledReason = !card.IsPlannable
            ? "Explained only; not planned."
            : !card.IsApplicable
                ? card.ApplicabilityText
                : card.Availability.Capability.State == BiosCapabilityState.Unavailable
                    ? card.CapabilityReason
                    : snapshot is null
                        ? "Waiting for the firmware identity."
                        : owner is not null
                            ? $"Owned by plan {owner.PlanId[..8]} ({BiosPlanStateMachine.Describe(owner.State).ToLowerInvariant()})."
                            : "";
    }

    /// <summary>
    /// Replaces Cards with the search result, reusing existing card instances so selection and
    /// per-card state persist.
    /// </summary>
    private void ApplyFilters()
    {
        if (_search is null)
        {
            return;
        }

        // Compatible-only filtering applies only once a snapshot exists, so before machine state
        // is read every card can appear.
        var entries = _search.Search(new BiosCatalogFilter
        {
            Query = SearchText,
            Category = SelectedCategory.Category,
            CompatibleOnly = ShowCompatibleOnly && _snapshot is not null,
            MaximumRisk = SelectedRisk.Value,
            Recommendation = SelectedEvidence.Value,
            Route = SelectedRoute.Value
        });
        // Rebuilt on every call. Duplicate card ids would throw here.
        var byId = _allCards.ToDictionary(c => c.Id, StringComparer.Ordinal);
        var list = Cards;
        // Clearing and re-adding keeps the displayed order identical to the search result order.
        list.Clear();
        foreach (var entry in entries)
        {
            list.Add(byId[entry.Id]);
        }

        OnPropertyChanged(nameof(ResultCount));
        OnPropertyChanged(nameof(HasNoResults));
    }

    /// <summary>
    /// Adds the card's selected value to the draft for its route. The coordinator admits or refuses
    /// the change and returns a replacement plan.
    /// </summary>
    private void AddToPlan(BiosSettingCardViewModel? card)
    {
        if (card is null || _coordinator is null || _snapshot is null)
        {
            return;
        }

        // Only an OemSupported capability routes to the OEM draft. Every other state goes to the
        // firmware guide.
        var route = card.Availability.Capability.State == BiosCapabilityState.OemSupported
            ? BiosApplicationRoute.OemDocumented
            : BiosApplicationRoute.GuideUefi;
        // Reuses the route's existing draft or creates one bound to the current context. The OEM
        // draft also records the capability's provider id.
        var draft = route == BiosApplicationRoute.OemDocumented
            ? _oemDraft ?? _coordinator.CreateDraft(route, _snapshot.Context, card.Availability.Capability.ProviderId)
            : _guideDraft ?? _coordinator.CreateDraft(route, _snapshot.Context);
        var (plan, decision) = _coordinator.TryAddChange(draft, new BiosChangeRequest
        {
            Entry = card.Entry,
            Proposed = card.SelectedValue,
            Route = route,
            Capability = card.Availability.Capability,
            RiskAcknowledged = card.IsAcknowledged
        }, _snapshot);
        // On refusal the drafts stay untouched. Each refusal contributes its message followed by
        // its suggested alternative.
        if (!decision.IsAdmitted)
        {
            PlanMessage = string.Join(" ", decision.Refusals.Select(r => r.Message + " " + r.AlternativeText));
            return;
        }

        if (route == BiosApplicationRoute.OemDocumented)
        {
            _oemDraft = plan;
        }
        else
        {
            _guideDraft = plan;
        }

        // Any draft change withdraws the review, disabling guide and OEM actions until the user
        // reviews again.
        PlanReviewed = false;
        PlanMessage = string.Join(" ", decision.Notices);
        RefreshPlanItems();
    }

    /// <summary>
    /// Removes the entry from both drafts, whatever route the item was listed under.
    /// </summary>
    private void RemoveFromPlan(BiosPlanItemViewModel? item)
    {
        if (item is null || _coordinator is null)
        {
            return;
        }

        if (_guideDraft is not null)
        {
            _guideDraft = _coordinator.RemoveChange(_guideDraft, item.EntryId);
        }

        if (_oemDraft is not null)
        {
            _oemDraft = _coordinator.RemoveChange(_oemDraft, item.EntryId);
        }

        PlanReviewed = false;
        RefreshPlanItems();
    }

    /// <summary>
    /// Discards both drafts and the review without contacting the coordinator.
    /// </summary>
    private void ClearPlan()
    {
        _guideDraft = null;
        _oemDraft = null;
        PlanReviewed = false;
        PlanMessage = "";
        RefreshPlanItems();
    }

    /// <summary>
    /// Lists guide-route items first, then OEM-route items, and re-derives every card so IsInPlan
    /// and blocker reasons follow the drafts.
    /// </summary>
    private void RefreshPlanItems()
    {
        PlanItems.Clear();
        foreach (var item in _guideDraft?.Items ?? [])
        {
            PlanItems.Add(new BiosPlanItemViewModel(item, BiosApplicationRoute.GuideUefi));
        }

        foreach (var item in _oemDraft?.Items ?? [])
        {
            PlanItems.Add(new BiosPlanItemViewModel(item, BiosApplicationRoute.OemDocumented));
        }

        foreach (var card in _allCards)
        {
            UpdatePlanState(card, _snapshot);
        }

        OnPropertyChanged(nameof(HasPlan));
        OnPropertyChanged(nameof(PlanSummary));
        RaiseCommands();
    }

    /// <summary>
    /// Runs prepare, authorize and start-guide in sequence on pool threads. A failing step writes
    /// its message and returns, which also skips the trailing reload.
    /// </summary>
    private async Task OpenGuideAsync()
    {
        if (_coordinator is null || _guideDraft is null)
        {
            return;
        }

        // Fields are copied into locals so the background lambdas use the coordinator and draft
        // captured at the start.
        var coordinator = _coordinator;
        var draft = _guideDraft;
        IsBusy = true;
        try
        {
            var prepared = await Task.Run(() => coordinator.PrepareAsync(draft, CancellationToken.None));
            if (!prepared.Succeeded)
            {
                PlanMessage = prepared.Message + " " + string.Join(" ", prepared.Refusals.Select(r => r.Message + " " + r.AlternativeText));
                return;
            }

            // The review flag is passed in so authorization can check it itself, not only through
            // the command guard.
            var authorized = await Task.Run(() => coordinator.AuthorizeAsync(prepared.Plan!, PlanReviewed, CancellationToken.None));
            if (!authorized.Succeeded)
            {
                PlanMessage = authorized.Message + " " + string.Join(" ", authorized.Refusals.Select(r => r.Message));
                return;
            }

            var (result, guide) = await Task.Run(() => coordinator.StartGuideAsync(authorized.Plan!, CancellationToken.None));
            PlanMessage = result.Message;
            // The guide draft is cleared only when a guide is actually produced. The shell
            // receives the guide through GuideReady.
            if (guide is not null)
            {
                _guideDraft = null;
                CurrentGuide = guide;
                GuideReady?.Invoke(this, guide);
            }
        }
        finally
        {
            IsBusy = false;
        }

        // Reached only when no step returned early. The reload shows the new saved plan and clears
        // drafts whose binding no longer matches.
        await ReloadAsync(true);
    }

    /// <summary>
    /// Preview-only path with the same prepare and authorize steps, ending in staging. Refusal
    /// details are not appended here, only the result message.
    /// </summary>
    private async Task StageOemAsync()
    {
        if (_coordinator is null || _oemDraft is null || !IsPreview)
        {
            return;
        }

        var coordinator = _coordinator;
        var draft = _oemDraft;
        IsBusy = true;
        try
        {
            var prepared = await Task.Run(() => coordinator.PrepareAsync(draft, CancellationToken.None));
            if (!prepared.Succeeded)
            {
                PlanMessage = prepared.Message;
                return;
            }

            var authorized = await Task.Run(() => coordinator.AuthorizeAsync(prepared.Plan!, PlanReviewed, CancellationToken.None));
            if (!authorized.Succeeded)
            {
                PlanMessage = authorized.Message;
                return;
            }

            var staged = await Task.Run(() => coordinator.StageAsync(authorized.Plan!, CancellationToken.None));
            PlanMessage = staged.Message;
            // The OEM draft is cleared after staging whether or not the staged result reports
            // success.
            _oemDraft = null;
        }
        finally
        {
            IsBusy = false;
        }

        await ReloadAsync(true);
    }

    private enum PlanAction { Declare, Verify, Reconcile, Recover, Cancel }

    /// <summary>
    /// Sends one action for a saved plan to the coordinator, shows its result message, then forces
    /// a reload so the active-plan list reflects the new state.
    /// </summary>
    private async Task RunPlanAsync(BiosActivePlanViewModel? active, PlanAction action)
    {
        if (active is null || _coordinator is null)
        {
            return;
        }

        var coordinator = _coordinator;
        IsBusy = true;
        try
        {
            switch (action)
            {
                case PlanAction.Declare:
                    // Only declarations with a non-blank observed original value are sent, keyed
                    // by entry id. Duplicate entry ids would throw.
                    var seen = active.Declarations.Where(d => !string.IsNullOrWhiteSpace(d.SeenOriginal))
                        .ToDictionary(d => d.EntryId, d => d.SeenOriginal, StringComparer.Ordinal);
                    // The boot id comes from the latest snapshot and is passed with the
                    // declaration.
                    var bootId = _snapshot?.Context.BootId;
                    PlanMessage = (await Task.Run(() => coordinator.DeclareGuideDoneAsync(active.Plan, seen, bootId!, CancellationToken.None))).Message;
                    break;
                case PlanAction.Verify:
                    PlanMessage = (await Task.Run(() => coordinator.VerifyAfterBootAsync(active.Plan, CancellationToken.None))).Message;
                    break;
                case PlanAction.Reconcile:
                    PlanMessage = (await Task.Run(() => coordinator.ReconcileAsync(active.Plan, CancellationToken.None))).Message;
                    break;
                case PlanAction.Recover:
                    // Recovery works like opening a guide: a returned guide is published and
                    // raised to the shell.
                    var (recovery, recoveryGuide) = await Task.Run(() => coordinator.StartRecoveryGuideAsync(active.Plan, CancellationToken.None));
                    PlanMessage = recovery.Message;
                    if (recoveryGuide is not null)
                    {
                        CurrentGuide = recoveryGuide;
                        GuideReady?.Invoke(this, recoveryGuide);
                    }

                    break;
                case PlanAction.Cancel:
                    PlanMessage = (await Task.Run(() => coordinator.CancelAsync(active.Plan, CancellationToken.None))).Message;
                    break;
            }
        }
        finally
        {
            IsBusy = false;
        }

        // Reached after every action unless a coordinator call throws, since this method has no
        // catch.
        await ReloadAsync(true);
    }

    /// <summary>
    /// Re-evaluates every command whose guard depends on busy state, drafts or review.
    /// </summary>
    private void RaiseCommands()
    {
        _addToPlan.RaiseCanExecuteChanged();
        _openGuide.RaiseCanExecuteChanged();
        _prepareOem.RaiseCanExecuteChanged();
        _clearPlan.RaiseCanExecuteChanged();
        // These two are exposed as ICommand, so they are pattern-matched to reach
        // RaiseCanExecuteChanged.
        if (RefreshCommand is RelayCommand r) r.RaiseCanExecuteChanged();
        if (LoadScenarioCommand is RelayCommand s) s.RaiseCanExecuteChanged();
    }
}
