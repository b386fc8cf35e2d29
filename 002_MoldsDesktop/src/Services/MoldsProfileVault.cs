using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Core.Domain;

namespace Molds.Desktop.Services;

/// <summary>
/// The profile MOLDS carries between machines.
/// </summary>
public sealed record MoldsProfileDocument(
    string Format,
    int SchemaVersion,
    DateTimeOffset ExportedAtUtc,
    string MoldsVersion,
    MoldsProfileMachine Machine,
    IReadOnlyList<MoldsProfileTweak> Tweaks);

/// <summary>
/// What the exporting machine was, recorded as a note on the profile.
/// </summary>
public sealed record MoldsProfileMachine(
    string Model,
    string Processor,
    IReadOnlyList<string> Graphics,
    string Windows);

/// <summary>
/// One tweak the profile lists: its id, and the title and page it showed under when exported.
/// </summary>
public sealed record MoldsProfileTweak(
    string Id,
    string Title,
    string Category);

/// <summary>
/// Reads and writes the .moldsprofile interchange format.
///
/// Everything arriving from a file is untrusted: it may be hand edited, truncated,
/// enormous, or damaged. It is checked here for format, version, size and the
/// shape of its tweak list before it is handed on, and a list with a damaged
/// entry is rejected whole.
/// </summary>
public static class MoldsProfileVault
{
    public const string Format = "molds-profile";
    public const int SchemaVersion = 1;

    /// <summary>
    /// File extension with the dot. <see cref="DialogFilter" /> is derived from it.
    /// </summary>
    public const string Extension = ".moldsprofile";

    /// <summary>
    /// The filter reads "MOLDS profile (*.moldsprofile)|*.moldsprofile".
    /// </summary>
    public const string DialogFilter = "MOLDS profile (*" + Extension + ")|*" + Extension;

    /// <summary>Bounds what reading a file costs.</summary>
    public const long MaximumFileBytes = 2L * 1024 * 1024;

    public const int MaximumTweaks = 2_000;

    private static readonly JsonSerializerOptions WriteOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
    };

    public static string Serialize(MoldsProfileDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Format and SchemaVersion are overwritten on write, so a file always carries this build's
        // values whatever the document held.
        return JsonSerializer.Serialize(
            document with { Format = Format, SchemaVersion = SchemaVersion },
            WriteOptions);
    }

    public static MoldsProfileDocument Create(
        string moldsVersion, MoldsProfileMachine machine, IEnumerable<MoldsProfileTweak> tweaks, DateTimeOffset exportedAtUtc)
    {
        // A tweak named twice is kept once: the first occurrence wins per id and
        // the list is sorted by id, so the file stays deterministic.
        return new(
            Format,
            SchemaVersion,
            exportedAtUtc,
            moldsVersion,
            machine,
            [.. tweaks
                .Where(tweak => !string.IsNullOrWhiteSpace(tweak.Id))
                .GroupBy(tweak => tweak.Id.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First() with { Id = group.Key })
                .OrderBy(tweak => tweak.Id, StringComparer.OrdinalIgnoreCase)]);
    }

    /// <summary>
    /// Parses document text. Null with a reason rather than an exception, because
    /// a damaged file on disk should read as ordinary control flow at the call site.
    /// </summary>
    public static MoldsProfileDocument? TryRead(string json, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "The file is empty.";
            return null;
        }

        MoldsProfileDocument? document;
        try
        {
            // Legacy tweak ids are translated to the current ones before parsing.
            document = JsonSerializer.Deserialize<MoldsProfileDocument>(Molds.Core.Domain.LegacyTweakIds.NormalizeJson(json), ReadOptions);
        }
        catch (JsonException)
        {
            error = "The file is not a MOLDS profile (it is not valid JSON).";
            return null;
        }

        // A JSON literal null parses to a null document and is reported as not a profile.
        if (document is null || !string.Equals(document.Format, Format, StringComparison.Ordinal))
        {
            error = "The file is not a MOLDS profile.";
            return null;
        }

        // Any other version, older or newer, is refused rather than read in part.
        if (document.SchemaVersion != SchemaVersion)
        {
            error = $"This profile uses format version {document.SchemaVersion}; this MOLDS reads version {SchemaVersion}.";
            return null;
        }

        // One null entry, blank id or id over 200 characters rejects the whole list, as does a
        // list longer than MaximumTweaks.
        if (document.Tweaks is null || document.Tweaks.Count > MaximumTweaks ||
            document.Tweaks.Any(tweak => tweak is null || string.IsNullOrWhiteSpace(tweak.Id) || tweak.Id.Length > 200))
        {
            error = "The profile's tweak list is damaged.";
            return null;
        }

        // Duplicates collapse as in Create, first entry per trimmed, case-insensitive id winning,
        // but file order is kept rather than sorted.
        return document with
        {
            Tweaks = [
                .. document.Tweaks
                    .GroupBy(tweak => tweak.Id.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First() with { Id = group.Key }),
            ],
        };
    }

    public static MoldsProfileDocument? TryReadFile(string path, out string? error)
    {
        try
        {
            FileInfo info = new(path);
            if (!info.Exists)
            {
                error = "The file no longer exists.";
                return null;
            }

            // The size is checked before reading, so an oversized file is never loaded into
            // memory.
            if (info.Length > MaximumFileBytes)
            {
                error = "The file is too large to be a MOLDS profile.";
                return null;
            }

            return TryRead(File.ReadAllText(path), out error);
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            error = "The file could not be read.";
            return null;
        }
    }

    public static bool TryWriteFile(string path, MoldsProfileDocument document)
    {
        try
        {
            // Writing to a side file and moving it over the target means a failed write leaves any
            // earlier profile intact, though a stale ".tmp" file may be left behind.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, Serialize(document));
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
