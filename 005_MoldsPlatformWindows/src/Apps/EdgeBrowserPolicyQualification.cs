/*
 * Collects the version of each msedge.exe matched by expanding install patterns, and checks stored
 * selections against the same limits. Read throws on any match that is not a qualified file, keeps
 * at most two distinct paths, and requires a major version of 106 or more.
 * ValidateCapturedMetadata throws on stored data that breaks those limits, while SameSelection
 * returns false instead of throwing when a stored selection differs from a fresh one.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Molds.Platform.Windows.Apps;

[ExcludeFromCodeCoverage(Justification = "Vendor executable enumeration and version adapter with repository-owned feature-support policy.")]
internal sealed class EdgeBrowserPolicyQualification
{
    private readonly ApplicationPathPatternReader pathReader;
    private readonly Func<string, Version?> versionReader;
    /// <summary>
    /// Lowest accepted major version; Read, SameSelection and ValidateCapturedMetadata all use it.
    /// </summary>
    private const int MinimumBundleMajor = 106;
    /// <summary>
    /// Limit on distinct executables; a third distinct path makes Read throw rather than dropping
    /// it.
    /// </summary>
    private const int MaximumLocations = 2;

    public EdgeBrowserPolicyQualification(
        ApplicationPathPatternReader paths, Func<string, Version?> readVersion)
    {
        pathReader = paths;
        versionReader = readVersion;
    }
    internal ApplicationBinaryVersion[] Read(
        IReadOnlyList<string> installPatterns, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var executables = pathReader.ExpandAll(installPatterns, cancellationToken);
        var selected = new List<ApplicationBinaryVersion>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var executable in executables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Any match that is not a fully qualified existing file named msedge.exe fails the
            // whole read instead of being skipped.
            if (!Path.IsPathFullyQualified(executable) ||
                !string.Equals(Path.GetFileName(executable), "msedge.exe",
                    StringComparison.OrdinalIgnoreCase) || !pathReader.IsFile(executable))
            { throw new InvalidDataException(
                "The selected Edge install evidence is not a qualified browser executable."); }
            // Duplicates, ignoring case, are skipped before the bound check, so C:\A\msedge.exe
            // and c:\a\MSEDGE.EXE make one entry.
            if (!seen.Add(executable)) { continue; }
            if (selected.Count == MaximumLocations)
            {
                throw new InvalidDataException(
                    "The Edge browser selection exceeds its declared location bound.");
            }
            var version = versionReader(executable);
            cancellationToken.ThrowIfCancellationRequested();
            // Version reports an unset Build or Revision as -1, so a two- or three-part version is
            // rejected here.
            if (version is null || version.Major < MinimumBundleMajor ||
                version.Minor < 0 || version.Build < 0 || version.Revision < 0)
            {
                throw new InvalidDataException(
                    "The reported Edge version does not establish support for the selected browser policy bundle.");
            }
            selected.Add(new ApplicationBinaryVersion(
                executable, version.Major, version.Minor, version.Build, version.Revision));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // An empty expansion ends in an error, never an empty array.
        if (selected.Count == 0)
        {
            throw new InvalidDataException(
                "No Edge browser version was acquired from the selected install locations.");
        }
        return selected.ToArray();
    }
    internal static bool SameSelection(
        IReadOnlyList<ApplicationBinaryVersion> captured,
        IReadOnlyList<ApplicationBinaryVersion> current)
    {
        // With equal counts and distinct captured paths each matching exactly one current entry,
        // both lists hold the same paths.
        if (captured is null || captured.Count is < 1 or > MaximumLocations ||
            captured.Count != current.Count) { return false; }
        var expectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var expected in captured)
        {
            if (expected is null || !expectedPaths.Add(expected.Path) ||
                expected.Major < MinimumBundleMajor || expected.Minor < 0 ||
                expected.Build < 0 || expected.Revision < 0) { return false; }
            // A captured path matching zero or several current entries fails, as does any
            // difference in the four version parts.
            var matches = current.Where(other => other is not null && string.Equals(
                expected.Path, other.Path, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length != 1 || expected.Major != matches[0].Major ||
                expected.Minor != matches[0].Minor || expected.Build != matches[0].Build ||
                expected.Revision != matches[0].Revision) { return false; }
        }
        return true;
    }
    /// <summary>
    /// Applies the bounds Read enforces to stored metadata: one or two fully qualified msedge.exe
    /// paths, distinct ignoring case, each at least major 106 with no negative component.
    /// </summary>
    internal static void ValidateCapturedMetadata(IReadOnlyList<ApplicationBinaryVersion> captured)
    {
        if (captured is null || captured.Count is < 1 or > MaximumLocations)
        {
            throw new InvalidDataException(
                "The captured Edge browser selection is missing or exceeds its declared location bound.");
        }
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in captured)
        {
            // A duplicate path is caught when HashSet.Add returns false.
            if (entry is null || string.IsNullOrWhiteSpace(entry.Path) ||
                !Path.IsPathFullyQualified(entry.Path) ||
                !string.Equals(Path.GetFileName(entry.Path), "msedge.exe", StringComparison.OrdinalIgnoreCase) ||
                !paths.Add(entry.Path) || entry.Major < MinimumBundleMajor ||
                entry.Minor < 0 || entry.Build < 0 || entry.Revision < 0)
            {
                throw new InvalidDataException(
                    "The captured Edge browser version metadata is incomplete or outside the supported bundle.");
            }
        }
    }

    internal static Version? ReadReportedFileVersion(string path)
    {
        var version = FileVersionInfo.GetVersionInfo(path);
        // A non-positive major component yields null, which Read rejects as unsupported.
        if (version.FileMajorPart <= 0 || version.FileMinorPart < 0 ||
            version.FileBuildPart < 0 || version.FilePrivatePart < 0) { return null; }
        return new Version(
            version.FileMajorPart, version.FileMinorPart,
            version.FileBuildPart, version.FilePrivatePart);
    }
}

internal sealed record ApplicationBinaryVersion(
    string Path, int Major, int Minor, int Build, int Revision);
