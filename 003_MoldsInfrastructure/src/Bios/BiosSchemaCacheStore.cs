using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Molds.Core.Bios.Nvram;

namespace Molds.Infrastructure.Bios;

/// <summary>
/// Caches discovered firmware schema references as one JSON file per firmware identity, named by
/// a hash of the normalised identity. A missing file loads as null (nothing cached); a damaged one
/// throws, which discovery treats as an unusable cache.
/// </summary>
public sealed class BiosSchemaCacheStore : IBiosSchemaCacheStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const int MaximumFileBytes = 16 * 1024 * 1024;

    /// <summary>A null folder selects {LocalApplicationData}/MOLDS/Bios/SchemaCache.</summary>
    public BiosSchemaCacheStore(string? directory = null)
    {
        Directory = Path.GetFullPath(directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MOLDS", "Bios", "SchemaCache"));
    }

    public string Directory { get; }

    public async Task<BiosSchemaCacheEntry> LoadAsync(BiosFirmwareIdentity identity, CancellationToken cancellationToken)
    {
        var path = PathFor(identity);
        if (!File.Exists(path))
            return null!;
        if (new FileInfo(path).Length > MaximumFileBytes)
            throw new InvalidDataException("The cached schema exceeds its bounded size.");
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return await JsonSerializer.DeserializeAsync<BiosSchemaCacheEntry>(stream, Json, cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("The cached schema is empty.");
    }

    public async Task SaveAsync(BiosSchemaCacheEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var path = PathFor(entry.Identity);
        System.IO.Directory.CreateDirectory(Directory);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, entry, Json, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private string PathFor(BiosFirmwareIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var normal = BiosFirmwareFingerprint.Normalize(identity);
        var key = string.Join('\n', normal.BoardManufacturer, normal.BoardProduct, normal.BiosVendor, normal.BiosVersion, normal.BiosReleaseDate);
        return Path.Combine(Directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".json");
    }
}
