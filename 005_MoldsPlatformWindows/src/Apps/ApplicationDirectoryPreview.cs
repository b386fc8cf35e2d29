/*
 * Immutable records describe a directory preview: completion and root-absent flags, inspection
 * counters, the file entries found, issues recorded per relative path, and branches with before
 * and after bindings.
 */
namespace Molds.Platform.Windows.Apps;

internal sealed record ApplicationDirectoryPreview(
    bool IsComplete,
    bool RootAbsent,
    int EntriesInspected,
    int DirectoriesAttempted,
    IReadOnlyList<ApplicationDirectoryPreviewEntry> Files,
    IReadOnlyList<ApplicationDirectoryPreviewIssue> Issues)
{
    /// <summary>
    /// Branches can be set only at initialization and is an empty list when not supplied.
    /// </summary>
    internal IReadOnlyList<ApplicationDirectoryPreviewBranch> Branches { get; init; } =
        [];
}

internal sealed record ApplicationDirectoryPreviewBranch(
    string RelativePath,
    IReadOnlyList<ApplicationDirectoryPreviewEntry> Children,
    ApplicationDirectoryFileBinding Before,
    ApplicationDirectoryFileBinding After);

internal sealed record ApplicationDirectoryPreviewEntry(
    string RelativePath,
    System.IO.FileAttributes Attributes);

internal sealed record ApplicationDirectoryPreviewIssue(
    string RelativePath,
    string Kind);
