using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// The advapi32 start-type writer and the configuration values it takes. Only the start type is
/// ever changed: every other field is passed as SERVICE_NO_CHANGE or null.
/// </summary>
internal static class ServiceConfigurationNativeApi
{
    /// <summary>SERVICE_DISABLED, the highest start type.</summary>
    internal const int ServiceDisabled = 4;

    /// <summary>SERVICE_CHANGE_CONFIG access right.</summary>
    internal const uint ServiceChangeConfig = 0x0002;

    /// <summary>SERVICE_NO_CHANGE: leaves a numeric field as it is.</summary>
    internal const uint ServiceNoChange = 0xFFFFFFFF;

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ChangeServiceConfig(
        nint service,
        uint serviceType,
        uint startType,
        uint errorControl,
        string? binaryPathName,
        string? loadOrderGroup,
        nint tagId,
        string? dependencies,
        string? serviceStartName,
        string? password,
        string? displayName);
}
