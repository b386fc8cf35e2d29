/*
 * Turns one GeneralSafeActionHistoryRecord into display text and flags for a history list entry,
 * re-reading the record's state, restore eligibility and latest restore on every property access.
 * Two tweak ids for stored registry configurations are handled apart from the rest. For them
 * CanRestore is forced false, and the status, button and eligibility text are replaced by an "SMB"
 * or "QoS" unavailable message. Operator-facing labels (StatusLabel, EligibilityLabel,
 * RestoreButtonLabel) sit beside customer-facing counterparts. The timeline text combines the
 * completion time, formatted by the Relative helper, with either the restore time or the
 * eligibility text.
 */
using System.Globalization;
using Molds.Core.Domain;
using Molds.Core.Recovery;

namespace Molds.Desktop.ViewModels;

public sealed class GeneralSafeActionHistoryItemViewModel
{
    public GeneralSafeActionHistoryItemViewModel(
        GeneralSafeActionHistoryRecord record,
        string displayTitle)
    {
        // Record is required, and displayTitle must not be blank because ToString returns it, so a
        // null, empty or whitespace title throws.
        Record = record ?? throw new ArgumentNullException(nameof(record));
        ArgumentException.ThrowIfNullOrWhiteSpace(displayTitle);
        DisplayTitle = displayTitle;
    }

    public GeneralSafeActionHistoryRecord Record { get; }
    /// <summary>
    /// These pass-throughs are recomputed from Record on each read, so they always reflect whatever
    /// the record currently holds.
    /// </summary>
    public TransactionReport Transaction => Record.Transaction;
    public TweakExecutionResult Result => Record.Result;
    public Guid TransactionId => Transaction.TransactionId;
    public string TweakId => Result.TweakId;
    public string DisplayTitle { get; }

    /// <summary>
    /// Ordinal, case-sensitive match against exactly two tweak ids; any other id, including one
    /// that differs only in case, takes the normal path everywhere below.
    /// </summary>
    private bool IsStoredRegistryConfiguration =>
        string.Equals(
            TweakId,
            "network.smb-client-stored-cache-capacity",
            StringComparison.Ordinal)
        || string.Equals(
            TweakId,
            "network.qos-network-control-stored-mappings",
            StringComparison.Ordinal);

    /// <summary>
    /// Only meaningful when IsStoredRegistryConfiguration holds: the QoS id yields "QoS", and the
    /// other stored id falls through to "SMB".
    /// </summary>
    private string StoredConfigurationLabel =>
        string.Equals(
            TweakId,
            "network.qos-network-control-stored-mappings",
            StringComparison.Ordinal)
            ? "QoS"
            : "SMB";

    /// <summary>
    /// The record may allow a restore, but it is withheld for the two stored-configuration tweaks;
    /// for example, Record.CanRestore true with the SMB id gives false.
    /// </summary>
    public bool CanRestore =>
        Record.CanRestore &&
        !IsStoredRegistryConfiguration;

    /// <summary>
    /// True only for a stored-configuration record that the record itself would let restore while
    /// it sits in one of the two attention states; this switches StatusLabel and
    /// CustomerStatusLabel to the unavailable wording.
    /// </summary>
    private bool HasUnavailableStoredRecovery =>
        IsStoredRegistryConfiguration &&
        Record.CanRestore &&
        Record.State is
            GeneralSafeActionHistoryState.RecoveryRequired or
            GeneralSafeActionHistoryState.RestoreRejected;

    /// <summary>
    /// Depends on state alone, so stored-configuration entries in these states still need attention
    /// even though their restore is disabled.
    /// </summary>
    public bool NeedsAttention =>
        Record.State is
            GeneralSafeActionHistoryState.RecoveryRequired or
            GeneralSafeActionHistoryState.RestoreRejected;

    /// <summary>
    /// The stored-configuration override wins over every state; otherwise RecoveryRequired splits
    /// on whether a verified backup exists, and any state not listed reads "Blocked before
    /// mutation".
    /// </summary>
    public string StatusLabel =>
        HasUnavailableStoredRecovery
            ? $"{StoredConfigurationLabel} recovery needs review"
        : Record.State switch
        {
            GeneralSafeActionHistoryState.Applied => "Applied and verified",
            GeneralSafeActionHistoryState.Restored => "Exact previous state restored",
            GeneralSafeActionHistoryState.ExternalChangePreserved => "External change preserved",
            GeneralSafeActionHistoryState.RestoreRejected => "Restore blocked · retry available",
            GeneralSafeActionHistoryState.RecoveryRequired =>
                Record.RestoreEligibility == GeneralSafeActionRestoreEligibility.NoVerifiedBackup
                    ? "Recovery required · backup unavailable"
                    : "Recovery required · retry available",
            GeneralSafeActionHistoryState.Superseded => "Superseded by a newer transaction",
            GeneralSafeActionHistoryState.Reapplied => "Applied again · original kept in the earlier receipt",
            GeneralSafeActionHistoryState.NoChangeRequired => "No change required",
            GeneralSafeActionHistoryState.FailedAndRolledBack => "Apply failed · original state restored",
            _ => "Blocked before mutation"
        };

    /// <summary>
    /// Keyed on state alone, ignoring the stored-configuration override; Applied and Reapplied
    /// share one value, FailedAndRolledBack shares the Restored value, and Superseded,
    /// NoChangeRequired and unlisted states share another.
    /// </summary>
    public string StatusColor =>
        Record.State switch
        {
            GeneralSafeActionHistoryState.Applied => "#26BDF2",
            GeneralSafeActionHistoryState.Restored or
                GeneralSafeActionHistoryState.ExternalChangePreserved => "#5CE1A6",
            GeneralSafeActionHistoryState.RestoreRejected or
                GeneralSafeActionHistoryState.RecoveryRequired => "#F5C15D",
            GeneralSafeActionHistoryState.Superseded => "#9CA9BB",
            GeneralSafeActionHistoryState.Reapplied => "#26BDF2",
            GeneralSafeActionHistoryState.NoChangeRequired => "#9CA9BB",
            GeneralSafeActionHistoryState.FailedAndRolledBack => "#5CE1A6",
            _ => "#9CA9BB"
        };

    /// <summary>
    /// A restore's message takes precedence; when LatestRestore or its Message is null, the
    /// transaction summary is shown instead.
    /// </summary>
    public string Summary =>
        Record.LatestRestore?.Message ?? Transaction.Summary;

    /// <summary>
    /// The "N" format prints the Guid as 32 hex digits with no hyphens.
    /// </summary>
    public string TransactionIdLabel => $"Transaction {TransactionId:N}";
    /// <summary>
    /// The UTC finish time is converted to local time before formatting.
    /// </summary>
    public string CompletedLabel =>
        $"Completed {Transaction.FinishedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}";
    /// <summary>
    /// The override applies whenever the record allows restore for a stored-configuration tweak,
    /// whatever the state. Otherwise a Failed or Rejected latest restore makes this a retry label,
    /// and no restore or any other status reads as a first attempt.
    /// </summary>
    public string RestoreButtonLabel =>
        IsStoredRegistryConfiguration && Record.CanRestore
            ? $"{StoredConfigurationLabel} restore unavailable"
            : Record.LatestRestore?.Status is RestoreStatus.Failed or
                  RestoreStatus.Rejected
                ? "Retry exact restore"
                : "Restore exact previous state";

    /// <summary>
    /// Same branch order as StatusLabel, with plainer wording; the two switches need to stay in
    /// step when a state is added.
    /// </summary>
    public string CustomerStatusLabel =>
        HasUnavailableStoredRecovery
            ? $"Needs attention · {StoredConfigurationLabel} restore unavailable"
            : Record.State switch
            {
                GeneralSafeActionHistoryState.Applied => "Changed by MOLDS · verified",
                GeneralSafeActionHistoryState.Restored => "Original restored",
                GeneralSafeActionHistoryState.ExternalChangePreserved => "Changed outside MOLDS · that change was kept",
                GeneralSafeActionHistoryState.RestoreRejected => "Restore was blocked · you can try again",
                GeneralSafeActionHistoryState.RecoveryRequired =>
                    Record.RestoreEligibility == GeneralSafeActionRestoreEligibility.NoVerifiedBackup
                        ? "Needs attention · no verified original saved"
                        : "Needs attention · restore can be retried",
                GeneralSafeActionHistoryState.Superseded => "Replaced by a newer change",
                GeneralSafeActionHistoryState.Reapplied => "Applied again by MOLDS · your original stays saved",
                GeneralSafeActionHistoryState.NoChangeRequired => "Already set · nothing was changed",
                GeneralSafeActionHistoryState.FailedAndRolledBack => "Didn't complete · original setting kept",
                _ => "Stopped before any change"
            };

    /// <summary>
    /// FailedAndRolledBack shares the restored tone because the original setting was
    /// put back.
    /// </summary>
    public string CustomerTone =>
        Record.State switch
        {
            GeneralSafeActionHistoryState.Applied => "Owned",
            GeneralSafeActionHistoryState.Restored or
                GeneralSafeActionHistoryState.ExternalChangePreserved or
                GeneralSafeActionHistoryState.FailedAndRolledBack => "Restored",
            GeneralSafeActionHistoryState.RestoreRejected or
                GeneralSafeActionHistoryState.RecoveryRequired => "Attention",
            _ => "Neutral"
        };

    /// <summary>
    /// The stored-configuration override uses the same CanRestore check as the button labels, and
    /// any unlisted eligibility value reads "Nothing to restore".
    /// </summary>
    public string CustomerEligibilityLabel =>
        IsStoredRegistryConfiguration && Record.CanRestore
            ? $"Original saved · {StoredConfigurationLabel} restore unavailable"
        : Record.RestoreEligibility switch
        {
            GeneralSafeActionRestoreEligibility.Eligible => "Original saved · can be restored",
            GeneralSafeActionRestoreEligibility.AlreadyRestored => "Already restored",
            GeneralSafeActionRestoreEligibility.ExternalChangePreserved => "Changed outside MOLDS · nothing to restore",
            GeneralSafeActionRestoreEligibility.SupersededByNewerTransaction => "A newer change owns this setting",
            GeneralSafeActionRestoreEligibility.OriginalKeptByEarlierTransaction => "Original kept in the earlier change",
            GeneralSafeActionRestoreEligibility.NoVerifiedBackup => "No verified original saved",
            _ => "Nothing to restore"
        };
    /// <summary>
    /// Customer counterpart of RestoreButtonLabel, making the same three-way choice.
    /// </summary>
    public string CustomerRestoreLabel =>
        IsStoredRegistryConfiguration && Record.CanRestore
            ? $"{StoredConfigurationLabel} restore unavailable"
        : Record.LatestRestore?.Status is RestoreStatus.Failed or
            RestoreStatus.Rejected
            ? "Try restore again"
            : "Restore original";
    /// <summary>
    /// Capitalized because it opens the fallback timeline line, e.g. "Today 14:05".
    /// </summary>
    public string WhenLabel =>
        Relative(Transaction.FinishedAtUtc.LocalDateTime, capitalized: true);

    public string CustomerTimelineLabel
    {
        get
        {
            // Requires both the verified state and a latest restore with Succeeded status;
            // otherwise the line falls back to the change time and eligibility.
            if (Record.State == GeneralSafeActionHistoryState.Restored &&
                Record.LatestRestore is { Status: RestoreStatus.Succeeded } restore)
            {
                var changedAt = Transaction.FinishedAtUtc.LocalDateTime;
                var restoredAt = restore.FinishedAtUtc.LocalDateTime;
                // When the restore fell on the same local calendar day as the change, only the
                // clock time is shown, since the day already appears in the "Changed" part. For
                // example, a change today at 09:10 restored at 11:30 gives "Changed today 09:10  ·
                // restored 11:30", while a later day gets its own relative date.
                var restoredWhen = restoredAt.Date == changedAt.Date
                    ? restoredAt.ToString("HH:mm", CultureInfo.InvariantCulture)
                    : Relative(restoredAt, capitalized: false);
                return $"Changed {Relative(changedAt, capitalized: false)}  ·  restored {restoredWhen}";
            }

            // Fallback for every other case, e.g. "Yesterday 18:40  ·  Original saved · can be
            // restored".
            return $"{WhenLabel}  ·  {CustomerEligibilityLabel}";
        }
    }

    /// <summary>
    /// A time on today's or yesterday's local calendar date gets that word plus a 24-hour time.
    /// Anything else, including future dates, gets day, abbreviated month, year and time in
    /// invariant culture, with no capitalization applied.
    /// </summary>
    private static string Relative(DateTime local, bool capitalized)
    {
        // Compares calendar dates only, so 00:05 today is "today" while 23:59 on the previous date
        // is "yesterday".
        var day = local.Date == DateTime.Today
            ? "today"
            : local.Date == DateTime.Today.AddDays(-1)
                ? "yesterday"
                : null;
        if (day is null)
        {
            return local.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);
        }

        var text = $"{day} {local.ToString("HH:mm", CultureInfo.InvariantCulture)}";
        // Only the first character is uppercased, turning "today 14:05" into "Today 14:05"; the
        // text is never empty here because day is non-null.
        return capitalized
            ? string.Concat(char.ToUpperInvariant(text[0]), text[1..])
            : text;
    }
    /// <summary>
    /// Operator-facing twin of CustomerEligibilityLabel; the stored-configuration override text is
    /// identical in both, and the fallback reports no applied state.
    /// </summary>
    public string EligibilityLabel =>
        IsStoredRegistryConfiguration && Record.CanRestore
            ? $"Original saved · {StoredConfigurationLabel} restore unavailable"
        : Record.RestoreEligibility switch
        {
            GeneralSafeActionRestoreEligibility.Eligible => "Exact backup eligible",
            GeneralSafeActionRestoreEligibility.AlreadyRestored => "Restore completed",
            GeneralSafeActionRestoreEligibility.ExternalChangePreserved => "No write · external state kept",
            GeneralSafeActionRestoreEligibility.SupersededByNewerTransaction => "Restore unavailable · newer owner",
            GeneralSafeActionRestoreEligibility.OriginalKeptByEarlierTransaction => "Restore runs from the earlier receipt",
            GeneralSafeActionRestoreEligibility.NoVerifiedBackup => "Restore unavailable · no verified backup",
            _ => "Restore unavailable · no applied state"
        };

    /// <summary>
    /// Returning the title lets list controls that fall back to ToString show it.
    /// </summary>
    public override string ToString() => DisplayTitle;
}
