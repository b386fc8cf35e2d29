/*
 * Carries the counts and frame-time figures from parsing a PresentMon CSV, plus an optional metric
 * summary and a message; it holds data only and checks nothing.
 */
namespace Molds.Core.Gaming;

public sealed record PresentMonCsvParseResult
{
    public required int MatchingProcessRowCount { get; init; }

    public required int ValidFrameRowCount { get; init; }

    public required int DominantSwapChainFrameCount { get; init; }

    public required double DominantSwapChainShare { get; init; }

    public required double MaximumFrameTimeMilliseconds { get; init; }

    public required int FrameHitchCountAtOrAbove500Milliseconds { get; init; }

    public required IReadOnlyDictionary<string, int> ValidFramesBySwapChain { get; init; }

    /// <summary>
    /// Optional, so a parse can report its counts and message without producing a summary.
    /// </summary>
    public GameModeFrameTelemetrySummary? Summary { get; init; }

    public required string Message { get; init; }
}
