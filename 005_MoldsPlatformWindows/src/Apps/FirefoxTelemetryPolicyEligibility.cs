/*
 * Judges whether Firefox policies can be applied by finding firefox.exe only under the Program
 * Files and Program Files (x86) roots and reading each copy's product version. Every match from
 * the path reader is normalized, must equal one of the two expected locations and must be a file;
 * duplicates, such as both roots resolving to one folder, are read once. The telemetry check
 * refuses majors below 83 and the update-policy check applies no floor. Both return null when
 * supported, a reason when nothing is installed or a version is too old, and throw
 * InvalidDataException when acquisition fails.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>Immutable acquired product-version tuple for native file metadata.</summary>
internal sealed record FirefoxTelemetryReportedVersion(
    string? ProductVersion,
    int Major,
    int Minor,
    int Build,
    int Revision);

/// <summary>Acquires the declared Firefox executable provenance before policy opens those roots.</summary>
internal sealed class FirefoxTelemetryPolicyEligibility
{
    private readonly ApplicationPathPatternReader _paths;
    /// <summary>
    /// Turns a declared pattern into a concrete path; it builds the set of allowed locations that
    /// every match is checked against.
    /// </summary>
    private readonly Func<string, string> _expand;
    private readonly Func<string, FirefoxTelemetryReportedVersion?> _readVersion;
    internal FirefoxTelemetryPolicyEligibility(
        ApplicationPathPatternReader paths, Func<string, string> expand,
        Func<string, FirefoxTelemetryReportedVersion?> readVersion)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(expand);
        ArgumentNullException.ThrowIfNull(readVersion);
        _paths = paths;
        _expand = expand;
        _readVersion = readVersion;
    }
    /// <summary>
    /// Telemetry policies need major version 83 or later.
    /// </summary>
    internal string? GetUnavailableReason() => GetUnavailableReason(supportedMajorFloor: 83);
    /// <summary>
    /// Update policy only requires an installed, fully versioned executable, so no floor is applied
    /// and the too-old reason cannot occur.
    /// </summary>
    internal string? GetUpdatePolicyUnavailableReason() => GetUnavailableReason(supportedMajorFloor: null);
    private string? GetUnavailableReason(int? supportedMajorFloor)
    {
        try
        {
            var patterns = new[] { @"%ProgramFiles%\Mozilla Firefox\firefox.exe", @"%ProgramFiles(x86)%\Mozilla Firefox\firefox.exe" };
            // Both sides pass through CanonicalPath, so a match differing only by case or by
            // relative segments still compares equal.
            var expected = patterns.Select(pattern => CanonicalPath(_expand(pattern)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var matches = _paths.ExpandAll(patterns);
            var executables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unsupported = false;
            foreach (var match in matches)
            {
                var executable = CanonicalPath(match);
                if (!expected.Contains(executable) || !_paths.IsFile(executable))
                    throw new InvalidDataException("The Firefox executable selection is outside the supported locations.");
                // A path already seen is skipped before its version would be read again.
                if (!executables.Add(executable)) continue;
                var version = _readVersion(executable);
                // A null result, a blank product version string or a negative component makes the
                // whole check throw rather than report unsupported.
                if (version is null || String.IsNullOrWhiteSpace(version.ProductVersion) ||
                    version.Major < 0 || version.Minor < 0 || version.Build < 0 || version.Revision < 0)
                    throw new InvalidDataException("The acquired Firefox version tuple is incomplete.");
                // The flag only accumulates, so one old copy, for example major 78 beside major
                // 115, refuses the telemetry policy.
                unsupported |= supportedMajorFloor is int floor && version.Major < floor;
            }
            // Absence is reported before age.
            return executables.Count == 0
                ? "No Firefox executable was found in the supported Program Files locations."
                : unsupported
                    ? "A reported Firefox version is outside the supported major-83-or-later subset."
                    : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or
            SecurityException or Win32Exception or ArgumentException or NotSupportedException)
        {
            // All listed failures, including the ones raised above, collapse into this single
            // message.
            throw new InvalidDataException(
                "Firefox executable or version acquisition was incomplete; policy support was not established.");
        }
    }
    private static string CanonicalPath(string path)
    {
        // After requiring a fully qualified path named firefox.exe, GetFullPath normalizes it, so
        // C:\Program Files\.\Mozilla Firefox\firefox.exe becomes C:\Program Files\Mozilla
        // Firefox\firefox.exe.
        if (String.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
            !String.Equals(Path.GetFileName(path), "firefox.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The selected Firefox executable path is incomplete.");
        return Path.GetFullPath(path);
    }
    internal static string? ReadNativeUnavailableReason() => ReadNativeSelection().GetUnavailableReason();
    internal static string? ReadNativeUpdatePolicyUnavailableReason() => ReadNativeSelection().GetUpdatePolicyUnavailableReason();
    /// <summary>
    /// ExpandNative serves both as the reader's pattern expansion and as the expected-location
    /// builder, so both resolve the two roots identically.
    /// </summary>
    private static FirefoxTelemetryPolicyEligibility ReadNativeSelection() => new(
        new(File.GetAttributes, Directory.EnumerateFileSystemEntries, ExpandNative), ExpandNative, ReadReportedVersion);
    private static string ExpandNative(string pattern)
    {
        // Only the two declared patterns are mapped; any other pattern throws.
        var root = pattern switch
        {
            @"%ProgramFiles%\Mozilla Firefox\firefox.exe" => Environment.SpecialFolder.ProgramFiles,
            @"%ProgramFiles(x86)%\Mozilla Firefox\firefox.exe" => Environment.SpecialFolder.ProgramFilesX86,
            _ => throw new InvalidDataException("A foreign Firefox executable pattern was requested."),
        };
        var value = Environment.GetFolderPath(root);
        if (String.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value))
            throw new InvalidDataException("A declared Program Files location was not acquired.");
        return Path.Combine(value, "Mozilla Firefox", "firefox.exe");
    }
    private static FirefoxTelemetryReportedVersion? ReadReportedVersion(string path)
    {
        var version = FileVersionInfo.GetVersionInfo(path);
        // Reads the product version fields and never returns null; a blank ProductVersion is
        // rejected by the caller instead.
        return new(version.ProductVersion, version.ProductMajorPart, version.ProductMinorPart,
            version.ProductBuildPart, version.ProductPrivatePart);
    }
}
