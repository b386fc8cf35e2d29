/*
 * Exposes the active power scheme through IActivePowerSchemeController: the current GUID comes
 * from WindowsPowerPlanReader, and activation calls PowerSetActiveScheme in powrprof.dll, turning
 * any nonzero return code into a Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Molds.Core.Power;

namespace Molds.Platform.Windows.Power;

[SupportedOSPlatform("windows10.0.19041")]
public sealed partial class WindowsActivePowerSchemeController : IActivePowerSchemeController
{
    public Guid GetActiveSchemeGuid()
    {
        return WindowsPowerPlanReader.ReadActiveSchemeGuid();
    }

    public void Activate(Guid schemeGuid)
    {
        if (schemeGuid == Guid.Empty)
        {
            throw new ArgumentException("The power-scheme identifier cannot be empty.", nameof(schemeGuid));
        }
        // IntPtr.Zero is passed for the user root power key, and the return value is the Win32
        // error code itself, which is why SetLastError is off.
        var win32Error = PowerSetActiveScheme(IntPtr.Zero, schemeGuid);
        if (win32Error != 0)
        {
            throw new Win32Exception(unchecked((int)win32Error), "The installed power scheme could not be activated.");
        }
    }

    [LibraryImport("powrprof.dll", SetLastError = false)]
    private static partial uint PowerSetActiveScheme(IntPtr userRootPowerKey, in Guid schemeGuid);
}
