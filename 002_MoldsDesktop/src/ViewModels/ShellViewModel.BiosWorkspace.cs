using System.ComponentModel;
using Molds.Desktop.Bios;
using Molds.Desktop.ViewModels.Bios;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// The BIOS page's settings catalogue and change plans: the workspace the composition root hands
/// in, the shell's system profile shared with its machine context, and its load when the page opens.
/// </summary>
public sealed partial class ShellViewModel
{
    private BiosWorkspaceViewModel? _biosWorkspace;
    private ShellProfileSource? _biosProfiles;

    /// <summary>Null until <see cref="ConfigureBiosWorkspace"/> runs.</summary>
    public BiosWorkspaceViewModel? BiosWorkspace
    {
        get => _biosWorkspace;
        private set => SetProperty(ref _biosWorkspace, value);
    }

    /// <summary>
    /// Hands in the workspace and the profile source its machine context waits on; every system
    /// profile the shell reads from then on is shared with it.
    /// </summary>
    public void ConfigureBiosWorkspace(BiosWorkspaceViewModel workspace, ShellProfileSource profiles)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(profiles);
        _biosProfiles = profiles;
        BiosWorkspace = workspace;
        if (_currentSystemProfile is { } profile)
        {
            profiles.Provide(profile);
        }

        PropertyChanged += OnBiosWorkspaceScopeChanged;
        if (IsBiosPage)
        {
            _ = workspace.EnsureLoadedAsync();
        }
    }

    private void OnBiosWorkspaceScopeChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The overview is rebuilt each time a new system profile becomes current.
        if (e.PropertyName == nameof(SystemOverview) && _currentSystemProfile is { } profile)
        {
            _biosProfiles?.Provide(profile);
        }

        if (e.PropertyName == nameof(SelectedNavigation) && IsBiosPage && BiosWorkspace is { } workspace)
        {
            _ = workspace.EnsureLoadedAsync();
        }
    }
}
