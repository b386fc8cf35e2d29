/*
 * Persists backup artifacts per transaction: SaveAsync returns a reference, and LoadAndVerifyAsync
 * takes that reference back to return the artifact.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface IBackupStore
{
    ValueTask<BackupReference> SaveAsync(Guid transactionId, BackupArtifact artifact, CancellationToken cancellationToken);

    ValueTask<BackupArtifact> LoadAndVerifyAsync(BackupReference reference, CancellationToken cancellationToken);
}
