using Molds.Core.Gaming;

namespace Molds.Application.Gaming;

/// <summary>
/// Reports collector status and captures frame telemetry.
/// </summary>
public interface IGameModeFrameTelemetryCollector
{
    /// <summary>
    /// Status is read synchronously before any capture.
    /// </summary>
    GameModeFrameTelemetryCollectorStatus GetStatus();

    ValueTask<GameModeFrameTelemetryCaptureReport> CaptureAsync(
        GameModeFrameTelemetryCaptureRequest request,
        IProgress<string>? progress,
        CancellationToken cancellationToken);
}
