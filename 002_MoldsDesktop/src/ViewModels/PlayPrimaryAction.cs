/*
 * States of the Play page's main action; AddGame is the default.
 */
namespace Molds.Desktop.ViewModels;

public enum PlayPrimaryAction
{
    AddGame,
    Start,
    Stop,
    Recover,
    Working,
    ReviewGame,
    Unsupported,
    ComparisonRunning,
    GameMissing
}
