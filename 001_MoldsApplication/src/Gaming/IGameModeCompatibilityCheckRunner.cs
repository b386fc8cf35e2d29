using Molds.Core.Gaming;

namespace Molds.Application.Gaming;

/// <summary>
/// Runs game mode compatibility checks.
/// </summary>
public interface IGameModeCompatibilityCheckRunner
{
    /// <summary>
    /// Progress is optional; pass null when no updates are wanted.
    /// </summary>
    Task<GameModeCompatibilityCheckReport> RunAsync(
        GameModeCompatibilityCheckRequest request,
        IProgress<string>? progress,
        CancellationToken cancellationToken);
}
