using System.IO.Enumeration;
using System.Security;
using Molds.Core.Domain;

namespace Molds.Core.Bios.Nvram;

/// <summary>Lets one startup detection pass share one expensive ScewinAG script enumeration.</summary>
public sealed class ScewinDetectionBatch(IScewinProcessTransport transport)
{
    private readonly object _gate = new();
    private string? _session;
    private Task<ScewinExport>? _read;

    public Task<ScewinExport> ReadAsync(TweakExecutionContext context, CancellationToken token)
    {
        // Without a startup session id each call runs its own export with the caller's token.
        if (!context.Properties.TryGetValue("molds.startup-detection-session", out var session))
            return transport.ExportScriptAsync(token);
        lock (_gate)
        {
            // A new session id replaces the cached export, so later scans never reuse an earlier
            // session's result.
            if (_session != session || _read is null)
            {
                _session = session;
                // The first requester may cancel; keep the shared, already-started export running.
                _read = transport.ExportScriptAsync(CancellationToken.None);
            }
            // Each caller's token only stops that caller's wait, not the shared export.
            return _read.WaitAsync(token);
        }
    }
}
