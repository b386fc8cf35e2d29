/*
 * Overall result of one frame telemetry capture attempt.
 */
namespace Molds.Core.Gaming;

public enum GameModeFrameTelemetryCaptureState
{
    Succeeded,
    CollectorUnavailable,
    InsufficientData,
    Failed
}
