namespace Molds.Platform.Windows.Diagnostics;

using System.Collections.Immutable;

/// <summary>
/// Processor entry (group and number) of an RSS indirection table.
/// </summary>
public readonly record struct RssProcessorNumber(ushort ProcessorGroup, byte ProcessorNumber);

/// <summary>Processor entry of the RSS processor array together with its preference index.</summary>
public readonly record struct RssProcessorPreference(ushort ProcessorGroup, byte ProcessorNumber, ushort PreferenceIndex);

/// <summary>
/// Scalar audit row plus the variable-length indirection table and RSS processor arrays.
/// </summary>
public sealed record RssLayoutAuditRow(
    RssScalarAuditRow Scalars,
    ushort IndirectionTableEntryCount,
    uint RssProcessorArraySize,
    ImmutableArray<RssProcessorNumber> IndirectionTable,
    ImmutableArray<RssProcessorPreference> RssProcessorArray);

/// <summary>
/// Declared-vs-observed shape of a single audited inline array-like field.
/// </summary>
public sealed record RssLayoutFieldShape(
    string Name,
    string Kind,
    int? Length,
    uint? DeclaredCount);

/// <summary>
/// Minimal request header tuple observed while building the layout: a digest of
/// the instance id rather than the full value.
/// </summary>
public sealed record RssScalarHeaderObservation(
    string InstanceIdDigest,
    uint? Source,
    bool? Enabled);

/// <summary>
/// Partially observed layout: the scalar audit row plus whichever size declarations
/// and payload arrays could be read.
/// </summary>
public sealed record RssLayoutPartialData(
    RssScalarAuditRow Scalars,
    ushort? IndirectionTableEntryCount,
    uint? RssProcessorArraySize,
    ImmutableArray<RssProcessorNumber>? IndirectionTable,
    ImmutableArray<RssProcessorPreference>? RssProcessorArray)
{
    /// <summary>Whether the declared indirection table count matches the observed entries; null when either is missing.</summary>
    public bool? IndirectionSizeMatches =>
        IndirectionTableEntryCount is { } count && IndirectionTable is { IsDefault: false } entries ? entries.Length == count : null;

    /// <summary>Whether the declared processor array size matches the observed entries; null when either is missing.</summary>
    public bool? ProcessorArraySizeMatches =>
        RssProcessorArraySize is { } count && RssProcessorArray is { IsDefault: false } entries ? entries.Length == (int)count : null;
}
