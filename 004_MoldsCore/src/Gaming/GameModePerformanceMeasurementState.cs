/*
 * Whether a frame sample has been captured for the session.
 */
namespace Molds.Core.Gaming;

public enum GameModePerformanceMeasurementState
{
    NotMeasured,
    FrameSampleCaptured
}
