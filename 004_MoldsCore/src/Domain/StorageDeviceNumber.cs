/*
 * Value-type record of three unsigned numbers, compared by value across all three.
 */
namespace Molds.Core.Domain;

public readonly record struct StorageDeviceNumber(
    uint DeviceType,
    uint DeviceNumber,
    uint PartitionNumber);
