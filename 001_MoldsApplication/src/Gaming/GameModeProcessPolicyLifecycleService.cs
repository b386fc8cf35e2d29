/*
 * Records whether a game-mode process policy apply or restore both succeeded and was persisted.
 */
using Molds.Core.Domain;

namespace Molds.Application.Gaming;

public sealed record GameModeProcessPolicyApplyOutcome(
    TransactionReport Transaction,
    bool TransactionPersisted,
    TweakRestoreReport? ImmediateRestore,
    bool ImmediateRestorePersisted)
{
    /// <summary>
    /// Any immediate restore report makes this false, even when the transaction succeeded and was
    /// persisted.
    /// </summary>
    public bool AppliedAndRecorded =>
        TransactionPersisted &&
        Transaction.Status == TransactionStatus.Succeeded &&
        ImmediateRestore is null;
}

public sealed record GameModeProcessPolicyRestoreOutcome(
    TweakRestoreReport Restore,
    bool ReportPersisted)
{
    public bool RestoredAndRecorded => ReportPersisted && Restore.Status == RestoreStatus.Succeeded;
}
