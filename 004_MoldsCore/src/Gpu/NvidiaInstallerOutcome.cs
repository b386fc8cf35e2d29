/*
 * Result of running the NVIDIA installer, including the case where a reboot is required.
 */
namespace Molds.Core.Gpu;

public enum NvidiaInstallerOutcome
{
    Succeeded,
    RebootRequired,
    Cancelled,
    Failed
}
