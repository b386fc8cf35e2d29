/*
 * Grades one measured capture as AcceptedClean, AcceptedWithWarning or Rejected. It checks a
 * PresentMon parse result, foreground-ownership samples and a collector event-loss flag against
 * fixed thresholds. Each failed check adds a readable message to either a rejection list or a
 * warning list, and any rejection outranks every warning. The counts and shares it used are copied
 * into an evidence record whose Reason joins the messages that decided the grade. The parse result
 * must already carry a summary, which the parser sets only when the dominant swap chain had enough
 * frames.
 */
using System.Runtime.CompilerServices;

namespace Molds.Core.Gaming;

/// <summary>
/// Classifies measured-run observation quality independently of the gate application.
/// </summary>
public sealed class GameModeFrameTelemetryIntegrityEvaluator
{
    /// <summary>
    /// These bound the dominant chain's summed frame times divided by the requested duration. For a
    /// 60 s request, 48 s to 81 s of frames passes.
    /// </summary>
    public const double MinimumCaptureSpanShare = 0.8;
    public const double MaximumCaptureSpanShare = 1.35;
    /// <summary>
    /// A dominant-chain share below 0.6 rejects the capture, while a share from 0.6 up to but not
    /// including 0.8 only warns.
    /// </summary>
    public const double MinimumDominantSwapChainShare = 0.6;
    public const double DominantSwapChainWarningShare = 0.8;
    /// <summary>
    /// Both foreground checks must pass: at least 98% of samples owned by the game, and no single
    /// loss longer than 750 ms.
    /// </summary>
    public const double MinimumForegroundShare = 0.98;
    public const double MaximumForegroundLossMilliseconds = 750d;
    /// <summary>
    /// The parser also uses this value to count hitches, so changing it moves both the count and
    /// the threshold shown in the warning text.
    /// </summary>
    public const double FrameHitchWarningMilliseconds = 500d;

    public GameModeFrameTelemetryIntegrityEvidence Evaluate(
        TimeSpan requestedDuration,
        TimeSpan observedWallClock,
        PresentMonCsvParseResult parsed,
        GameModeFrameTelemetryForegroundObservation foreground,
        bool collectorEventLossDetected)
    {
        ArgumentNullException.ThrowIfNull(parsed);
        ArgumentNullException.ThrowIfNull(foreground);
        foreground.Validate();
        if (parsed.Summary is null)
        {
            throw new InvalidOperationException("Frame-sample integrity can be evaluated only after PresentMon produced a metric summary.");
        }

        // A zero requested duration would divide by zero in the capture-span share below. A
        // negative observed time is also reported under the requestedDuration name.
        if (requestedDuration <= TimeSpan.Zero || observedWallClock < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedDuration));
        }

        var warnings = new List<string>();
        var rejections = new List<string>();
        var requestedMilliseconds = requestedDuration.TotalMilliseconds;
        var observedMilliseconds = observedWallClock.TotalMilliseconds;
        var captureSpanShare = parsed.Summary.CaptureSpanMilliseconds / requestedMilliseconds;

        if (collectorEventLossDetected)
        {
            rejections.Add("PresentMon reported ETW event loss or a collector-buffer overrun.");
        }

        // The collector must run for at least 85% of the requested window. For a 20 s request,
        // 16.9 s observed rejects and 17.0 s passes.
        if (observedMilliseconds < requestedMilliseconds * 0.85)
        {
            rejections.Add($"The collector ran for only {observedMilliseconds / 1000.0:F1}s of the requested {requestedMilliseconds / 1000.0:F1}s window.");
        }

        // Too much summed frame time rejects, as well as too little. For example, 30 s of frames
        // against a 20 s request is a 150% share, which is above the 135% limit.
        if (captureSpanShare is < MinimumCaptureSpanShare or > MaximumCaptureSpanShare)
        {
            rejections.Add($"The dominant frame cadence covered {captureSpanShare:P0} of the requested measurement window.");
        }

        if (parsed.DominantSwapChainShare < MinimumDominantSwapChainShare)
        {
            rejections.Add($"The dominant swap chain represented only {parsed.DominantSwapChainShare:P0} of valid exact-PID frames.");
        }
        else if (parsed.DominantSwapChainShare < DominantSwapChainWarningShare)
        {
            warnings.Add($"Multiple swap chains were active; the dominant chain represented {parsed.DominantSwapChainShare:P0} of valid exact-PID frames.");
        }

        // With zero samples ownership was never checked, so the capture is rejected instead of
        // being treated as fully owned.
        if (foreground.SampleCount == 0)
        {
            rejections.Add("MOLDS could not verify foreground ownership during the capture.");
        }
        else
        {
            if (foreground.MatchingShare < MinimumForegroundShare)
            {
                rejections.Add($"The exact game process owned the foreground for only {foreground.MatchingShare:P0} of observed capture samples.");
            }

            if (foreground.LongestLossMilliseconds > MaximumForegroundLossMilliseconds)
            {
                rejections.Add($"Game focus was lost for {foreground.LongestLossMilliseconds / 1000.0:F1}s during the measurement window.");
            }
        }

        // Hitches only warn. Formatting with InvariantCulture makes this message use a period as
        // the decimal mark whatever the thread culture.
        if (parsed.FrameHitchCountAtOrAbove500Milliseconds > 0)
        {
            warnings.Add(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{parsed.FrameHitchCountAtOrAbove500Milliseconds} frame hitch(es) at or above {FrameHitchWarningMilliseconds:F0} ms were preserved; the maximum was {parsed.MaximumFrameTimeMilliseconds:F1} ms."));
        }

        // A rejection overrides warnings, so a rejected capture's Reason lists only rejection
        // messages. Any warnings still travel in the Warnings list.
        var quality = rejections.Count > 0
            ? GameModeFrameTelemetryCaptureQuality.Rejected
            : warnings.Count > 0
                ? GameModeFrameTelemetryCaptureQuality.AcceptedWithWarning
                : GameModeFrameTelemetryCaptureQuality.AcceptedClean;

        var reason = quality switch
        {
            GameModeFrameTelemetryCaptureQuality.AcceptedClean => "Accepted by the frame-sample integrity gate.",
            GameModeFrameTelemetryCaptureQuality.AcceptedWithWarning => "Accepted with warning: " + string.Join(" ", warnings),
            _ => "Rejected — repeat required: " + string.Join(" ", rejections)
        };

        var evidence = new GameModeFrameTelemetryIntegrityEvidence
        {
            Quality = quality,
            RequestedDurationMilliseconds = requestedMilliseconds,
            ObservedWallClockMilliseconds = observedMilliseconds,
            MatchingProcessRowCount = parsed.MatchingProcessRowCount,
            ValidFrameRowCount = parsed.ValidFrameRowCount,
            DominantSwapChainFrameCount = parsed.DominantSwapChainFrameCount,
            DominantSwapChainShare = parsed.DominantSwapChainShare,
            MaximumFrameTimeMilliseconds = parsed.MaximumFrameTimeMilliseconds,
            FrameHitchCountAtOrAbove500Milliseconds = parsed.FrameHitchCountAtOrAbove500Milliseconds,
            ForegroundSampleCount = foreground.SampleCount,
            ForegroundMatchingSampleCount = foreground.MatchingSampleCount,
            LongestForegroundLossMilliseconds = foreground.LongestLossMilliseconds,
            CollectorEventLossDetected = collectorEventLossDetected,
            Warnings = warnings,
            Reason = reason
        };
        evidence.Validate();
        return evidence;
    }
}
