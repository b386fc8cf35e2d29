/*
 * Holds benefit, regression and limitation notes plus source ids for a BIOS change; unset members
 * default to empty, not null.
 */
namespace Molds.Core.Bios;

public sealed record BiosEvidence
{
    public string Benefit { get; init; } = "";
    public string Regression { get; init; } = "";
    public string Limitations { get; init; } = "";
    public IReadOnlyList<string> SourceIds { get; init; } = Array.Empty<string>();
}
