using System.ComponentModel;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Molds.Application.Networking;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Networking;

/// <summary>
/// Windows side of the local DNS client cache repair: fingerprints the local machine context the
/// flush applies to and flushes the DNS client resolver cache with the system's own
/// <c>ipconfig /flushdns</c>, reporting only whether the process started and its exit code.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsDnsClientCacheRepairPort : IDnsClientCacheRepairPort
{
    private readonly WindowsCommandRunner _commands = new();

    /// <summary>The flush is a supported system command, so nothing is pending on Windows.</summary>
    public string? QualificationPendingReason => null;

    public ValueTask<DnsCacheRepairScopeObservation> ObserveLocalContextAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var started = DateTimeOffset.UtcNow;
        // The fingerprint covers only what names the local cache the flush clears: this machine,
        // its Windows build and the system tool that performs the flush.
        var material = string.Join('\n',
            "molds-dns-client-cache-context-v1",
            Environment.MachineName.ToUpperInvariant(),
            Environment.OSVersion.Version.ToString(),
            Environment.Is64BitOperatingSystem ? "x64-os" : "x86-os",
            IpconfigPath().ToUpperInvariant(),
            File.Exists(IpconfigPath()) ? "tool-present" : "tool-absent");
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        var finished = DateTimeOffset.UtcNow;
        return ValueTask.FromResult(new DnsCacheRepairScopeObservation(fingerprint, started, finished));
    }

    public async ValueTask<DnsCacheRepairCommandObservation> FlushLocalCacheAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        WindowsCommandResult result;
        try
        {
            result = await _commands.RunAsync(IpconfigPath(), ["/flushdns"], token).ConfigureAwait(false);
        }
        catch (Win32Exception)
        {
            // The tool could not be started, so no flush was entered.
            return new DnsCacheRepairCommandObservation(false, null);
        }
        return new DnsCacheRepairCommandObservation(true, result.ExitCode);
    }

    private static string IpconfigPath() => Path.Combine(Environment.SystemDirectory, "ipconfig.exe");
}
