using Molds.Infrastructure.Storage;

namespace Molds.Tests.Infrastructure;

public sealed class DefaultApplicationDataLayoutProviderTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("molds-layout-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void Creates_user_and_machine_storage_separately_under_their_own_roots()
    {
        var provider = new DefaultApplicationDataLayoutProvider(
            Path.Combine(_directory, "user"),
            Path.Combine(_directory, "machine"));
        var layout = provider.GetLayout();

        // User storage is created on its own; the transactions directory must not exist until
        // machine storage is ensured.
        provider.EnsureUserStorage();
        Assert.All(layout.UserDirectories, directory => Assert.True(Directory.Exists(directory)));
        Assert.False(Directory.Exists(layout.TransactionsDirectory));

        provider.EnsureMachineStorage();
        Assert.All(layout.MachineDirectories, directory => Assert.True(Directory.Exists(directory)));
        // The journal is placed under the machine root, not the user root.
        Assert.StartsWith(layout.MachineRoot, layout.JournalPath);
    }
}
