using Molds.Application.Bios;
using Molds.Core.Bios;
using Molds.Desktop.Bios;

namespace Molds.Tests.Application;

public sealed class BiosPlanCoordinatorTests
{
    private const string EntryId = "cpu.sim-boost";
    private const string Attribute = "SIM_CPU_SIM_BOOST";

    [Fact]
    public async Task Simulated_oem_plan_is_staged_then_verified_after_reboot()
    {
        var rig = new Rig();
        var authorized = await rig.AuthorizedPlanAsync();

        var staged = await rig.Coordinator.StageAsync(authorized, CancellationToken.None);

        Assert.True(staged.Succeeded, staged.Message);
        Assert.Equal(BiosPlanState.PendingReboot, staged.Plan.State);
        var read = await rig.Provider.EnumerateAsync(CancellationToken.None);
        Assert.Equal("DISABLED", Assert.Single(read.Attributes).PendingValue);

        rig.Provider.SimulateReboot();
        rig.Context.SimulateReboot();
        var verified = await rig.Coordinator.VerifyAfterBootAsync(staged.Plan, CancellationToken.None);

        Assert.Equal(BiosPlanState.ConfigurationVerified, verified.Plan.State);
        Assert.Equal(BiosItemOutcome.VerifiedEqual, Assert.Single(verified.Plan.Items).Outcome);
        Assert.Equal(BiosPlanState.ConfigurationVerified, rig.Store.Get(authorized.PlanId)!.State);
    }

    [Theory]
    [InlineData(SimulatedStageBehavior.Reject, BiosPlanState.Failed)]
    [InlineData(SimulatedStageBehavior.Unknown, BiosPlanState.UnknownOutcome)]
    [InlineData(SimulatedStageBehavior.Throw, BiosPlanState.UnknownOutcome)]
    public async Task Staging_result_that_is_not_a_clean_accept_never_reports_success(
        SimulatedStageBehavior behavior, BiosPlanState expected)
    {
        var rig = new Rig(behavior);
        var staged = await rig.Coordinator.StageAsync(await rig.AuthorizedPlanAsync(), CancellationToken.None);

        Assert.False(staged.Succeeded);
        Assert.Equal(expected, staged.Plan.State);
        Assert.Null(staged.Plan.WriteIntentUtc);
    }

    [Fact]
    public async Task Firmware_reading_another_value_after_reboot_is_not_reported_as_applied()
    {
        var rig = new Rig(SimulatedStageBehavior.AcceptThenDiverge, divergeTo: "AUTO");
        var staged = await rig.Coordinator.StageAsync(await rig.AuthorizedPlanAsync(), CancellationToken.None);
        rig.Provider.SimulateReboot();
        rig.Context.SimulateReboot();

        var verified = await rig.Coordinator.VerifyAfterBootAsync(staged.Plan, CancellationToken.None);

        Assert.Equal(BiosPlanState.DriftDetected, verified.Plan.State);
        Assert.Equal(BiosItemOutcome.VerifiedDifferent, Assert.Single(verified.Plan.Items).Outcome);
    }

    [Fact]
    public async Task Divergent_preview_scenario_reaches_its_after_boot_verification()
    {
        var catalog = new BiosCatalogDocument
        {
            SchemaVersion = 1,
            CatalogRevision = "test-1",
            ReviewedUtc = "2026-01-01",
            Entries = [Rig.Entry with { ConsideredChange = new BiosConsideredChange { From = "*", To = "Disabled" } }],
        };

        var coordinator = await DesktopBiosServices.CreatePreviewCoordinatorAsync(catalog, "divergent", CancellationToken.None);

        Assert.Equal(BiosPlanState.DriftDetected, Assert.Single(coordinator.Current!.Plans).State);
    }

    [Fact]
    public async Task Original_changed_outside_molds_stops_before_any_write()
    {
        var rig = new Rig();
        var authorized = await rig.AuthorizedPlanAsync();
        rig.Provider.SetCurrent(Attribute, "AUTO");

        var staged = await rig.Coordinator.StageAsync(authorized, CancellationToken.None);

        Assert.False(staged.Succeeded);
        Assert.Equal(BiosPlanState.DriftDetected, staged.Plan.State);
        Assert.Equal(0, rig.Provider.StageCalls);
    }

    [Fact]
    public async Task A_plan_that_cannot_be_saved_is_refused()
    {
        var rig = new Rig();
        var draft = await rig.DraftAsync();
        rig.Store.FailNextSave = true;

        var prepared = await rig.Coordinator.PrepareAsync(draft, CancellationToken.None);

        Assert.False(prepared.Succeeded);
        Assert.Equal(BiosPlanState.Draft, prepared.Plan.State);
        Assert.Null(rig.Store.Get(draft.PlanId));
    }

    [Fact]
    public async Task Verification_that_cannot_read_a_setting_leaves_the_plan_verifiable_again()
    {
        var rig = new Rig();
        var staged = await rig.Coordinator.StageAsync(await rig.AuthorizedPlanAsync(), CancellationToken.None);
        rig.Provider.SimulateReboot();
        rig.Context.SimulateReboot();
        rig.Provider.ReadFailure = BiosProviderFailureKind.Unknown;

        var unread = await rig.Coordinator.VerifyAfterBootAsync(staged.Plan, CancellationToken.None);
        rig.Provider.ReadFailure = BiosProviderFailureKind.None;
        var verified = await rig.Coordinator.VerifyAfterBootAsync(unread.Plan, CancellationToken.None);

        Assert.Equal(BiosPlanState.UnknownOutcome, unread.Plan.State);
        Assert.Equal(BiosPlanState.ConfigurationVerified, verified.Plan.State);
        Assert.Equal(BiosPlanState.ConfigurationVerified, rig.Store.Get(staged.Plan.PlanId)!.State);
    }

    [Fact]
    public async Task A_refresh_forced_while_a_write_is_in_flight_leaves_the_live_intent_alone()
    {
        var rig = new Rig(gateStage: true);
        var authorized = await rig.AuthorizedPlanAsync();

        var staging = rig.Coordinator.StageAsync(authorized, CancellationToken.None);
        await rig.Gate!.Entered.Task;
        var refreshed = await rig.Coordinator.RefreshAsync(force: true, CancellationToken.None);
        rig.Gate.Release.SetResult();
        var staged = await staging;

        Assert.Equal(BiosPlanState.Authorized, Assert.Single(refreshed.Plans).State);
        Assert.True(staged.Succeeded, staged.Message);
        Assert.Equal(BiosPlanState.PendingReboot, rig.Store.Get(authorized.PlanId)!.State);
    }

    /// <summary>A writer whose staging waits until the test releases it.</summary>
    private sealed class GatedWriter(SimulatedBiosProvider inner) : IBiosSettingsWriter
    {
        public TaskCompletionSource Entered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string ProviderId => inner.ProviderId;
        public Task<BiosProviderDiscovery> DiscoverAsync(CancellationToken cancellationToken) => inner.DiscoverAsync(cancellationToken);
        public Task<BiosProviderReadResult> EnumerateAsync(CancellationToken cancellationToken) => inner.EnumerateAsync(cancellationToken);
        public Task<BiosStageResult> CommitAsync(CancellationToken cancellationToken) => inner.CommitAsync(cancellationToken);

        public async Task<BiosStageResult> StageAsync(IReadOnlyList<BiosStageRequest> requests, CancellationToken cancellationToken)
        {
            Entered.SetResult();
            await Release.Task;
            return await inner.StageAsync(requests, cancellationToken);
        }
    }

    private sealed class Rig
    {
        public SimulatedBiosContextSource Context { get; } = new();
        public SimulatedBiosProvider Provider { get; } = new();
        public InMemoryBiosPlanStore Store { get; } = new();
        public BiosPlanCoordinator Coordinator { get; }
        public GatedWriter? Gate { get; }

        public static readonly BiosSettingEntry Entry = new()
        {
            Id = EntryId,
            Category = BiosCategory.Cpu,
            Name = "Simulated boost",
            Summary = "A simulated processor boost switch.",
            Mechanism = "Simulated.",
            Recommendation = BiosRecommendation.ConditionalOption,
            Platforms = [new BiosPlatform { Vendor = BiosPlatformVendor.Any }],
            Values = [new BiosValueOption { Value = "Enabled" }, new BiosValueOption { Value = "Disabled" }, new BiosValueOption { Value = "Auto" }],
            RiskByChange =
            [
                new BiosChangeRisk
                {
                    From = "*",
                    To = "Disabled",
                    Level = BiosRiskLevel.R1,
                    Rationale = "Reversible in setup.",
                    Dimensions = new BiosRiskDimensions
                    {
                        Stability = BiosDimensionRating.Low,
                        Data = BiosDimensionRating.None,
                        BootControl = BiosDimensionRating.None,
                        Security = BiosDimensionRating.None,
                        WearThermal = BiosDimensionRating.Low,
                        RecoveryDifficulty = BiosDimensionRating.Low,
                    },
                },
            ],
            ApplicationRoutes = [BiosApplicationRoute.OemDocumented, BiosApplicationRoute.GuideUefi],
        };

        public Rig(SimulatedStageBehavior behavior = SimulatedStageBehavior.Accept, string? divergeTo = null,
            bool gateStage = false)
        {
            Provider.Add(Attribute, "ENABLED", ["ENABLED", "DISABLED", "AUTO"], behavior, divergeTo);
            var catalog = new BiosCatalogDocument
            {
                SchemaVersion = 1,
                CatalogRevision = "test-1",
                ReviewedUtc = "2026-01-01",
                Entries = [Entry],
            };
            var mapping = SimulatedBiosMappings.For(EntryId, Attribute, ("Enabled", "ENABLED"), ("Disabled", "DISABLED"), ("Auto", "AUTO"));
            Gate = gateStage ? new GatedWriter(Provider) : null;
            Coordinator = new BiosPlanCoordinator(catalog, Context, [Gate is null ? Provider : Gate], [mapping], Store,
                BiosExecutionMode.Simulation);
        }

        public async Task<BiosChangePlan> DraftAsync()
        {
            var snapshot = await Coordinator.RefreshAsync(false, CancellationToken.None);
            var draft = Coordinator.CreateDraft(BiosApplicationRoute.OemDocumented, snapshot.Context, SimulatedBiosProvider.Id);
            var (plan, decision) = Coordinator.TryAddChange(draft, new BiosChangeRequest
            {
                Entry = Entry,
                Proposed = "Disabled",
                Route = BiosApplicationRoute.OemDocumented,
                Capability = snapshot.Availability[EntryId].Capability,
            }, snapshot);
            Assert.True(decision.IsAdmitted, string.Join(" ", decision.Refusals.Select(r => r.Message)));
            return plan;
        }

        public async Task<BiosChangePlan> AuthorizedPlanAsync()
        {
            var prepared = await Coordinator.PrepareAsync(await DraftAsync(), CancellationToken.None);
            Assert.True(prepared.Succeeded, prepared.Message);
            var authorized = await Coordinator.AuthorizeAsync(prepared.Plan, true, CancellationToken.None);
            Assert.True(authorized.Succeeded, authorized.Message);
            return authorized.Plan;
        }
    }
}
