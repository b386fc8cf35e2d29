/*
 * Keeps a PlayBoostJournal as indented JSON at one path. Load treats a missing file as an empty
 * journal, and rejects null content or any schema other than 1. Save deletes the file for an empty
 * journal. Otherwise it writes a temporary file with a unique name, flushes it to disk, and only
 * then moves it over the target.
 */
using System.Text.Json;
using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

public sealed class FilePlayBoostJournalStore(string path) : IPlayBoostJournalStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public PlayBoostJournal Load()
    {
        // A missing file stands for an empty journal, the same state Save leaves when it deletes
        // the file.
        if (!File.Exists(path)) return new();

        var loaded = JsonSerializer.Deserialize<PlayBoostJournal>(File.ReadAllText(path), Options)
            ?? throw new InvalidDataException("The Play boost journal is empty or invalid.");
        if (loaded.SchemaVersion != 1)
            throw new InvalidDataException("The Play boost journal has an unknown schema.");
        return loaded;
    }

    public void Save(PlayBoostJournal journal)
    {
        if (journal.IsEmpty)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        using (var stream = new FileStream(
            temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, journal, Options);
            // Flushing to disk before the move keeps a partly written temporary file from
            // replacing the journal.
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }
}
