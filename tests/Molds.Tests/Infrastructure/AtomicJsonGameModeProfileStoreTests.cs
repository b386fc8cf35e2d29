using System.Text;
using Molds.Core.Gaming;
using Molds.Infrastructure.Gaming;
using Molds.Infrastructure.Storage;

namespace Molds.Tests.Infrastructure;

/// <summary>
/// Each test gets its own temp directory, deleted with all its contents on dispose, so store files
/// from one run never reach another.
/// </summary>
public sealed class AtomicJsonGameModeProfileStoreTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("molds-gamemode-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task Saved_profiles_reload_and_the_replaced_document_is_kept_as_last_known_good()
    {
        // Both roots sit under the temp directory, so the test reads the settings path from the
        // same layout the store writes to.
        var layout = new DefaultApplicationDataLayoutProvider(Path.Combine(_directory, "user"), Path.Combine(_directory, "machine"));
        var store = new AtomicJsonGameModeProfileStore(layout);
        var first = Document("first.exe");
        var second = Document("second.exe");

        await store.SaveProfilesAsync(first, CancellationToken.None);
        // The second save replaces the first document, and the replaced one is expected to survive
        // as last-known-good.
        await store.SaveProfilesAsync(second, CancellationToken.None);

        var loaded = await store.LoadProfilesAsync(CancellationToken.None);
        Assert.Equal(second.Profiles[0].ProfileId, Assert.Single(loaded.Profiles).ProfileId);
        var settings = layout.GetLayout().SettingsDirectory;
        Assert.Contains(first.Profiles[0].ProfileId.ToString(), await File.ReadAllTextAsync(Path.Combine(settings, "game-mode-profiles.last-known-good.json")));
        // Exactly two files means the current document plus the last-known-good copy, with no
        // temporary file left from the atomic write.
        Assert.Equal(2, Directory.GetFiles(settings).Length);
    }

    [Fact]
    public async Task A_recovery_record_changed_after_publishing_fails_its_read_back()
    {
        var path = Path.Combine(_directory, "recovery.json");
        var payload = Encoding.UTF8.GetBytes("{\"sessionId\":1}");

        await Assert.ThrowsAsync<InvalidDataException>(() => AtomicJsonGameModeProfileStore.WriteVerifiedRecoveryPayloadAsync(
            path, payload, CancellationToken.None, afterPublish: () => File.AppendAllText(path, " ")).AsTask());
        // Only the published file remains after the failed check.
        Assert.Single(Directory.GetFiles(_directory));
    }

    private static GameModeProfileDocument Document(string fileName)
    {
        var now = DateTimeOffset.UtcNow;
        var path = Path.Combine(Path.GetTempPath(), "games", fileName);
        return new GameModeProfileDocument
        {
            Profiles =
            [
                new GameModeProfile
                {
                    ProfileId = Guid.NewGuid(),
                    DisplayName = fileName,
                    ExecutablePath = path,
                    ExecutableFileName = fileName,
                    ExecutableSha256 = new string('A', 64),
                    FileSizeBytes = 1024,
                    LastWriteTimeUtc = now,
                    AddedAtUtc = now,
                    LastIdentityConfirmedAtUtc = now,
                },
            ],
        };
    }
}
