using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Storage;

/// <summary>
/// File-backed backup store. Each backup is written once to
/// "&lt;root&gt;/&lt;transaction id as 32 hex digits&gt;/&lt;tweak id&gt;.json" and its reference carries the
/// uppercase SHA-256 of the written bytes; loading recomputes the hash and refuses any file that
/// differs, so a changed or foreign backup is never restored.
/// </summary>
public sealed class FileBackupStore : IBackupStore
{
    private static readonly Regex TweakId = new("^[A-Za-z0-9][A-Za-z0-9._-]{1,63}$", RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowDuplicateProperties = false,
        WriteIndented = true,
    };

    private readonly string _rootPath;

    public FileBackupStore(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        _rootPath = Path.GetFullPath(rootPath);
    }

    public async ValueTask<BackupReference> SaveAsync(
        Guid transactionId,
        BackupArtifact artifact,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        var relativePath = RelativePath(transactionId, artifact.TweakId);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(artifact, JsonOptions);
        var destinationPath = Path.Combine(_rootPath, relativePath);
        var directory = Path.GetDirectoryName(destinationPath)!;
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $".{artifact.TweakId}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(temporaryPath, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.Asynchronous | FileOptions.WriteThrough,
            }))
            {
                await stream.WriteAsync(bytes, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                stream.Flush(flushToDisk: true);
            }

            // A backup is written once: an existing file for the same tweak in the same
            // transaction is never replaced.
            File.Move(temporaryPath, destinationPath, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }

        return new BackupReference(transactionId, artifact.TweakId, relativePath, Convert.ToHexString(SHA256.HashData(bytes)));
    }

    public async ValueTask<BackupArtifact> LoadAndVerifyAsync(
        BackupReference reference,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // The stored path must be exactly the one this store writes, so a reference can never
        // point outside the store or at another tweak's backup.
        if (reference.RelativePath != RelativePath(reference.TransactionId, reference.TweakId) ||
            reference.Sha256 is not { Length: 64 })
        {
            throw new InvalidDataException("The backup reference is malformed.");
        }

        var bytes = await File.ReadAllBytesAsync(Path.Combine(_rootPath, reference.RelativePath), cancellationToken);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), reference.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The backup does not match its recorded hash.");
        }

        BackupArtifact? artifact;
        try
        {
            artifact = JsonSerializer.Deserialize<BackupArtifact>(bytes, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The backup is malformed.", exception);
        }

        if (artifact is null || artifact.TweakId != reference.TweakId || artifact.Metadata is null)
        {
            throw new InvalidDataException("The backup belongs to another tweak or is incomplete.");
        }

        return artifact;
    }

    private static string RelativePath(Guid transactionId, string tweakId)
    {
        if (transactionId == Guid.Empty)
        {
            throw new ArgumentException("A non-empty transaction id is required.", nameof(transactionId));
        }
        if (tweakId is null || !TweakId.IsMatch(tweakId))
        {
            throw new ArgumentException("The tweak id is not a valid backup name.", nameof(tweakId));
        }
        return Path.Combine(transactionId.ToString("N"), tweakId + ".json");
    }
}
