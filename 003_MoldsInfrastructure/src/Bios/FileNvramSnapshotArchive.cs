/*
 * Checks that an NVRAM snapshot archive is complete, writes it as indented JSON to a temporary
 * file beside the target, verifies it, then renames it into place without overwriting.
 */
using Molds.Core.Bios.Nvram;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Molds.Infrastructure.Bios;
/// <summary>Durably saves a complete read-only NVRAM snapshot archive.</summary>
public static class FileNvramSnapshotArchive
{
    /// <summary>Atomically writes a new archive only after it is readable and exactly matches the immutable snapshot content.</summary>
    public static void SaveNew(string path, NvramSnapshotArchive archive)
    {
        // Requires schema 1, a context identity, an end no earlier than the start, and exactly the
        // known setup variables, each once, with every readable one complete.
        if (archive.SchemaVersion != 1 || string.IsNullOrWhiteSpace(archive.ContextIdentity) || archive.ReadEndedUtc < archive.ReadStartedUtc ||
            archive.Variables.Count != NvramSetupVariables.All.Count || archive.Variables.Select(v => v.Variable).Distinct().Count() != archive.Variables.Count ||
            archive.Variables.Any(v => !NvramSetupVariables.All.Contains(v.Variable) || ((v.Status == NvramReadStatus.Readable) && !v.IsComplete)))
        {
            throw new InvalidDataException("The archive must retain all six selected observations and every complete original's hash.");
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(archive, new JsonSerializerOptions { WriteIndented = true });
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // A unique name in the target folder avoids collisions between saves.
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // WriteThrough and Flush(true) push the bytes to disk before they are read back.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough) ) { stream.Write(bytes); stream.Flush(true); }
            if (!File.ReadAllBytes(temp).AsSpan().SequenceEqual(bytes)) { throw new IOException("NVRAM archive readback differs."); }
            // With false, the move throws if an archive already exists at the path.
            File.Move(temp, full, false);
            if (!File.ReadAllBytes(full).AsSpan().SequenceEqual(bytes)) { throw new IOException("Published NVRAM archive differs."); }
        }
        finally { if (File.Exists(temp)) { File.Delete(temp); } }
    }
}
