using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Windows side of the hibernation reservation: the three Power values, powercfg /hibernate, the
/// free space of the system volume and the installed physical memory.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class NativeHibernationReservationPort : IHibernationReservationPort
{
    private const string PowerKey = @"SYSTEM\CurrentControlSet\Control\Power";
    private readonly WindowsCommandRunner _runner = new();

    /// <summary>
    /// The machine, build, default view and execution account the values are read under.
    /// </summary>
    public string ReadContext() => MoldsRegistryBundleTweak.ReadNativeContext();

    public HibernationReservationState Read()
    {
        using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PowerKey, writable: false);
        // A missing Power key leaves every value absent rather than failing the read.
        RegistryValueSnapshot Capture(string name) =>
            key is null ? new RegistryValueSnapshot(false) : ExactRegistryValueStore.Capture(key, name);
        return new HibernationReservationState(
            Capture("HibernateEnabled"),
            Capture("HiberFileType"),
            Capture("HiberFileSizePercent"));
    }

    public ValueTask<WindowsCommandResult> ReserveAsync(bool enable, CancellationToken token) =>
        _runner.RunAsync(
            Path.Combine(Environment.SystemDirectory, "powercfg.exe"),
            ["/hibernate", enable ? "on" : "off"],
            token);

    /// <summary>
    /// Only the two reservation settings may be written; the switch itself changes only through
    /// powercfg. The Power key is never created.
    /// </summary>
    public void RestoreSetting(string valueName, RegistryValueSnapshot original)
    {
        if (valueName is not ("HiberFileType" or "HiberFileSizePercent"))
            throw new InvalidOperationException("Only a hiberfile reservation setting can be restored.");
        ArgumentNullException.ThrowIfNull(original);
        using RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PowerKey, writable: true)
            ?? throw new InvalidDataException("The Power key is unavailable.");
        ExactRegistryValueStore.Restore(key, valueName, original);
        key.Flush();
    }

    /// <summary>
    /// Free bytes available to this account on the Windows volume, and the installed physical
    /// memory in bytes.
    /// </summary>
    public (long Available, ulong Total) ReadCapacity()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        if (string.IsNullOrEmpty(root)) throw new InvalidDataException("The Windows volume could not be identified.");
        var available = new DriveInfo(root).AvailableFreeSpace;
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status))
            throw new InvalidOperationException("The installed physical memory could not be read.");
        return (available, status.TotalPhysical);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
