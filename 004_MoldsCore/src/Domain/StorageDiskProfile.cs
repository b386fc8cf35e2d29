/*
 * Immutable record of one disk's identity, status, size and flags, with optional read identity and
 * write-cache observation.
 */
namespace Molds.Core.Domain;

public sealed record StorageDiskProfile(
    uint Number,
    string FriendlyName,
    string Manufacturer,
    string Model,
    string BusType,
    string MediaType,
    bool PhysicalDiskMatched,
    string PartitionStyle,
    string HealthStatus,
    string OperationalStatus,
    ulong SizeBytes,
    bool IsBoot,
    bool IsSystem,
    bool IsReadOnly,
    bool IsOffline)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an object initializer or
    /// with-expression.
    /// </summary>
    public StorageDiskReadIdentity? ReadIdentity { get; init; }

    public StorageWriteCacheObservation? WriteCacheObservation { get; init; }
}
