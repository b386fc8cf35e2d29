using System;
using System.Threading;
using System.Threading.Tasks;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// Captures the registry apply result shown to the user, together with whether
/// the transaction and any immediate restore were persisted.
/// </summary>
internal sealed record StoredRegistryApplyPresentation(
    Molds.Core.Domain.TransactionReport? Transaction,
    bool TransactionPersisted,
    Molds.Core.Domain.TweakRestoreReport? ImmediateRestore,
    bool ImmediateRestorePersisted,
    bool HasBlockReason,
    StoredRegistryWorkflowEntryState EntryState,
    bool PriorRecoveryReviewRequired)
{
    /// <summary>
    /// True when the apply was not blocked, its transaction was persisted with
    /// the Succeeded status, and no immediate restore followed.
    /// </summary>
    internal bool AppliedAndRecorded =>
        !HasBlockReason
       && TransactionPersisted
       && Transaction?.Status == Molds.Core.Domain.TransactionStatus.Succeeded
       && ImmediateRestore is null;
}

/// <summary>
/// Captures the registry restore result shown to the user and whether its
/// report was persisted.
/// </summary>
internal sealed record StoredRegistryRestorePresentation(
    Molds.Core.Domain.TweakRestoreReport Restore,
    bool ReportPersisted,
    bool HasBlockReason,
    StoredRegistryWorkflowEntryState EntryState)
{
    /// <summary>
    /// True only when the restore was not blocked, its report was persisted, and the report's
    /// status is Succeeded. Restore is declared non-nullable, but the null-conditional access makes
    /// a null report yield false instead of throwing. Unlike AppliedAndRecorded, a persisted report
    /// with any other status, such as a partial or failed restore, does not count as recorded
    /// success, so callers that key follow-up work on this flag skip it for those outcomes.
    /// </summary>
    internal bool RestoredAndRecorded => !HasBlockReason
        && ReportPersisted
        && Restore?.Status == Molds.Core.Domain.RestoreStatus.Succeeded;
}

/// <summary>
/// Carries the callbacks the stored registry workflow uses to create a
/// participant, apply, restore, confirm a restore report, read the cached
/// profile and native qualification, check whether apply or restore may start,
/// and refresh history.
/// </summary>
internal sealed record StoredRegistryWorkflowOperations<TRequest, TParticipant>(
    Func<TRequest, TParticipant> Factory,
    Func<TParticipant, Molds.Core.Domain.SystemProfile?,
        Molds.Core.Domain.ExecutionOptions, CancellationToken,
        ValueTask<StoredRegistryApplyPresentation>> ApplyAsync,
    Func<TParticipant, Molds.Core.Domain.SystemProfile?,
        Molds.Core.Domain.BackupReference?, CancellationToken,
        ValueTask<StoredRegistryRestorePresentation>> RestoreAsync,
    Func<Molds.Core.Domain.TweakRestoreReport, CancellationToken,
        ValueTask<bool>> ConfirmRestoreReportAsync,
    Func<Molds.Core.Domain.SystemProfile?> CachedProfile,
    Func<string?> NativeQualificationReason,
    Func<bool> CanApplyStart,
    Func<bool> CanRestoreStart,
    Func<Task> RefreshHistory)
    where TRequest : class
    where TParticipant : class, Molds.Core.Contracts.ITweak;
