using Microsoft.Win32.SafeHandles;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Native operations a quarantine object lease runs on its held handle. Every path and metadata
/// read is repeated by the lease around each use.
/// </summary>
internal interface IApplicationQuarantineObjectApi
{
    uint DriveType(string root);

    FileAttributes Attributes(string path);

    string ExecutionSidSha256();

    /// <summary>Throws unless the calling thread runs under the ordinary process token.</summary>
    void RequireOrdinaryToken(CancellationToken token);

    SafeFileHandle OpenExisting(string path, uint access, uint sharing, uint flags, out int error);

    string FinalPath(SafeFileHandle file, CancellationToken token);

    WindowsTrustFileInformationRead Information(SafeFileHandle file, bool directory, CancellationToken token);

    byte[] ReadExactBytes(SafeFileHandle file, int length);

    WindowsTrustFileStreamsRead Streams(SafeFileHandle file, CancellationToken token);

    WindowsTrustFileSecurityRead Security(SafeFileHandle file, bool directory, CancellationToken token);

    WindowsTrustDestinationRead Leaf(SafeFileHandle file, string parent, string leaf, CancellationToken token);
}
