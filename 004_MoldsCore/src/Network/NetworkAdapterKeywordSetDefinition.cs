/*
 * Records for a named group of adapter keywords, each entry giving a keyword, a target kind and an
 * optional value.
 */
namespace Molds.Core.Network;

public sealed record NetworkAdapterKeywordEntry(
    string Keyword,
    NetworkAdapterKeywordTarget Target,
    string? Value = null)
{
    /// <summary>
    /// Defaults to empty; record equality compares this list by reference, not by contents.
    /// </summary>
    public IReadOnlyList<string> RequiredEnumValues { get; init; } = Array.Empty<string>();
}

public sealed record NetworkAdapterKeywordSetDefinition(
    string Id,
    string Name,
    string Description,
    IReadOnlyList<NetworkAdapterKeywordEntry> Entries,
    string WarningTitle,
    string Warning,
    char Level,
    IReadOnlyList<string> Evidence);
