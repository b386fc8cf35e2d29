/*
 * Wraps one GeneralSectionContract for a section list, validating it on construction and exposing
 * its fields read-only. IsSelected and CardCount are the only mutable values; outside code sets
 * them and SetProperty announces each change.
 */
using Molds.Contracts.Presentation;

namespace Molds.Desktop.ViewModels;

public sealed class GeneralSectionViewModel : ObservableObject
{
    private bool _isSelected;
    private int _cardCount;

    public GeneralSectionViewModel(GeneralSectionContract contract)
    {
        // A null contract throws; Validate runs once here, and the read-only properties below then
        // pass its values through unchanged.
        Contract = contract ?? throw new ArgumentNullException(nameof(contract));
        contract.Validate();
    }

    public GeneralSectionContract Contract { get; }

    public GeneralSection Section => Contract.Section;
    public string Title => Contract.Title;
    public string ShortTitle => Contract.ShortTitle;
    public string Description => Contract.Description;
    public string IconGlyph => Contract.IconGlyph;
    public int SortOrder => Contract.SortOrder;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public int CardCount
    {
        get => _cardCount;
        set => SetProperty(ref _cardCount, value);
    }

    public override string ToString() => Title;
}
