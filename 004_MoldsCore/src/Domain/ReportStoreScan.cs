/*
 * Holds reports read from a store plus a count of unreadable ones; a scan is complete only when
 * that count is zero.
 */
namespace Molds.Core.Domain;

public sealed record ReportStoreScan<TReport>(IReadOnlyList<TReport> Reports,
    int UnreadableReportCount)
{
    public bool IsComplete => UnreadableReportCount == 0;

    public static ReportStoreScan<TReport> Empty { get; } = new(Array.Empty<TReport>(), 0);
}
