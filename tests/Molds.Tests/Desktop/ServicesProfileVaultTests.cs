using Molds.Desktop.Services;

namespace Molds.Tests.Desktop;

public sealed class ServicesProfileVaultTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("molds-profile-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void An_exported_profile_reads_back_once_per_tweak_and_another_format_version_is_refused()
    {
        var path = Path.Combine(_root, "pc" + MoldsProfileVault.Extension);
        // The third tweak repeats the first once trimmed and lowercased. It is read back once, and
        // the list comes back sorted by id.
        var document = MoldsProfileVault.Create(
            "0.85.0",
            new MoldsProfileMachine("Test PC", "Test CPU", ["Test GPU"], "Windows 11 (Build 26100)"),
            [new("privacy.disable-advertising-id", "Disable advertising ID", "Privacy"),
             new("gaming.disable-game-capture", "Disable game capture", "Gaming"),
             new(" PRIVACY.disable-advertising-id ", "Duplicate", "Privacy")],
            DateTimeOffset.UnixEpoch);

        Assert.True(MoldsProfileVault.TryWriteFile(path, document));
        var read = MoldsProfileVault.TryReadFile(path, out var error);

        Assert.Null(error);
        Assert.Equal(["gaming.disable-game-capture", "privacy.disable-advertising-id"], read!.Tweaks.Select(tweak => tweak.Id));

        // The edit relies on the writer emitting exactly "schemaVersion": 1 with one space. Other
        // formatting would leave the file unchanged and this check would fail.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"schemaVersion\": 1", "\"schemaVersion\": 2"));

        Assert.Null(MoldsProfileVault.TryReadFile(path, out error));
        // The refusal names both the file's format version and the one this build reads.
        Assert.Equal("This profile uses format version 2; this MOLDS reads version 1.", error);
    }
}
