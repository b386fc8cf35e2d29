using Molds.Application.Bios;
using Molds.Core.Bios;
using Molds.Infrastructure.Bios;

namespace Molds.Tests.Infrastructure;

public sealed class FileBiosPlanStoreTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("molds-bios-plans-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task A_saved_plan_reloads_with_its_next_revision_and_a_stale_copy_is_refused()
    {
        var store = new FileBiosPlanStore(_directory);
        var plan = new BiosChangePlan
        {
            PlanId = Guid.NewGuid().ToString("N"),
            CreatedUtc = DateTimeOffset.UtcNow,
            CatalogRevision = "test-1",
            Route = BiosApplicationRoute.GuideUefi,
            Machine = new BiosMachineContext { BoardProduct = "Board", BiosVersion = "1.0" },
            MachineBindingHash = "hash",
            State = BiosPlanState.Planned,
        };

        await store.SaveAsync(plan, CancellationToken.None);
        var loaded = Assert.Single((await store.LoadAllAsync(CancellationToken.None)).Plans);

        // The first save stores the plan at revision 1 and keeps its Planned state.
        Assert.Equal((plan.PlanId, BiosPlanState.Planned, 1), (loaded.PlanId, loaded.State, loaded.Revision));
        // The caller's object still has the revision it had before the save, which no longer
        // matches the stored one, so saving it again is refused.
        await Assert.ThrowsAsync<BiosPlanStoreException>(() => store.SaveAsync(plan, CancellationToken.None));
    }
}
