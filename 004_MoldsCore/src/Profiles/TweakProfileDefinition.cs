namespace Molds.Core.Profiles;

/// <summary>
/// A named set of catalog tweaks applied together as one transaction. Tweak ids are matched
/// against the catalog without regard to case.
/// </summary>
public sealed record TweakProfileDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required bool RequiresAdvancedConsent { get; init; }
    public required IReadOnlyList<string> TweakIds { get; init; }
}
