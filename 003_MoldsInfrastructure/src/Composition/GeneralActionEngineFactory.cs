/*
 * Builds the forward transaction engine and the restore engine over the same backup store, journal
 * and clock. Both engines get one evidence coordinator, whose checkpoints are kept under the given
 * transactions directory, so both paths write and read mutation evidence in one place.
 */
using Molds.Core.Contracts;
using Molds.Core.Execution;
using Molds.Core.Storage;
using Molds.Infrastructure.Storage;

namespace Molds.Infrastructure.Composition;

public static class GeneralActionEngineFactory
{
    /// <summary>Share one evidence coordinator between forward and restore paths.</summary>
    public static (TweakTransactionEngine Engine, TweakRestoreEngine RestoreEngine) Create(
        IBackupStore backups,
        JsonLinesExecutionJournal journal,
        string transactionsDirectory,
        IClock? clock = null,
        ITweakExecutionAuthorizer? authorizer = null)
    {
        ArgumentNullException.ThrowIfNull(backups);
        ArgumentNullException.ThrowIfNull(journal);
        // Only the backups and the journal are null-checked here; a null clock or authorizer is
        // passed on unchanged.
        var checkpoints = new AtomicJsonResourceMutationCheckpointStore(transactionsDirectory);
        var evidence = new ResourceMutationEvidenceCoordinator(
            backups,
            journal,
            checkpoints,
            clock);
        var engine = new TweakTransactionEngine(
            backups,
            journal,
            clock,
            evidence,
            authorizer);
        // The authorizer goes only to the forward engine; the restore engine is built without one.
        var restore = new TweakRestoreEngine(
            backups,
            journal,
            clock,
            evidence);
        return (engine, restore);
    }
}
