/*
 * Passes one SystemProfile to callers that may ask before it exists: GetAsync waits on a shared
 * task that Provide completes.
 */
using System.Threading;
using Molds.Core.Domain;

namespace Molds.Desktop.Bios;

/// <summary>
/// Shares the snapshot captured by the main shell.
/// </summary>
public sealed class ShellProfileSource
{
    private TaskCompletionSource<SystemProfile> _profile = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool HasProfile => _profile.Task.IsCompletedSuccessfully;

    public void Provide(SystemProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (!_profile.TrySetResult(profile))
        {
            // A completed source rejects further results, so a new one replaces it; tasks already
            // returned keep the earlier profile.
            _profile = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _profile.SetResult(profile);
        }
    }

    public Task<SystemProfile> GetAsync(CancellationToken cancellationToken) => _profile.Task.WaitAsync(cancellationToken);
}
