/*
 * Reads PresentMon CSV output, keeps rows whose process ID equals the expected one, and groups
 * their valid frame times by swap chain. The header row locates the required process-ID and
 * frame-time columns and the optional swap-chain column by case-insensitive alias. The swap chain
 * with the most valid frames is treated as dominant and supplies the maximum frame time and the
 * hitch count. When it has enough frames, it also yields a validated summary with average FPS,
 * nearest-rank P95/P99 and the summed capture span. With too few or no valid frames the result
 * carries counts and a message but no summary.
 */
namespace Molds.Core.Gaming;

/// <summary>
/// Parses PresentMon CSV text while retaining every valid frame summary needed by broader lifecycle reporting.
/// </summary>
public sealed class PresentMonCsvFrameTelemetryParser
{
    /// <summary>
    /// These are the header names accepted for each column; FindOptionalHeader compares them
    /// ignoring case.
    /// </summary>
    private static readonly string[] ProcessIdHeaders = ["ProcessID", "ProcessId"];
    private static readonly string[] FrameTimeHeaders = ["MsBetweenPresents", "msBetweenPresents"];
    private static readonly string[] SwapChainHeaders = ["SwapChainAddress", "swapChainAddress"];

    public PresentMonCsvParseResult Parse(TextReader reader, int expectedProcessId, int minimumFrameSamples)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (expectedProcessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedProcessId));
        }

        // Callers must demand at least 30 frames; a smaller minimum throws before anything is
        // read.
        if (minimumFrameSamples < 30)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumFrameSamples));
        }

        // Only the first line is treated as the header, and a blank or missing first line throws
        // instead of scanning further down.
        var header = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(header))
        {
            throw new InvalidDataException("The PresentMon CSV does not contain a header row.");
        }

        var columns = ParseCsvLine(header);
        var processColumn = FindRequiredHeader(columns, ProcessIdHeaders, "ProcessID");
        var frameTimeColumn = FindRequiredHeader(columns, FrameTimeHeaders, "MsBetweenPresents");
        var swapChainColumn = FindOptionalHeader(columns, SwapChainHeaders);

        var matchingRows = 0;
        var framesBySwapChain = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var fields = ParseCsvLine(line);
            // Rows too short to hold either required column are skipped and are not counted as
            // matching.
            if (processColumn >= fields.Count || frameTimeColumn >= fields.Count)
            {
                continue;
            }

            // Rows with a non-numeric PID, or with another process's PID, are skipped silently.
            if (!int.TryParse(fields[processColumn], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var processId)
                || processId != expectedProcessId)
            {
                continue;
            }

            // A row counts as matching as soon as its PID matches, before its frame time is
            // checked, so MatchingProcessRowCount can exceed ValidFrameRowCount.
            matchingRows++;
            // The frame time must parse under invariant culture and lie in (0, 10000] ms. Anything
            // else, including NaN and infinity, is dropped.
            if (!double.TryParse(fields[frameTimeColumn], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var frameTime)
                || !double.IsFinite(frameTime)
                || frameTime is <= 0 or > 10_000)
            {
                continue;
            }

            // Without a swap-chain column, or with an empty cell, a frame goes to the "<single>"
            // bucket, which the summary later reports as a null address. Keys compare ignoring
            // case, so addresses differing only in letter case share one bucket.
            var swapChain = swapChainColumn >= 0 && swapChainColumn < fields.Count && !string.IsNullOrWhiteSpace(fields[swapChainColumn])
                ? fields[swapChainColumn]
                : "<single>";
            if (!framesBySwapChain.TryGetValue(swapChain, out var frames))
            {
                frames = [];
                framesBySwapChain[swapChain] = frames;
            }

            frames.Add(frameTime);
        }

        var validRows = framesBySwapChain.Sum(static pair => pair.Value.Count);
        var swapChainCounts = framesBySwapChain.ToDictionary(
            static pair => pair.Key,
            static pair => pair.Value.Count,
            StringComparer.OrdinalIgnoreCase);

        // Either no row matched the PID or every matching row had an invalid frame time, and the
        // message tells these two cases apart.
        if (framesBySwapChain.Count == 0)
        {
            return new PresentMonCsvParseResult
            {
                MatchingProcessRowCount = matchingRows,
                ValidFrameRowCount = 0,
                DominantSwapChainFrameCount = 0,
                DominantSwapChainShare = 0,
                MaximumFrameTimeMilliseconds = 0,
                FrameHitchCountAtOrAbove500Milliseconds = 0,
                ValidFramesBySwapChain = swapChainCounts,
                Message = matchingRows == 0
                    ? "PresentMon did not emit rows for the exact supervised PID."
                    : "PresentMon emitted no valid positive MsBetweenPresents samples for the exact supervised PID."
            };
        }

        // Ties on frame count are broken by key order ignoring case, so the choice of dominant
        // chain does not depend on dictionary enumeration order.
        var dominant = framesBySwapChain
            .OrderByDescending(static pair => pair.Value.Count)
            .ThenBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .First();
        // For example, 90 dominant frames out of 120 valid frames gives a share of 0.75.
        var dominantShare = validRows == 0 ? 0 : dominant.Value.Count / (double)validRows;
        var maximumFrameTime = dominant.Value.Max();
        var frameHitchCount = dominant.Value.Count(static value => value >= GameModeFrameTelemetryIntegrityEvaluator.FrameHitchWarningMilliseconds);

        // The maximum frame time and hitch count are still returned when the dominant chain is too
        // short, keeping diagnostic detail even without a summary.
        if (dominant.Value.Count < minimumFrameSamples)
        {
            return new PresentMonCsvParseResult
            {
                MatchingProcessRowCount = matchingRows,
                ValidFrameRowCount = validRows,
                DominantSwapChainFrameCount = dominant.Value.Count,
                DominantSwapChainShare = dominantShare,
                MaximumFrameTimeMilliseconds = maximumFrameTime,
                FrameHitchCountAtOrAbove500Milliseconds = frameHitchCount,
                ValidFramesBySwapChain = swapChainCounts,
                Message = $"The dominant swap chain contained {dominant.Value.Count} valid frames; at least {minimumFrameSamples} are required."
            };
        }

        // NearestRank needs the ascending order. The sum is the time the dominant chain covered,
        // which the evaluator divides by the requested duration.
        var sorted = dominant.Value.OrderBy(static value => value).ToArray();
        var averageFrameTime = sorted.Average();
        var p95 = NearestRank(sorted, 0.95);
        var p99 = NearestRank(sorted, 0.99);
        var captureSpan = sorted.Sum();

        // AverageFps is 1000 divided by the mean frame time, so a 16.0 ms mean gives 62.5 fps.
        var summary = new GameModeFrameTelemetrySummary
        {
            FrameCount = sorted.Length,
            AverageFps = 1000.0 / averageFrameTime,
            AverageFrameTimeMilliseconds = averageFrameTime,
            P95FrameTimeMilliseconds = p95,
            P99FrameTimeMilliseconds = p99,
            CaptureSpanMilliseconds = captureSpan,
            DominantSwapChainAddress = dominant.Key == "<single>" ? null : dominant.Key
        };
        summary.Validate();

        return new PresentMonCsvParseResult
        {
            MatchingProcessRowCount = matchingRows,
            ValidFrameRowCount = validRows,
            DominantSwapChainFrameCount = dominant.Value.Count,
            DominantSwapChainShare = dominantShare,
            MaximumFrameTimeMilliseconds = maximumFrameTime,
            FrameHitchCountAtOrAbove500Milliseconds = frameHitchCount,
            ValidFramesBySwapChain = swapChainCounts,
            Summary = summary,
            Message = $"Parsed {summary.FrameCount} frames from the dominant swap chain for PID {expectedProcessId}."
        };
    }

    private static int FindRequiredHeader(IReadOnlyList<string> headers, IReadOnlyList<string> aliases, string displayName)
    {
        var index = FindOptionalHeader(headers, aliases);
        if (index < 0)
        {
            throw new InvalidDataException($"The PresentMon CSV is missing the required {displayName} column.");
        }

        return index;
    }

    private static int FindOptionalHeader(IReadOnlyList<string> headers, IReadOnlyList<string> aliases)
    {
        for (var index = 0; index < headers.Count; index++)
        {
            if (aliases.Any(alias => headers[index].Equals(alias, StringComparison.OrdinalIgnoreCase)))
            {
                return index;
            }
        }

        return -1;
    }

    private static double NearestRank(IReadOnlyList<double> sorted, double percentile)
    {
        // The rank is ceil(p·n), kept at least 1, and is read at index rank−1. For 30 frames, P95
        // gives ceil(28.5)=29, index 28; P99 gives ceil(29.7)=30, index 29, the largest frame
        // time.
        var rank = Math.Max(1, (int)Math.Ceiling(percentile * sorted.Count));
        return sorted[Math.Min(sorted.Count - 1, rank - 1)];
    }

    /// <summary>
    /// Splits on commas outside double quotes, turns a doubled quote inside quotes into one literal
    /// quote, and trims each field. For example, a,"b,""c""", d yields a, then b,"c", then d.
    /// </summary>
    private static IReadOnlyList<string> ParseCsvLine(string line)
    {
        var values = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (character == '"')
            {
                if (inQuotes && index + 1 < line.Length && line[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (character == ',' && !inQuotes)
            {
                values.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }

        // An unmatched quote throws here and is not caught by Parse, so one malformed row aborts
        // the whole parse instead of being skipped.
        if (inQuotes)
        {
            throw new InvalidDataException("The PresentMon CSV contains an unterminated quoted field.");
        }

        // The last field is added after the loop, so a trailing comma yields an empty final field
        // and an empty line yields one empty field.
        values.Add(current.ToString().Trim());
        return values;
    }
}
