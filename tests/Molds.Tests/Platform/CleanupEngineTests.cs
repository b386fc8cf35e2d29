using Molds.Core.Cleanup;
using Molds.Platform.Windows.Cleanup;

namespace Molds.Tests.Platform;

/// <summary>
/// Each test gets two fresh temporary folders, and Dispose removes both recursively.
/// </summary>
public sealed class CleanupEngineTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("molds-cleanup-").FullName;
    private readonly string _outside = Directory.CreateTempSubdirectory("molds-cleanup-outside-").FullName;

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
        Directory.Delete(_outside, recursive: true);
    }

    private static string Write(string path, DateTime? lastWriteUtc = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "data");
        if (lastWriteUtc is { } when) File.SetLastWriteTimeUtc(path, when);
        return path;
    }

    /// <summary>
    /// The catalogue entry with its paths pointed at the test root, so no real location is scanned
    /// or cleaned.
    /// </summary>
    private CleanupTargetDefinition Location(string id) =>
        CleanupDefinitions.All.Single(target => target.Id == id) with { Paths = [_root] };

    [Fact]
    public void A_scan_lists_only_old_files_under_the_folder_and_only_its_own_location_may_clean_them()
    {
        // Three days old counts as old here. The file written without a time keeps the current one
        // and must not be listed.
        var old = DateTime.UtcNow.AddDays(-3);
        var oldFiles = new[] { Write(Path.Combine(_root, "a.tmp"), old), Write(Path.Combine(_root, "sub", "b.tmp"), old) };
        var fresh = Write(Path.Combine(_root, "fresh.tmp"));
        var beyondLink = Write(Path.Combine(_outside, "kept.tmp"), old);
        // The old file behind this link must be neither listed nor deleted.
        Directory.CreateSymbolicLink(Path.Combine(_root, "link"), _outside);
        var userTemp = Location("cleanup.user-temp");

        var preview = WindowsCleanupEngine.Scan(userTemp, CancellationToken.None);

        Assert.Equal(oldFiles.Order(), preview.Files.Select(file => file.Path).Order());
        Assert.Equal(2, preview.SkippedEntries);

        // A preview belongs to the location that scanned it. Another location's Execute throws
        // before deleting anything.
        Assert.Throws<ArgumentException>(() =>
            WindowsCleanupEngine.Execute(Location("cleanup.directx-shader-cache"), preview, CancellationToken.None));
        Assert.All(oldFiles, file => Assert.True(File.Exists(file)));

        var result = WindowsCleanupEngine.Execute(userTemp, preview, CancellationToken.None);

        // Two files deleted and one folder removed: "sub" is emptied, while the root itself is not
        // counted.
        Assert.Equal((2, 1), (result.Deleted, result.RemovedFolders));
        Assert.All(oldFiles, file => Assert.False(File.Exists(file)));
        Assert.True(File.Exists(fresh));
        Assert.True(File.Exists(beyondLink));
    }
}
