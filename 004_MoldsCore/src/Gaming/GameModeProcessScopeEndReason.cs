/*
 * Why tracking of a game process ended: it exited, or its process id was reused.
 */
namespace Molds.Core.Gaming;

public enum GameModeProcessScopeEndReason
{
    Exited,
    ProcessIdReused
}
