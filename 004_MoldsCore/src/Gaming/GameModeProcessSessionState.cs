/*
 * Process session lifecycle, from waiting and monitoring to completed, cancelled or failed.
 */
namespace Molds.Core.Gaming;

public enum GameModeProcessSessionState
{
    WaitingForProcess,
    Monitoring,
    Completed,
    Cancelled,
    Failed
}
