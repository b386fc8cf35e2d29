using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Infrastructure.Storage;

/// <summary>
/// Keeps the resource-mutation checkpoint as one JSON file in the transactions directory, replaced
/// through a flushed temp file and a rename. A missing file loads as null (no history anchored).
/// </summary>
public sealed class AtomicJsonResourceMutationCheckpointStore : IResourceMutationCheckpointStore
{
    /// <summary>
    /// A single fixed name, so each transactions directory holds exactly one checkpoint.
    /// </summary>
    private const string CheckpointFileName = "resource-mutation-checkpoint.json";

    /// <summary>
    /// A property repeated in the file is rejected with a JsonException instead of the last value
    /// winning.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowDuplicateProperties = false,
        WriteIndented = true,
    };

    private readonly string _directory;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AtomicJsonResourceMutationCheckpointStore(string transactionsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionsDirectory);
        // Resolved once, so a later change of the working directory does not move the checkpoint.
        _directory = Path.GetFullPath(transactionsDirectory);
        _path = Path.Combine(_directory, CheckpointFileName);
    }

    public async ValueTask<ResourceMutationCheckpoint> LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return (await ReadAsync(cancellationToken).ConfigureAwait(false))!;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces the checkpoint only while the stored one still equals the expected value (null when
    /// none is stored yet).
    /// </summary>
    public async ValueTask CompareExchangeAsync(
        ResourceMutationCheckpoint expected,
        ResourceMutationCheckpoint replacement,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // The stored checkpoint is read again under the gate, so a caller working from an
            // older load gets an exception and writes nothing.
            if (current != expected)
            {
                throw new InvalidOperationException("The resource checkpoint changed since it was loaded.");
            }

            // The directory may not exist yet when the first checkpoint is written.
            Directory.CreateDirectory(_directory);
            // Serialized before the temp file is created, so a serialization failure leaves no
            // temp file behind.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(replacement, JsonOptions);
            // The leading dot and the GUID keep the temp file apart from the checkpoint and from
            // other writers.
            var temporary = Path.Combine(_directory, $".{CheckpointFileName}.{Guid.NewGuid():N}.tmp");
            try
            {
                await using (var stream = new FileStream(
                    temporary,
                    new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.Write,
                        Share = FileShare.None,
                        Options = FileOptions.Asynchronous | FileOptions.WriteThrough,
                    }))
                {
                    await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // The async flush empties only the stream buffer; this one also asks the OS to
                    // write its cache to disk before the rename makes the file the checkpoint.
                    stream.Flush(flushToDisk: true);
                }

                // Replaces the old checkpoint in one step, so a reader sees either the old or the
                // new content.
                File.Move(temporary, _path, overwrite: true);
            }
            finally
            {
                // Reached with the temp file still present only when the write or the move failed.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async ValueTask<ResourceMutationCheckpoint?> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            // No file means no checkpoint has been stored yet.
            return null;
        }

        // A file holding only the JSON literal null is refused instead of reading as a missing
        // checkpoint.
        return JsonSerializer.Deserialize<ResourceMutationCheckpoint>(
            await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false),
            JsonOptions) ?? throw new InvalidDataException("The resource checkpoint file is empty.");
    }
}
