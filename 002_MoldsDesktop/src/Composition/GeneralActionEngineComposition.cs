/*
 * Gives the desktop project an internal entry point that builds the transaction engine and restore
 * engine pair by forwarding every argument unchanged to the infrastructure factory.
 */
using Molds.Core.Contracts;
using Molds.Core.Execution;
using Molds.Core.Storage;
using InfrastructureCompositionRoot = Molds.Infrastructure.Composition.GeneralActionEngineFactory;

namespace Molds.Desktop.Composition;

/// <summary>Thin alias over the shared Infrastructure composition root.</summary>
internal static class GeneralActionEngineComposition
{
    /// <summary>
    /// Clock and authorizer may be omitted; null is then passed on as is for the infrastructure
    /// factory to handle.
    /// </summary>
    internal static (TweakTransactionEngine Transactions, TweakRestoreEngine Restorer) Create(
        IBackupStore backups,
        JsonLinesExecutionJournal journal,
        string transactionsDirectory,
        IClock? clock = null,
        ITweakExecutionAuthorizer? authorizer = null) =>
        InfrastructureCompositionRoot.Create(backups, journal, transactionsDirectory, clock, authorizer);
}
