/*
 * Holds caps on entries, directories, depth, files and content bytes; Default sets each cap to the
 * largest value Validate accepts, and Preview passes the entry, directory and depth caps to
 * ApplicationDirectoryPreviewLimits.
 */
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Apps;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineTreeLimits
{
    public required int MaxEntries { get; init; }
    public required int MaxDirectories { get; init; }
    public required int MaxDepth { get; init; }
    public required int MaxFiles { get; init; }
    public required long MaxContentBytes { get; init; }

    internal static ApplicationQuarantineTreeLimits Default => new()
    {
        MaxEntries = 4096,
        MaxDirectories = 128,
        MaxDepth = 8,
        MaxFiles = 64,
        MaxContentBytes = 64L * 1024 * 1024,
    };

    internal void Validate()
    {
        // Zero is allowed only for MaxDepth and MaxContentBytes; 64 MiB is 67,108,864 bytes, so a
        // cap of 67,108,865 throws.
        if (MaxEntries is < 1 or > 4096 || MaxDirectories is < 1 or > 128
            || MaxDepth is < 0 or > 8 || MaxFiles is < 1 or > 64
            || MaxContentBytes is < 0 or > 64L * 1024 * 1024)
        {
            throw new InvalidDataException("Quarantine tree limits are unsupported.");
        }
    }

    internal ApplicationDirectoryPreviewLimits Preview() => new(MaxEntries, MaxDirectories, MaxDepth);
}
