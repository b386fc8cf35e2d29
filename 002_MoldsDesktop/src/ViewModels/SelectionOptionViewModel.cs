/*
 * Immutable record for one selectable choice, equal when all four values match.
 */
namespace Molds.Desktop.ViewModels;

public sealed record SelectionOptionViewModel(
    string Value,
    string Label,
    string Description = "",
    string IconGlyph = "\uE8D4")
{
    /// <summary>
    /// Returns Label instead of the generated listing of all members.
    /// </summary>
    public override string ToString() => Label;
}
