/*
 * Why a network attempt failed. None, the zero default, means no failure.
 */
namespace Molds.Core.Gaming;

public enum GameModeNetworkAttemptFailure
{
    None,
    TransportRejected,
    CommandRejected,
    InvalidResponse,
    Cancelled
}
