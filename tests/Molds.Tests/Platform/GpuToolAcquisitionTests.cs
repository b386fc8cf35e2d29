using System.Diagnostics;
using System.Security.Cryptography;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Gpu;

namespace Molds.Tests.Platform;

public sealed class GpuToolAcquisitionTests : IDisposable
{
    /// <summary>
    /// Fixed bytes, so the pinned SHA-256 built in Tool is the same on every run.
    /// </summary>
    private static readonly byte[] Package = [0x4D, 0x5A, 1, 2, 3, 4, 5];
    private readonly string _root = Directory.CreateTempSubdirectory("molds-gpu-tools-").FullName;
    private readonly List<string> _launched = [];

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The pinned hash is the uppercase hex SHA-256 of the pinned bytes, independent of what the
    /// fake download serves.
    /// </summary>
    private static GpuToolDefinition Tool(byte[] pinned) => new(
        "nvcleanstall",
        "NVCleanstall",
        "1.0.0",
        "NVCleanstall-1.0.0.exe",
        new Uri("https://example.invalid/NVCleanstall.exe"),
        Convert.ToHexString(SHA256.HashData(pinned)),
        "test manifest");

    /// <summary>
    /// Downloads come from the served bytes, and launches are only recorded; the launcher reports
    /// success without starting anything.
    /// </summary>
    private WindowsGpuToolAcquisitionService Service(byte[] served, byte[] pinned) =>
        WindowsGpuToolAcquisitionService.CreateForTesting(
            _root,
            [Tool(pinned)],
            (_, _) => Task.FromResult<Stream>(new MemoryStream(served)),
            start =>
            {
                _launched.Add(start.FileName);
                return true;
            });

    [Fact]
    public async Task A_download_whose_hash_differs_is_deleted_and_never_opened()
    {
        var service = Service(served: [9, 9, 9], pinned: Package);

        await Assert.ThrowsAsync<InvalidDataException>(() => service.AcquireLatestAndLaunchAsync("nvcleanstall", null));

        Assert.Empty(Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories));
        Assert.Empty(_launched);
        Assert.False((await service.InspectAsync("nvcleanstall")).IsLaunchable);
    }

    [Fact]
    public async Task A_verified_package_opens_only_while_its_bytes_still_match()
    {
        var service = Service(served: Package, pinned: Package);

        var acquired = await service.AcquireLatestAndLaunchAsync("nvcleanstall", null);

        Assert.True(acquired.HashMatches);
        Assert.Equal(acquired.FilePath, Assert.Single(_launched));

        // The file is changed after a verified acquisition, so the launch must hash it again and
        // refuse before opening it.
        File.WriteAllBytes(acquired.FilePath, [0x4D, 0x5A, 0xFF]);
        await Assert.ThrowsAsync<InvalidDataException>(() => service.LaunchVerifiedAsync("nvcleanstall"));
        Assert.Single(_launched);
    }
}
