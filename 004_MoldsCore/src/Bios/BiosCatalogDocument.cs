/*
 * Immutable records describe a BIOS settings catalog: a document with a schema version, a
 * revision, a review stamp and lists of sources, setting entries, coverage items and myth reviews,
 * plus the smaller parts that describe platforms, value options, considered changes and impacts.
 * Every property is init-only, so values are fixed once the object initializer has run.
 */
namespace Molds.Core.Bios;

/// <summary>
/// Strongly typed BIOS settings catalog. Prefer vendor or industry authorities over myths.
/// </summary>
public sealed record BiosCatalogDocument
{
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Because these three properties are required, an object initializer that leaves out any of
    /// them does not compile.
    /// </summary>
    public required int SchemaVersion { get; init; }
    public required string CatalogRevision { get; init; }
    public required string ReviewedUtc { get; init; }
    /// <summary>
    /// The four lists default to empty arrays, so an omitted list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<BiosSource> Sources { get; init; } = Array.Empty<BiosSource>();
    public IReadOnlyList<BiosSettingEntry> Entries { get; init; } = Array.Empty<BiosSettingEntry>();
    public IReadOnlyList<BiosCoverageItem> Coverage { get; init; } = Array.Empty<BiosCoverageItem>();
    public IReadOnlyList<BiosMythReview> Myths { get; init; } = Array.Empty<BiosMythReview>();
}

public sealed record BiosSource
{
    public required string Id { get; init; }
    public required string Url { get; init; }
    public required string Title { get; init; }
    public required string Organization { get; init; }
    public string Section { get; init; } = "";
    /// <summary>
    /// If no version or publication value is given, it reads "unknown", while Section defaults to
    /// an empty string.
    /// </summary>
    public string Version { get; init; } = "unknown";
    public string Published { get; init; } = "unknown";
    public required string Accessed { get; init; }
    public required BiosSourceKind Kind { get; init; }
    public required string Supports { get; init; }
}

public sealed record BiosPlatform
{
    public required BiosPlatformVendor Vendor { get; init; }
    /// <summary>
    /// When no scope is given, it defaults to Both.
    /// </summary>
    public BiosPlatformScope Scope { get; init; } = BiosPlatformScope.Both;
    public string Generations { get; init; } = "unknown";
    public string Notes { get; init; } = "";
}

public sealed record BiosValueOption
{
    public required string Value { get; init; }
    /// <summary>
    /// Unit may be null, unlike Note, which falls back to an empty string.
    /// </summary>
    public string? Unit { get; init; }
    public string Note { get; init; } = "";
}

public sealed record BiosConsideredChange
{
    public required string From { get; init; }
    public required string To { get; init; }
    public string Conditions { get; init; } = "";
}

public sealed record BiosImpact
{
    /// <summary>
    /// Defaults to NotDemonstrated, so an impact never claims an effect unless one is set.
    /// </summary>
    public BiosImpactExpectation Expectation { get; init; } = BiosImpactExpectation.NotDemonstrated;
    public string Note { get; init; } = "";
    /// <summary>
    /// With no source ids set, this is an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> SourceIds { get; init; } = Array.Empty<string>();
}
