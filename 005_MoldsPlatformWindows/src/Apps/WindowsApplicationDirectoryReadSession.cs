using System.Security.Principal;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Native read-only directory access for retained quarantine reads: an ordinary directory is held
/// through an observation lease whose borrowed view owns it, so disposing the view releases the
/// handle.
/// </summary>
internal static class WindowsApplicationDirectoryReadSession
{
    internal static IApplicationDirectoryReadLease OpenExistingReadOnly(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var lease = WindowsApplicationQuarantineObjectLease.OpenNative(
            path,
            Registry.RegistryAccountContextReader.ReadExecutionSidSha256(),
            ApplicationQuarantineObjectRole.ObservationDirectory,
            token);
        try
        {
            return lease.BorrowDirectoryReadOnly(ownsLease: true);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// An ordinary directory reports itself as a directory, is not pending delete, carries the
    /// directory attribute (0x10) and none of the reparse (0x400), offline (0x1000), recall-on-open
    /// (0x40000) or recall-on-data-access (0x400000) bits.
    /// </summary>
    internal static bool OrdinaryDirectory(WindowsTrustFileInformationRead information) =>
        information?.Standard is { Directory: not 0, DeletePending: 0 } &&
        information.Basic is { } basic &&
        (basic.Attributes & 0x10u) != 0 &&
        (basic.Attributes & 0x00441400u) == 0;

    /// <summary>
    /// Object reads run only under the process token: a thread that impersonates another account
    /// could open objects with rights the acquired execution context does not have.
    /// </summary>
    internal static void RequireOrdinaryToken(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var impersonated = WindowsIdentity.GetCurrent(ifImpersonating: true);
        if (impersonated is not null)
            throw new InvalidDataException("The calling thread impersonates another account; only the process token is accepted.");
        token.ThrowIfCancellationRequested();
    }
}
