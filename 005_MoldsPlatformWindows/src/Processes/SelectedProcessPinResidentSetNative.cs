/*
 * Status enums for reading a process's power data and a selected module's pages. Observed is the
 * zero value in all three, so a default status reads as observed.
 */
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Processes;

internal enum ProcessPowerReadStatus
{
    Observed,
    InvalidHandle,
    QueryFailed,
    OutputRejected,
    Cancelled,
    Unavailable,
}

internal enum SelectedModulePageStatus
{
    Observed,
    Cancelled,
    InvalidSelection,
    InvalidHandle,
    ModuleObservationFailed,
    AddressSelectionRejected,
    PageObservationFailed,
    ModuleChanged,
    AfterModuleObservationFailed,
    ObservationFailed,
}

internal enum SelectedPageReadStatus
{
    Observed,
    Cancelled,
    InvalidSelection,
    InvalidHandle,
    QueryFailed,
    ObservationFailed,
    OutputRejected,
}
