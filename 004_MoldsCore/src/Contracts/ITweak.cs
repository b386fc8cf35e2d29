/*
 * The lifecycle contract for one tweak. DetectAsync runs against the execution context, and the
 * TweakDetection it returns is passed to CaptureBackupAsync, ApplyAsync and VerifyAsync.
 * RollbackAsync instead takes a BackupArtifact, the type CaptureBackupAsync produces, so a
 * rollback depends on a backup captured earlier.
 */
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface ITweak
{
    TweakMetadata Metadata { get; }

    ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken);

    ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken);

    ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken);

    ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken);

    /// <summary>
    /// Rollback receives no detection, only the context and the backup it restores from.
    /// </summary>
    ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken);
}
