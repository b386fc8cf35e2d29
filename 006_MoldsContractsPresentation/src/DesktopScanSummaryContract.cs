/*
 * Holds a desktop scan's per-category card counts, optional scan time and elevation flag, and
 * Validate checks that the counts agree with each other.
 */
using System.Diagnostics.CodeAnalysis;

namespace Molds.Contracts.Presentation;

/// <summary>
/// Desktop-owned final scan summary shared by shell, hardware, and cleanup surfaces.
/// </summary>
public sealed partial record DesktopScanSummaryContract
{
    public required int TotalCardCount { get; init; }

    public required int SupportedCount { get; init; }

    public required int OptimizedCount { get; init; }

    public required int ReviewCount { get; init; }

    public required int BenchmarkCount { get; init; }

    public required int ReversibleCount { get; init; }

    public required int UnavailableCount { get; init; }

    public DateTimeOffset? LastScanUtc { get; init; }

    public bool IsElevated { get; init; }

    /// <summary>
    /// A summary built before any scan carries no scan time, so only a scanned summary is complete.
    /// </summary>
    public bool IsScanComplete => LastScanUtc.HasValue;

    /// <summary>
    /// Checks run in order (negatives, then each count against the total, then the partition), so
    /// the first rule broken decides which exception is thrown.
    /// </summary>
    public void Validate()
    {
        if (new[]
            {
                TotalCardCount,
                SupportedCount,
                OptimizedCount,
                ReviewCount,
                BenchmarkCount,
                ReversibleCount,
                UnavailableCount
            }.Any(count => count < 0))
        {
            // Names TotalCardCount as the parameter even when a different count is the negative
            // one.
            throw new ArgumentOutOfRangeException(nameof(TotalCardCount), "Desktop scan counts cannot be negative.");
        }

        // Optimized, review, benchmark and reversible counts are only capped by the total; nothing
        // requires them to add up.
        if (SupportedCount > TotalCardCount ||
            OptimizedCount > TotalCardCount ||
            ReviewCount > TotalCardCount ||
            BenchmarkCount > TotalCardCount ||
            ReversibleCount > TotalCardCount ||
            UnavailableCount > TotalCardCount)
        {
            throw new ArgumentException("Desktop scan counts cannot exceed the total card count.");
        }

        // Total 10 with supported 7 and unavailable 3 passes; supported 7 with unavailable 2
        // throws.
        if (SupportedCount + UnavailableCount != TotalCardCount)
        {
            throw new ArgumentException("Supported and unavailable counts must partition all desktop cards.");
        }
    }
}
