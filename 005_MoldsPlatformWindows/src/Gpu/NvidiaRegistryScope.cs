/*
 * Where an NVIDIA registry setting lives: the display adapter, local machine, or current user.
 */
namespace Molds.Platform.Windows.Gpu;

public enum NvidiaRegistryScope
{
    NvidiaDisplayAdapter,
    LocalMachine,
    CurrentUser
}
