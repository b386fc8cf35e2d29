/*
 * Defines how BIOS change plans are saved and loaded, and supplies an in-memory version that keeps
 * plans in a dictionary guarded by one lock. Every save checks the plan's revision against the
 * stored copy, then stores a copy with the revision raised by one. The caller's own object keeps
 * its old revision, so saving it a second time without reloading fails as stale. Loading returns
 * the stored plans ordered by creation time.
 */
using Molds.Application.Experiments;
using Molds.Core.Bios;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Molds.Application.Bios;

public interface IBiosPlanStore
{
    Task SaveAsync(BiosChangePlan plan, CancellationToken cancellationToken);
    Task<BiosPlanStoreLoadResult> LoadAllAsync(CancellationToken cancellationToken);
}

public sealed record BiosPlanStoreLoadResult(
    IReadOnlyList<BiosChangePlan> Plans,
    IReadOnlyList<string> UnreadablePlans);

/// <summary>Volatile store for tests and Simulation — plans never reach disk.</summary>
public sealed class InMemoryBiosPlanStore : IBiosPlanStore
{
    private readonly Dictionary<string, BiosChangePlan> _plans = new(StringComparer.Ordinal);
    private readonly object _lock = new();
    public bool FailNextSave { get; set; }
    public int SaveCount { get; private set; }

    public Task SaveAsync(BiosChangePlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        lock (_lock)
        {
            // FailNextSave fails exactly one save and then clears itself. It runs before the
            // revision check, so the stored plan and SaveCount stay unchanged.
            if (FailNextSave)
            {
                FailNextSave = false;
                throw new BiosPlanStoreException("Simulated: not enough space on the disk.");
            }
            var existingRevision = _plans.TryGetValue(plan.PlanId, out var existing) ? existing.Revision : 0;
            // A plan not yet stored must arrive at revision 0, and a stored one must carry the
            // stored revision. For example, stored revision 2 accepts only a plan at 2 and stores
            // it as 3.
            if ((existing is null && plan.Revision != 0) || (existing is not null && existingRevision != plan.Revision))
                throw new BiosPlanStoreException("Stale plan revision.");
            _plans[plan.PlanId] = plan with { Revision = plan.Revision + 1 };
            SaveCount++;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The snapshot is taken under the lock, and UnreadablePlans is always empty here.
    /// </summary>
    public Task<BiosPlanStoreLoadResult> LoadAllAsync(CancellationToken cancellationToken)
    {
        lock (_lock)
            return Task.FromResult(new BiosPlanStoreLoadResult(
                _plans.Values.OrderBy(p => p.CreatedUtc).ToArray(), Array.Empty<string>()));
    }

    public BiosChangePlan? Get(string planId)
    { lock (_lock) return _plans.GetValueOrDefault(planId); }
}
