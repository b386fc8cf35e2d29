using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Molds.Platform.Windows.Power;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Power plan reads and AC index writes through powrprof, and the system and display power
/// requests that hold the PC out of idle while a game runs.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsPlayBoostPowerPort : IPlayBoostPowerPort
{
    private const int PowerRequestDisplayRequired = 0;
    private const int PowerRequestSystemRequired = 1;
    private readonly WindowsPowerPlanReader _reader = new();

    public Guid? ActiveScheme()
    {
        // Returns null instead of throwing when the active scheme cannot be read.
        try { return WindowsPowerPlanReader.ReadActiveSchemeGuid(); }
        catch (Exception exception) when (exception is Win32Exception or InvalidDataException) { return null; }
    }

    /// <summary>
    /// Falls back to the GUID in "D" form, hyphenated with no braces, when the scheme is not listed
    /// or its name is empty.
    /// </summary>
    public string FriendlyName(Guid scheme)
        => _reader.EnumerateSchemes().FirstOrDefault(item => item.SchemeGuid == scheme)?.FriendlyName is { Length: > 0 } name
            ? name
            : scheme.ToString("D");

    public uint? ReadAcValue(Guid scheme, Guid subgroup, Guid setting) => _reader.ReadSetting(scheme, subgroup, setting).AcValue;

    public bool IsInRange(Guid subgroup, Guid setting, uint value)
        => NativeGamePowerPort.Instance.AcValueAllowed(subgroup, setting, value);

    public bool WriteAcValue(Guid scheme, Guid subgroup, Guid setting, uint value)
        => NativeGamePowerPort.Instance.WriteAcIndex(scheme, subgroup, setting, value) == 0;

    public bool Reapply(Guid scheme) => NativeGamePowerPort.Instance.SetActive(scheme) == 0;

    public IDisposable HoldPlatformAwake(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        // Flag 1 marks SimpleReasonString as the reason text of the request.
        var context = new ReasonContext { Version = 0, Flags = 1, SimpleReasonString = reason };
        var request = PowerCreateRequest(ref context);
        // Both 0 and -1 are treated as a failed handle.
        if (request == -1 || request == 0) throw new Win32Exception(Marshal.GetLastPInvokeError(), "The power request could not be created.");
        if (!PowerSetRequest(request, PowerRequestSystemRequired) || !PowerSetRequest(request, PowerRequestDisplayRequired))
        {
            // The error is read before CloseHandle, which could overwrite it.
            var error = Marshal.GetLastPInvokeError();
            CloseHandle(request);
            throw new Win32Exception(error, "The power request could not be set.");
        }

        return new Hold(request);
    }

    private sealed class Hold(nint request) : IDisposable
    {
        private nint _request = request;

        public void Dispose()
        {
            // Only the first Dispose gets the handle; later calls return at once, even if made
            // from another thread.
            var handle = Interlocked.Exchange(ref _request, 0);
            if (handle == 0) return;
            // Requests are cleared in the reverse of the order they were set, and the handle is
            // closed last.
            PowerClearRequest(handle, PowerRequestDisplayRequired);
            PowerClearRequest(handle, PowerRequestSystemRequired);
            CloseHandle(handle);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerSetRequest(nint request, int type);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerClearRequest(nint request, int type);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);
}
