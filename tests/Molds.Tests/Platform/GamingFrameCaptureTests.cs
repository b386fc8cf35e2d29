using System.Text;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Gaming;

namespace Molds.Tests.Platform;

public sealed class GamingFrameCaptureTests
{
    private const int Game = 4242;
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(30);

    [Fact]
    public void A_capture_of_enough_frames_is_accepted_and_one_without_dropped_present_columns_is_refused()
    {
        // 300 frames at 100 ms, one dropped frame at 900 ms, and one row from another process.
        var csv = new StringBuilder("Application,ProcessID,SwapChainAddress,MsBetweenPresents,Dropped\n");
        for (var frame = 0; frame < 300; frame++) csv.Append($"game.exe,{Game},0x1,100,0\n");
        csv.Append($"game.exe,{Game},0x1,900,1\n").Append("other.exe,7,0x1,5,0\n");

        // The dropped row is removed before parsing, and Parse filters out the other process by
        // id. That leaves 300 frames, above the 120 minimum.
        var (filtered, droppedExcluded) = WindowsPresentMonFrameTelemetryCollector.ExcludeDroppedPresents(csv.ToString());
        var parsed = new PresentMonCsvFrameTelemetryParser().Parse(new StringReader(filtered), Game, minimumFrameSamples: 120);
        // The capture ran 200 ms past the 30-second window.
        var integrity = new GameModeFrameTelemetryIntegrityEvaluator().Evaluate(
            Window, Window + TimeSpan.FromMilliseconds(200), parsed,
            new GameModeFrameTelemetryForegroundObservation { SampleCount = 300, MatchingSampleCount = 300, LongestLossMilliseconds = 0 },
            collectorEventLossDetected: false);

        Assert.True(droppedExcluded);
        Assert.Equal(300, parsed.Summary?.FrameCount);
        Assert.Equal(GameModeFrameTelemetryCaptureQuality.AcceptedClean, integrity.Quality);
        // Without a Dropped column nothing can be excluded, and the flag reports that.
        Assert.False(WindowsPresentMonFrameTelemetryCollector.ExcludeDroppedPresents(
            "Application,ProcessID,MsBetweenPresents\n" + $"game.exe,{Game},100\n").DroppedExcluded);
    }
}
