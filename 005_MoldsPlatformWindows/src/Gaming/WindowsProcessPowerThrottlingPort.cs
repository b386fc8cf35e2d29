using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Reads and writes the EcoQoS (power throttling) state of one retained game process.
/// </summary>
internal interface IProcessPowerThrottlingPort
{
    GameModeProcessPowerThrottlingState Read(SafeProcessHandle retained, int processId);

    /// <summary>entered runs immediately before the native setter.</summary>
    void Write(SafeProcessHandle retained, int processId, GameModeProcessPowerThrottlingState state, Action entered);

    /// <summary>True when power throttling is turned off for the whole system.</summary>
    bool SystemThrottlingOff();
}

/// <summary>
/// ProcessPowerThrottling through Get/SetProcessInformation. Reads go through the retained handle;
/// the write opens a set-information handle by id and proves it is the same process object.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsProcessPowerThrottlingPort : IProcessPowerThrottlingPort
{
    private const uint ProcessSetInformation = 0x0200;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    internal static WindowsProcessPowerThrottlingPort Instance { get; } = new();

    private WindowsProcessPowerThrottlingPort()
    {
    }

    public GameModeProcessPowerThrottlingState Read(SafeProcessHandle retained, int processId)
    {
        ArgumentNullException.ThrowIfNull(retained);
        var read = WindowsProcessPowerThrottlingReader.Observe(retained, WindowsProcessPowerThrottlingReader.QueryNative);
        if (read.Status != ProcessPowerReadStatus.Observed || read.Snapshot is not { } snapshot)
        {
            throw read.Win32Error is { } error
                ? new Win32Exception(error, "The process power-throttling state could not be read.")
                : new InvalidOperationException($"The process power-throttling state was not observed ({read.Status}).");
        }

        var state = new GameModeProcessPowerThrottlingState(snapshot.ControlMask, snapshot.StateMask);
        return state.IsValid ? state : throw new InvalidDataException("The process power-throttling masks are outside the known bits.");
    }

    public void Write(SafeProcessHandle retained, int processId, GameModeProcessPowerThrottlingState state, Action entered)
    {
        ArgumentNullException.ThrowIfNull(retained);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(entered);
        if (!state.IsValid) throw new InvalidDataException("The requested power-throttling masks are outside the known bits.");
        using var dispatch = OpenProcess(ProcessSetInformation | ProcessQueryLimitedInformation, false, (uint)processId);
        if (dispatch.IsInvalid)
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Process {processId} could not be opened for its power-throttling write.");
        if (!CompareObjectHandles(retained, dispatch))
            throw new InvalidOperationException("The process id no longer names the retained game process.");
        var native = new WindowsProcessPowerThrottlingReader.NativeState
        {
            Version = WindowsProcessPowerThrottlingReader.CurrentVersion,
            ControlMask = state.ControlMask,
            StateMask = state.StateMask,
        };
        entered();
        if (!SetProcessInformation(dispatch, WindowsProcessPowerThrottlingReader.InformationClass, ref native, WindowsProcessPowerThrottlingReader.BufferBytes))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "The process power-throttling state could not be set.");
    }

    public bool SystemThrottlingOff()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", false);
        return key?.GetValue("PowerThrottlingOff") is int value && value != 0;
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [DllImport("kernelbase.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CompareObjectHandles(SafeProcessHandle first, SafeProcessHandle second);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessInformation(SafeProcessHandle process, int informationClass, ref WindowsProcessPowerThrottlingReader.NativeState state, uint size);
}
