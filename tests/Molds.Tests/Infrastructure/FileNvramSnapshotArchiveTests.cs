using System.Text.Json;
using Molds.Core.Bios.Nvram;
using Molds.Infrastructure.Bios;

namespace Molds.Tests.Infrastructure;

public sealed class FileNvramSnapshotArchiveTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("molds-nvram-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void Saves_a_complete_archive_once_and_refuses_incomplete_or_repeated_saves()
    {
        byte[] content = [1, 2, 3];
        // One readable entry for every id in NvramSetupVariables.All; each hash is taken from the
        // same content that is Base64-encoded.
        var variables = NvramSetupVariables.All
            .Select(id => new NvramVariableSnapshot(id, NvramReadStatus.Readable, 7, Convert.ToBase64String(content), NvramVariableSnapshot.Hash(content)))
            .ToArray();
        var now = DateTimeOffset.UtcNow;
        var archive = new NvramSnapshotArchive(1, "context", now, now, variables, "Selected setup variables only.");
        var path = Path.Combine(_directory, "archive.json");

        FileNvramSnapshotArchive.SaveNew(path, archive);

        var saved = JsonSerializer.Deserialize<NvramSnapshotArchive>(File.ReadAllBytes(path))!;
        Assert.Equal(variables, saved.Variables);
        // SaveNew never overwrites: a second save to an existing path throws IOException.
        Assert.Throws<IOException>(() => FileNvramSnapshotArchive.SaveNew(path, archive));

        // The first variable moves to the end with a hash that no longer matches its content, so
        // the archive fails its integrity check.
        var truncated = archive with { Variables = [.. variables.Skip(1), variables[0] with { Sha256 = NvramVariableSnapshot.Hash([9]) }] };
        Assert.Throws<InvalidDataException>(() => FileNvramSnapshotArchive.SaveNew(Path.Combine(_directory, "other.json"), truncated));
        // The rejected save writes nothing, so only the first archive remains.
        Assert.Single(Directory.GetFiles(_directory));
    }
}
