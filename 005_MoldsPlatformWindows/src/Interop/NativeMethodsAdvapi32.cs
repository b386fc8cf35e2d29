using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Interop;

/// <summary>Service Control Manager entry points of advapi32 and the codes their callers test.</summary>
internal static class NativeMethodsAdvapi32
{
    internal const int ErrorInsufficientBuffer = 122;
    internal const int ErrorServiceDoesNotExist = 1060;
    internal const uint ScManagerConnect = 0x0001;
    internal const uint ServiceQueryConfig = 0x0001;
    internal const uint ServiceQueryStatus = 0x0004;
    internal const int ScStatusProcessInfo = 0;

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern nint OpenSCManager(string? machineName, string? databaseName, uint access);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern nint OpenService(nint manager, string serviceName, uint access);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool QueryServiceConfig(nint service, nint buffer, uint bufferSize, out uint bytesNeeded);

    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool QueryServiceStatusEx(nint service, int infoLevel, out ServiceStatusProcess buffer, uint bufferSize, out uint bytesNeeded);

    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseServiceHandle(nint handle);

    /// <summary>SERVICE_STATUS_PROCESS, nine DWORDs.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceStatusProcess
    {
        internal uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint, ProcessId, ServiceFlags;
    }

    /// <summary>The fixed header of QUERY_SERVICE_CONFIGW; its strings point into the same buffer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct QueryServiceConfigHeader
    {
        internal uint ServiceType, StartType, ErrorControl;
        internal nint BinaryPathName, LoadOrderGroup;
        internal uint TagId;
        internal nint Dependencies, ServiceStartName, DisplayName;
    }
}
