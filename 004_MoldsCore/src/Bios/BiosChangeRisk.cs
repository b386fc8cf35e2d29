namespace Molds.Core.Bios;

/// <summary>
/// Describes the risk introduced by changing BIOS from one target state to another.
/// </summary>
public sealed record BiosChangeRisk
{
    /// <summary>
    /// All five members are required, so every change record must name both states, a level,
    /// dimensions and a rationale.
    /// </summary>
    public required string From { get; init; }
    public required string To { get; init; }
    public required BiosRiskLevel Level { get; init; }
    public required BiosRiskDimensions Dimensions { get; init; }
    public required string Rationale { get; init; }
}
