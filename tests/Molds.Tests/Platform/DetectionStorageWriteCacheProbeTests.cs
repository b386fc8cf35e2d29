using Molds.Core.Domain;
using Molds.Platform.Windows.Detection;
using Molds.Platform.Windows.Interop;

namespace Molds.Tests.Platform;

public sealed class DetectionStorageWriteCacheProbeTests
{
    private static readonly StorageDiskReadIdentity Disk = new(1, @"\\.\PhysicalDrive1");
    /// <summary>
    /// Reported before the query in every test. Only the number read after the query is changed.
    /// </summary>
    private static readonly StorageDeviceNumber DiskOne = new(7, 1, 0);

    [Theory]
    [InlineData(2u, 2u, StorageWriteCacheReadStatus.Acquired)]
    [InlineData(9u, 2u, StorageWriteCacheReadStatus.AcquiredWithUnknownFields)]
    public void DescriptorOfTheNamedDiskIsDecoded(uint cacheType, uint enabled, StorageWriteCacheReadStatus status)
    {
        // Cache type 9 is outside the decoded set, so the status notes unknown fields while the
        // enabled flag still decodes.
        var observation = WindowsStorageWriteCacheProbe.Classify(Disk, Acquisition(Descriptor(cacheType, enabled), DiskOne), DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);

        Assert.Equal(status, observation.Status);
        Assert.Equal(true, observation.Scalars!.IsWriteCacheEnabled);
    }

    [Fact]
    public void DeviceNumberThatMovesDuringTheQueryIsNotTrusted()
    {
        // The device number is 1 before the query and 2 after it, so the descriptor is discarded
        // and no scalars are returned.
        var observation = WindowsStorageWriteCacheProbe.Classify(Disk, Acquisition(Descriptor(2, 2), DiskOne with { DeviceNumber = 2 }), DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);

        Assert.Equal(StorageWriteCacheReadStatus.IdentityChanged, observation.Status);
        Assert.Null(observation.Scalars);
    }

    private static StorageWriteCacheAcquisition Acquisition(byte[] descriptor, StorageDeviceNumber after) =>
        new(StorageWriteCacheReadStage.Complete, null, true, descriptor, (uint)descriptor.Length, DiskOne, after);

    private static byte[] Descriptor(uint cacheType, uint enabled)
    {
        // TryWriteBytes returns false instead of throwing when the span is too short. A
        // DescriptorSize under 24 bytes would therefore leave later fields zero without failing
        // here.
        var bytes = new byte[WindowsStorageWriteCacheProbe.DescriptorSize];
        // Both leading size fields equal DescriptorSize. Offsets 8 and 12 hold the two values
        // under test, and the rest are fixed.
        BitConverter.TryWriteBytes(bytes.AsSpan(0), (uint)WindowsStorageWriteCacheProbe.DescriptorSize);
        BitConverter.TryWriteBytes(bytes.AsSpan(4), (uint)WindowsStorageWriteCacheProbe.DescriptorSize);
        BitConverter.TryWriteBytes(bytes.AsSpan(8), cacheType);
        BitConverter.TryWriteBytes(bytes.AsSpan(12), enabled);
        BitConverter.TryWriteBytes(bytes.AsSpan(16), 2u);
        BitConverter.TryWriteBytes(bytes.AsSpan(20), 1u);
        return bytes;
    }
}
