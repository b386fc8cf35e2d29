/*
 * Loads the NVIDIA API library that matches the process architecture from System32. The loader is
 * injectable, so the library choice can be exercised without native loading.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Gpu;

[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsNvidiaSystemLibrary
{
    internal delegate bool NativeLoad(
        string libraryName,
        Assembly assembly,
        DllImportSearchPath? searchPath,
        out IntPtr handle);

    internal static bool TryLoad(out IntPtr handle) =>
        TryLoad(RuntimeInformation.ProcessArchitecture, NativeLibrary.TryLoad, out handle);

    internal static bool TryLoad(
        Architecture architecture,
        NativeLoad load,
        out IntPtr handle)
    {
        ArgumentNullException.ThrowIfNull(load);
        handle = IntPtr.Zero;
        // Only X86 and X64 map to a library name; any other architecture returns false without
        // calling the loader.
        var libraryName = architecture switch
        {
            Architecture.X86 => "nvapi.dll",
            Architecture.X64 => "nvapi64.dll",
            _ => null,
        };
        if (libraryName is null)
        {
            return false;
        }
        if (!load(
                libraryName,
                typeof(WindowsNvidiaSystemLibrary).Assembly,
                DllImportSearchPath.System32,
                out var loaded))
        {
            return false;
        }
        // A loader that reports success but yields a zero handle is still treated as a failure, so
        // handle is non-zero exactly when true is returned.
        if (loaded == IntPtr.Zero)
        {
            return false;
        }
        handle = loaded;
        return true;
    }
}
