using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Reads which adapters drive the desktop right now through EnumDisplayDevices: only display
/// adapters attached to the desktop count.
/// </summary>
internal static class WindowsDisplayRoutingReader
{
    private const int AttachedToDesktop = 0x00000001;

    /// <summary>
    /// True when an NVIDIA adapter drives at least one attached display, false when displays are
    /// attached and none is NVIDIA (for example a hybrid laptop routed through the integrated
    /// GPU), and null when nothing could be read.
    /// </summary>
    public static bool? NvidiaDrivesDisplay()
    {
        try
        {
            var attached = 0;
            var nvidia = false;
            for (var index = 0u; index < 64; index++)
            {
                var device = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() };
                if (!EnumDisplayDevicesW(null, index, ref device, 0))
                {
                    break;
                }

                if ((device.StateFlags & AttachedToDesktop) == 0)
                {
                    continue;
                }

                attached++;
                nvidia |= device.DeviceID.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase);
            }

            return attached == 0 ? null : nvidia;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or ExternalException)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplayDevicesW(string? device, uint deviceIndex, ref DisplayDevice displayDevice, uint flags);
}
