/*
 * Wraps one navigation contract for the sidebar, exposing its fields plus a translated title, a
 * group heading, and selection and badge state whose setters notify bindings through SetProperty.
 */
using Molds.Contracts.Presentation;
using Molds.Desktop.Services;

namespace Molds.Desktop.ViewModels;

public sealed class NavigationItemViewModel : ObservableObject
{
    private bool _isSelected;
    private string? _statusBadge;

    public NavigationItemViewModel(NavigationItemContract contract)
    {
        // The null check runs before Validate, so Validate is never called on a null contract; if
        // Validate throws, construction fails and no view model exists.
        Contract = contract ?? throw new ArgumentNullException(nameof(contract));
        contract.Validate();
    }

    public NavigationItemContract Contract { get; }
    public string Id => Contract.Id;
    public UiCategory Category => Contract.Category;
    /// <summary>
    /// The Overview category always shows the translated word "Overview", whatever title its
    /// contract carries.
    /// </summary>
    public string Title => MoldsLocalization.Instance.Translate(
        Category == UiCategory.Overview ? "Overview" : Contract.Title);
    /// <summary>
    /// Only these six categories start a sidebar group; every other category yields an empty label,
    /// which ShowsGroupLabel turns into no heading.
    /// </summary>
    public string GroupLabel => Category switch
    {
        UiCategory.Overview => "PLAY",
        UiCategory.Visibility => "SYSTEM",
        UiCategory.DisplayGraphics => "GRAPHICS",
        UiCategory.HardwareSafety => "DEEP CONTROL",
        UiCategory.Workspaces => "WORKSPACE",
        UiCategory.MoldsPlus => "MOLDS",
        _ => string.Empty
    };

    public bool ShowsGroupLabel => GroupLabel.Length > 0;
    public string IconGlyph => Contract.IconGlyph;
    public string Description => Contract.Description;
    public bool IsImplemented => Contract.IsImplemented;
    public bool ShowInSidebar => Contract.ShowInSidebar;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string? StatusBadge
    {
        get => _statusBadge;
        set
        {
            // Blank or whitespace values are stored as null, so setting "  " after null counts as
            // no change. HasStatusBadge is re-announced only when SetProperty reports that the
            // stored value changed.
            if (SetProperty(
                ref _statusBadge,
                string.IsNullOrWhiteSpace(value) ? null : value))
            {
                OnPropertyChanged(nameof(HasStatusBadge));
            }
        }
    }

    /// <summary>
    /// Reads the normalised field, so a whitespace-only badge never counts as present.
    /// </summary>
    public bool HasStatusBadge => _statusBadge is not null;

    public override string ToString() => Title;
}
