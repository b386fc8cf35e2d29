using System;
using System.Threading.Tasks;
using Molds.Application.Networking;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Desktop.ViewModels;

public sealed partial class SmbClientCacheWorkflowViewModel
{
    /// <summary>
    /// Joins the SMB transactions to the shared stored-registry workflow: the participant
    /// factory, apply, restore and restore-report confirmation, with the profile, qualification,
    /// start gates and history refresh of the host. A missing gate stays closed and a missing
    /// refresh does nothing.
    /// </summary>
    private static StoredRegistryWorkflowOperations<SmbClientStoredCacheRequest, ISmbClientStoredCacheConfigurationParticipant> Operations(
        ISmbClientStoredCacheTransactions transactions,
        Func<SmbClientStoredCacheRequest, ISmbClientStoredCacheConfigurationParticipant> factory,
        Func<SystemProfile> cachedProfile,
        Func<string> nativeQualificationReason,
        Func<bool>? canApplyStart,
        Func<bool>? canRestoreStart,
        Func<Task>? refreshHistory)
    {
        ArgumentNullException.ThrowIfNull(transactions);
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(cachedProfile);
        ArgumentNullException.ThrowIfNull(nativeQualificationReason);
        return new(
            factory,
            async (participant, profile, options, token) =>
            {
                var outcome = await transactions.ApplyAsync(participant, profile!, options, token);
                // As for QoS, the block reason is carried only as a flag.
                return new StoredRegistryApplyPresentation(outcome.Transaction, outcome.TransactionPersisted,
                    outcome.ImmediateRestore, outcome.ImmediateRestorePersisted, outcome.BlockReason is not null,
                    Entry(outcome.EntryState), outcome.PriorRecoveryReviewRequired);
            },
            async (participant, profile, reference, token) =>
            {
                var outcome = await transactions.RestoreAsync(participant, profile!, reference!, token);
                return new StoredRegistryRestorePresentation(outcome.Restore, outcome.ReportPersisted,
                    outcome.BlockReason is not null, Entry(outcome.EntryState));
            },
            transactions.ConfirmRestoreReportAsync,
            () => cachedProfile(),
            () => nativeQualificationReason(),
            canApplyStart ?? (() => false),
            canRestoreStart ?? (() => false),
            refreshHistory ?? (() => Task.CompletedTask));
    }
}
