/*
 * Finds and deletes old files under a cleanup target's configured folders in two phases: a scan
 * that lists deletable files, and a later execute that deletes only files from that listing. Both
 * phases resolve roots through the same filter. That filter drops unexpanded, relative,
 * drive-root, Windows-folder and user-profile paths, and also reparse-point folders. Execute
 * rechecks each listed file's size, timestamp, attributes and ancestry before deleting it, then
 * prunes empty subfolders below each root. Most I/O and access errors on individual folders or
 * files are caught and counted as skipped rather than thrown.
 */
using Molds.Core.Cleanup;
using System.Runtime.Versioning;
using System.Security;

namespace Molds.Platform.Windows.Cleanup;

/// <summary>
/// Size and last-write time are recorded at scan time; execute deletes the file only if both still
/// match exactly.
/// </summary>
public sealed record CleanupFile
{
    public CleanupFile(string Path, long Length, DateTime LastWriteUtc)
    {
        this.Path = Path;
        this.Length = Length;
        this.LastWriteUtc = LastWriteUtc;
    }

    public string Path { get; init; }

    public long Length { get; init; }

    public DateTime LastWriteUtc { get; init; }
}

/// <summary>
/// The TargetId lets execute reject a preview taken for another target, and Truncated marks that
/// the file cap stopped the walk.
/// </summary>
public sealed record CleanupScan
{
    public CleanupScan(string TargetId, IReadOnlyList<CleanupFile> Files, long TotalBytes, int SkippedEntries, bool Truncated, IReadOnlyList<string> Roots)
    {
        this.TargetId = TargetId;
        this.Files = Files;
        this.TotalBytes = TotalBytes;
        this.SkippedEntries = SkippedEntries;
        this.Truncated = Truncated;
        this.Roots = Roots;
    }

    public string TargetId { get; init; }

    public IReadOnlyList<CleanupFile> Files { get; init; }

    public long TotalBytes { get; init; }

    public int SkippedEntries { get; init; }

    public bool Truncated { get; init; }

    public IReadOnlyList<string> Roots { get; init; }

    public int FileCount => Files.Count;
}

/// <summary>
/// FreedBytes sums the scan-time lengths of the files actually deleted.
/// </summary>
public sealed record CleanupResult
{
    public CleanupResult(string TargetId, int Deleted, long FreedBytes, int Skipped, int RemovedFolders)
    {
        this.TargetId = TargetId;
        this.Deleted = Deleted;
        this.FreedBytes = FreedBytes;
        this.Skipped = Skipped;
        this.RemovedFolders = RemovedFolders;
    }

    public string TargetId { get; init; }

    public int Deleted { get; init; }

    public long FreedBytes { get; init; }

    public int Skipped { get; init; }

    public int RemovedFolders { get; init; }
}

[SupportedOSPlatform("windows10.0.19041")]
public static class WindowsCleanupEngine
{
    /// <summary>
    /// Caps the files collected in one scan across all roots. Reaching it sets Truncated and stops
    /// scanning every remaining root too.
    /// </summary>
    private const int MaximumFiles = 400000;

    /// <summary>
    /// Scan and execute both call this, so each phase recomputes roots from the target rather than
    /// trusting the scan's Roots list.
    /// </summary>
    public static IReadOnlyList<string> ResolveRoots(CleanupTargetDefinition target)
    {
        ArgumentNullException.ThrowIfNull(target);
        var roots = new List<string>();
        foreach (var configuredPath in target.Paths)
        {
            var path = Environment.ExpandEnvironmentVariables(configuredPath);
            // Skips paths where a variable stayed unexpanded and left a percent sign, and paths
            // that are not absolute, such as Temp\Logs.
            if (path.Contains('%', StringComparison.Ordinal) || !Path.IsPathFullyQualified(path))
                continue;
            var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            // A drive root such as C:\ keeps its separator after trimming and is three characters
            // long, so it is rejected. So are the Windows folder and user profile themselves,
            // though their subfolders still pass.
            if (fullPath.Length <= 3
                || string.Equals(fullPath, Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase)
                || string.Equals(fullPath, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase))
                continue;

            var directory = new DirectoryInfo(fullPath);
            // Missing folders, reparse-point folders and case-insensitive duplicates are dropped,
            // so each root is walked at most once.
            if (directory.Exists && !directory.Attributes.HasFlag(FileAttributes.ReparsePoint) && !roots.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
                roots.Add(fullPath);
        }
        return roots;
    }

    /// <summary>
    /// Walks each root depth-first with an explicit stack, enumerating one directory level at a
    /// time. It collects files older than the target's minimum age.
    /// </summary>
    public static CleanupScan Scan(CleanupTargetDefinition target, CancellationToken token)
    {
        var roots = ResolveRoots(target);
        var files = new List<CleanupFile>();
        var totalBytes = 0L;
        var skipped = 0;
        var truncated = false;
        // Files written after this instant are too new. For example, a MinimumAge of 7 days at
        // noon today puts the cutoff at noon seven days ago, so a file written an hour after that
        // is skipped.
        var cutoff = DateTime.UtcNow - target.MinimumAge;

        foreach (var root in roots)
        {
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(root));
            while (pending.Count > 0 && !truncated)
            {
                token.ThrowIfCancellationRequested();
                var directory = pending.Pop();

                FileSystemInfo[] children;
                try
                {
                    // With no attributes skipped, hidden and system entries are listed too, and
                    // the loop below decides on them. ToArray forces the enumeration inside the
                    // try so its errors are caught here.
                    children = directory.EnumerateFileSystemInfos("*", new EnumerationOptions
                    {
                        IgnoreInaccessible = true,
                        RecurseSubdirectories = false,
                        AttributesToSkip = FileAttributes.None
                    }).ToArray();
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
                {
                    skipped++;
                    continue;
                }

                foreach (var child in children)
                {
                    // Reparse points are neither followed nor collected, so a link cannot lead the
                    // walk into another location.
                    if (child.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        skipped++;
                        continue;
                    }
                    if (child is DirectoryInfo subdirectory)
                    {
                        pending.Push(subdirectory);
                        continue;
                    }
                    if (child is not FileInfo file)
                        continue;
                    // Files with the System attribute are always kept. A file written exactly at
                    // the cutoff still counts as old, because only later times are skipped.
                    if (file.Attributes.HasFlag(FileAttributes.System) || file.LastWriteTimeUtc > cutoff)
                    {
                        skipped++;
                        continue;
                    }
                    files.Add(new CleanupFile(file.FullName, file.Length, file.LastWriteTimeUtc));
                    totalBytes += file.Length;
                    // The break ends this directory's children. The while condition then stops
                    // this root, and every later root exits its loop at once.
                    if (files.Count >= MaximumFiles)
                    {
                        truncated = true;
                        break;
                    }
                }
            }
        }
        return new CleanupScan(target.Id, files, totalBytes, skipped, truncated, roots);
    }

    /// <summary>
    /// Deletes only files listed in the preview and never rescans, so files that appeared after the
    /// scan are left untouched.
    /// </summary>
    public static CleanupResult Execute(CleanupTargetDefinition target, CleanupScan preview, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Target ids must match exactly, including case, unlike the case-insensitive catalog
        // lookups.
        if (!string.Equals(preview.TargetId, target.Id, StringComparison.Ordinal))
            throw new ArgumentException("The preview belongs to another cleanup location.", nameof(preview));
        var roots = ResolveRoots(target);
        var deleted = 0;
        var skipped = 0;
        var freed = 0L;
        foreach (var candidate in preview.Files)
        {
            token.ThrowIfCancellationRequested();
            // Roots are resolved again, so a file is skipped if its root was removed from the
            // target or now fails the root filter.
            var underRoot = roots.Any(root => IsInside(candidate.Path, root));
            if (!underRoot)
            {
                skipped++;
                continue;
            }
            try
            {
                var file = new FileInfo(candidate.Path);
                // Any change since the scan skips the file instead of deleting it: a new length or
                // timestamp, a new System or reparse attribute, or an ancestor that became a
                // reparse point.
                if (!file.Exists
                    || file.Attributes.HasFlag(FileAttributes.ReparsePoint)
                    || file.Attributes.HasFlag(FileAttributes.System)
                    || file.Length != candidate.Length
                    || file.LastWriteTimeUtc != candidate.LastWriteUtc
                    || HasReparseAncestor(file.Directory, roots))
                {
                    skipped++;
                    continue;
                }
                // Read-only files cannot be deleted until this attribute is cleared.
                if (file.IsReadOnly)
                    file.IsReadOnly = false;
                file.Delete();
                deleted++;
                freed += candidate.Length;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
            {
                skipped++;
            }
        }
        // Pruning runs over every root even when nothing was deleted, so it can also remove
        // folders that were already empty before the scan.
        var removedFolders = 0;
        foreach (var root in roots)
            removedFolders += RemoveEmptyFolders(new DirectoryInfo(root), true);
        return new CleanupResult(target.Id, deleted, freed, skipped, removedFolders);
    }

    /// <summary>
    /// Appending the separator keeps C:\Temp2\a.log from counting as inside C:\Temp, and it means
    /// the root path itself never counts as inside.
    /// </summary>
    private static bool IsInside(string path, string root)
        => path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks up from the file's folder until it meets a root. A reparse point on the way returns
    /// true; reaching a root returns false.
    /// </summary>
    private static bool HasReparseAncestor(DirectoryInfo? directory, IReadOnlyList<string> roots)
    {
        for (var current = directory; current is not null; current = current.Parent)
        {
            if (current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return true;
            // Roots carry no trailing separator, so FullName is trimmed the same way before
            // comparing. Each folder's attributes are checked before this test, so a root that
            // became a reparse point also blocks deletion.
            if (roots.Contains(current.FullName.TrimEnd(Path.DirectorySeparatorChar), StringComparer.OrdinalIgnoreCase))
                return false;
        }
        // Reaching the top of the drive without meeting a root is treated like a reparse point, so
        // the file is kept.
        return true;
    }

    /// <summary>
    /// Prunes children before their parent, so a folder emptied by its children is removed in the
    /// same pass. The top call passes isRoot true, so the root itself is never deleted.
    /// </summary>
    private static int RemoveEmptyFolders(DirectoryInfo directory, bool isRoot)
    {
        var removed = 0;
        try
        {
            foreach (var child in directory.EnumerateDirectories("*", new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = false
            }))
            {
                if (!child.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    removed += RemoveEmptyFolders(child, false);
            }
            // Emptiness is checked after the children were pruned. Delete(false) is non-recursive,
            // so if an entry appears in the meantime it throws and the folder stays.
            if (!isRoot && !directory.EnumerateFileSystemInfos().Any())
            {
                directory.Delete(false);
                removed++;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Conservative cleanup never deletes a folder whose contents or state cannot be verified.
        }
        return removed;
    }
}
