namespace Molds.Platform.Windows.Interop;

/// <summary>
/// One text field of QUERY_SERVICE_CONFIG exactly as the query returned it: a null pointer has no
/// bytes; otherwise the UTF-16 bytes run through the terminator (the double terminator for the
/// multi-string dependency list).
/// </summary>
internal sealed class ServiceConfigurationText
{
    private readonly byte[] _bytes;

    internal ServiceConfigurationText(bool isNull, bool isMultiString, ReadOnlySpan<byte> bytes)
    {
        if (isNull && !bytes.IsEmpty)
        {
            throw new ArgumentException("A null service text has no bytes.", nameof(bytes));
        }

        IsNull = isNull;
        IsMultiString = isMultiString;
        _bytes = bytes.ToArray();
    }

    public bool IsNull { get; }

    public bool IsMultiString { get; }

    /// <summary>A copy, so a caller cannot change the acquired bytes.</summary>
    public byte[] CopyQueryBytes() => (byte[])_bytes.Clone();
}
