/*
 * Immutable record describing one storage volume: drive letter, file system, status strings, byte
 * sizes, disk and partition numbers.
 */
namespace Molds.Core.Domain
{
  public sealed record StorageVolumeProfile(
      string DriveLetter,
      string FileSystem,
      string HealthStatus,
      string OperationalStatus,
      ulong SizeBytes,
      ulong SizeRemainingBytes,
      uint DiskNumber,
      uint PartitionNumber,
      bool IsSystemVolume);
}
