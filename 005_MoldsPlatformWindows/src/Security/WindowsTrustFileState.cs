namespace Molds.Platform.Windows.Security;

/// <summary>
/// Windows file identity for the borrowed non-share-readable validation handle.
/// </summary>
internal readonly record struct WindowsTrustFileIdentity(
    ulong VolumeSerialNumber,
    ulong FileIdLow,
    ulong FileIdHigh);

/// <summary>
/// Windows file state captured from the same validation handle and stream used by WinVerifyTrust.
/// </summary>
internal sealed record WindowsTrustFileState(
    WindowsTrustFileIdentity Identity,
    long Length,
    long LastWriteFileTimeUtc)
{
    /// <summary>
    /// Optional fields stay null when not captured, so comparisons must treat null as unknown
    /// rather than as a match.
    /// </summary>
    public long? ChangeTimeFileTimeUtc { get; init; }

    /// <summary>
    /// Attribute flags read from the same handle; null means they were not captured.
    /// </summary>
    public uint? Attributes { get; init; }

    /// <summary>
    /// Allocation size can differ from Length, so it is kept as a separate value.
    /// </summary>
    public long? AllocationSize { get; init; }

    public uint? HardLinkCount { get; init; }
}
