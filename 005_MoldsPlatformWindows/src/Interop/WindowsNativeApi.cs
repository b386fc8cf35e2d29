namespace Molds.Platform.Windows.Interop;

/// <summary>SERVICE_STATUS current-state values that runtime readers compare against.</summary>
internal static class WindowsNativeApi
{
    /// <summary>SERVICE_STOPPED, the lowest current-state value.</summary>
    internal const int ServiceStopped = 1;

    /// <summary>SERVICE_RUNNING.</summary>
    internal const int ServiceRunning = 4;
}
