/*
 * Holds the result of one neighbor-cache capacity probe for an address family, with start and end
 * times and an optional failure code; its fixed members always report the provenance string and
 * every qualification and mutation flag as false.
 */
using System.Runtime.Versioning;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record NeighborCacheCapacityAuditReport(
    NeighborCacheAddressFamily AddressFamily,
    string ProbeStatus,
    uint? ProviderLimitEntries,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    string? FailureCode)
{
    public string StoreProvenance => "UnselectedProviderView";

    public bool PersistentConfigurationKnown => false;

    public bool AtomicSnapshot => false;

    public bool ExactRecoveryQualified => false;

    public bool MutationAuthorized => false;

    public bool NativeQualified => false;
}
