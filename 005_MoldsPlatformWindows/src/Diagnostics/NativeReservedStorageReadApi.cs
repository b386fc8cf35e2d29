using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// The DISM API calls behind the Reserved Storage read: initialize with errors-only logging, open
/// the online image, read the reserved storage state, then close and shut down. Every call returns
/// the native HRESULT unchanged; nothing is written.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class NativeReservedStorageReadApi : IReservedStorageReadApi
{
    private const string OnlineImage = "DISM_{53BFAE52-B167-4E2F-A258-0A37B57FF845}";
    private const int LogErrorsOnly = 0;

    public int Initialize(string logFilePath, string scratchDirectory) =>
        DismInitialize(LogErrorsOnly, logFilePath, scratchDirectory);

    public ReservedStorageOpenReply OpenOnline()
    {
        int result = DismOpenSession(OnlineImage, null, null, out uint session);
        return new ReservedStorageOpenReply(result, session);
    }

    public ReservedStorageQueryReply GetState(uint session)
    {
        int result = DismGetReservedStorageState(session, out uint state);
        return new ReservedStorageQueryReply(result, state);
    }

    public int Close(uint session) => DismCloseSession(session);

    public int Shutdown() => DismShutdown();

    [DllImport("dismapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DismInitialize(int logLevel, string logFilePath, string scratchDirectory);

    [DllImport("dismapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DismOpenSession(string imagePath, string? windowsDirectory, string? systemDrive, out uint session);

    [DllImport("dismapi.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DismGetReservedStorageState(uint session, out uint state);

    [DllImport("dismapi.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DismCloseSession(uint session);

    [DllImport("dismapi.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DismShutdown();
}
