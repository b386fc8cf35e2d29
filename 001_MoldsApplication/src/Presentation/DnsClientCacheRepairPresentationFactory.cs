/*
 * Turns DNS client cache repair situations into display contracts. Each contract carries a state,
 * a title, a summary, four status lines (intent, result, journal and operation release) and a
 * closing flag, which Create fills from the execution's RequiresReview. CreateReview covers the
 * pre-run review, Create covers a live execution and CreateReadback covers a saved record. Input
 * that fails a consistency check falls back to CreateUnconfirmed in Create and to
 * CreateSavedUnavailable in CreateReadback. The class keeps no state, so its methods can be called
 * in any order.
 */
using Molds.Application.Networking;
using Molds.Contracts.Presentation;
using Molds.Core.Network;

namespace Molds.Application.Presentation;

public sealed class DnsClientCacheRepairPresentationFactory
{
    /// <summary>
    /// Both the state and the summary depend on the one flag. Passing true gives Unavailable with
    /// the "awaiting qualification" text, and passing false gives Review with the troubleshooting
    /// warning. The four status lines and the false flag are the same either way, because nothing
    /// has been requested yet.
    /// </summary>
    public DnsClientCacheRepairContract CreateReview(
        bool qualificationPending) =>
        new(
            qualificationPending
                ? DnsClientCacheRepairPresentationState.Unavailable
                : DnsClientCacheRepairPresentationState.Review,
            "Clear the local DNS client cache",
            qualificationPending
                ? "Execution is awaiting qualification. You can review the limits; no command is available."
                : "Troubleshooting only. Cached DNS entries will be discarded. This does not diagnose DNS problems or promise faster networking.",
            "No repair requested",
            "No result recorded",
            "No result journal entry",
            "No command entered",
            false);

    /// <summary>
    /// Describes a request that could not be prepared, so no command was requested. The flag stays
    /// false and IsSavedResult is left unset, so this is a live view rather than a saved one.
    /// </summary>
    public DnsClientCacheRepairContract CreateUnavailable() =>
        new(
            DnsClientCacheRepairPresentationState.Unavailable,
            "DNS cache repair unavailable",
            "The request could not be prepared. No repair command was requested. Review again before another attempt.",
            "No repair intent confirmed",
            "No result confirmed",
            "No result journal acknowledgement",
            "No command requested",
            false);

    /// <summary>
    /// This is the live fallback that Create returns when an outcome disagrees with its command
    /// observation. Every status line reads "unknown" and the flag is true, because nothing about
    /// the run can be relied on.
    /// </summary>
    public DnsClientCacheRepairContract CreateUnconfirmed() =>
        new(
            DnsClientCacheRepairPresentationState.CompletionUnknown,
            "Completion unknown — review required",
            "The operation did not return a complete result. Do not repeat it automatically. Exact cache Restore is unavailable.",
            "Intent confirmation unknown",
            "Result confirmation unknown",
            "Journal acknowledgement unknown",
            "Operation release unknown",
            true);

    /// <summary>
    /// This is the fallback for any saved record that CreateReadback cannot interpret.
    /// IsSavedResult is set by the object initializer after construction, so callers can tell it
    /// apart from the live CreateUnconfirmed view.
    /// </summary>
    public DnsClientCacheRepairContract CreateSavedUnavailable() =>
        new(
            DnsClientCacheRepairPresentationState.Unavailable,
            "Saved result unavailable",
            "The saved evidence could not be read completely. This does not establish whether the command entered or completed. Do not retry automatically.",
            "Saved intent not assessed",
            "Saved result not assessed",
            "Saved journal acknowledgement not assessed",
            "Previous operation release not assessed",
            true)
        {
            IsSavedResult = true
        };

    /// <summary>
    /// Validates a saved readback, then maps it in one of two ways. A Completed status is mapped by
    /// its outcome and journal acknowledgement, while the three known incomplete statuses are
    /// mapped to fixed CompletionUnknown views. Every path sets IsSavedResult.
    /// </summary>
    public DnsClientCacheRepairContract CreateReadback(
        DnsCacheRepairReadback readback)
    {
        ArgumentNullException.ThrowIfNull(readback);
        // Only a Completed record may carry an outcome or a journal acknowledgement. For example,
        // IncompleteIntent with Outcome ReportedSucceeded is rejected here. Enum.IsDefined also
        // rejects integers cast to the status enum that match no named value, and an empty
        // AttemptId rejects the record outright.
        if (readback.AttemptId == Guid.Empty
            || !Enum.IsDefined(readback.Status)
            || (readback.Status != DnsCacheRepairReadbackStatus.Completed
                && (readback.Outcome is not null
                    || readback.ResultJournalAcknowledged)))
        {
            return CreateSavedUnavailable();
        }

        if (readback.Status == DnsCacheRepairReadbackStatus.Completed)
        {
            // Each arm ignores the journal flag with a discard, so only the outcome selects the
            // text. A null or unrecognised outcome falls to the default arm, whose empty strings
            // act as a sentinel.
            var completionView = (readback.Outcome, readback.ResultJournalAcknowledged) switch
            {
                (DnsCacheRepairOutcome.NotEntered, _) =>
                    (DnsClientCacheRepairPresentationState.NotEntered,
                        "Saved result: command not entered",
                        "The linked saved report records no command entry for that attempt. This is a past report, not a current cache or DNS health check."),
                (DnsCacheRepairOutcome.ReportedSucceeded, _) =>
                    (DnsClientCacheRepairPresentationState.ReportedSucceeded,
                        "Saved result: command reported completion",
                        "The past command reported success. Current cache contents, DNS health and performance are not verified. Exact cache Restore is unavailable."),
                (DnsCacheRepairOutcome.ReportedFailed, _) =>
                    (DnsClientCacheRepairPresentationState.ReportedFailed,
                        "Saved result: command reported failure",
                        "The past command reported failure; partial effects remain possible. Current cache state is not verified. Exact cache Restore is unavailable."),
                (DnsCacheRepairOutcome.CompletionUnknown, _) =>
                    (DnsClientCacheRepairPresentationState.CompletionUnknown,
                        "Saved result: completion unknown",
                        "The linked saved report does not establish command completion. Do not repeat the attempt automatically. Exact cache Restore is unavailable."),
                _ =>
                    (DnsClientCacheRepairPresentationState.Unavailable,
                        string.Empty,
                        string.Empty)
            };
            // An empty title can only come from the default arm. So a Completed record without a
            // usable outcome is shown as unreadable saved evidence rather than with a blank title.
            if (completionView.Item2.Length == 0)
            {
                return CreateSavedUnavailable();
            }

            // The intent and result lines are fixed as valid because the record reached Completed.
            // The flag is raised for an unknown outcome or a missing journal acknowledgement.
            // ReportedSucceeded with acknowledgement gives false, and the same outcome without
            // acknowledgement gives true.
            return new(
                    completionView.Item1,
                    completionView.Item2,
                    completionView.Item3,
                    "Linked saved repair intent valid",
                    "Linked saved result valid",
                    readback.ResultJournalAcknowledged
                        ? "Saved result journal acknowledged"
                        : "Saved result journal not acknowledged",
                    "Previous operation release not assessed",
                    readback.Outcome == DnsCacheRepairOutcome.CompletionUnknown
                        || !readback.ResultJournalAcknowledged)
                {
                    IsSavedResult = true
                };
        }

        // Each incomplete status gives CompletionUnknown with the flag set, because none of them
        // proves whether the command ran. Any other status, including any further defined value,
        // falls back to the saved-unavailable view.
        return readback.Status switch
        {
            DnsCacheRepairReadbackStatus.IncompleteIntent =>
                new DnsClientCacheRepairContract(
                    DnsClientCacheRepairPresentationState.CompletionUnknown,
                    "Saved attempt: completion unknown",
                    "A valid intent was read without a valid linked result. The command may have entered. Do not retry automatically; exact cache Restore is unavailable.",
                    "Saved repair intent valid",
                    "Linked result unavailable",
                    "Saved result journal not confirmed",
                    "Previous operation release not assessed",
                    true)
                {
                    IsSavedResult = true
                },
            DnsCacheRepairReadbackStatus.MissingIntent =>
                new DnsClientCacheRepairContract(
                    DnsClientCacheRepairPresentationState.CompletionUnknown,
                    "Saved repair intent not found",
                    "A missing readable intent does not prove that the command never entered. The previous outcome remains unestablished. Do not retry automatically.",
                    "Saved intent unavailable",
                    "Linked result not established",
                    "Saved result journal not assessed",
                    "Previous operation release not assessed",
                    true)
                {
                    IsSavedResult = true
                },
            DnsCacheRepairReadbackStatus.InvalidEvidence =>
                new DnsClientCacheRepairContract(
                    DnsClientCacheRepairPresentationState.CompletionUnknown,
                    "Saved evidence does not match",
                    "The saved records could not establish a valid linked result. Previous entry and completion remain unestablished. Do not retry automatically.",
                    "Saved intent not established",
                    "Linked result not established",
                    "Saved result journal not assessed",
                    "Previous operation release not assessed",
                    true)
                {
                    IsSavedResult = true
                },
            _ => CreateSavedUnavailable()
        };
    }

    /// <summary>
    /// Maps a live execution to a contract in three stages. The observation is checked for
    /// consistency first, then an attempt blocked by earlier evidence gets its own view, and
    /// otherwise the outcome and four boolean flags are translated directly.
    /// </summary>
    public DnsClientCacheRepairContract Create(
        DnsCacheRepairExecution execution)
    {
        // A null execution throws before any property is read, so the checks below never see a
        // null execution.
        ArgumentNullException.ThrowIfNull(execution);

        // Each outcome must agree with the command observation before it is shown: NotEntered may
        // not report a started process or exit code, ReportedSucceeded needs dispatch, a started
        // process and exit code 0, ReportedFailed needs dispatch, a started process and a non-zero
        // exit code, and CompletionUnknown may carry no observation at all. Any mismatch, or an outcome outside
        // these four, falls back to the unconfirmed view.
        if ((execution.Outcome is DnsCacheRepairOutcome.NotEntered
                && execution.CommandObservation is not null
                && (execution.CommandObservation.ProcessStarted
                    || execution.CommandObservation.ExitCode is not null))
            || (execution.Outcome is DnsCacheRepairOutcome.ReportedSucceeded
                && (!execution.DispatchAttempted
                    || execution.CommandObservation is null
                    || !execution.CommandObservation.ProcessStarted
                    || execution.CommandObservation.ExitCode is not 0))
            || (execution.Outcome is DnsCacheRepairOutcome.ReportedFailed
                && (!execution.DispatchAttempted
                    || execution.CommandObservation is null
                    || !execution.CommandObservation.ProcessStarted
                    || execution.CommandObservation.ExitCode is null
                    || execution.CommandObservation.ExitCode == 0))
            || (execution.Outcome is DnsCacheRepairOutcome.CompletionUnknown
                && execution.CommandObservation is not null)
            || execution.Outcome is not (DnsCacheRepairOutcome.NotEntered
                or DnsCacheRepairOutcome.ReportedSucceeded
                or DnsCacheRepairOutcome.ReportedFailed
                or DnsCacheRepairOutcome.CompletionUnknown))
        {
            // Tracing the check with ReportedSucceeded: a dispatched run with a started process
            // and exit code 0 passes. The same run with a null exit code returns this unconfirmed
            // view instead.
            return CreateUnconfirmed();
        }

        // A NotEntered outcome with AlreadyAttempted or ExistingEvidence means this call was
        // refused because of a prior attempt. Other failure codes on NotEntered continue to the
        // general mapping below.
        if (execution.Outcome is DnsCacheRepairOutcome.NotEntered
            && execution.FailureCode
                is DnsCacheRepairFailureCode.AlreadyAttempted
                or DnsCacheRepairFailureCode.ExistingEvidence)
        {
            // The intent, result and journal lines say "not assessed" because this execution
            // describes only the refused call, not the earlier attempt. The lease line still
            // reflects this call. The flag is forced to true regardless of
            // execution.RequiresReview.
            return new(
                DnsClientCacheRepairPresentationState.NotEntered,
                "New call blocked — review the previous attempt",
                "This call did not enter the command. An earlier attempt may have entered; this result does not establish its completion. Do not retry automatically. Exact cache Restore is unavailable.",
                "Previous repair intent not assessed",
                "Previous result report not assessed",
                "Previous result journal not assessed",
                execution.OperationLeaseReleased
                    ? "Operation finished"
                    : "Operation may still be locked",
                true);
        }

        // NotEntered here means no blocking failure code, and the default is only reached for
        // CompletionUnknown, since the outcome was already checked to be one of the four known values.
        var (state, title, summary) = execution.Outcome switch
        {
            DnsCacheRepairOutcome.NotEntered =>
                (DnsClientCacheRepairPresentationState.NotEntered,
                    "Repair command not entered",
                    "No command completion was reported. No cache Restore is claimed."),
            DnsCacheRepairOutcome.ReportedSucceeded =>
                (DnsClientCacheRepairPresentationState.ReportedSucceeded,
                    "Command reported completion",
                    "The command reported success. Cache contents, DNS health and performance were not verified. Exact cache Restore is unavailable."),
            DnsCacheRepairOutcome.ReportedFailed =>
                (DnsClientCacheRepairPresentationState.ReportedFailed,
                    "Command reported failure",
                    "Partial effects remain possible. Exact cache Restore is unavailable. Review the result before requesting another repair."),
            _ =>
                (DnsClientCacheRepairPresentationState.CompletionUnknown,
                    "Completion unknown — review required",
                    "Do not repeat this attempt automatically. Cache effects are unknown and exact Restore is unavailable.")
        };

        // Each status line is picked directly from its matching boolean on the execution. The
        // closing flag passes RequiresReview through unchanged, unlike the blocked view above,
        // which always sets it.
        return new(
            state,
            title,
            summary,
            execution.IntentPersistenceConfirmed
                ? "Repair intent confirmed"
                : "Repair intent not confirmed",
            execution.ResultPersistenceConfirmed
                ? "Result report confirmed"
                : "Result report not confirmed",
            execution.ResultJournalAcknowledged
                ? "Result journal acknowledged"
                : "Result journal not acknowledged",
            execution.OperationLeaseReleased
                ? "Operation finished"
                : "Operation may still be locked",
            execution.RequiresReview);
    }
}
