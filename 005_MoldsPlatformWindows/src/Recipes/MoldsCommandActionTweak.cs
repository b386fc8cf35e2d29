using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// One cleanup command run through the inbox tool without a shell. Deleted content cannot be
/// restored, so detection never offers the command; the cleanup rows also answer a read-only
/// details observation of what the command would touch.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsCommandActionTweak : ITweak
{
    /// <summary>
    /// A row observes only when its own property is set to exactly "true".
    /// </summary>
    internal const string LogObservationProperty = "molds.cleanup-log-details-observation";
    internal const string TemporaryObservationProperty = "molds.cleanup-temp-details-observation";
    internal const string RecycleBinObservationProperty = "molds.cleanup-recycle-details-observation";
    /// <summary>
    /// Every observation stops after this many entries and says so, so a huge folder cannot stall
    /// the details pane.
    /// </summary>
    private const int MaximumObservedEntries = 10_000;

    private readonly string _fileName;
    private readonly IReadOnlyList<string> _arguments;
    /// <summary>
    /// The arguments are copied at construction, so later changes to the caller's list cannot alter
    /// the command.
    /// </summary>
    private readonly WindowsCommandRunner _runner = new();

    public MoldsCommandActionTweak(TweakMetadata metadata, string fileName, IReadOnlyList<string> arguments)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        // A blank program name throws at construction rather than at run time.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(arguments);
        _fileName = fileName;
        _arguments = arguments.ToArray();
    }

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// Without an observation request the row reports its unavailability. With the request that
    /// belongs to this row, it reports the bounded observation, always as NotApplicable and
    /// without a fingerprint, so it never establishes eligibility.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An observation runs only when both the row Id and that row's own property match.
        // Anything else falls back to the description.
        string? observation = Metadata.Id switch
        {
            "molds.cleanup.logs" when Requested(context, LogObservationProperty) =>
                ObserveFiles("Log files", [Path.Combine(Environment.SystemDirectory, "LogFiles")], "*.log", cancellationToken),
            "molds.cleanup.temp" when Requested(context, TemporaryObservationProperty) =>
                ObserveFiles("Temporary files", [Path.GetTempPath(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp")], "*", cancellationToken),
            "molds.cleanup.recycle-bin" when Requested(context, RecycleBinObservationProperty) =>
                ObserveRecycleBin(),
            _ => null
        };
        // Always NotApplicable, even after an observation, so detection never offers the command.
        return ValueTask.FromResult(TweakDetection.NotApplicable(observation ?? Metadata.Description));
    }

    /// <summary>
    /// The receipt records the command; deleted content is not part of it and cannot be restored.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The payload holds only the program's file name, without its directory. The restore
        // marker records that nothing can be restored.
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(new { Program = Path.GetFileName(_fileName) }),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal) { ["restore"] = "none-content-deleted" }
        });
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // The token goes to the runner, and the exit code alone decides the result. A nonzero code
        // is reported with invariant formatting.
        var result = await _runner.RunAsync(_fileName, _arguments, cancellationToken).ConfigureAwait(false);
        return result.ExitCode == 0
            ? OperationResult.Ok($"{Metadata.Name} completed; files that were locked or missing were skipped.")
            : OperationResult.Fail($"{Metadata.Name} failed (exit code {result.ExitCode.ToString(CultureInfo.InvariantCulture)}).");
    }

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Always Blocked, because skipped files are not known.
        return ValueTask.FromResult(OperationResult.Blocked("Cleanup completion is not verified; skipped files are not reported."));
    }

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // A receipt from another control fails instead of being reported as blocked.
        if (!string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal))
            return ValueTask.FromResult(OperationResult.Fail("The cleanup receipt belongs to a different control."));
        return ValueTask.FromResult(OperationResult.Blocked("Deleted content cannot be restored by MOLDS; nothing was changed."));
    }

    /// <summary>
    /// Ordinal comparison: "True" or "1" do not request an observation.
    /// </summary>
    private static bool Requested(TweakExecutionContext context, string property) =>
        context.Properties.TryGetValue(property, out var value) && value == "true";

    /// <summary>
    /// Counts the files matching the pattern below each root and adds up their sizes; only names
    /// and attributes are read, never contents. Unreadable folders are skipped and counted.
    /// </summary>
    private static string ObserveFiles(string label, IReadOnlyList<string> roots, string pattern, CancellationToken token)
    {
        var files = 0;
        long bytes = 0;
        var bounded = false;
        // Reparse points are skipped, so junctions and links are neither followed nor counted.
        // Inaccessible folders are passed over instead of throwing.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        // Roots that differ only by case are walked once.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root)) continue;
            foreach (var file in new DirectoryInfo(root).EnumerateFiles(pattern, options))
            {
                token.ThrowIfCancellationRequested();
                // The check comes before the increment. Exactly 10,000 files report without "+"; a
                // 10,001st file stops the walk and marks the result bounded.
                if (files == MaximumObservedEntries)
                {
                    bounded = true;
                    break;
                }
                files++;
                // A file whose length cannot be read still counts but adds no bytes.
                try { bytes += file.Length; }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
            // Once bounded, the remaining roots are not walked.
            if (bounded) break;
        }
        return $"{label}: {files.ToString(CultureInfo.InvariantCulture)}{(bounded ? "+" : string.Empty)} files, " +
            $"{FormatBytes(bytes)}{(bounded ? " in the first " + MaximumObservedEntries.ToString(CultureInfo.InvariantCulture) + " files" : string.Empty)}. " +
            "Read-only observation of names and attributes; nothing was deleted.";
    }

    private static string ObserveRecycleBin()
    {
        // Only the Recycle Bin of the drive holding the system directory is queried.
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        if (string.IsNullOrEmpty(root)) return "Recycle Bin totals are unavailable: the Windows drive could not be identified.";
        long size;
        long items;
        int status;
        // The structure layout depends on process bitness. Size is taken from the marshalled
        // struct so the shell sees the matching length.
        if (Environment.Is64BitProcess)
        {
            var info = new RecycleBinInfo64 { Size = Marshal.SizeOf<RecycleBinInfo64>() };
            status = SHQueryRecycleBin64(root, ref info);
            (size, items) = (info.TotalSize, info.ItemCount);
        }
        else
        {
            var info = new RecycleBinInfo32 { Size = Marshal.SizeOf<RecycleBinInfo32>() };
            status = SHQueryRecycleBin32(root, ref info);
            (size, items) = (info.TotalSize, info.ItemCount);
        }
        // Status 0 is success; any other result is shown as an eight-digit hex code.
        return status == 0
            ? $"Recycle Bin on {root}: {items.ToString(CultureInfo.InvariantCulture)} items, {FormatBytes(size)}. Other drives are not included; nothing was deleted."
            : $"Recycle Bin totals on {root} are unavailable (status 0x{status:X8}); nothing was deleted.";
    }

    /// <summary>
    /// Sizes of 1 GiB and above show in GB, smaller ones in MB. For example, 1,610,612,736 bytes
    /// gives "1.5 GB" and 524,288 bytes gives "0.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes >= 1024L * 1024 * 1024
        ? (bytes / (1024d * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
        : (bytes / (1024d * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// Natural alignment places TotalSize at offset 8, making 24 bytes. The packed 32-bit form
    /// places it at offset 4, making 20 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RecycleBinInfo64
    {
        public int Size;
        public long TotalSize;
        public long ItemCount;
    }

    /// <summary>The 32-bit shell declares this structure byte-packed.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct RecycleBinInfo32
    {
        public int Size;
        public long TotalSize;
        public long ItemCount;
    }

    /// <summary>
    /// Both imports bind the same entry point; each passes one of the two layouts.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin64(string rootPath, ref RecycleBinInfo64 info);

    [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin32(string rootPath, ref RecycleBinInfo32 info);
}
