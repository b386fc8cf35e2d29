/*
 * Rates a BIOS change along six separate risk axes, and BiosChangeRisk carries one of these as its
 * Dimensions.
 */
namespace Molds.Core.Bios;

public sealed record BiosRiskDimensions
{
    /// <summary>
    /// Each axis defaults to Unknown, so an axis nobody rated stays distinct from one that was
    /// assessed.
    /// </summary>
    public BiosDimensionRating Stability { get; init; } = BiosDimensionRating.Unknown;
    public BiosDimensionRating Data { get; init; } = BiosDimensionRating.Unknown;
    public BiosDimensionRating BootControl { get; init; } = BiosDimensionRating.Unknown;
    public BiosDimensionRating Security { get; init; } = BiosDimensionRating.Unknown;
    public BiosDimensionRating WearThermal { get; init; } = BiosDimensionRating.Unknown;
    public BiosDimensionRating RecoveryDifficulty { get; init; } = BiosDimensionRating.Unknown;
}
