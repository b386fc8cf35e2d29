using System.Security.Cryptography;
using System.Text.Json;
using Molds.Contracts.Presentation;
using Molds.Infrastructure.Presentation;

namespace Molds.Tests.Infrastructure;

public sealed class FileSupportReceiptExporterTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("molds-receipt-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task Saves_a_self_checksummed_receipt_and_never_overwrites_it()
    {
        var now = DateTimeOffset.UtcNow;
        var receipt = new SupportReceiptContract(
            1, Guid.NewGuid(), Guid.NewGuid(), now, now, now, now, "Committed", false, 0, 0, true, "Saved history only",
            [new SupportReceiptChangeContract(0, "general.example", "Example", "Applicable", "Succeeded", "Succeeded", "Skipped", true, "Applied", "Eligible", null, "None")],
            [new SupportReceiptStepContract(0, "general.example", "Apply", "Succeeded", now)]);
        var path = Path.Combine(_directory, "receipt.json");
        var exporter = new FileSupportReceiptExporter();

        await exporter.SaveAsync(path, receipt, CancellationToken.None);

        // The file is an envelope: a Content object plus ContentSha256 over it.
        using var envelope = JsonDocument.Parse(await File.ReadAllBytesAsync(path));
        var content = envelope.RootElement.GetProperty("ContentSha256").GetString();
        // Re-serializing Content without indentation gives the bytes the checksum covers;
        // whitespace in the saved file is not part of it.
        var compact = JsonSerializer.SerializeToUtf8Bytes(envelope.RootElement.GetProperty("Content"), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(compact)), content);
        // Content uses camelCase names (receiptId), while the envelope's own property is
        // ContentSha256.
        Assert.Equal(receipt.ReceiptId, envelope.RootElement.GetProperty("Content").GetProperty("receiptId").GetGuid());

        // A second save to the same path throws, and the first receipt stays the only file.
        await Assert.ThrowsAsync<IOException>(() => exporter.SaveAsync(path, receipt, CancellationToken.None).AsTask());
        Assert.Single(Directory.GetFiles(_directory));
    }
}
