/*
 * Enums that appear in the BIOS catalog's JSON. Each tagged member is tied to a fixed kebab-case
 * string that a string-enum converter reads and writes, so the catalog text uses names such as
 * official-vendor rather than member names or numbers.
 */
using System.Text.Json.Serialization;

namespace Molds.Core.Bios;

public enum BiosSourceKind
{
    /// <summary>
    /// Renaming a tagged member leaves its JSON string unchanged, while changing the attribute
    /// string stops existing catalogs that use the old string from reading.
    /// </summary>
    [JsonStringEnumMemberName("official-vendor")]
    OfficialVendor = 0,
    [JsonStringEnumMemberName("standard")]
    Standard = 1,
    [JsonStringEnumMemberName("microsoft")]
    Microsoft = 2,
    [JsonStringEnumMemberName("oem-manual")]
    OemManual = 3,
    [JsonStringEnumMemberName("community-hint")]
    CommunityHint = 4,
    [JsonStringEnumMemberName("competitor-inventory")]
    CompetitorInventory = 5,
}

/// <summary>
/// This enum has no name attributes, so a string converter without a naming policy writes its plain
/// member names, Warning and Error.
/// </summary>
public enum BiosCatalogIssueSeverity
{
    Warning = 0,
    Error = 1,
}

public enum BiosCoverageStatus
{
    [JsonStringEnumMemberName("entry")]
    Entry = 0,
    [JsonStringEnumMemberName("informational-only")]
    InformationalOnly = 1,
    [JsonStringEnumMemberName("no-implementable-option")]
    NoImplementableOption = 2,
    [JsonStringEnumMemberName("not-researched")]
    NotResearched = 3,
}

public enum BiosImpactExpectation
{
    [JsonStringEnumMemberName("not-demonstrated")]
    NotDemonstrated = 0,
    [JsonStringEnumMemberName("increase")]
    Increase = 1,
    [JsonStringEnumMemberName("decrease")]
    Decrease = 2,
    [JsonStringEnumMemberName("mixed")]
    Mixed = 3,
    [JsonStringEnumMemberName("none-expected")]
    NoneExpected = 4,
    [JsonStringEnumMemberName("unknown")]
    Unknown = 5,
}

public enum BiosPlatformScope
{
    [JsonStringEnumMemberName("both")]
    Both = 0,
    [JsonStringEnumMemberName("desktop")]
    Desktop = 1,
    [JsonStringEnumMemberName("laptop")]
    Laptop = 2,
}
