using Molds.Application.Bios;
using Molds.Core.Bios;
using Molds.Core.Domain;
using Molds.Infrastructure.Bios;
using Molds.Infrastructure.Storage;
using Molds.Platform.Windows.Bios;

namespace Molds.Desktop.Bios;

/// <summary>
/// Desktop composition for the BIOS and Firmware screen. The real path wires
/// catalog + live machine context + OEM providers + file store; the preview
/// path (<c>--bios-preview</c>, for screenshots and UI work without touching a
/// real board) wires simulated equivalents with the same honesty rules.
/// </summary>
public sealed class DesktopBiosServices
{
    private DesktopBiosServices(BiosCatalogLoadResult catalog, bool preview, ShellProfileSource profiles)
    {
        CatalogResult = catalog;
        IsPreview = preview;
        Profiles = profiles;
    }

    public BiosCatalogLoadResult CatalogResult { get; }

    public bool IsPreview { get; }

    public ShellProfileSource Profiles { get; }

    /// <summary>
    /// Matched case-insensitively against every process argument, so "--BIOS-Preview" also turns
    /// preview on.
    /// </summary>
    public static bool PreviewRequested()
    {
        return Environment.GetCommandLineArgs().Any(
            a => string.Equals(a, "--bios-preview", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An explicit preview value wins; only a null falls back to the command line.
    /// </summary>
    public static DesktopBiosServices Create(ShellProfileSource profiles, bool? preview = null)
    {
        return new DesktopBiosServices(BiosCatalogResource.Load(), preview ?? PreviewRequested(), profiles);
    }

    /// <summary>Production coordinator: real rule-driven catalog, real machine
    /// context, the read-only providers, the documented mappings and the
    /// file-backed plan store.</summary>
    public BiosPlanCoordinator CreateProductionCoordinator(BiosCatalogDocument catalog)
    {
        var layout = new DefaultApplicationDataLayoutProvider();
        // User storage is created before the file-backed plan store is built from the same layout.
        layout.EnsureUserStorage();
        return new BiosPlanCoordinator(
            catalog,
            new WindowsBiosMachineContextSource(Profiles.GetAsync),
            WindowsBiosProviders.CreateReadOnly(),
            WindowsBiosProviders.DocumentedMappings,
            FileBiosPlanStore.FromLayout(layout),
            BiosExecutionMode.Production);
    }

    /// <summary>Preview coordinator: simulated context/provider/store with up
    /// to three OEM-readable settings, so every card of the screen can be
    /// exercised on any machine — including an unsupported one, where
    /// nothing is invented.</summary>
    public static async Task<BiosPlanCoordinator> CreatePreviewCoordinatorAsync(
        BiosCatalogDocument catalog, string scenarioId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        var context = new SimulatedBiosContextSource();
        var provider = new SimulatedBiosProvider();
        var store = new InMemoryBiosPlanStore();

        // Eligibility (context, consideration, route, admission) is the one
        // real filter, exactly as in production; of the eligible entries, up
        // to three low-risk ones the OEM interface can carry are simulated.
        BiosSettingEntry[] eligible = catalog.Entries
            .Where(e => e.Recommendation == BiosRecommendation.ConditionalOption && e.ConsideredChange is not null
                        && e.ApplicationRoutes.Contains(BiosApplicationRoute.GuideUefi)
                        && BiosPlanAdmission.IsApplicable(
                            e, context.Context, out _))
            .ToArray();
        // Only entries that already passed eligibility are considered, so the simulated OEM set is
        // a subset of what production could plan; at most three are taken, in catalog order.
        BiosSettingEntry[] oemCandidates = eligible
            .Where(e => (int)BiosCatalogSearch.ConsideredRisk(e) <= 2
                        && e.ApplicationRoutes.Contains(BiosApplicationRoute.OemDocumented))
            .Take(3)
            .ToArray();

        var mappings = new List<BiosAttributeMapping>();
        // Any id not named here, including "oem", "guide", "unsupported", "unknown-original",
        // "conflict" and "pending", stages with AcceptAll.
        var behavior = scenarioId switch
        {
            "divergent" => SimulatedStageBehavior.AcceptThenDiverge,
            "partial" => SimulatedStageBehavior.Reject,
            _ => SimulatedStageBehavior.Accept
        };
        for (var i = 0; i < oemCandidates.Length; i++)
        {
            var entry = oemCandidates[i];
            var change = entry.ConsideredChange!;
            // For example, an entry id "cpu.c_states" becomes the attribute "SIM_CPU_C_STATES".
            var attributeName = "SIM_" + entry.Id.Replace('.', '_').ToUpperInvariant();
            // Each pair keeps the catalog value and its upper-case firmware form, which is the
            // form the provider reads and stages.
            var values = entry.Values.Select(v => (v.Value, v.Value.ToUpperInvariant())).ToArray();
            // The mapping is added before the unknown-original skip, so slot 0 stays mapped even
            // when it has no seeded value.
            mappings.Add(SimulatedBiosMappings.For(entry.Id, attributeName, values));
            // Seed "current" — unless the scenario wants the unknown-original
            // state, which slot 0 provides instead by not seeding a value at all.
            if (scenarioId == "unknown-original" && i == 0)
            {
                continue;
            }

            // A "*" source means any value, so the first catalog value is seeded as the current
            // one.
            var current = change.From == "*" ? entry.Values[0].Value : change.From;
            // In "partial" only slot 0 is unsupported while the rest accept, so the plan fails in
            // part rather than as a whole.
            provider.Add(attributeName, current.ToUpperInvariant(), values.Select(v => v.Item2).ToArray(),
                scenarioId == "partial" && i > 0
                    ? SimulatedStageBehavior.Accept
                    : behavior,
                divergeTo: current.ToUpperInvariant());
        }

        if (scenarioId is "guide" or "conflict")
        {
            // Force the OEM interface to "not present" so every change is a
            // guided step.
            provider.Present = false;
        }

        if (scenarioId == "unsupported")
        {
            // Different machine entirely: identification alone must prevent
            // any plan from forming.
            context.Context = context.Context with { BoardProduct = null, BiosVersion = null };
            // Also hides the OEM interface, so the firmware cannot be identified through the
            // provider either.
            provider.Present = false;
        }

        var coordinator = new BiosPlanCoordinator(
            catalog, context, new[] { provider }, mappings, store, BiosExecutionMode.Simulation);

        // Scenario chains drive a real application plan through its lifecycle
        // by the simulated provider's rules alone, so pending/divergent/
        // partial-failure states carry real workflow wording.
        if (scenarioId is "pending" or "divergent" or "partial" && oemCandidates.Length > 0)
        {
            var snapshot = await coordinator.RefreshAsync(false, cancellationToken).ConfigureAwait(false);
            var draft = coordinator.CreateDraft(BiosApplicationRoute.OemDocumented, snapshot.Context, "simulated");
            foreach (var candidate in oemCandidates)
            {
                // A candidate the snapshot reports nothing for is left out of the draft rather
                // than given an invented capability.
                if (!snapshot.Availability.TryGetValue(candidate.Id, out var availability))
                {
                    continue;
                }

                draft = coordinator.TryAddChange(draft, new BiosChangeRequest
                {
                    Entry = candidate,
                    Proposed = candidate.ConsideredChange!.To,
                    Route = BiosApplicationRoute.OemDocumented,
                    Capability = availability.Capability,
                    RiskAcknowledged = true
                }, snapshot).Plan;
            }

            // An empty draft is not prepared, so no lifecycle step runs on a plan without items.
            if (draft.Items.Count > 0)
            {
                var prepared = await coordinator.PrepareAsync(draft, cancellationToken).ConfigureAwait(false);
                var authorized = await coordinator.AuthorizeAsync(prepared.Plan, true, cancellationToken).ConfigureAwait(false);
                var stagedResult = await coordinator.StageAsync(authorized.Plan, cancellationToken).ConfigureAwait(false);
                // Reboot and verification run only when staging succeeded (the plan then waits for
                // its reboot); any other state is shown as staging left it.
                if (scenarioId == "divergent" && stagedResult.Succeeded)
                {
                    // The provider and the context both reboot before verification, so the
                    // after-boot read and the machine context agree.
                    provider.SimulateReboot();
                    context.SimulateReboot();
                    await coordinator.VerifyAfterBootAsync(stagedResult.Plan, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // A final refresh with true runs in every scenario, so the screen opens on the state the
        // chain left behind.
        await coordinator.RefreshAsync(true, cancellationToken).ConfigureAwait(false);
        return coordinator;
    }

    /// <summary>Scenario ids the preview toggle cycles through, most useful
    /// end-to-end first. Titles are what the UI shows.</summary>
    public static IReadOnlyList<BiosPreviewScenario> Scenarios { get; } =
    [
        new("oem", "OEM interface supported", "A documented interface reads and stages values (simulated)."),
        new("guide", "Manual firmware guide", "No interface: every change goes through the setup guide."),
        new("unsupported", "Firmware not identified", "Board or BIOS version unknown: nothing can be planned."),
        new("unknown-original", "Original unknown", "The interface cannot read a value; it must be recorded in setup."),
        new("conflict", "Conflicting changes", "Two settings that cannot be planned together."),
        new("pending", "Reboot pending", "Values accepted by firmware, waiting for a reboot."),
        new("divergent", "Divergent read", "Firmware accepted a value but reads something else after reboot."),
        new("partial", "Partial failure", "Firmware rejected part of the plan.")
    ];
}
