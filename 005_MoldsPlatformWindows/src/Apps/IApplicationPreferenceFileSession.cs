using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// One held preference file. Reads take the pinned handle's metadata and its exact bytes; the
/// three writers change only the default data stream and may be refused by read-only sessions.
/// </summary>
internal interface IApplicationPreferenceFileSession : IDisposable
{
    WindowsTrustFileInformationRead ReadInformation(CancellationToken token);

    /// <summary>Reads the first <paramref name="length"/> bytes of the default data stream.</summary>
    byte[] ReadExactBytes(int length);

    /// <summary>Writes the content from offset 0 without changing the length.</summary>
    void WriteContent(ReadOnlySpan<byte> content);

    void SetLength(int length);

    void FlushToDisk();
}

/// <summary>A held preference file that can also enumerate its named streams.</summary>
internal interface IApplicationPreferenceFileStreamsSession
{
    WindowsTrustFileStreamsRead ReadStreams(CancellationToken token);
}

/// <summary>A held preference file that can also read its owner, group and DACL.</summary>
internal interface IApplicationPreferenceFileSecuritySession
{
    WindowsTrustFileSecurityRead ReadSecurity(CancellationToken token);
}

/// <summary>
/// One held directory, read only: its metadata, its owner/group/DACL subset and the presence of a
/// direct child leaf.
/// </summary>
internal interface IApplicationDirectoryReadLease : IDisposable
{
    WindowsTrustFileInformationRead ReadInformation(CancellationToken token);

    WindowsTrustFileSecurityRead ReadSecurity(CancellationToken token);

    WindowsTrustDestinationRead ObserveLeaf(string parent, string leaf, CancellationToken token);
}
