using Molds.Application.Networking;
using Molds.Core.Domain;
using Molds.Core.Storage;
using Molds.Infrastructure.Composition;
using Molds.Platform.Windows.Catalog;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Tests.Application;

public sealed class NetworkingStoredMappingsTransactionsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, which Dispose removes with everything
    /// in it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("molds-stored-mappings-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Pending_native_qualification_records_no_change_and_out_of_range_values_are_refused()
    {
        var transactionsDirectory = Path.Combine(_root, "Transactions");
        using var journal = new JsonLinesExecutionJournal(Path.Combine(_root, "journal.jsonl"));
        // The engine and the report store share the Transactions directory, and restore reports go
        // to its Restores subfolder.
        var (engine, restores) = GeneralActionEngineFactory.Create(
            new FileBackupStore(Path.Combine(_root, "Backups")), journal, transactionsDirectory);
        var reports = new FileTransactionReportStore(transactionsDirectory);
        var restoreReports = new FileRestoreReportStore(Path.Combine(transactionsDirectory, "Restores"));
        var gate = new FileGeneralSafeActionOperationGate(Path.Combine(_root, "general-safe-action.lock"));
        var catalog = WindowsTweakCatalog.CreateForTesting(() => 16 * 1024 * 1024).CreateAll();

        var qosRequest = QosNetworkControlStoredMappingsRequestFactory.Create("46", "0", "7").Request!;
        var qos = await new QosNetworkControlStoredMappingsTransactions(engine, restores, reports, restoreReports, gate, catalog)
            .ApplyAsync(WindowsQosNetworkControlStoredMappingsFactory.CreateParticipant(qosRequest), TestSystem.Profile(), new ExecutionOptions
            {
                Mode = ExecutionMode.Apply,
                AdvancedConsent = true,
                QosNetworkControlStoredMappingsConfirmation = new(qosRequest, "qos-network-control-stored-mappings-confirmation-v1", true, true)
            }, CancellationToken.None);
        var smbRequest = SmbClientStoredCacheRequestFactory.Create("4096", "1024", "2048").Request!;
        var smb = await new SmbClientStoredCacheTransactions(engine, restores, reports, restoreReports, gate, catalog)
            .ApplyAsync(WindowsSmbClientStoredCacheConfigurationFactory.CreateParticipant(smbRequest), TestSystem.Profile(), new ExecutionOptions
            {
                Mode = ExecutionMode.Apply,
                AdvancedConsent = true,
                SmbClientStoredCacheConfirmation = new(smbRequest, "smb-stored-cache-capacity-confirmation-v1", true, true)
            }, CancellationToken.None);

        // Both participants are still pending native qualification. The transaction is persisted
        // but nothing is applied, and it ends NoChangesRequired. Its single tweak is
        // NotApplicable, with the pending reason as its message and no backup.
        foreach (var (transaction, persisted, applied, reason) in new[]
        {
            (qos.Transaction, qos.TransactionPersisted, qos.AppliedAndRecorded, WindowsQosNetworkControlStoredMappingsFactory.NativeQualificationPendingReason),
            (smb.Transaction, smb.TransactionPersisted, smb.AppliedAndRecorded, WindowsSmbClientStoredCacheConfigurationFactory.NativeQualificationPendingReason),
        })
        {
            Assert.True(persisted);
            Assert.False(applied);
            Assert.Equal(TransactionStatus.NoChangesRequired, transaction!.Status);
            var result = Assert.Single(transaction.Tweaks);
            Assert.Equal((Applicability.NotApplicable, reason, null), (result.Applicability, result.Message, result.Backup));
        }

        // 64 is one past the allowed range of 0 to 63, so no request is built.
        var outOfRangeQos = QosNetworkControlStoredMappingsRequestFactory.Create("64", "0", "7");
        Assert.Null(outOfRangeQos.Request);
        Assert.Equal("Enter a value from 0 to 63.", outOfRangeQos.ConformingError);
        // 4097 in the second position is one past the allowed range of 1 to 4096 and is reported
        // as the directory error.
        var outOfRangeSmb = SmbClientStoredCacheRequestFactory.Create("4096", "4097", "2048");
        Assert.Null(outOfRangeSmb.Request);
        Assert.Equal("Enter a value from 1 to 4096.", outOfRangeSmb.DirectoryError);
    }
}
