/*
 * Coordinates the life of a firmware-settings change plan. A refresh reads the machine context,
 * has each provider discover and optionally enumerate settings, and loads saved plans, turning
 * interrupted writes into UnknownOutcome; the result is one snapshot. Each later step moves a plan
 * through BiosPlanStateMachine and saves it through the plan store. PrepareAsync, AuthorizeAsync
 * and StageAsync run one at a time under a semaphore, while refreshes share a cached task. A draft
 * goes through PrepareAsync and AuthorizeAsync, then StageAsync on the OEM route or the guide
 * calls on the guide route; ReconcileAsync and VerifyAfterBootAsync judge results, and recovery or
 * cancel handle the way back.
 */
using System.Diagnostics;
using Molds.Core.Bios;
using Molds.Core.Bios.Guide;

namespace Molds.Application.Bios;

/// <summary>
/// Owns the saved plan. Every state change goes through
/// <see cref="BiosPlanStateMachine"/> and is saved; refreshes run
/// under one lock so that a caller never starts a second read while one is
/// still running.
/// </summary>
public sealed class BiosPlanCoordinator
{
    private readonly BiosCatalogDocument _catalog;
    private readonly IBiosMachineContextSource _contextSource;
    /// <summary>
    /// Copied into an array at construction, so later changes to the caller's sequence do not alter
    /// the provider order that every refresh walks.
    /// </summary>
    private readonly IReadOnlyList<IBiosSettingsProvider> _providers;
    /// <summary>
    /// Documented catalog-to-provider value mappings. The capability builder uses them during a
    /// refresh, and MapToProvider uses them, throwing when an entry or value has no mapping.
    /// </summary>
    private readonly IReadOnlyList<BiosAttributeMapping> _mappings;
    private readonly IBiosPlanStore _store;
    /// <summary>
    /// Production or Simulation. Each refresh aborts on any provider whose simulated flag disagrees
    /// with it, and several refusal checks below relax only in Simulation.
    /// </summary>
    private readonly BiosExecutionMode _mode;
    /// <summary>
    /// Source of every timestamp written into plans, guides and snapshots; it defaults to UTC now,
    /// and a caller may supply its own clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// The last refresh task handed out. Non-forced refresh calls reuse it while it has not faulted
    /// or been cancelled, whether it is still running or already finished.
    /// </summary>
    private Task<BiosWorkspaceSnapshot>? _refresh;
    /// <summary>
    /// One-slot gate taken by PrepareAsync, AuthorizeAsync and StageAsync, so these three never
    /// interleave; the other public operations do not take it.
    /// </summary>
    private readonly SemaphoreSlim _mutation = new(1, 1);
    /// <summary>
    /// Guards only the check-and-replace of _refresh, not the refresh work itself.
    /// </summary>
    private readonly object _refreshLock = new();
    // The plan whose write StageAsync is making in this process; its intent is live, not torn.
    private volatile string? _writingPlanId;

    /// <summary>
    /// A null catalog, context source, provider list or store throws ArgumentNullException. Null
    /// mappings become an empty list, and a null clock becomes UTC now.
    /// </summary>
    public BiosPlanCoordinator(BiosCatalogDocument catalog, IBiosMachineContextSource contextSource,
        IEnumerable<IBiosSettingsProvider> providers, IEnumerable<BiosAttributeMapping>? mappings,
        IBiosPlanStore store, BiosExecutionMode mode, Func<DateTimeOffset>? clock = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _contextSource = contextSource ?? throw new ArgumentNullException(nameof(contextSource));
        _providers = providers?.ToArray() ?? throw new ArgumentNullException(nameof(providers));
        _mappings = mappings?.ToArray() ?? [];
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _mode = mode;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public BiosCatalogDocument Catalog => _catalog;
    public BiosExecutionMode Mode => _mode;
    /// <summary>
    /// Snapshot from the most recently completed refresh, and null until one finishes.
    /// StartGuideAsync and StartRecoveryGuideAsync use it in preference to starting a new refresh.
    /// </summary>
    public BiosWorkspaceSnapshot? Current { get; private set; }

    /// <summary>
    /// A non-forced call returns the cached task, so a finished snapshot keeps being returned until
    /// a forced call replaces it. A forced call always starts a new read and replaces the cached
    /// task.
    /// </summary>
    public Task<BiosWorkspaceSnapshot> RefreshAsync(bool force, CancellationToken cancellationToken)
    {
        lock (_refreshLock)
        {
            // Example: after a refresh has faulted, the next non-forced call starts a fresh read
            // instead of handing back the stored exception.
            if (!force && _refresh is { IsFaulted: false, IsCanceled: false })
            {
                return _refresh;
            }
            // RefreshCoreAsync runs synchronously up to its first await, the context read, while
            // the lock is still held.
            _refresh = RefreshCoreAsync(cancellationToken);
            return _refresh;
        }
    }

    /// <summary>
    /// Builds the snapshot in a fixed order: the context, then each provider in registration order,
    /// then the stored plans with resumption, then availability. An exception from the context
    /// source, any provider or the store faults the returned task.
    /// </summary>
    private async Task<BiosWorkspaceSnapshot> RefreshCoreAsync(CancellationToken cancellationToken)
    {
        // Measures the whole refresh, including provider enumeration and plan resumption, and
        // reports it as Duration.
        var watch = Stopwatch.StartNew();
        var context = await _contextSource.ReadAsync(cancellationToken).ConfigureAwait(false);
        var snapshots = new List<BiosProviderSnapshot>();
        foreach (var provider in _providers)
        {
            var discovery = await provider.DiscoverAsync(cancellationToken).ConfigureAwait(false);
            // Simulated and real are never mixed in one cycle.
            if (_mode == BiosExecutionMode.Production && discovery.IsSimulated ||
                _mode == BiosExecutionMode.Simulation && !discovery.IsSimulated)
            {
                // One mismatched provider aborts the whole refresh, so no snapshot is produced
                // from a mixed set.
                throw new InvalidOperationException(
                    $"Provider {discovery.ProviderId} does not match {_mode} mode.");
            }
            // Read stays null when the provider is absent, is not a reader, or lacks the Enumerate
            // capability; the snapshot still records its discovery.
            BiosProviderReadResult? read = null;
            if (discovery.IsPresent && provider is IBiosSettingsReader reader
                && discovery.Capabilities.HasFlag(BiosProviderCapabilities.Enumerate))
            {
                read = await reader.EnumerateAsync(cancellationToken).ConfigureAwait(false);
            }
            snapshots.Add(new BiosProviderSnapshot(discovery, read));
        }
        // Plans the store reports as unreadable are passed through unchanged and are not resumed.
        var stored = await _store.LoadAllAsync(cancellationToken).ConfigureAwait(false);
        var plans = new List<BiosChangePlan>();
        foreach (var plan in stored.Plans)
        {
            // Resumption may save a plan, so a refresh can write to the store; a failed save
            // faults the refresh.
            plans.Add(await ResumeAsync(plan, cancellationToken).ConfigureAwait(false));
        }
        var snapshot = new BiosWorkspaceSnapshot
        {
            Catalog = _catalog,
            Context = context,
            Providers = snapshots,
            Availability = BiosCapabilityBuilder.Build(_catalog, context, snapshots, _mappings),
            Plans = plans,
            UnreadablePlans = stored.UnreadablePlans,
            ReadUtc = _clock(),
            Duration = watch.Elapsed,
        };
        // Current is set only after every step has succeeded, so a failed refresh leaves the
        // previous snapshot visible.
        Current = snapshot;
        return snapshot;
    }

    /// <summary>
    /// A torn write can leave WriteIntentUtc while no write was made (the intent
    /// is saved before the provider is called). Nothing here calls the firmware
    /// interface, so resuming never writes blindly.
    /// </summary>
    private async Task<BiosChangePlan> ResumeAsync(BiosChangePlan plan, CancellationToken cancellationToken)
    {
        // Only Authorized plans with a saved intent are treated as interrupted, except the one
        // StageAsync is writing right now; any other plan is returned unchanged and nothing is saved.
        if (plan.WriteIntentUtc is not null && plan.State == BiosPlanState.Authorized
            && plan.PlanId != _writingPlanId)
        {
            // The transition goes through the state machine with the System actor and the current
            // time. The with-expression then clears WriteIntentUtc so that the next refresh does
            // not resume the plan again.
            var interrupted = BiosPlanStateMachine.Transition(plan, BiosPlanState.UnknownOutcome,
                BiosPlanActor.System,
                "The application stopped after a write was requested; the result will be read, not repeated.",
                _clock()) with
            {
                // Honest: whether the interface accepted the write is unknown
                // until it is read.
                WriteIntentUtc = null,
            };
            // Saved directly, without a second transition, because the state change was already
            // applied above.
            await SaveAsync(interrupted, cancellationToken).ConfigureAwait(false);
            // The returned copy carries a revision one past the saved copy, matching what
            // AdvanceAsync returns for every other saved step.
            return interrupted with { Revision = interrupted.Revision + 1 };
        }
        return plan;
    }

    /// <summary>
    /// Builds an empty draft in memory only; nothing in this class saves it before PrepareAsync.
    /// The ID is a GUID written as 32 hex digits without hyphens. The binding hash taken here is
    /// later compared with the live context's hash.
    /// </summary>
    public BiosChangePlan CreateDraft(BiosApplicationRoute route, BiosMachineContext context,
        string? providerId = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        return new()
        {
            PlanId = Guid.NewGuid().ToString("N"),
            CreatedUtc = _clock(),
            CatalogRevision = _catalog.CatalogRevision,
            Route = route,
            Machine = context,
            MachineBindingHash = context.BindingHash(),
            ProviderId = providerId,
        };
    }

    /// <summary>
    /// Adds one admitted change; a refused change returns the draft unchanged
    /// together with the reasons, which the UI shows.
    /// </summary>
    public (BiosChangePlan Plan, BiosAdmissionDecision Decision) TryAddChange(
        BiosChangePlan draft, BiosChangeRequest request, BiosWorkspaceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(snapshot);
        // A plan that is no longer a draft gets a single NotPlannable refusal and is returned as
        // it came.
        if (draft.State != BiosPlanState.Draft)
        {
            return (draft, new BiosAdmissionDecision(
                [new BiosRefusal(BiosRefusalCode.NotPlannable, "Only a draft plan can be edited.",
                    BiosAlternative.None, "Create a new plan.")], []));
        }
        // Admission judges the request against the snapshot's context, the draft so far and every
        // other known plan; the last argument tells it whether the coordinator runs in Simulation
        // mode.
        var decision = BiosPlanAdmission.EvaluateAddition(
            request, snapshot.Context, draft, snapshot.Plans, _mode == BiosExecutionMode.Simulation);
        if (!decision.IsAdmitted)
        {
            return (draft, decision);
        }
        // current is the observed value string, or null when nothing was observed, so the risk
        // rules see null for an unread setting.
        var observation = request.Capability.Current;
        var current = observation.HasValue ? observation.Value : null;
        // Risk is assessed against the value observed when the change is added, together with the
        // proposed value.
        var risk = BiosRiskRules.Assess(BiosRiskRules.Find(request.Entry, current, request.Proposed));
        // An original counts as Verified when the observation says so, or in Simulation when a
        // simulated value was observed; otherwise it stays ToConfirm for the user to supply later.
        // Proposed takes the catalog's own spelling: a request for 'enabled' against a catalog
        // value 'Enabled' stores 'Enabled'. First throws InvalidOperationException if no catalog
        // value matches.
        var item = new BiosPlannedChange
        {
            EntryId = request.Entry.Id,
            EntryName = request.Entry.Name,
            Original = observation,
            OriginalStatus = observation.IsVerifiedOriginal
                || (_mode == BiosExecutionMode.Simulation && observation.HasValue
                    && observation.Provenance == BiosValueProvenance.Simulated)
                ? BiosOriginalStatus.Verified
                : BiosOriginalStatus.ToConfirm,
            Proposed = request.Entry.Values.First(v =>
                string.Equals(v.Value, request.Proposed, StringComparison.OrdinalIgnoreCase)).Value,
            RiskLevel = risk.Level,
            RiskReasons = risk.Reasons,
            RiskAcknowledged = request.RiskAcknowledged,
            ProviderAttribute = request.Capability.ProviderAttribute,
        };
        // Items is rebuilt rather than changed in place, so the passed draft keeps its old list
        // and the caller must keep the returned plan.
        var plan = draft with { Items = [.. draft.Items, item] };
        return (plan, decision);
    }

    /// <summary>
    /// Removes every item with the given entry ID. A non-draft plan is returned as is, an unknown
    /// ID yields the same items, and nothing is saved.
    /// </summary>
    public BiosChangePlan RemoveChange(BiosChangePlan draft, string entryId)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return draft.State != BiosPlanState.Draft
            ? draft
            : draft with { Items = draft.Items.Where(i => i.EntryId != entryId).ToArray() };
    }

    /// <summary>
    /// Re-reads every original, recomputes risk against the freshly read
    /// original, re-validates availability, then shows the exact plan.
    /// </summary>
    public async Task<BiosOperationResult> PrepareAsync(BiosChangePlan draft, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Held for the whole preparation, so no authorization or staging can interleave with these
        // saves.
        await _mutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An empty draft is refused before any refresh or save.
            if (draft.Items.Count == 0)
            {
                return BiosOperationResult.Refused(draft, "The plan is empty.");
            }
            // Forced so that the binding check, preflight and the list of other plans all use
            // fresh readings.
            var snapshot = await RefreshAsync(force: true, cancellationToken).ConfigureAwait(false);
            // The machine identity never changes inside a plan.
            if (draft.MachineBindingHash != snapshot.Context.BindingHash())
            {
                return BiosOperationResult.Refused(draft,
                    "Board, firmware or boot mode changed; plan again.");
            }
            // Each AdvanceAsync saves before it returns, so a store failure at a later step leaves
            // the earlier steps saved; that failure is caught below.
            var plan = await AdvanceAsync(draft, BiosPlanState.Resolved, BiosPlanActor.System,
                "Resolved against the current firmware.", cancellationToken).ConfigureAwait(false);
            plan = await AdvanceAsync(plan, BiosPlanState.Planned, BiosPlanActor.System,
                "Dependencies and conflicts checked.", cancellationToken).ConfigureAwait(false);
            // A refused plan is saved in CancelledBeforeWrite and returned together with the
            // refusals.
            var preflight = Preflight(plan, snapshot);
            if (preflight.Count > 0)
            {
                var refused = await AdvanceAsync(plan, BiosPlanState.CancelledBeforeWrite, BiosPlanActor.System,
                    $"Preflight refused: {string.Join(" ", preflight.Select(r => r.Message))}",
                    cancellationToken).ConfigureAwait(false);
                return BiosOperationResult.Refused(refused, "Preflight refused the plan.", preflight);
            }
            plan = await AdvanceAsync(plan, BiosPlanState.PreflightPassed, BiosPlanActor.System,
                "Preflight passed.", cancellationToken).ConfigureAwait(false);
            // The reason text records whether every original was read back as Verified, or whether
            // some are still ToConfirm and must be noted in firmware setup.
            plan = await AdvanceAsync(plan, BiosPlanState.OriginalsDurable, BiosPlanActor.System,
                plan.Items.All(i => i.OriginalStatus == BiosOriginalStatus.Verified)
                    ? "Originals read back and saved."
                    : "Plan saved; originals not readable from Windows are to be recorded in firmware setup.",
                cancellationToken).ConfigureAwait(false);
            return BiosOperationResult.Ok(plan, "Plan prepared.");
        }
        catch (BiosPlanStoreException ex)
        {
            return BiosOperationResult.Refused(draft,
                $"The plan could not be saved durably, so nothing will be changed: {ex.Message}");
        }
        finally
        {
            // Released on every path, including refusals returned from inside the try.
            _mutation.Release();
        }
    }

    /// <summary>
    /// Last instants of admission: the board, firmware, boot mode and
    /// power condition (battery) must still be exactly what the plan
    /// recorded. Only simulation ignores an unqualified system.
    /// </summary>
    private IReadOnlyList<BiosRefusal> Preflight(BiosChangePlan plan, BiosWorkspaceSnapshot snapshot)
    {
        // Starts from the same before-write evaluation that AuthorizeAsync and StageAsync use,
        // dropping SimulatedContext refusals only in Simulation mode.
        var refusals = new List<BiosRefusal>(BiosPlanAdmission.EvaluateBeforeWrite(
                plan, snapshot.Context, _catalog.CatalogRevision, snapshot.Plans).Refusals
            .Where(r => _mode != BiosExecutionMode.Simulation
                || r.Code != BiosRefusalCode.SimulatedContext));
        // The is-false pattern matches only a known false: a laptop with a null power reading
        // passes, a laptop reporting false gets OnBattery, and other form factors are not checked.
        if (snapshot.Context.FormFactor == BiosFormFactor.Laptop
            && snapshot.Context.OnExternalPower is false)
        {
            refusals.Add(new BiosRefusal(BiosRefusalCode.OnBattery,
                "The laptop is on battery.",
                BiosAlternative.ExternalRequirement, "Connect the charger before changing firmware settings."));
        }
        return refusals;
    }

    /// <summary>
    /// The single authorization boundary: a deliberate user confirmation.
    /// </summary>
    public async Task<BiosOperationResult> AuthorizeAsync(BiosChangePlan plan, bool userConfirmed,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A missing confirmation is refused before the gate is taken or anything is read.
        if (!userConfirmed)
        {
            return BiosOperationResult.Refused(plan, "Authorization needs your confirmation.");
        }
        await _mutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Forced, so that the re-check runs against the live context and the current set of
            // plans.
            var snapshot = await RefreshAsync(force: true, cancellationToken).ConfigureAwait(false);
            // Same filter as Preflight but without the battery check; any remaining refusal
            // returns the plan unchanged and unsaved.
            var reasons = BiosPlanAdmission.EvaluateBeforeWrite(
                    plan, snapshot.Context, _catalog.CatalogRevision, snapshot.Plans).Refusals
                .Where(r => _mode != BiosExecutionMode.Simulation
                    || r.Code != BiosRefusalCode.SimulatedContext)
                .ToArray();
            if (reasons.Length > 0)
            {
                return BiosOperationResult.Refused(plan, "The plan is no longer valid.", reasons);
            }
            // This is the only transition under the gate that is recorded with the User actor.
            var authorized = await AdvanceAsync(plan, BiosPlanState.Authorized, BiosPlanActor.User,
                "Authorized by the user.", cancellationToken).ConfigureAwait(false);
            return BiosOperationResult.Ok(authorized, "Authorized.");
        }
        catch (BiosPlanStoreException ex)
        {
            return BiosOperationResult.Refused(plan, $"Authorization could not be saved: {ex.Message}");
        }
        finally
        {
            _mutation.Release();
        }
    }

    /// <summary>Builds the guide and opens it.</summary>
    public async Task<(BiosOperationResult Result, BiosGuide? Guide)> StartGuideAsync(
        BiosChangePlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Only the GuideUefi route may open the guide. No state check is made here; the move to
        // GuidedPending goes through BiosPlanStateMachine.Transition.
        if (plan.Route != BiosApplicationRoute.GuideUefi)
        {
            return (BiosOperationResult.Refused(plan, "This plan does not use the guide route."), null);
        }
        // Uses the last snapshot if there is one, and awaits a refresh only when none exists; this
        // sits outside the try, so refresh failures propagate.
        var snapshot = Current ?? await RefreshAsync(force: false, cancellationToken).ConfigureAwait(false);
        try
        {
            // The guide is built from the saved GuidedPending copy, so its items and revision are
            // those just stored.
            var inProgress = await AdvanceAsync(plan, BiosPlanState.GuidedPending, BiosPlanActor.User,
                "Guide opened for firmware setup.", cancellationToken).ConfigureAwait(false);
            return (BiosOperationResult.Ok(inProgress, "Guide ready."),
                BiosGuideBuilder.Build(inProgress, _catalog, snapshot.Context, _clock()));
        }
        catch (BiosPlanStoreException ex)
        {
            return (BiosOperationResult.Refused(plan, $"The plan could not be saved: {ex.Message}"), null);
        }
    }

    /// <summary>
    /// "I changed these in setup" — the user declares what they entered:
    /// proposed values, and the originals they recorded themselves (the
    /// firmware's setup screen shows them; no interface accepted delivering
    /// them).
    /// </summary>
    public async Task<BiosOperationResult> DeclareGuideDoneAsync(
        BiosChangePlan plan, IReadOnlyDictionary<string, string> declaredOriginals, string bootId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(declaredOriginals);
        // Only a plan in GuidedPending may be declared done.
        if (plan.State != BiosPlanState.GuidedPending)
        {
            return BiosOperationResult.Refused(plan, "The guide is not in progress.");
        }
        // Every item becomes UserDeclaredDone. For a ToConfirm original, a non-blank declared
        // value replaces it as a trimmed UserDeclared observation, while Verified originals ignore
        // declarations. Example: a ToConfirm item declared as '  Off ' gets Original 'Off' and
        // status Declared; declared as '' it keeps its old Original, yet its status still becomes
        // Declared, because the status test only checks for the key.
        var items = plan.Items.Select(i => i with
        {
            Outcome = BiosItemOutcome.UserDeclaredDone,
            Original = i.OriginalStatus == BiosOriginalStatus.ToConfirm
                && declaredOriginals.TryGetValue(i.EntryId, out var value)
                && !string.IsNullOrWhiteSpace(value)
                ? new BiosObservedValue
                {
                    State = BiosValueState.Observed,
                    Value = value.Trim(),
                    Provenance = BiosValueProvenance.UserDeclared,
                    ObservedUtc = _clock(),
                }
                : i.Original,
            OriginalStatus = i.OriginalStatus == BiosOriginalStatus.ToConfirm
                && declaredOriginals.ContainsKey(i.EntryId)
                    ? BiosOriginalStatus.Declared : i.OriginalStatus,
        }).ToArray();
        try
        {
            // Records the caller-supplied boot ID, which VerifyAfterBootAsync compares with the
            // live one to require a restart.
            var declared = await AdvanceAsync(plan with { Items = items, BootIdAtPendingReboot = bootId },
                BiosPlanState.PendingReboot, BiosPlanActor.User,
                "User declared the guide steps done.", cancellationToken).ConfigureAwait(false);
            return BiosOperationResult.Ok(declared, "Declared. Verification needs a reboot.");
        }
        catch (BiosPlanStoreException ex)
        {
            return BiosOperationResult.Refused(plan, $"The declaration could not be saved: {ex.Message}");
        }
    }

    /// <summary>
    /// Delivers the authorized plan to the one matching provider, re-checking
    /// every prerequisite at the last instants first. Uncertain outcomes are
    /// saved as unresolved, never as failure.
    /// </summary>
    public async Task<BiosOperationResult> StageAsync(BiosChangePlan plan,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Held from the first check to the final save, so authorization or preparation cannot
        // interleave with a write.
        await _mutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only Authorized plans on the OemDocumented route reach the writer; any other plan is
            // refused before any refresh.
            if (plan.State != BiosPlanState.Authorized || plan.Route != BiosApplicationRoute.OemDocumented)
            {
                return BiosOperationResult.Refused(plan, "Only an authorized OEM plan can be staged.");
            }
            // The writer is matched by provider ID among registered providers that implement
            // IBiosSettingsWriter, and the refresh below must also report that same provider.
            var writer = _providers.OfType<IBiosSettingsWriter>()
                .FirstOrDefault(p => p.ProviderId == plan.ProviderId);
            var snapshot = await RefreshAsync(force: true, cancellationToken).ConfigureAwait(false);
            var admitted = snapshot.Providers.FirstOrDefault(p => p.Discovery.ProviderId == plan.ProviderId)?.Discovery;
            // Refused when there is no writer, no discovery, an absent provider, or unqualified
            // writes. Simulation accepts unqualified writes only from a simulated provider,
            // because the && binds before the outer ||.
            if (writer is null || admitted is null || !admitted.IsPresent
                || !admitted.WritesQualified && !(_mode == BiosExecutionMode.Simulation && admitted.IsSimulated))
            {
                return BiosOperationResult.Refused(plan, "No qualified writer for this plan; use the firmware guide.");
            }
            // The same before-write re-check as AuthorizeAsync, run again on the context read by
            // this refresh.
            var reasons = BiosPlanAdmission.EvaluateBeforeWrite(
                    plan, snapshot.Context, _catalog.CatalogRevision, snapshot.Plans).Refusals
                .Where(r => _mode != BiosExecutionMode.Simulation
                    || r.Code != BiosRefusalCode.SimulatedContext)
                .ToArray();
            if (reasons.Length > 0)
            {
                return BiosOperationResult.Refused(plan, "The plan is no longer valid.", reasons);
            }
            // Original-may-have-changed: every setting is re-read
            // and compared first.
            foreach (var item in plan.Items)
            {
                // The live value comes from the forced refresh's availability map; an entry
                // missing from the map counts as NotRead.
                var current = snapshot.Availability.TryGetValue(item.EntryId, out var availability)
                    ? availability.Capability.Current
                    : BiosObservedValue.NotRead;
                // Compared case-insensitively: a saved 'Enabled' and a read 'ENABLED' pass. An
                // unread current value always counts as a mismatch.
                if (!current.HasValue || !string.Equals(current.Value, item.Original.Value,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // One mismatch ends the loop and moves the whole plan to DriftDetected before
                    // anything is sent.
                    var drifted = await AdvanceAsync(plan, BiosPlanState.DriftDetected, BiosPlanActor.System,
                        $"{item.EntryName} reads {current.DisplayText}, not the saved original "
                        + $"{item.Original.DisplayText}.", cancellationToken).ConfigureAwait(false);
                    return BiosOperationResult.Refused(drifted, "Changed outside MOLDS; nothing was written.");
                }
            }
            // Documented provider values, and nothing else.
            var requests = plan.Items.Select(i => new BiosStageRequest(
                i.ProviderAttribute ?? throw new InvalidOperationException("Item has no provider attribute."),
                MapToProvider(plan.ProviderId!, i.EntryId, i.Proposed),
                MapToProvider(plan.ProviderId!, i.EntryId, i.Original.Value!))).ToArray();
            // The write intent is saved before the provider is called, so a crash during the write
            // leaves an Authorized plan with WriteIntentUtc set, which ResumeAsync turns into
            // UnknownOutcome on the next refresh instead of repeating the write.
            var intentPlan = plan with { WriteIntentUtc = _clock() };
            // Marked before the intent is saved and cleared once the call ends, so a refresh forced
            // meanwhile by another caller leaves this live intent alone.
            _writingPlanId = plan.PlanId;
            // If building the requests above fails on a missing mapping, the
            // InvalidOperationException propagates before this save, so no intent is recorded. A
            // store failure here means the writer is never called.
            await SaveAsync(intentPlan, cancellationToken).ConfigureAwait(false);
            // Keeps the in-memory revision one past the saved copy, so the outcome save below
            // builds on the intent save.
            intentPlan = intentPlan with { Revision = intentPlan.Revision + 1 };
            BiosStageResult result;
            // The writer receives CancellationToken.None for staging and commit, so once the
            // intent is saved the caller's token cannot interrupt the write itself; the later
            // saves still use it.
            try
            {
                result = await writer.StageAsync(requests, CancellationToken.None).ConfigureAwait(false);
                // Commit runs only when staging reported no failure and every attribute Accepted.
                // A stage with any rejection or unknown outcome skips commit and keeps the stage
                // result.
                if (result.Failure == BiosProviderFailureKind.None
                    && result.Attributes.All(a => a.Outcome == BiosStageOutcome.Accepted))
                {
                    // Staging alone is inert; commit is the deliberate final
                    // step, and its uncertainty is treated exactly like
                    // staging's.
                    var commit = await writer.CommitAsync(CancellationToken.None).ConfigureAwait(false);
                    if (commit.Failure != BiosProviderFailureKind.None
                        || commit.Attributes.Any(a => a.Outcome != BiosStageOutcome.Accepted))
                    {
                        // A failed commit replaces the failure and detail. Example: staging
                        // accepted A and B, then commit fails and returns no rows, so both become
                        // Unknown and the plan ends in UnknownOutcome.
                        result = result with
                        {
                            Failure = commit.Failure,
                            Detail = commit.Detail,
                            // Only restate prior acceptance when commit produced no
                            // per-attribute rows of its own (e.g. a process crash
                            // mid-flight): an outcome must be Unknown if its own
                            // call didn't return a confirmed result, never the
                            // earlier stage's Accepted. Respect whatever commit
                            // reported when it did return rows.
                            Attributes = commit.Attributes.Count > 0
                                ? commit.Attributes
                                : result.Attributes.Select(a => a with { Outcome = BiosStageOutcome.Unknown })
                                    .ToArray(),
                        };
                    }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any exception from staging or commit, apart from out-of-memory, becomes a result
                // with failure kind Unknown and the exception message as detail.
                result = new BiosStageResult { Failure = BiosProviderFailureKind.Unknown, Detail = ex.Message };
            }
            // Each item is matched to a result row by provider attribute. An item with no row
            // becomes OutcomeUnknown and takes the overall detail.
            var items = plan.Items.Select(i =>
            {
                var attribute = result.Attributes.FirstOrDefault(a => a.Attribute == i.ProviderAttribute);
                return i with
                {
                    Outcome = attribute?.Outcome switch
                    {
                        BiosStageOutcome.Accepted => BiosItemOutcome.StagedAccepted,
                        BiosStageOutcome.Rejected => BiosItemOutcome.StagedRejected,
                        _ => BiosItemOutcome.OutcomeUnknown,
                    },
                    OutcomeDetail = attribute?.Detail ?? result.Detail,
                };
            }).ToArray();
            // Any Unknown outranks Rejected, so a mix of Rejected and Unknown goes to
            // UnknownOutcome; Partial is only Accepted mixed with Rejected.
            var nextState = items.All(i => i.Outcome == BiosItemOutcome.StagedAccepted) ? BiosPlanState.Staged
                : items.Any(i => i.Outcome == BiosItemOutcome.OutcomeUnknown) ? BiosPlanState.UnknownOutcome
                : items.All(i => i.Outcome == BiosItemOutcome.StagedRejected) ? BiosPlanState.Failed
                : BiosPlanState.Partial;
            // Built from intentPlan, not plan, so the revision includes the intent save.
            // WriteIntentUtc is cleared in the same save that records the outcome, so a later
            // refresh does not treat the plan as interrupted.
            var updated = await AdvanceAsync(intentPlan with { Items = items, WriteIntentUtc = null }, nextState,
                    BiosPlanActor.Provider,
                    nextState == BiosPlanState.Staged
                        ? "Accepted by the firmware interface; pending until reboot."
                        : $"Write result: {nextState}", cancellationToken)
                .ConfigureAwait(false);
            // Accepted only means "stored".
            if (nextState == BiosPlanState.Staged)
            {
                // Only a fully staged plan moves on to PendingReboot in a second save, which
                // records the boot ID read before the write; VerifyAfterBootAsync needs a
                // different one.
                updated = await AdvanceAsync(updated with
                    {
                        BootIdAtPendingReboot = snapshot.Context.BootId,
                    },
                    BiosPlanState.PendingReboot, BiosPlanActor.System, "Reboot required.",
                    cancellationToken).ConfigureAwait(false);
            }
            // Success is true only for Staged. The message describes the final state, for example
            // PendingReboot after a clean stage or Partial after a mix of accepted and rejected
            // items.
            return new BiosOperationResult(updated, nextState == BiosPlanState.Staged,
                BiosPlanStateMachine.Describe(updated.State), []);
        }
        catch (BiosPlanStoreException ex)
        {
            // Store failures from any save in this method end here, and the returned plan is the
            // one passed in.
            return BiosOperationResult.Refused(plan, $"The plan could not be saved, so nothing was written: {ex.Message}");
        }
        finally
        {
            // Cleared before the gate is released, so the next gated caller never sees a leftover
            // writing mark.
            _writingPlanId = null;
            _mutation.Release();
        }
    }

    /// <summary>
    /// The cross-check read. Only exact documented values sent through a
    /// qualified provider write may conclude applied; everything else stays
    /// unresolved.
    /// </summary>
    public async Task<BiosOperationResult> ReconcileAsync(BiosChangePlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Only UnknownOutcome plans are reconciled; this call does not take the mutation gate.
        if (plan.State != BiosPlanState.UnknownOutcome)
        {
            return BiosOperationResult.Refused(plan, "Nothing to reconcile.");
        }
        var snapshot = await RefreshAsync(force: true, cancellationToken).ConfigureAwait(false);
        // Take(2) is enough to spot duplicates: exactly one present provider with the plan's ID is
        // required, and two or more leave read null, so the call is refused.
        var provider = snapshot.Providers.Where(p => p.Discovery.ProviderId == plan.ProviderId
                && p.Discovery.IsPresent)
            .Take(2).ToArray();
        var read = provider.Length == 1 ? provider[0].Read : null;
        // The read must have succeeded and must name the same provider, compared ordinally.
        if (read is null || !read.Succeeded || !string.Equals(read.ProviderId, plan.ProviderId, StringComparison.Ordinal))
        {
            return BiosOperationResult.Refused(plan, "The firmware interface cannot be read now; the outcome stays unknown.");
        }
        // Each item collects at most two attributes with its provider attribute name, enough to
        // tell none, one or ambiguous apart.
        var observations = plan.Items.Select(item => (Item: item,
                Attributes: read.Attributes.Where(attribute => attribute.Name == item.ProviderAttribute).Take(2).ToArray()))
            .ToArray();
        if (observations.Any(observation => observation.Attributes.Length > 1))
        {
            return BiosOperationResult.Refused(plan, "The firmware attribute identity is ambiguous; the outcome stays unknown.");
        }
        // The pending value wins over the current one when both exist: current 'Disabled', pending
        // 'Enabled' and an expected 'Enabled' count as applied. A missing attribute counts as not
        // applied, and MapToProvider throws if a value has no mapping.
        var applied = observations.All(observation =>
        {
            var attribute = observation.Attributes.SingleOrDefault();
            var expected = MapToProvider(plan.ProviderId!, observation.Item.EntryId, observation.Item.Proposed);
            return attribute is not null
                && string.Equals(attribute.PendingValue ?? attribute.CurrentValue, expected,
                    StringComparison.OrdinalIgnoreCase);
        });
        // A mismatch goes to RecoveryRequired and is not retried.
        var next = applied ? BiosPlanState.PendingReboot : BiosPlanState.RecoveryRequired;
        // The current boot ID is saved with either outcome; from PendingReboot,
        // VerifyAfterBootAsync then refuses until that ID changes.
        var updated = await AdvanceAsync(plan with { BootIdAtPendingReboot = snapshot.Context.BootId }, next,
            BiosPlanActor.System, applied ? "A read shows the values pending."
                : "A read does not show the requested values.", cancellationToken).ConfigureAwait(false);
        // Returns Ok even for RecoveryRequired, so callers must read the outcome from the plan's
        // state.
        return BiosOperationResult.Ok(updated, BiosPlanStateMachine.Describe(next));
    }

    /// <summary>
    /// First comparison after the replacement Windows session: applied
    /// requires *verified* per-setting values; the OS setting alone is never
    /// a substitute.
    /// </summary>
    public async Task<BiosOperationResult> VerifyAfterBootAsync(BiosChangePlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Accepts plans awaiting a reboot, plans with an unknown outcome and plans whose recovery
        // guide was opened.
        if (plan.State is not (BiosPlanState.PendingReboot or BiosPlanState.UnknownOutcome
                or BiosPlanState.RecoveryGuided))
        {
            return BiosOperationResult.Refused(plan, "This plan is not waiting for verification.");
        }
        var snapshot = await RefreshAsync(force: true, cancellationToken).ConfigureAwait(false);
        // A plan with no recorded boot ID skips this check; otherwise the same boot ID means no
        // restart has happened yet.
        if (plan.BootIdAtPendingReboot is not null && plan.BootIdAtPendingReboot == snapshot.Context.BootId)
        {
            return BiosOperationResult.Refused(plan, "Windows has not restarted since the change; reboot first.");
        }
        // Saved before any comparison. On a normal return every path below saves a further state,
        // so the plan does not stay in PostBootVerification.
        var checking = await AdvanceAsync(plan, BiosPlanState.PostBootVerification, BiosPlanActor.System,
            "Verification after reboot.", cancellationToken).ConfigureAwait(false);
        // Taken from the incoming plan, because checking is already in PostBootVerification.
        var restoring = plan.State == BiosPlanState.RecoveryGuided;
        var items = checking.Items.Select(i =>
        {
            // A value not read back from firmware cannot be judged at all.
            var observation = snapshot.Availability.TryGetValue(i.EntryId, out var availability)
                ? availability.Capability.Current : BiosObservedValue.NotRead;
            // Only provider-read or simulated observations are judged. Any other value is kept as
            // LastVerified but leaves the item's outcome as it was.
            if (!observation.HasValue || observation.Provenance is not
                    (BiosValueProvenance.ProviderRead or BiosValueProvenance.Simulated))
            {
                return i with { LastVerified = observation };
            }
            // During recovery the target is the saved original, otherwise the proposed value; the
            // comparison ignores case.
            var wanted = restoring ? i.Original.Value : i.Proposed;
            var matches = string.Equals(observation.Value, wanted, StringComparison.OrdinalIgnoreCase);
            return i with
            {
                LastVerified = observation,
                Outcome = matches
                    ? (restoring ? BiosItemOutcome.Restored : BiosItemOutcome.VerifiedEqual)
                    : (restoring ? BiosItemOutcome.RestoreFailed : BiosItemOutcome.VerifiedDifferent),
            };
        }).ToArray();
        // Holds the items whose outcome is one of the four judged outcomes.
        var verifiable = items.Where(i => i.Outcome is BiosItemOutcome.VerifiedEqual or BiosItemOutcome.Restored
            or BiosItemOutcome.RestoreFailed or BiosItemOutcome.VerifiedDifferent).ToArray();
        // Stays null when the readings do not allow a conclusion.
        BiosPlanState? final = null;
        // A restore concludes only when every item was read; otherwise the plan goes back to
        // RecoveryRequired, from which the recovery guide can be started again.
        if (restoring)
        {
            // OS-alone restoration is never stated as firmware completion
            // while any item is still unverified.
            if (verifiable.Length == items.Length)
            {
                // Example during a restore: three items all read and all Restored give
                // RestoredVerified, while any RestoreFailed gives RecoveryRequired.
                final = verifiable.All(i => i.Outcome == BiosItemOutcome.Restored)
                    ? BiosPlanState.RestoredVerified : BiosPlanState.RecoveryRequired;
            }
        }
        else if (verifiable.Length == items.Length)
        {
            // Example with three read items: three equal give ConfigurationVerified, one equal
            // gives Partial, and none equal gives DriftDetected.
            final = verifiable.All(i => i.Outcome == BiosItemOutcome.VerifiedEqual) ? BiosPlanState.ConfigurationVerified
                : verifiable.Any(i => i.Outcome == BiosItemOutcome.VerifiedEqual) ? BiosPlanState.Partial
                : BiosPlanState.DriftDetected;
        }
        else if (verifiable.Any(i => i.Outcome == BiosItemOutcome.VerifiedDifferent))
        {
            // Partial: anything still unread keeps the whole plan short of
            // Applied.
            final = BiosPlanState.Partial;
        }
        // The item results are kept on the plan whether or not a final state was reached.
        var updated = checking with { Items = items };
        if (final is { } terminal)
        {
            // The terminal state's own description is used as the saved reason.
            updated = await AdvanceAsync(updated, terminal, BiosPlanActor.System,
                BiosPlanStateMachine.Describe(terminal), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Without a final state the item results are still saved, so the observations survive
            // a restart; the plan leaves PostBootVerification, which no call accepts, for a state
            // from which it can be verified again (or, during restore, guided again).
            updated = await AdvanceAsync(updated,
                restoring ? BiosPlanState.RecoveryRequired : BiosPlanState.UnknownOutcome, BiosPlanActor.System,
                "Not every setting could be read back from firmware.", cancellationToken).ConfigureAwait(false);
        }
        // Counts the items left without a judged outcome; with 2 of 5 unread, the message names 2
        // settings.
        var unverifiable = items.Length - verifiable.Length;
        return BiosOperationResult.Ok(updated, unverifiable == 0
            ? BiosPlanStateMachine.Describe(updated.State)
            : $"{unverifiable} setting(s) cannot be read from Windows; their state rests on your declaration.");
    }

    /// <summary>
    /// Builds the restoration guide. The recorded original becomes the
    /// Proposed value; settings whose original was never recorded are listed
    /// by name so the user is asked rather than shown a guess.
    /// </summary>
    public async Task<(BiosOperationResult Result, BiosGuide? Guide)> StartRecoveryGuideAsync(
        BiosChangePlan plan, CancellationToken cancellationToken)
    {
        // The state is checked below against a fixed list and, failing that, against whether the
        // state machine allows a move to RecoveryRequired.
        ArgumentNullException.ThrowIfNull(plan);
        // Any state that may move to RecoveryRequired is also accepted here, and is moved there
        // first.
        if (plan.State is not (BiosPlanState.GuidedPending or BiosPlanState.Partial
                or BiosPlanState.DriftDetected or BiosPlanState.RecoveryRequired)
            && !BiosPlanStateMachine.CanTransition(plan.State, BiosPlanState.RecoveryRequired))
        {
            return (BiosOperationResult.Refused(plan, "This plan has nothing to recover."), null);
        }
        // Names of items whose original was never confirmed; these get a placeholder instead of a
        // value in the guide.
        var unknown = plan.Items.Where(i => i.OriginalStatus == BiosOriginalStatus.ToConfirm)
            .Select(i => i.EntryName).ToArray();
        var working = plan;
        // Partial, DriftDetected and GuidedPending go straight to RecoveryGuided; any other
        // accepted state first passes through RecoveryRequired in a separate save.
        if (working.State is not (BiosPlanState.RecoveryRequired or BiosPlanState.Partial
                or BiosPlanState.DriftDetected or BiosPlanState.GuidedPending))
        {
            working = await AdvanceAsync(working, BiosPlanState.RecoveryRequired, BiosPlanActor.User,
                "Recovery requested.", cancellationToken).ConfigureAwait(false);
        }
        var recovering = await AdvanceAsync(working, BiosPlanState.RecoveryGuided, BiosPlanActor.User,
            unknown.Length == 0
                ? "Recovery guide to the saved originals."
                : "Recovery guide; some originals were never recorded: " + string.Join(", ", unknown),
            cancellationToken).ConfigureAwait(false);
        // The guide is built from a swapped copy: the original becomes the target and the former
        // proposed value becomes the starting point. Example: original 'Disabled' and proposed
        // 'Enabled' give a step from 'Enabled' to 'Disabled'. This copy is never saved; recovering
        // is the plan returned.
        var reverse = recovering with
        {
            Items = recovering.Items.Select(i => i with
            {
                Proposed = i.Original.HasValue
                    ? i.Original.Value
                    : "your recorded original",
                Original = new BiosObservedValue
                {
                    State = BiosValueState.Observed, Value = i.Proposed, Provenance = BiosValueProvenance.None,
                },
            }).ToArray(),
        };
        // Prefers the last snapshot; a refresh runs only when none exists yet.
        var snapshot = Current ?? await RefreshAsync(force: false, cancellationToken).ConfigureAwait(false);
        // Only the title differs from a normal guide.
        var guide = BiosGuideBuilder.Build(reverse, _catalog, snapshot.Context, _clock()) with
        {
            Title = "MOLDS firmware recovery guide",
        };
        return (BiosOperationResult.Ok(recovering,
            unknown.Length == 0 ? "Recovery guide ready."
                : "Recovery guide ready; some originals must come from your notes."), guide);
    }

    /// <summary>Abandons or cancels.</summary>
    public async Task<BiosOperationResult> CancelAsync(BiosChangePlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The state machine decides whether cancelling is allowed, and any state from which
        // CancelledBeforeWrite cannot be reached is refused.
        if (!BiosPlanStateMachine.CanTransition(plan.State, BiosPlanState.CancelledBeforeWrite))
        {
            return BiosOperationResult.Refused(plan,
                "A write may already have happened; cancel is not a rollback. Verify or recover instead.");
        }
        if (plan.State == BiosPlanState.Draft)
        {
            // This class never saves a draft, so a draft is discarded in memory without a
            // transition or save.
            return BiosOperationResult.Ok(plan with { State = BiosPlanState.CancelledBeforeWrite }, "Draft discarded.");
        }
        var updated = await AdvanceAsync(plan, BiosPlanState.CancelledBeforeWrite, BiosPlanActor.User,
            "Cancelled before any write.", cancellationToken).ConfigureAwait(false);
        return BiosOperationResult.Ok(updated, "Cancelled before any write.");
    }

    /// <summary>
    /// Catalog value → the provider's own wording, through the documented
    /// mapping only. An option without a documented mapping is refused
    /// rather than guessed.
    /// </summary>
    private string MapToProvider(string providerId, string entryId, string catalogValue)
    {
        // The first mapping for the provider and entry pair is used; the value lookup follows the
        // mapping dictionary's own key comparer.
        var mapping = _mappings.FirstOrDefault(m => m.ProviderId == providerId && m.EntryId == entryId)
            ?? throw new InvalidOperationException($"No documented mapping for {entryId} on {providerId}.");
        if (!mapping.Values.TryGetValue(catalogValue, out var providerValue))
        {
            throw new InvalidOperationException($"'{catalogValue}' has no documented provider value.");
        }
        return providerValue;
    }

    /// <summary>
    /// Every saved state change goes through here: the state machine makes the move with the clock
    /// time, the store saves it, and the returned copy's revision is one past the saved copy's. If
    /// the save throws, nothing is returned and the caller still holds its previous plan.
    /// </summary>
    private async Task<BiosChangePlan> AdvanceAsync(BiosChangePlan plan, BiosPlanState to,
        BiosPlanActor actor, string reason, CancellationToken cancellationToken)
    {
        var next = BiosPlanStateMachine.Transition(plan, to, actor, reason, _clock());
        await SaveAsync(next, cancellationToken).ConfigureAwait(false);
        return next with { Revision = next.Revision + 1 };
    }

    /// <summary>
    /// The only place plans reach the store; ResumeAsync and the intent save in StageAsync call it
    /// directly, without a state transition.
    /// </summary>
    private Task SaveAsync(BiosChangePlan plan, CancellationToken cancellationToken) =>
        _store.SaveAsync(plan, cancellationToken);
}
