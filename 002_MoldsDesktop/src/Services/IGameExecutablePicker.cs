/*
 * Abstracts choosing a game executable, returning its path or null.
 */
namespace Molds.Desktop.Services;

public interface IGameExecutablePicker
{
    string? PickExecutable();
}
