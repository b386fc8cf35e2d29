/*
 * Launcher platform of a game executable. Unknown is the zero default.
 */
namespace Molds.Core.Gaming;

public enum GameExecutablePlatformKind
{
    Unknown,
    Steam
}
