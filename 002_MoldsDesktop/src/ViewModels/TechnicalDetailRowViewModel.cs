namespace Molds.Desktop.ViewModels;

/// <summary>
/// One row of a card's technical details: the exact target the setting writes, the value MOLDS
/// writes there and what it reads as on Windows without the change.
/// </summary>
public sealed record TechnicalDetailRowViewModel(
    string Resource,
    string MoldsValue,
    string WindowsDefault,
    string? ServiceName)
{
    /// <summary>One readable line, so a plain list shows the whole row.</summary>
    public override string ToString() => $"{Resource}: {MoldsValue} (Windows default: {WindowsDefault})";
}
