namespace Molds.Core.Tools;

/// <summary>
/// What the verified bytes turned out to be once decompression validation ran.
/// Decided by Core from the payload's leading magic bytes, not from the catalog
/// download URL's extension (which never carries a payload type in this system -
/// the official MediaFire link is .../file?dkey=&lt;token&gt; with no extension at all).
/// </summary>
public enum UsefulProgramPackageKind
{
    /// <summary>Not a recognized archive magic; launch the verified bytes as the executable directly
    /// (the original HWiNFO v8.18 behavior, preserved unchanged for Executable-kind programs).</summary>
    Executable,

    /// <summary>PK\x03\x04 magic; validate as a real archive, extract, then launch its inner,
    /// expected-named executable instead.</summary>
    Zip
}
