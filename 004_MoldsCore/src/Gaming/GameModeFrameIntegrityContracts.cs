namespace Molds.Core.Gaming;

/// <summary>A sanitized process-foreground timeline observation strictly inside a PresentMon interval.</summary>
public sealed record GameModeFrameTelemetryForegroundObservation
{
    /// <summary>Number of foreground timeline samples that overlapped the strict interior interval.</summary>
    public required int SampleCount { get; init; }

    /// <summary>Number of overlapping samples that attributed the measured process to foreground.</summary>
    public required int MatchingSampleCount { get; init; }

    /// <summary>Longest contiguous interior gap lacking measured-process foreground attribution, in milliseconds.</summary>
    public required double LongestLossMilliseconds { get; init; }

    /// <summary>Fraction of overlapping samples that attributed the measured process to foreground.</summary>
    public double MatchingShare => SampleCount is 0 ? 0 : (double)MatchingSampleCount / SampleCount;

    /// <summary>Rejects an impossible sampling projection.</summary>
    public void Validate()
    {
        // Counts must satisfy 0 <= matching <= samples, so MatchingShare stays within 0..1. With
        // no overlapping samples there is no interval to measure a gap in, so any nonzero loss
        // duration is contradictory.
        if (SampleCount < 0 || MatchingSampleCount < 0 || MatchingSampleCount > SampleCount ||
            SampleCount == 0 && LongestLossMilliseconds != 0)
            throw new InvalidDataException("Foreground observation counts are invalid.");
        // NaN and infinities are rejected separately because a NaN loss would pass the ordering
        // checks above unnoticed.
        if (!double.IsFinite(LongestLossMilliseconds) || LongestLossMilliseconds < 0)
            throw new InvalidDataException("Foreground observation duration is invalid.");
    }
}

/// <summary>Bundled completeness, attribution, and observation qualities for one finite frame sample.</summary>
public sealed record GameModeFrameTelemetryIntegrityEvidence
{
    /// <summary>Machine-readable classification of the accepted or rejected capture.</summary>
    public required GameModeFrameTelemetryCaptureQuality Quality { get; init; }

    /// <summary>Requested measurement-window duration in milliseconds.</summary>
    public required double RequestedDurationMilliseconds { get; init; }

    /// <summary>Coordinator-observed process lifetime in milliseconds, including bounded shutdown latency.</summary>
    public required double ObservedWallClockMilliseconds { get; init; }

    /// <summary>Rows matching the controller-created PresentMon process ID before niqps-validity filtering.</summary>
    public required int MatchingProcessRowCount { get; init; }

    /// <summary>Matching rows with a valid finite process, timing, frame, and swap-chain projection.</summary>
    public required int ValidFrameRowCount { get; init; }

    /// <summary>Valid frames for the selected measured-process/window/swap-chain composite.</summary>
    public required int DominantSwapChainFrameCount { get; init; }

    /// <summary>Fraction of valid rows attributable to one selected measured-process/window/swap-chain composite.</summary>
    public required double DominantSwapChainShare { get; init; }

    /// <summary>Longest selected-target frame interval in milliseconds; this is the first rejected-above-500 ms witness.</summary>
    public required double MaximumFrameTimeMilliseconds { get; init; }

    /// <summary>Number of selected-target frames whose finite minimal-dump interval is at least 500 ms.</summary>
    public required int FrameHitchCountAtOrAbove500Milliseconds { get; init; }

    /// <summary>Overlapping supplemental foreground-timeline samples.</summary>
    public required int ForegroundSampleCount { get; init; }

    /// <summary>Overlapping samples whose projected executable and process ID matched the measured process.</summary>
    public required int ForegroundMatchingSampleCount { get; init; }

    /// <summary>Longest strict-interior foreground gap in milliseconds. Samples at interval endpoints cannot rehabilitate it.</summary>
    public required double LongestForegroundLossMilliseconds { get; init; }

    /// <summary>True when ETW lost at least one collector event before valid rows could be attributed.</summary>
    public required bool CollectorEventLossDetected { get; init; }

    /// <summary>Non-sensitive textual descriptions of attributable quality caveats.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>Deterministic decision and dominant target diagnostic.</summary>
    public required string Reason { get; init; }

    /// <summary>Rejects inconsistent quality, count, or ratio projections.</summary>
    public void Validate()
    {
        // A cast integer outside the declared members would otherwise slip through and match none
        // of the quality rules below.
        if (!Enum.IsDefined(Quality))
            throw new InvalidDataException("The frame-sample quality state is invalid.");
        // Zero is allowed here because observed lifetime and foreground loss may legitimately be
        // zero. The stricter positivity checks for requested duration and maximum frame time
        // follow below.
        foreach (var duration in new[]
        {
            RequestedDurationMilliseconds, ObservedWallClockMilliseconds, MaximumFrameTimeMilliseconds,
            LongestForegroundLossMilliseconds
        })
        {
            // A NaN compares false against every bound, so finiteness must be tested before the
            // range checks or NaN would pass them.
            if (!double.IsFinite(duration) || duration < 0)
                throw new InvalidDataException("Frame-sample integrity durations must be finite non-negative values.");
        }
        // Counts form a chain: matching rows >= valid rows >= dominant frames >= hitches, and
        // every link except hitches is at least one. Every quality, including rejected ones,
        // therefore still requires at least one dominant-target frame. Foreground counts may be
        // zero but matching cannot exceed total.
        if (RequestedDurationMilliseconds <= 0 || MatchingProcessRowCount <= 0 ||
            ValidFrameRowCount <= 0 || ValidFrameRowCount > MatchingProcessRowCount ||
            DominantSwapChainFrameCount <= 0 || DominantSwapChainFrameCount > ValidFrameRowCount ||
            MaximumFrameTimeMilliseconds <= 0 || FrameHitchCountAtOrAbove500Milliseconds < 0 ||
            FrameHitchCountAtOrAbove500Milliseconds > DominantSwapChainFrameCount ||
            ForegroundSampleCount < 0 || ForegroundMatchingSampleCount < 0 ||
            ForegroundMatchingSampleCount > ForegroundSampleCount ||
            !double.IsFinite(DominantSwapChainShare) ||
            DominantSwapChainShare is < 0 or > 1)
        {
            // One message covers every count and ratio failure, so the message alone does not
            // identify which bound failed.
            throw new InvalidDataException("Frame-sample integrity evidence contains invalid counts or ratios.");
        }

        // The share is persisted redundantly and must agree with the counts. For example, 900
        // dominant of 1000 valid gives 0.9. The 1e-6 tolerance absorbs rounding from
        // serialization.
        var expectedRatio = (double)DominantSwapChainFrameCount / ValidFrameRowCount;
        if (Math.Abs(DominantSwapChainShare - expectedRatio) > 0.000001)
            throw new InvalidDataException("The dominant swap-chain share does not match the persisted frame counts.");
        // Blank reasons throw ArgumentException rather than InvalidDataException, so callers
        // catching only data errors will not catch this one.
        ArgumentException.ThrowIfNullOrWhiteSpace(Reason);
        // The initializer defaults to an empty list, but an init or deserializer can still assign
        // null explicitly.
        if (Warnings is null)
            throw new InvalidDataException("Frame-sample integrity warnings cannot be null.");
        // Whitespace-only warnings would count toward the warning rule below without carrying any
        // text.
        if (Warnings.Any(static warning => string.IsNullOrWhiteSpace(warning)))
            throw new InvalidDataException("Frame-sample integrity warnings cannot contain blank entries.");
        // The quality and the warning list must agree in both directions. Clean means no warnings,
        // and a warning-qualified sample means at least one. Rejected qualities put no constraint
        // on warnings.
        if (Quality is GameModeFrameTelemetryCaptureQuality.AcceptedClean && Warnings.Count != 0)
            throw new InvalidDataException("A clean accepted frame sample cannot contain warnings.");
        if (Quality is GameModeFrameTelemetryCaptureQuality.AcceptedWithWarning && Warnings.Count == 0)
            throw new InvalidDataException("A warning-qualified frame sample requires at least one warning.");
    }
}
