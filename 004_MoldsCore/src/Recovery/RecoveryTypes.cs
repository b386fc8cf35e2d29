/*
 * Records that carry recovery data: a scan of backups found in a safe-action journal, one history
 * entry per transaction with its result, latest restore and restore eligibility, and a baseline
 * integrity report with a proposed recovery plan and counts. They hold data only; the only logic
 * is the Unavailable factory and CanRestore.
 */
using Molds.Core.Domain;

namespace Molds.Core.Recovery;

public sealed record GeneralSafeActionJournalBackup(
    Guid TransactionId,
    string TweakId);

public sealed record GeneralSafeActionJournalScan(
    IReadOnlyList<GeneralSafeActionJournalBackup> Backups,
    bool IsPresent,
    string? ReadFailure)
{
    /// <summary>
    /// Builds a scan with no backups, IsPresent false and the given reason as ReadFailure, so a
    /// failed read still yields an empty backup list rather than null.
    /// </summary>
    public static GeneralSafeActionJournalScan Unavailable(string reason)
    {
        return new GeneralSafeActionJournalScan(
            Array.Empty<GeneralSafeActionJournalBackup>(),
            false,
            reason);
    }
}

public sealed record GeneralSafeActionHistoryRecord
{
    public required TransactionReport Transaction { get; init; }

    public required TweakExecutionResult Result { get; init; }

    public TweakRestoreReport? LatestRestore { get; init; }

    public required GeneralSafeActionHistoryState State { get; init; }

    public required GeneralSafeActionRestoreEligibility RestoreEligibility { get; init; }

    /// <summary>
    /// True only for Eligible; every other eligibility value gives false.
    /// </summary>
    public bool CanRestore =>
        RestoreEligibility == GeneralSafeActionRestoreEligibility.Eligible;
}

public sealed record BaselineRecoveryStep
{
    /// <summary>
    /// Position of this step in the proposed plan; the record itself does not check ordering or
    /// uniqueness.
    /// </summary>
    public required int Order { get; init; }

    public required string ItemId { get; init; }

    public required BaselineRecoveryPriority Priority { get; init; }

    public required BaselineRecoveryDisposition Disposition { get; init; }

    public required string RecoveryIntent { get; init; }

    public bool RequiresRestart { get; init; }

    public bool FutureTransactionalRecoveryEligible { get; init; }
}

public sealed record BaselineIntegrityReport
{
    public required string Status { get; init; }

    public required string Summary { get; init; }

    public required IReadOnlyList<BaselineIntegrityItem> Items { get; init; }

    public required IReadOnlyList<BaselineRecoveryStep> ProposedRecoveryPlan { get; init; }

    public required IReadOnlyDictionary<string, int> StateCounts { get; init; }

    public required IReadOnlyDictionary<string, int> PriorityCounts { get; init; }
}
