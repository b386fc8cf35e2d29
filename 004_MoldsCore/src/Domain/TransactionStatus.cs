/*
 * Result codes for a transaction: success, refusal, failure with or without rollback, and recorded
 * DNS cache repair steps.
 */
namespace Molds.Core.Domain;

public enum TransactionStatus
{
    Succeeded,
    NoChangesRequired,
    DryRunSucceeded,
    Rejected,
    FailedBeforeMutation,
    FailedAndRolledBack,
    CancelledAndRolledBack,
    RollbackIncomplete,
    DnsCacheRepairIntentRecorded,
    DnsCacheRepairResultRecorded
}
