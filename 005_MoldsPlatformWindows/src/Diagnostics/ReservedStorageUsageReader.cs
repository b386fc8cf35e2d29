/*
 * Defines reserved storage state (Disabled 0, Enabled 1) and read status codes, with Success as
 * zero and so as the default value.
 */
namespace Molds.Platform.Windows.Diagnostics;

internal enum ReservedStorageState
{
    Disabled = 0,
    Enabled = 1
}

internal enum ReservedStorageReadStatus
{
    Success = 0,
    UnknownValue,
    InvalidOptions,
    Unavailable,
    InitializationFailed,
    OpenFailed,
    QueryFailed,
    Cancelled,
    CleanupIncomplete,
    ProcessRecoveryRequired,
    ClockOrderInvalid
}
