/*
 * Process priority levels ordered from lowest to highest, Idle through RealTime.
 */
namespace Molds.Core.Gaming;

public enum GameModeProcessPriorityClass
{
    Idle,
    BelowNormal,
    Normal,
    AboveNormal,
    High,
    RealTime
}
