using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Molds.Core.Bios.Nvram;

/// <summary>
/// One read of a whole NVRAM variable: its identity, how the read ended, the attribute mask and
/// the full content as Base64 together with its SHA-256. The snapshot is serialized into backups
/// and archives, so the content travels as Base64 and <see cref="Bytes"/> is rebuilt from it.
/// </summary>
public sealed record NvramVariableSnapshot(
    NvramVariableId Variable,
    NvramReadStatus Status,
    uint Attributes,
    string Base64,
    string Sha256)
{
    /// <summary>
    /// A fresh copy of the stored bytes on every call, so a caller may edit it without changing
    /// the snapshot.
    /// </summary>
    [JsonIgnore]
    public byte[] Bytes => Convert.FromBase64String(Base64 ?? string.Empty);

    /// <summary>
    /// Complete only when the read succeeded and the content still hashes to the recorded digest; a
    /// truncated, edited or unreadable snapshot is never complete.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete
    {
        get
        {
            if (Status != NvramReadStatus.Readable || Base64 is null || Sha256 is null) return false;
            try
            {
                return Hash(Bytes) == Sha256;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    /// <summary>Uppercase hexadecimal SHA-256 of the bytes (64 characters).</summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Same variable, read status, attributes and content. Two complete reads that agree here are
    /// the same stored value.
    /// </summary>
    public bool SameValue(NvramVariableSnapshot? other) =>
        other is not null && Variable == other.Variable && Status == other.Status
        && Attributes == other.Attributes && Base64 == other.Base64 && Sha256 == other.Sha256
        && IsComplete == other.IsComplete;
}
