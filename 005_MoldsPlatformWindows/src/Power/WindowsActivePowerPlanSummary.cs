/*
 * Returns the active power plan's name for display, run through the branding sanitizer. A blank
 * name falls back to the scheme GUID in hyphenated D format. The four listed exception types yield
 * null, while any other exception propagates.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Power;

[SupportedOSPlatform("windows10.0.19041")]
public static class WindowsActivePowerPlanSummary
{
    public static string? ReadActivePlanName()
    {
        try
        {
            var active = WindowsPowerPlanReader.ReadActiveSchemeForAudit();
            return string.IsNullOrWhiteSpace(active.FriendlyName)
                ? $"{active.SchemeGuid:D}"
                : Molds.Core.Branding.MoldsBrandDisplay.SanitizePowerPlanName(active.FriendlyName);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or InvalidOperationException or Win32Exception or IOException)
        {
            return null;
        }
    }
}
