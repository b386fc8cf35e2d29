using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Molds.Core.Bios.Nvram;

namespace Molds.Platform.Windows.Bios;

/// <summary>
/// Reads and writes whole UEFI variables through GetFirmwareEnvironmentVariableExW and
/// SetFirmwareEnvironmentVariableExW. Both need SeSystemEnvironmentPrivilege, which each call
/// enables on the process token first (an administrator holds it disabled).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsNvramVariablePort : INvramVariablePort
{
    /// <summary>Largest variable read; setup stores are a few KiB, so 1 MiB is far above them.</summary>
    private const int MaximumVariableBytes = 1024 * 1024;
    private const int ErrorInvalidFunction = 1;
    private const int ErrorAccessDenied = 5;
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorEnvironmentVariableNotFound = 203;
    private const int ErrorPrivilegeNotHeld = 1314;

    /// <summary>
    /// An uppercase SHA-256 of the machine and firmware this process runs on: the machine GUID and
    /// the SMBIOS system, board and BIOS strings. It changes when the firmware is updated or the
    /// data moves to another machine, and stays the same when setup values change, so it binds
    /// a backup to the firmware it was read from.
    /// </summary>
    public string ReadContextIdentity()
    {
        using var bios = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", writable: false);
        using var cryptography = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);
        var parts = new[]
        {
            "molds.nvram-context.v1",
            WindowsFirmwareIdentityReader.Text(cryptography, "MachineGuid"),
            WindowsFirmwareIdentityReader.Text(bios, "SystemManufacturer"),
            WindowsFirmwareIdentityReader.Text(bios, "SystemProductName"),
            WindowsFirmwareIdentityReader.Text(bios, "BaseBoardManufacturer"),
            WindowsFirmwareIdentityReader.Text(bios, "BaseBoardProduct"),
            WindowsFirmwareIdentityReader.Text(bios, "BIOSVendor"),
            WindowsFirmwareIdentityReader.Text(bios, "BIOSVersion"),
            WindowsFirmwareIdentityReader.Text(bios, "BIOSReleaseDate"),
        };
        // Each part is prefixed with its length, so no two different part lists hash alike.
        var text = string.Concat(parts.Select(part => part.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + part + "\n"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>Reads the setup variables in <see cref="NvramSetupVariables.All"/>, one after another.</summary>
    public IReadOnlyList<NvramVariableSnapshot> ReadSetupVariables()
        => NvramSetupVariables.All.Select(Read).ToArray();

    /// <summary>
    /// Reads one whole variable. A variable the firmware does not hold, a legacy BIOS boot, a
    /// refused privilege or an oversized value is returned as that status with no content.
    /// </summary>
    public NvramVariableSnapshot Read(NvramVariableId variable)
    {
        ArgumentNullException.ThrowIfNull(variable);
        if (!EnableSystemEnvironmentPrivilege())
            return Unreadable(variable, NvramReadStatus.AccessDenied, 0);
        var size = 4096;
        while (true)
        {
            var buffer = new byte[size];
            var length = GetFirmwareEnvironmentVariableExW(variable.Name, Guid(variable), buffer, (uint)buffer.Length, out var attributes);
            if (length != 0)
            {
                var bytes = buffer.AsSpan(0, (int)length).ToArray();
                return new NvramVariableSnapshot(variable, NvramReadStatus.Readable, attributes,
                    Convert.ToBase64String(bytes), NvramVariableSnapshot.Hash(bytes));
            }
            var error = Marshal.GetLastPInvokeError();
            switch (error)
            {
                case ErrorInsufficientBuffer when size < MaximumVariableBytes:
                    size = Math.Min(size * 4, MaximumVariableBytes);
                    continue;
                case ErrorInsufficientBuffer:
                    return Unreadable(variable, NvramReadStatus.TooLarge, attributes);
                case ErrorEnvironmentVariableNotFound:
                    return Unreadable(variable, NvramReadStatus.Absent, 0);
                case ErrorInvalidFunction:
                    return Unreadable(variable, NvramReadStatus.NotUefi, 0);
                case ErrorAccessDenied or ErrorPrivilegeNotHeld:
                    return Unreadable(variable, NvramReadStatus.AccessDenied, 0);
                case 0:
                    // A zero-length variable exists but holds nothing.
                    return new NvramVariableSnapshot(variable, NvramReadStatus.Readable, attributes,
                        string.Empty, NvramVariableSnapshot.Hash([]));
                default:
                    return Unreadable(variable, NvramReadStatus.Error, 0);
            }
        }
    }

    /// <summary>
    /// Writes the whole variable with the given attribute mask. A refused write returns the Win32
    /// error (5 access denied, 19 write protected) and leaves the caller to read back.
    /// </summary>
    public NvramWriteResult Write(NvramVariableId variable, byte[] bytes, uint attributes)
    {
        ArgumentNullException.ThrowIfNull(variable);
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length is 0 or > MaximumVariableBytes)
            throw new ArgumentOutOfRangeException(nameof(bytes), "A whole variable of bounded size is required.");
        if (!EnableSystemEnvironmentPrivilege())
            return new NvramWriteResult(false, ErrorPrivilegeNotHeld);
        return SetFirmwareEnvironmentVariableExW(variable.Name, Guid(variable), bytes, (uint)bytes.Length, attributes)
            ? new NvramWriteResult(true, 0)
            : new NvramWriteResult(false, Marshal.GetLastPInvokeError());
    }

    private static string Guid(NvramVariableId variable) => variable.VendorGuid.ToString("B");

    private static NvramVariableSnapshot Unreadable(NvramVariableId variable, NvramReadStatus status, uint attributes)
        => new(variable, status, attributes, string.Empty, string.Empty);

    /// <summary>
    /// Turns on SeSystemEnvironmentPrivilege for the process token. False when the token does not
    /// hold it (not elevated); AdjustTokenPrivileges then reports ERROR_NOT_ALL_ASSIGNED.
    /// </summary>
    private static bool EnableSystemEnvironmentPrivilege()
    {
        if (!OpenProcessToken(GetCurrentProcess(), 0x0020 | 0x0008, out var token))
            return false;
        try
        {
            if (!LookupPrivilegeValueW(null, "SeSystemEnvironmentPrivilege", out var luid))
                return false;
            var privileges = new TokenPrivileges { PrivilegeCount = 1, Luid = luid, Attributes = 0x00000002 };
            if (!AdjustTokenPrivileges(token, false, ref privileges, 0, nint.Zero, nint.Zero))
                return false;
            // ERROR_NOT_ALL_ASSIGNED (1300) means the call succeeded but the token lacks the right.
            return Marshal.GetLastPInvokeError() == 0;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    // TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES; the LUID is 4-byte aligned, hence Pack = 4.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern uint GetFirmwareEnvironmentVariableExW(string name, string guid, [Out] byte[] buffer, uint size, out uint attributes);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetFirmwareEnvironmentVariableExW(string name, string guid, byte[] value, uint size, uint attributes);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LookupPrivilegeValueW(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AdjustTokenPrivileges(nint token, [MarshalAs(UnmanagedType.Bool)] bool disableAll, ref TokenPrivileges newState, uint bufferLength, nint previousState, nint returnLength);
}
