/*
 * Checks a TransactionReport against the DNS cache repair contract and throws InvalidDataException
 * at the first broken rule. The checks run in a fixed order: receipt presence against status, then
 * phase against status, identity, context and consent, chronology, empty ownership fields, and
 * finally outcome against process facts. A report with neither DNS status and no receipt returns
 * without further checks.
 */
using Molds.Core.Domain;

namespace Molds.Core.Network;

/// <summary>Validates the one closed report contract of a DNS cache repair.</summary>
public static class DnsCacheRepairReportPolicy
{
    public static void Validate(TransactionReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var dnsStatus = report.Status is TransactionStatus.DnsCacheRepairIntentRecorded or
            TransactionStatus.DnsCacheRepairResultRecorded;
        var receipt = report.DnsCacheRepair;
        if (receipt is null)
        {
            // A DNS status needs a receipt. A non-DNS report without one is accepted here, while a
            // receipt on a non-DNS status fails the next check through dnsStatus.
            if (dnsStatus) throw new InvalidDataException("The DNS cache repair report is missing its typed receipt.");
            return;
        }

        // Enum.IsDefined rejects undefined numeric phases read from JSON. Intent pairs with
        // IntentRecorded and Result with ResultRecorded, so an intent report records only the
        // attempt, not a successful flush.
        if (!dnsStatus || !Enum.IsDefined(receipt.Phase) ||
            report.Status != (receipt.Phase == DnsCacheRepairPhase.Intent
                ? TransactionStatus.DnsCacheRepairIntentRecorded
                : TransactionStatus.DnsCacheRepairResultRecorded))
            throw new InvalidDataException("The DNS cache repair phase and report status differ.");

        // An intent report is identified by AttemptId and a result report by CompletionReportId.
        // Both must be non-empty and distinct, so one report cannot stand for both phases.
        if (receipt.SchemaVersion != 1 || receipt.AttemptId == Guid.Empty ||
            receipt.CompletionReportId == Guid.Empty || receipt.AttemptId == receipt.CompletionReportId ||
            report.TransactionId != (receipt.Phase == DnsCacheRepairPhase.Intent
                ? receipt.AttemptId
                : receipt.CompletionReportId))
            throw new InvalidDataException("The DNS cache repair report identity or schema differs.");

        // The fingerprint must be exactly 64 hex digits of either case, and a null value fails the
        // length pattern.
        if (receipt.ContextFingerprint is not { Length: 64 } ||
            receipt.ContextFingerprint.Any(c => c is not
                    (>= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F')) ||
            receipt.ScopeRevision != DnsCacheRepairReceipt.CurrentScope ||
            receipt.ConsentRevision != DnsCacheRepairReceipt.CurrentConsent ||
            !receipt.TroubleshootingRequested || !receipt.CacheLossAccepted || !receipt.NoExactRestoreAccepted)
            throw new InvalidDataException("The DNS cache repair scope, context or explicit consent is incomplete.");

        // Example: if preparation is at 10:00, consent at 10:01 and recording at 10:02, all at
        // offset zero, the report must start at 10:00 and finish at 10:02. Equal times are
        // allowed.
        if (!Utc(receipt.PreparedAtUtc) || !Utc(receipt.ConsentAtUtc) || !Utc(receipt.RecordedAtUtc) ||
            receipt.ConsentAtUtc < receipt.PreparedAtUtc ||
            receipt.RecordedAtUtc < receipt.ConsentAtUtc || !Utc(report.StartedAtUtc) ||
            !Utc(report.FinishedAtUtc) || report.StartedAtUtc != receipt.PreparedAtUtc ||
            report.FinishedAtUtc != receipt.RecordedAtUtc)
            throw new InvalidDataException("The DNS cache repair report interval or consent chronology differs.");

        // Null Tweaks or Timeline also fail, since only a non-null empty collection matches the
        // pattern.
        if (report.RestartRequired || report.Tweaks is not { Count: 0 } || report.Timeline is not { Count: 0 })
            throw new InvalidDataException("The DNS cache repair report cannot contain tweak ownership, recovery steps or a restart requirement.");

        // An intent record has no result facts yet. A later phase must match its outcome:
        // NotEntered never started, success exits with 0, failure exits with a nonzero code, and
        // an unknown outcome has neither fact.
        var valid = receipt.Phase == DnsCacheRepairPhase.Intent
            ? receipt.Outcome is null && receipt.ProcessStarted is null && receipt.ExitCode is null &&
              receipt.ResultJournalAcknowledged is false
            : receipt.Outcome switch
            {
                DnsCacheRepairOutcome.NotEntered => receipt.ProcessStarted is false && receipt.ExitCode is null,
                DnsCacheRepairOutcome.ReportedSucceeded =>
                    receipt.ProcessStarted is true && receipt.ExitCode is 0,
                DnsCacheRepairOutcome.ReportedFailed =>
                    receipt.ProcessStarted is true && receipt.ExitCode is not null and not 0,
                DnsCacheRepairOutcome.CompletionUnknown => receipt.ProcessStarted is null && receipt.ExitCode is null,
                _ => false
            };

        // The discard arm also rejects a result phase whose Outcome is null or an undefined
        // numeric value.
        if (!valid)
            throw new InvalidDataException("The DNS cache repair outcome does not match its acquired process facts.");
    }

    /// <summary>
    /// Rejects the default value and any nonzero offset, so 12:00+02:00 fails even though it names
    /// the same instant as 10:00 UTC.
    /// </summary>
    private static bool Utc(DateTimeOffset value) => value != default && value.Offset == TimeSpan.Zero;
}
