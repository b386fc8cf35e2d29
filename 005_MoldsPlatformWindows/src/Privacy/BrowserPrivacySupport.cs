/*
 * Decides whether a browser policy can be applied. It looks for browser executables under fixed
 * Program Files roots, and for Chrome and Brave also under LocalApplicationData. For Edge and
 * Chrome it also checks each reported major version against a supported range. Each check returns
 * null when the policy is supported, or a readable reason when it is not. Failures while reading
 * roots, paths or versions are rethrown as InvalidDataException rather than read as absence.
 * Parameterless entry points bind the real file system and Environment.GetFolderPath, while
 * overloads take these as delegates, and every path converges on ReadExecutableSelection.
 */
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Apps;
using System.ComponentModel;

namespace Molds.Platform.Windows.Privacy;
internal static class BrowserPrivacySupport
{
    /// <summary>
    /// Edge privacy support is the inclusive range 122 to 152; the background-mode floor below has
    /// no ceiling.
    /// </summary>
    private const int MinimumEdgeMajorVersion = 122;
    private const int MaximumEdgePrivacyMajorVersion = 152;
    private const int MinimumEdgeBackgroundPolicyMajorVersion = 88;
    /// <summary>
    /// Reports a reason unless Edge is installed machine-wide and every found msedge.exe reports a
    /// major version from 122 to 152; for example, 153 yields the "newer than the audited maximum"
    /// reason.
    /// </summary>
    internal static string? GetEdgeUnavailableReason(
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot,
        Func<string, int?> readMajor) =>
        ReadEdgeSelection(
            paths,
            readRoot,
            readMajor,
            MinimumEdgeMajorVersion,
            "privacy policy inventory",
            MaximumEdgePrivacyMajorVersion);
    /// <summary>
    /// Same as the privacy check but with floor 88 and no maximum, so a major version of 200
    /// passes.
    /// </summary>
    internal static string? GetEdgeBackgroundUnavailableReason(
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot,
        Func<string, int?> readMajor) =>
        ReadEdgeSelection(
            paths,
            readRoot,
            readMajor,
            MinimumEdgeBackgroundPolicyMajorVersion,
            "background-mode and Startup Boost policy inventory",
            maximum: null);
    internal static string? GetEdgeInstallationUnavailableReason() =>
        GetEdgeInstallationUnavailableReason(
            new(File.GetAttributes, Directory.EnumerateFileSystemEntries, null),
            Environment.GetFolderPath);
    /// <summary>
    /// Checks presence only, in the two machine-wide roots, and reads no version.
    /// </summary>
    internal static string? GetEdgeInstallationUnavailableReason(
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot) =>
        ReadExecutableSelection(paths, readRoot, @"Microsoft\Edge\Application\msedge.exe")
            .Count == 0
                ? "Microsoft Edge is not installed in a supported machine-wide application location. No Edge Update policy key will be created."
                : null;
    /// <summary>
    /// Presence only, but includeUser adds the current user's LocalApplicationData root, so a
    /// per-user Brave install counts.
    /// </summary>
    internal static string? GetBraveUnavailableReason(
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot) =>
        ReadExecutableSelection(
            paths,
            readRoot,
            @"BraveSoftware\Brave-Browser\Application\brave.exe",
            includeUser: true).Count == 0
            ? "Brave is not installed in a supported machine-wide or current-user application location. No Brave policy key will be created."
            : null;
    internal static string? GetChromeUnavailableReason(
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot) =>
        ReadExecutableSelection(
            paths,
            readRoot,
            @"Google\Chrome\Application\chrome.exe",
            includeUser: true).Count == 0
            ? "Google Chrome is not installed in a supported machine-wide or current-user application location. No Chrome policy key will be created."
            : null;
    internal static string? GetChromeBackgroundUnavailableReason() =>
        GetChromeBackgroundUnavailableReason(
            new(File.GetAttributes, Directory.EnumerateFileSystemEntries, null),
            Environment.GetFolderPath,
            ReadReportedMajor);
    /// <summary>
    /// Chrome background preferences need major 85 or later; this floor is written inline rather
    /// than held in a constant.
    /// </summary>
    internal static string? GetChromeBackgroundUnavailableReason(
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot,
        Func<string, int?> readMajor) =>
        ReadChromeSelection(paths, readRoot, readMajor, 85);
    internal static string? GetChromeBalancedMemoryUnavailableReason() =>
        GetChromeBalancedMemoryUnavailableReason(
            new(File.GetAttributes, Directory.EnumerateFileSystemEntries, null),
            Environment.GetFolderPath,
            ReadReportedMajor);
    /// <summary>
    /// The floor comes from the Chrome balanced-memory definition, and a null floor throws while
    /// the arguments are evaluated. That happens before any file access and outside
    /// ReadChromeSelection's try, so it is not rewrapped.
    /// </summary>
    internal static string? GetChromeBalancedMemoryUnavailableReason(
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot,
        Func<string, int?> readMajor) =>
        ReadChromeSelection(
            paths,
            readRoot,
            readMajor,
            BrowserBalancedMemoryPolicyDefinition.For(
                BrowserBalancedMemoryPolicy.Chrome).SupportedMajorFloor
            ?? throw new InvalidDataException(
                "The selected Chrome Balanced version subset is incomplete."));
    internal static string? GetEdgeBalancedEfficiencyUnavailableReason() =>
        GetEdgeBalancedEfficiencyUnavailableReason(
            new(File.GetAttributes, Directory.EnumerateFileSystemEntries, null),
            Environment.GetFolderPath,
            ReadReportedMajor);
    internal static string? GetEdgeBalancedEfficiencyUnavailableReason(
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot,
        Func<string, int?> readMajor)
    {
        // Resolved before ReadEdgeSelection runs, so a missing floor throws this message directly
        // rather than the acquisition message.
        int minimum = BrowserBalancedMemoryPolicyDefinition.For(
            BrowserBalancedMemoryPolicy.Edge).SupportedMajorFloor
            ?? throw new InvalidDataException(
                "The selected Edge Balanced version subset is incomplete.");
        return ReadEdgeSelection(
            paths,
            readRoot,
            readMajor,
            minimum,
            "Balanced efficiency policy pair");
    }
    /// <summary>
    /// Returns the not-installed reason, or a reason if any found chrome.exe reports a major below
    /// minimum, otherwise null. For example, with minimum 85 and majors 120 and 84, the 84 makes
    /// the result non-null.
    /// </summary>
    private static string? ReadChromeSelection(
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot,
        Func<string, int?> readMajor,
        int minimum)
    {
        // Checked before the try, so a null delegate surfaces as ArgumentNullException instead of
        // being rewrapped as an acquisition failure.
        ArgumentNullException.ThrowIfNull(readMajor);
        IReadOnlyList<string> locations = ReadExecutableSelection(
            paths,
            readRoot,
            @"Google\Chrome\Application\chrome.exe",
            includeUser: true);
        if (locations.Count == 0)
        {
            return "Google Chrome is not installed in a supported machine-wide or current-user application location. No Chrome policy key will be created.";
        }
        try
        {
            // A null or negative major throws inside the projection. ToArray reads every
            // location's version before Any can short-circuit, so one unreadable executable aborts
            // the whole check even when another is already too old.
            bool unsupported = locations.Select(path => readMajor(path) is int value and >= 0
                        ? value
                        : throw new InvalidDataException(
                            "An acquired Chrome major version is incomplete."))
                .ToArray().Any(major => major < minimum);
            return unsupported
                ? $"A reported Chrome version is outside the MOLDS major{minimum}-or-later subset for these background preferences. No Chrome policy will be changed."
                : null;
        }
        catch (Exception error) when (IsBrowserAcquisitionFailure(error))
        {
            // Every listed failure, including the projection's own InvalidDataException, leaves
            // with this single message.
            throw new InvalidDataException(
                "Chrome version acquisition was incomplete; selected background preference scope was not established.");
        }
    }
    /// <summary>
    /// Edge is searched only in machine-wide roots. The result is the first non-null per-version
    /// reason, in location order. For example, with range 122 to 152 and majors 150 then 160, it
    /// returns the "newer" reason for 160.
    /// </summary>
    private static string? ReadEdgeSelection(
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot,
        Func<string, int?> readMajor,
        int minimum,
        string inventory,
        int? maximum = null)
    {
        ArgumentNullException.ThrowIfNull(readMajor);
        IReadOnlyList<string> locations = ReadExecutableSelection(
            paths,
            readRoot,
            @"Microsoft\Edge\Application\msedge.exe");
        if (locations.Count == 0)
        {
            return "Microsoft Edge is not installed in a supported machine-wide application location. No Edge policy key will be created.";
        }
        try
        {
            // ToArray forces all version reads first, so an acquisition failure wins over an
            // out-of-range version. FirstOrDefault yields null when every major passes.
            return locations.Select(
                path => readMajor(path) is int value and >= 0
                    ? value
                    : throw new InvalidDataException(
                        "An acquired Edge major version is incomplete."))
                .ToArray().Select(
                    major => GetEdgeVersionUnavailableReason(
                        major,
                        minimum,
                        inventory,
                        maximum))
                .FirstOrDefault(reason => reason is not null);
        }
        catch (Exception error) when (IsBrowserAcquisitionFailure(error))
        {
            throw new InvalidDataException(
                "Browser version acquisition was incomplete; selected policy support was not established.");
        }
    }
    /// <summary>
    /// Builds the candidate full path under each selected root, asks paths.ExpandAll for what it
    /// finds there, and accepts only entries that are among those candidates and that paths.IsFile
    /// confirms. An empty list means not installed; any unexpected entry aborts the whole call.
    /// </summary>
    private static IReadOnlyList<string> ReadExecutableSelection(
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot,
        string relative,
        bool includeUser = false)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(readRoot);
        try
        {
            string[] declared = (includeUser
                ? new Environment.SpecialFolder[]
                {
                    Environment.SpecialFolder.ProgramFiles,
                    Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.LocalApplicationData
                }
                : new Environment.SpecialFolder[]
                {
                    Environment.SpecialFolder.ProgramFiles,
                    Environment.SpecialFolder.ProgramFilesX86
                }).Select(folder =>
            {
                // A null root is treated as an acquisition failure rather than a skipped folder.
                string root = readRoot(folder)
                    ?? throw new InvalidDataException(
                        "A selected application root was not acquired.");
                // Environment.GetFolderPath returns an empty string for a folder it cannot
                // resolve, so a missing root aborts the check instead of being ignored.
                if (string.IsNullOrWhiteSpace(root) ||
                    !Path.IsPathFullyQualified(root))
                {
                    throw new InvalidDataException(
                        "A selected application root was not acquired.");
                }
                // Normalised here so that the comparison against the reader's results, which are
                // normalised the same way, matches exactly.
                return Path.GetFullPath(
                    Path.Combine(
                        root,
                        relative));
            }).ToArray();
            // Case-insensitive, matching Windows path semantics, so differing letter case in a
            // path reported by ExpandAll still matches.
            HashSet<string> selected =
                declared.ToHashSet(StringComparer.OrdinalIgnoreCase);
            IReadOnlyList<string> explored = paths.ExpandAll(declared);
            HashSet<string> approved = new(StringComparer.OrdinalIgnoreCase);
            foreach (string path in explored)
            {
                if (!Path.IsPathFullyQualified(
                        path))
                {
                    throw new InvalidDataException(
                        "An executable location is incomplete.");
                }
                string fullPath = Path.GetFullPath(path);
                // A reported path outside the candidates, or one that is not a file, throws rather
                // than being dropped. A successful result therefore holds only exact declared
                // executables.
                if (!selected.Contains(fullPath) ||
                    !paths.IsFile(fullPath))
                {
                    throw new InvalidDataException(
                        "The selected executable is outside the declared file locations.");
                }
                approved.Add(fullPath);
            }
            // The set removes duplicates, so two roots resolving to the same folder produce one
            // entry.
            return approved.ToArray();
        }
        catch (Exception error) when (IsBrowserAcquisitionFailure(error))
        {
            throw new InvalidDataException(
                "Browser executable acquisition was incomplete; no installation absence or support was inferred.");
        }
    }
    /// <summary>
    /// ArgumentException also covers ArgumentNullException and the path-format errors raised by the
    /// Path methods. InvalidDataException is listed so the code's own throws are caught and
    /// rewrapped with the outer message.
    /// </summary>
    private static bool IsBrowserAcquisitionFailure(Exception error) =>
        error is IOException or
            InvalidDataException or
            UnauthorizedAccessException or
            System.Security.SecurityException or
            Win32Exception or
            ArgumentException or
            NotSupportedException;
    private static int? ReadEdgeMajor(string path)
    {
        return ReadReportedMajor(path);
    }
    /// <summary>
    /// Returns null when the file carries no FileVersion string. GetVersionInfo on a missing file
    /// throws FileNotFoundException, an IOException, which callers treat as an acquisition failure.
    /// </summary>
    private static int? ReadReportedMajor(string path)
    {
        System.Diagnostics.FileVersionInfo info =
            System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
        return !string.IsNullOrWhiteSpace(info.FileVersion) &&
            info.FileMajorPart >= 0
                ? info.FileMajorPart
                : null;
    }
    /// <summary>
    /// Public Edge entry points run against the real file system and read versions through
    /// ReadEdgeMajor.
    /// </summary>
    public static string? GetEdgeBackgroundUnavailableReason() =>
        GetEdgeUnavailableReason(
            MinimumEdgeBackgroundPolicyMajorVersion,
            "background-mode and Startup Boost policy inventory");
    public static string? GetEdgeUnavailableReason() =>
        GetEdgeUnavailableReason(
            MinimumEdgeMajorVersion,
            "privacy policy inventory",
            MaximumEdgePrivacyMajorVersion);
    /// <summary>
    /// Pure range checks with no file access; for example, major 121 gives the "older than the
    /// audited minimum (122)" reason.
    /// </summary>
    internal static string? GetEdgePrivacyVersionUnavailableReason(int majorVersion) =>
        GetEdgeVersionUnavailableReason(
            majorVersion,
            MinimumEdgeMajorVersion,
            "privacy policy inventory",
            MaximumEdgePrivacyMajorVersion);
    internal static string? GetEdgeBackgroundVersionUnavailableReason(int majorVersion) =>
        GetEdgeVersionUnavailableReason(
            majorVersion,
            MinimumEdgeBackgroundPolicyMajorVersion,
            "background-mode and Startup Boost policy inventory");
    /// <summary>
    /// The minimum is tested first, so a version below it never reaches the maximum test. The
    /// maximum message names the Collections policy whatever inventoryLabel is passed.
    /// </summary>
    private static string? GetEdgeVersionUnavailableReason(
        int version,
        int minimumMajorVersion,
        string inventoryLabel,
        int? maximumMajorVersion = null)
    {
        if (version < minimumMajorVersion)
        {
            return $"Microsoft Edge {version} is older than the audited {inventoryLabel} minimum ({minimumMajorVersion}). No Edge policy will be changed.";
        }
        if (maximumMajorVersion is int maximum && version > maximum)
        {
            return $"Microsoft Edge {version} is newer than the audited {inventoryLabel} maximum ({maximum}). The selected Collections policy is unsupported. No Edge policy will be changed.";
        }
        return null;
    }
    /// <summary>
    /// Builds a reader over the real file system, with a null third constructor argument, and
    /// passes the given range to ReadEdgeSelection.
    /// </summary>
    private static string? GetEdgeUnavailableReason(
        int minimumMajorVersion,
        string inventoryLabel,
        int? maximumMajorVersion = null)
    {
        ApplicationPathPatternReader paths = new(
            File.GetAttributes,
            Directory.EnumerateFileSystemEntries,
            null);
        return ReadEdgeSelection(
            paths,
            Environment.GetFolderPath,
            ReadEdgeMajor,
            minimumMajorVersion,
            inventoryLabel,
            maximumMajorVersion);
    }
    /// <summary>
    /// Binds the real file system and folder lookup and delegates to the presence-only Brave
    /// overload.
    /// </summary>
    public static string? GetBraveUnavailableReason()
    {
        ApplicationPathPatternReader paths = new(
            File.GetAttributes,
            Directory.EnumerateFileSystemEntries,
            null);
        return GetBraveUnavailableReason(
            paths,
            Environment.GetFolderPath);
    }
    /// <summary>
    /// Presence-only Chrome check; unlike the background and balanced-memory checks, it reads no
    /// version.
    /// </summary>
    public static string? GetChromeUnavailableReason()
    {
        ApplicationPathPatternReader paths = new(
            File.GetAttributes,
            Directory.EnumerateFileSystemEntries,
            null);
        return GetChromeUnavailableReason(
            paths,
            Environment.GetFolderPath);
    }
}
