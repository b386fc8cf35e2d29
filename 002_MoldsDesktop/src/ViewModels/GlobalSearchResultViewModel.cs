using Molds.Contracts.Presentation;

namespace Molds.Desktop.ViewModels;

public sealed record GlobalSearchResultViewModel(
    string Title,
    string Context,
    UiCategory Category,
    string FilterText,
    bool IsArea
)
{
    /// <summary>
    /// Returns only the title, so any text conversion of a result, such as a plain list or
    /// selection display, shows the title without its context.
    /// </summary>
    public override string ToString() => Title;
}
