using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Kernel32 calls and access masks the NVIDIA profile transaction uses to create, identify and
/// delete its receipt-bound files by handle, without following reparse points.
/// </summary>
internal static class WindowsNvidiaProfileNative
{
    /// <summary>FILE_READ_ATTRIBUTES: enough to read a handle's identity.</summary>
    internal const uint SmartReadAttributes = 0x00000080u;

    /// <summary>GENERIC_WRITE, added only for an in-place replacement.</summary>
    internal const uint SmartGenericWrite = 0x40000000u;

    /// <summary>DELETE, added only for a delete-by-handle.</summary>
    internal const uint SmartDeleteAccess = 0x00010000u;

    /// <summary>
    /// CreateDirectoryW fails when the path already exists, so success proves this call created
    /// the directory.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CreateDirectoryNative(string path, IntPtr securityAttributes);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle SmartCreateFileW(
        string fileName,
        uint desiredAccess,
        FileShare shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);
}

public sealed partial class WindowsNvidiaProfileService
{
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SmartGetFileInformationByHandle(
        SafeFileHandle file,
        out NvidiaSmartByHandleFileInformation information);

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SmartSetFileInformationByHandle(
        SafeFileHandle file,
        int informationClass,
        ref NvidiaSmartFileDispositionInformation information,
        uint bufferSize);
}
