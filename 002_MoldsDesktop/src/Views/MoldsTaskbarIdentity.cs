using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Molds.Desktop.Views;

/// <summary>
/// The MOLDS icon on the window's title bar and taskbar button, drawn from the application icon at
/// the exact sizes the window's DPI asks for, and a one-time refresh of the shell's cached icon of
/// the executable.
/// </summary>
internal static class MoldsTaskbarIdentity
{
    private const string IconUri = "pack://application:,,,/Molds.Desktop;component/Assets/Brand/molds-app.ico";
    private const int WmSetIcon = 0x0080;
    private const int IconSmall = 0;
    private const int IconBig = 1;
    private const int SmCxIcon = 11;
    private const int SmCxSmIcon = 49;
    private const uint DefaultDpi = 96;
    private const int IconResourceVersion = 0x00030000;
    private const int ShcneUpdateItem = 0x00002000;
    private const uint ShcnfPathW = 0x0005;
    private const uint ShcnfFlushNoWait = 0x3000;

    /// <summary>The icons set on one window; disposing destroys them.</summary>
    internal sealed class WindowIcons : IDisposable
    {
        private nint _big;
        private nint _small;

        internal WindowIcons(nint big, nint small)
        {
            _big = big;
            _small = small;
        }

        public void Dispose()
        {
            DestroyIconHandle(ref _big);
            DestroyIconHandle(ref _small);
        }

        private static void DestroyIconHandle(ref nint handle)
        {
            var icon = Interlocked.Exchange(ref handle, 0);
            if (icon != 0)
                DestroyIcon(icon);
        }
    }

    /// <summary>
    /// Sets big and small icons sized for the window's current DPI and returns them; null when
    /// the window has no handle yet. The caller keeps the result alive while the window uses it.
    /// </summary>
    public static WindowIcons? Apply(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == 0)
            return null;

        var dpi = GetDpiForWindow(hwnd);
        if (dpi == 0)
            dpi = DefaultDpi;
        var icon = ReadApplicationIcon();
        var big = CreateIcon(icon, GetSystemMetricsForDpi(SmCxIcon, dpi));
        nint small;
        try
        {
            small = CreateIcon(icon, GetSystemMetricsForDpi(SmCxSmIcon, dpi));
        }
        catch
        {
            DestroyIcon(big);
            throw;
        }

        SendMessage(hwnd, WmSetIcon, IconBig, big);
        SendMessage(hwnd, WmSetIcon, IconSmall, small);
        return new WindowIcons(big, small);
    }

    /// <summary>{LocalApplicationData}/MOLDS/Cache/shell-icon-refresh.marker.</summary>
    public static string DefaultMarkerPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MOLDS", "Cache", "shell-icon-refresh.marker");

    /// <summary>
    /// Tells the shell to re-read the executable's icon once per build of the executable: the
    /// marker keeps the path and write time last refreshed. Never throws; a failed read or write
    /// only means the refresh runs again next time.
    /// </summary>
    public static void RefreshShellIconOnce(string executable, string markerPath)
    {
        try
        {
            var stamp = Path.GetFullPath(executable) + "|" + File.GetLastWriteTimeUtc(executable).ToString("O");
            if (File.Exists(markerPath) && File.ReadAllText(markerPath) == stamp)
                return;

            SHChangeNotify(ShcneUpdateItem, ShcnfPathW | ShcnfFlushNoWait, executable, null);
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
            File.WriteAllText(markerPath, stamp);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    private static byte[] ReadApplicationIcon()
    {
        var resource = System.Windows.Application.GetResourceStream(new Uri(IconUri, UriKind.Absolute))
            ?? throw new IOException("The application icon resource is missing.");
        using var stream = resource.Stream;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Creates an icon of the given size from the .ico image whose width is the smallest at least
    /// that size (the largest when none is), letting Windows scale it when no image matches.
    /// </summary>
    private static nint CreateIcon(byte[] icon, int size)
    {
        const int headerBytes = 6;
        const int entryBytes = 16;
        if (icon.Length < headerBytes || BitConverter.ToUInt16(icon, 0) != 0 || BitConverter.ToUInt16(icon, 2) != 1)
            throw new InvalidDataException("The application icon is not an .ico file.");
        var count = BitConverter.ToUInt16(icon, 4);
        if (count == 0 || icon.Length < headerBytes + count * entryBytes)
            throw new InvalidDataException("The application icon has no readable images.");

        int chosen = -1, chosenWidth = 0;
        for (var index = 0; index < count; index++)
        {
            var entry = headerBytes + index * entryBytes;
            // A stored width of 0 means 256 pixels.
            var width = icon[entry] == 0 ? 256 : icon[entry];
            var better = chosen < 0
                || (width >= size && (chosenWidth < size || width < chosenWidth))
                || (width < size && chosenWidth < size && width > chosenWidth);
            if (better)
            {
                chosen = entry;
                chosenWidth = width;
            }
        }

        var length = BitConverter.ToInt32(icon, chosen + 8);
        var offset = BitConverter.ToInt32(icon, chosen + 12);
        if (length <= 0 || offset < headerBytes || offset > icon.Length - length)
            throw new InvalidDataException("The application icon has an image outside the file.");

        var handle = CreateIconFromResourceEx(ref icon[offset], length, true, IconResourceVersion, size, size, 0);
        return handle != 0
            ? handle
            : throw new InvalidDataException("Windows could not create the application icon.");
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetricsForDpi(int index, uint dpi);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessage(nint hwnd, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint CreateIconFromResourceEx(
        ref byte bits, int length, [MarshalAs(UnmanagedType.Bool)] bool icon, int version, int width, int height, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, string item1, string? item2);
}
