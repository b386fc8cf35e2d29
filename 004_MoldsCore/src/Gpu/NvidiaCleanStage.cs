/*
 * Progress of a clean NVIDIA driver install, starting from Idle.
 */
namespace Molds.Core.Gpu;

public enum NvidiaCleanStage
{
    Idle,
    Fetching,
    Stripping,
    Installing,
    Reapplying
}
