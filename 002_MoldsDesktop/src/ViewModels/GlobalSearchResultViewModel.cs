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
    /// <summary>A page result: opening it navigates to the page without filtering it.</summary>
    public static GlobalSearchResultViewModel Area(UiCategory category, string title, string description) =>
        new(title, description, category, string.Empty, IsArea: true);

    /// <summary>A setting result: opening it navigates to its page and filters that page by the setting's title.</summary>
    public static GlobalSearchResultViewModel Tweak(string displayTitle, string filterText, UiCategory page, string areaTitle) =>
        new(displayTitle, areaTitle, page, filterText, IsArea: false);

    /// <summary>
    /// Returns only the title, so any text conversion of a result, such as a plain list or
    /// selection display, shows the title without its context.
    /// </summary>
    public override string ToString() => Title;
}
