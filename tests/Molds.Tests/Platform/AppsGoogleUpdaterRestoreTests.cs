using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Apps;
using Molds.Platform.Windows.Recipes;
using Molds.Platform.Windows.Registry;

namespace Molds.Tests.Platform;

public sealed class AppsGoogleUpdaterRestoreTests
{
    [Fact]
    public async Task SavedOriginalIsBoundToItsOwnServicesForRollbackOnly()
    {
        // Every live read in Updater() throws, so this succeeds only by binding the names saved in
        // the backup.
        var restored = Updater().ResolveForRestore(Original("GoogleUpdaterService130.0.6723.0"));

        Assert.Equal(GoogleUpdaterStartupDefinitions.ServiceId, restored.Metadata.Id);
        // The restored tweak exposes its mutation targets but can only roll back; capturing a new
        // backup throws.
        Assert.IsAssignableFrom<IMutationTargetSource>(restored);
        await Assert.ThrowsAsync<InvalidOperationException>(
            async () => await restored.CaptureBackupAsync(null!, null!, CancellationToken.None));
    }

    [Fact]
    public void SavedOriginalNamingAnotherServiceIsRefused()
    {
        // A saved original whose key belongs to a service outside the updater's own is rejected as
        // invalid data.
        Assert.Throws<InvalidDataException>(() => Updater().ResolveForRestore(Original("WSearch")));
    }

    /// <summary>Every live read throws: a restore must bind the saved names without reading the machine.</summary>
    private static WindowsGoogleUpdaterStartupTweak Updater() =>
        WindowsGoogleUpdaterStartupFactory.CreateForTesting(
            GoogleUpdaterStartupScope.Service,
            () => throw new InvalidOperationException("No inventory is read for a restore."),
            new UnreadBackend(),
            _ => throw new InvalidOperationException("No metadata is read for a restore."),
            () => null,
            _ => throw new InvalidOperationException("No service is opened for a restore."));

    /// <summary>A complete service-start original as the service startup contract captures it.</summary>
    private static BackupArtifact Original(string serviceName)
    {
        // The registry path of the captured key and the declared path must name the same service.
        var path = $@"SYSTEM\CurrentControlSet\Services\{serviceName}";
        var key = new MoldsDynamicRegistryKeySnapshot(
            path,
            true,
            [new MoldsRegistryValueState("Start", new RegistryValueSnapshot(true, RegistryValueKind.DWord, new RegistryCapturedValue(null, 2, null, null, null)))]);
        return new BackupArtifact
        {
            TweakId = GoogleUpdaterStartupDefinitions.ServiceId,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UnixEpoch,
            PayloadJson = JsonSerializer.Serialize(new MoldsDynamicRegistryState([key])),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["dynamicSchema"] = "1",
                ["dynamicTargetSemantics"] = "generic",
                ["dynamicTargets"] = "1",
                ["serviceStartupContract"] = "1",
                ["serviceContext"] = "context",
                ["serviceDeclaredPaths"] = JsonSerializer.Serialize(new[] { path }),
                ["serviceAbsentPaths"] = "[]",
                ["serviceInventoryComplete"] = "true"
            }
        };
    }

    /// <summary>
    /// Any registry read or open throws, proving the restore never touches the machine.
    /// </summary>
    private sealed class UnreadBackend : IMoldsServiceRegistryBackend
    {
        public string ReadContext() => throw new InvalidOperationException();
        public MoldsDynamicRegistryKeySnapshot Read(string path) => throw new InvalidOperationException();
        public IMoldsServiceRegistryKey OpenExisting(string path) => throw new InvalidOperationException();
    }
}
