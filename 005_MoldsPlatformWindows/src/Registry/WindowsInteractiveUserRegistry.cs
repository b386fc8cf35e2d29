using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Molds.Platform.Windows.Registry;

/// <summary>
/// The account signed in to the Windows session this process runs in, through the Terminal
/// Services session information (no special privilege is needed).
/// </summary>
internal static class WindowsInteractiveUserRegistry
{
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    /// <summary>The current session id and the SID of its signed-in user; a session without a user throws.</summary>
    internal static (int SessionId, string Sid) ResolveCurrentSessionUserIdentity()
    {
        using var process = Process.GetCurrentProcess();
        var sessionId = process.SessionId;
        var user = QuerySessionString(sessionId, WtsUserName);
        var domain = QuerySessionString(sessionId, WtsDomainName);
        if (string.IsNullOrWhiteSpace(user))
        {
            throw new InvalidDataException("No user is signed in to the current Windows session.");
        }

        var account = string.IsNullOrWhiteSpace(domain) ? new NTAccount(user) : new NTAccount(domain, user);
        var sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
        return (sessionId, sid.Value);
    }

    /// <summary>The HKEY_USERS path of a key in the signed-in user's hive.</summary>
    internal static string ResolveCurrentSessionUserPath(string keyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyPath);
        var (_, sid) = ResolveCurrentSessionUserIdentity();
        return @"HKEY_USERS\" + sid + @"\" + keyPath.TrimStart('\\');
    }

    private static string QuerySessionString(int sessionId, int informationClass)
    {
        if (!WTSQuerySessionInformationW(0, sessionId, informationClass, out var buffer, out _))
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError(), "The Windows session user could not be read.");
        }

        try
        {
            return Marshal.PtrToStringUni(buffer) ?? string.Empty;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSQuerySessionInformationW(nint server, int sessionId, int informationClass, out nint buffer, out uint bytes);

    [DllImport("wtsapi32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void WTSFreeMemory(nint memory);
}
