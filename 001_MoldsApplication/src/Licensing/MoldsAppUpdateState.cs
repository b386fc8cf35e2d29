/*
 * Lists the four states an application update check can report.
 */
namespace Molds.Application.Licensing;

public enum MoldsAppUpdateState
{
    Checking,
    UpToDate,
    UpdateAvailable,
    Unavailable
}
