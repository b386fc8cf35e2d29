using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Runs a management (WMI/CIM) call under the process token: an impersonation token on the calling
/// thread is set aside for the call and restored afterwards, so the query is made with the
/// process's own rights whatever the thread is impersonating.
/// </summary>
internal static class ManagementThreadTokenGuard
{
    internal static T Run<T>(Func<T> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return WindowsIdentity.RunImpersonated(SafeAccessTokenHandle.InvalidHandle, action);
    }

    internal static void Run(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        WindowsIdentity.RunImpersonated(SafeAccessTokenHandle.InvalidHandle, action);
    }
}
