/*
 * Which NVIDIA driver branch to use: Game Ready or Studio.
 */
namespace Molds.Core.Gpu;

public enum NvidiaDriverBranch
{
    GameReady,
    Studio
}
