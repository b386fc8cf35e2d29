/*
 * Declares outcome enums for two Windows probes: graphics adapter enumeration and system power.
 */
using System.Security.Cryptography;
using System.Management;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Detection
{
    internal enum WindowsGraphicsAdapterProbeOutcome
    {
        Enumerated,
        Missing,
        DetectionError
    }

    internal enum WindowsSystemPowerProbeOutcome
    {
        Succeeded,
        DetectionError
    }
}
