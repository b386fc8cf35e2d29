/*
 * Writes a support receipt to a JSON file as an envelope that holds the receipt content and a
 * SHA-256 hex digest of that content. SaveAsync first checks the path and the receipt's identity.
 * It then serializes the receipt with web defaults and re-serializes the parsed element compactly
 * to get the bytes it hashes. The indented envelope is written to a uniquely named temporary file
 * beside the target, which is then moved into place without overwriting. The finally block deletes
 * the temporary file whenever it still exists after a failed write, a cancellation or a refused
 * move.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;

namespace Molds.Infrastructure.Presentation;

public sealed class FileSupportReceiptExporter : ISupportReceiptExporter
{
    private static readonly JsonSerializerOptions ContentOptions = new(JsonSerializerDefaults.Web);

    public async ValueTask SaveAsync(string destinationPath, SupportReceiptContract receipt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        cancellationToken.ThrowIfCancellationRequested();
        // The destination must be absolute and end in .json, compared case-insensitively:
        // "C:\out\r.JSON" passes, while "r.json" or "C:\out\r.txt" throws.
        if (!Path.IsPathFullyQualified(destinationPath) ||
            !string.Equals(Path.GetExtension(destinationPath), ".json", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("A fully qualified JSON receipt destination is required.", nameof(destinationPath));
        }

        if (receipt.SchemaVersion != 1 || receipt.ReceiptId == Guid.Empty || receipt.SourceTransactionId == Guid.Empty)
        {
            throw new InvalidDataException("The support receipt identity or schema is unsupported.");
        }

        var destination = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(destination)!;
        // Keeping the temporary file in the destination's own directory makes the final Move a
        // rename within one directory.
        var temporary = Path.Combine(directory, ".molds-receipt-" + Guid.NewGuid().ToString("N") + ".tmp");
        var canonical = JsonSerializer.SerializeToUtf8Bytes(receipt, ContentOptions);
        using var contentDocument = JsonDocument.Parse(canonical);
        // These compact bytes come from the same element that is stored as Content, so a reader
        // can re-serialize Content compactly and compare the hash.
        var compactContent = JsonSerializer.SerializeToUtf8Bytes(contentDocument.RootElement, ContentOptions);
        var wrapper = new
        {
            SchemaVersion = 1,
            ChecksumAlgorithm = "SHA-256",
            ChecksumScope = "Compact UTF-8 content JSON with System.Text.Json default escaping and stored property order; self-checksum only, not a signature or trusted source identity.",
            ContentSha256 = Convert.ToHexString(SHA256.HashData(compactContent)),
            Content = contentDocument.RootElement
        };
        var envelope = JsonSerializer.SerializeToUtf8Bytes(wrapper, new JsonSerializerOptions { WriteIndented = true });
        try
        {
            // CreateNew throws rather than truncating if the random name already exists.
            await using (var stream = new FileStream(
                temporary,
                new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    Options = FileOptions.WriteThrough | FileOptions.Asynchronous
                }))
            {
                await stream.WriteAsync(envelope, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Flushing to disk before the move means the renamed file already has its bytes
                // persisted.
                stream.Flush(flushToDisk: true);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // With overwrite false, an existing file at the destination makes Move throw, and the
            // finally block then removes the temporary copy.
            File.Move(temporary, destination, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
