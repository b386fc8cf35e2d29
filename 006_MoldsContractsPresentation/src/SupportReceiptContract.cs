/*
 * An immutable positional record that carries a receipt's identifiers, its read and transaction
 * time windows, the reported status, unreadable-report counts, a history-completeness flag, and
 * its change and step lists, without validating any of them.
 */
namespace Molds.Contracts.Presentation;

public sealed record SupportReceiptContract(
    int SchemaVersion,
    Guid ReceiptId,
    Guid SourceTransactionId,
    DateTimeOffset ReadStartedAtUtc,
    DateTimeOffset ReadFinishedAtUtc,
    DateTimeOffset TransactionStartedAtUtc,
    DateTimeOffset TransactionFinishedAtUtc,
    string ReportedTransactionStatus,
    bool RestartReported,
    int UnreadableTransactionReports,
    int UnreadableRestoreReports,
    bool SavedHistoryComplete,
    string EvidenceScope,
    IReadOnlyList<SupportReceiptChangeContract> Changes,
    IReadOnlyList<SupportReceiptStepContract> Steps);
