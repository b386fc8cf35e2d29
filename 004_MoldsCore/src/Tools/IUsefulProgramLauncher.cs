using System.Threading;
using System.Threading.Tasks;

namespace Molds.Core.Tools;

/// <summary>
/// Orchestrates one resolve/download/verify/extract/launch operation per program.
/// Implementations must enforce a per-id mutex so only one operation for a given
/// id runs at a time (a by-design concurrency contract with no native analog:
/// wmv's Downloaded &amp;&amp; !Installing guard was UI-only).
/// </summary>
public interface IUsefulProgramLauncher
{
    /// <summary>Exact, complete local-copy oracle: a verified SHA-256 proof plus non-empty
    /// executable/ZIP ledgers and, for ZIP, one regular entrypoint rooted in its ledger.
    /// Incomplete or stale extracted bytes are refetched and never launched.</summary>
    bool HasLocalCopy(string id);

    /// <summary>
    /// Only one LaunchAsync per id runs at a time; cancellation reports Cancelled rather than
    /// throwing, judging by the outcome vocabulary.
    /// </summary>
    Task<UsefulProgramLaunchResult> LaunchAsync(
        string id,
        IProgress<UsefulProgramProgress>? progress,
        CancellationToken cancellationToken);
}
