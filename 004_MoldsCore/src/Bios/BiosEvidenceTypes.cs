/*
 * Independent flags for the kinds of evidence behind a claim; each starts false, and several may
 * be true together.
 */
namespace Molds.Core.Bios;

public sealed record BiosEvidenceTypes
{
    public bool FromCompetitorInventory { get; init; }
    public bool OfficialDocumentation { get; init; }
    public bool ExperimentalObservation { get; init; }
    public bool Inference { get; init; }
}
