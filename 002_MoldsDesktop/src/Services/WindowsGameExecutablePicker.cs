namespace Molds.Desktop.Services;

/// <summary>
/// Picks a game's executable for the Game Mode page with the standard Windows open-file dialog.
/// </summary>
public sealed class WindowsGameExecutablePicker : IGameExecutablePicker
{
    public string? PickExecutable()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose the game's executable",
            DefaultExt = ".exe",
            Filter = "Game executable (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
