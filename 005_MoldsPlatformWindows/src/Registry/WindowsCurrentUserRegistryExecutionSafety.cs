using System.ComponentModel;
using System.Security.Principal;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Registry;

/// <summary>
/// HKEY_CURRENT_USER belongs to the account the process runs as. A current-user preference is
/// changed only when that account, unimpersonated, is the one signed in to this Windows session;
/// otherwise (another administrator account, SYSTEM, an impersonating thread) the write would land
/// in another profile than the user sees.
/// </summary>
internal static class WindowsCurrentUserRegistryExecutionSafety
{
    /// <summary>Null when current-user settings may be changed; otherwise the reason they may not.</summary>
    internal static string? GetUnsupportedReason(TweakExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        try
        {
            using var execution = WindowsIdentity.GetCurrent();
            if (execution.ImpersonationLevel != TokenImpersonationLevel.None)
            {
                return "MOLDS is running on an impersonating thread, so current-user settings would not reach the signed-in profile.";
            }

            if (execution.IsSystem)
            {
                return "MOLDS is running as SYSTEM, so current-user settings would not reach the signed-in profile.";
            }

            var (_, interactiveSid) = WindowsInteractiveUserRegistry.ResolveCurrentSessionUserIdentity();
            return string.Equals(execution.User?.Value, interactiveSid, StringComparison.Ordinal)
                ? null
                : "MOLDS is running as another account than the signed-in user, so current-user settings would go to the wrong profile. Start MOLDS from the signed-in account.";
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidDataException or IdentityNotMappedException or System.Security.SecurityException or UnauthorizedAccessException)
        {
            return "The signed-in account of this Windows session could not be confirmed, so current-user settings are not changed.";
        }
    }

    /// <summary>The restore refusal shown when the execution account is not the signed-in user.</summary>
    internal static string BuildRestoreBlockedMessage(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return "Restore was not run: " + reason + " The saved original is kept and can be restored from the signed-in account.";
    }
}
