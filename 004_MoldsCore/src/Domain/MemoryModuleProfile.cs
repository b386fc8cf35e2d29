/*
 * Describes one installed memory module: its locator, maker, part number, capacity in bytes and
 * optional speeds.
 */
namespace Molds.Core.Domain;

/// <summary>
/// Both speeds are nullable, so a module can be built without a configured or rated speed.
/// </summary>
public sealed record MemoryModuleProfile(
    string DeviceLocator,
    string Manufacturer,
    string PartNumber,
    ulong CapacityBytes,
    uint? ConfiguredSpeedMegatransfers,
    uint? RatedSpeedMegatransfers)
{
    public string? MemoryType { get; init; }

    public string? FormFactor { get; init; }
}
