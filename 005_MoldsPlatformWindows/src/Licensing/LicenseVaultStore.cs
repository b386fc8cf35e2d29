using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Molds.Platform.Windows.Licensing;

/// <summary>
/// One licence activation stored on this PC: the full key and order, the hardware digest the
/// certificate is bound to, the signed certificate, when it was activated, the tier it was issued
/// for and the high-water clock fence.
/// </summary>
public sealed record LicenseVaultRecord(
    int SchemaVersion,
    string FullLicenseKey,
    string? FullOrderId,
    string BoundHwidHash,
    string CertificateJson,
    DateTimeOffset ActivatedAtUtc,
    string? Tier,
    DateTimeOffset? LastSeenUtc);

/// <summary>The outcome of reading the vault; a record is present only when the state is <see cref="LicenseVaultState.Ok"/>.</summary>
public sealed record LicenseVaultLoad(LicenseVaultState State, LicenseVaultRecord? Record);

/// <summary>
/// The licence vault file. The record is sealed with AES-GCM under a key derived from this PC's
/// hardware digest, so a vault copied from another PC, or altered, does not open and loads as
/// <see cref="LicenseVaultState.Unreadable"/>. The vault only stores what the licence service
/// activated; whether a record grants anything is decided by verifying its certificate.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LicenseVaultStore
{
    private const int Version = 1;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int MaximumFileBytes = 256 * 1024;
    private static readonly byte[] Magic = "MLDV"u8.ToArray();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Func<string> _hwidDigest;

    /// <summary>A null path selects the per-user location beside the account profile.</summary>
    public LicenseVaultStore(string? filePath = null, Func<string>? hwidDigest = null)
    {
        FilePath = filePath ?? DefaultPath;
        _hwidDigest = hwidDigest ?? (() => MoldsHardwareId.ComputeCurrent().Digest);
    }

    /// <summary>{LocalApplicationData}/MOLDS/Account/license.vault.</summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MOLDS", "Account", "license.vault");

    public string FilePath { get; }

    /// <summary>Never throws: a missing file is Missing, anything that does not open or parse is Unreadable.</summary>
    public LicenseVaultLoad Load()
    {
        byte[] sealedBytes;
        try
        {
            if (!File.Exists(FilePath))
            {
                return new(LicenseVaultState.Missing, null);
            }

            sealedBytes = File.ReadAllBytes(FilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(LicenseVaultState.Unreadable, null);
        }

        try
        {
            var record = JsonSerializer.Deserialize<LicenseVaultRecord>(Open(sealedBytes), JsonOptions);
            return record is { FullLicenseKey.Length: > 0, BoundHwidHash.Length: > 0, CertificateJson.Length: > 0 }
                ? new(LicenseVaultState.Ok, record)
                : new(LicenseVaultState.Unreadable, null);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or InvalidDataException or NotSupportedException)
        {
            return new(LicenseVaultState.Unreadable, null);
        }
    }

    /// <summary>Seals and replaces the vault in one move; false when it could not be written.</summary>
    public bool TrySave(LicenseVaultRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var temporary = FilePath + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllBytes(temporary, Seal(JsonSerializer.SerializeToUtf8Bytes(record, JsonOptions)));
            File.Move(temporary, FilePath, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            try
            {
                File.Delete(temporary);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
            }

            return false;
        }
    }

    /// <summary>Removes the vault; true when no vault file remains.</summary>
    public bool TryDelete()
    {
        try
        {
            File.Delete(FilePath);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private byte[] Seal(byte[] plaintext)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagBytes];
        using (var aes = new AesGcm(Key(), TagBytes))
        {
            aes.Encrypt(nonce, plaintext, ciphertext, tag, Header());
        }

        return [.. Header(), .. nonce, .. tag, .. ciphertext];
    }

    private byte[] Open(byte[] sealedBytes)
    {
        var header = Header();
        if (sealedBytes.Length > MaximumFileBytes || sealedBytes.Length < header.Length + NonceBytes + TagBytes ||
            !sealedBytes.AsSpan(0, header.Length).SequenceEqual(header))
        {
            throw new InvalidDataException("The licence vault is not a sealed MOLDS vault.");
        }

        var nonce = sealedBytes.AsSpan(header.Length, NonceBytes);
        var tag = sealedBytes.AsSpan(header.Length + NonceBytes, TagBytes);
        var ciphertext = sealedBytes.AsSpan(header.Length + NonceBytes + TagBytes);
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(Key(), TagBytes);
        aes.Decrypt(nonce, ciphertext, tag, plaintext, header);
        return plaintext;
    }

    private static byte[] Header() => [.. Magic, (byte)Version];

    /// <summary>256-bit key bound to this PC's hardware digest.</summary>
    private byte[] Key()
    {
        var digest = _hwidDigest();
        if (string.IsNullOrWhiteSpace(digest))
        {
            throw new CryptographicException("The hardware digest is unavailable.");
        }

        return HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            Encoding.UTF8.GetBytes(digest.Trim().ToUpperInvariant()),
            32,
            info: "molds-license-vault-v1"u8.ToArray());
    }
}
