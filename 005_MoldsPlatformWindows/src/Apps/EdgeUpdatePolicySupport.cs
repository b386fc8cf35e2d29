/*
 * Decides whether an Edge Update channel-default policy can be applied, returning null when it
 * can, a sentence explaining why it cannot, or throwing InvalidDataException when any evidence was
 * not fully read. The deciding overload checks acquired domain membership first, then the Edge
 * installation, then the configuration of both updater services. Their binary paths are parsed
 * into executables, confirmed as existing files and deduplicated before their file versions are
 * compared with the mode's minimum updater version. The shorter overloads only supply ManualOnly
 * or the native readers for folders, service configuration, versions and domain state.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using Molds.Core.Domain;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Privacy;

namespace Molds.Platform.Windows.Apps;
/// <summary>Reads exact Edge Update provenance before opening channel-default policy targets.</summary>
internal static partial class EdgeUpdatePolicySupport
{
    /// <summary>
    /// Upper bound on a service binary path in bytes, terminator included.
    /// </summary>
    private const int MaximumBinaryPathBytes = 8192;
    /// <summary>
    /// Uses ManualOnly as the mode together with the native readers.
    /// </summary>
    internal static string? GetUnavailableReason() => GetUnavailableReason(EdgeChannelUpdateMode.ManualOnly);
    /// <summary>
    /// Binds the real file system, special-folder lookup, service configuration probe, file version
    /// reader and fresh domain-join read, so only the mode varies.
    /// </summary>
    internal static string? GetUnavailableReason(EdgeChannelUpdateMode mode) => GetUnavailableReason(
        mode,
        new(File.GetAttributes, Directory.EnumerateFileSystemEntries),
        Environment.GetFolderPath,
        service => WindowsServiceStatusProbe.ReadBaseConfigurationDetails(service),
        ReadReportedVersion,
        WindowsApplicationOptimizationTweak.ReadFreshEdgeAdDomainJoined);
    /// <summary>
    /// Lets callers inject every reader while keeping ManualOnly as the mode.
    /// </summary>
    internal static string? GetUnavailableReason(ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot,
        Func<string, ServiceBaseConfigurationObservation> readService,
        Func<string, Version> readVersion,
        Func<bool?> readJoined) => GetUnavailableReason(
            EdgeChannelUpdateMode.ManualOnly,
            paths,
            readRoot,
            readService,
            readVersion,
            readJoined);
    internal static string? GetUnavailableReason(
        EdgeChannelUpdateMode mode,
        ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot,
        Func<string, ServiceBaseConfigurationObservation> readService,
        Func<string, Version> readVersion,
        Func<bool?> readJoined)
    {
        var definition = EdgeManualUpdatePolicyDefinition.For(mode);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(readRoot);
        ArgumentNullException.ThrowIfNull(readService);
        ArgumentNullException.ThrowIfNull(readVersion);
        ArgumentNullException.ThrowIfNull(readJoined);
        try
        {
            // Domain membership is checked before any file or service is touched: null means it
            // could not be read and becomes an error, while false yields a plain refusal.
            var joined = readJoined();
            if (!joined.HasValue) throw new InvalidDataException("Domain membership was not acquired.");
            if (!joined.Value)
                return "The Edge Update channel-default policy requires acquired Active Directory domain membership. No policy will be changed.";
            var browser = BrowserPrivacySupport.GetEdgeInstallationUnavailableReason(paths, readRoot);
            if (browser is not null) return browser;
            var executables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both updater services are examined, and each one that is present must resolve to a
            // verified executable; the case-insensitive set keeps one entry when they share a
            // binary, so its version is read once.
            foreach (var serviceName in new[] { "edgeupdate", "edgeupdatem" })
            {
                var observation = readService(serviceName);
                // An observation naming another service, or one whose completion time precedes its
                // start, is treated as unreliable rather than as absence.
                if (observation is null || !string.Equals(
                        observation.ServiceName,
                        serviceName,
                        StringComparison.OrdinalIgnoreCase)
                    || observation.CompletedAtUtc < observation.StartedAtUtc)
                    throw new InvalidDataException("Updater service acquisition is incomplete.");
                // Only a service reported absent with no configuration is skipped; absent with a
                // configuration still goes through the full checks below.
                if (observation.ServiceAbsent && observation.Configuration is null) continue;
                if (!observation.ReadSucceeded || observation.Configuration is not { } details ||
                    observation.ErrorCode is not null || observation.IncompleteReason is not null)
                    throw new InvalidDataException("Updater service configuration was not acquired.");
                var path = ParseServiceExecutable(details.BinaryPath);
                // The parsed path is used as a pattern and must expand to exactly itself and name
                // an existing file, so several matches, a different match or no file are all
                // rejected.
                var matches = paths.Expand(path);
                if (matches.Count != 1 || !string.Equals(matches[0], path, StringComparison.OrdinalIgnoreCase) ||
                    !paths.IsFile(matches[0]))
                    throw new InvalidDataException("Updater executable acquisition is incomplete.");
                executables.Add(path);
            }
            // The property pattern fails on a null version and on any undefined component, which
            // Version reports as -1, so a two-part version such as 1.3 throws.
            var versions = executables.Select(path => readVersion(path) is { Major: >= 0, Minor: >= 0, Build: >= 0, Revision: >= 0 } version
                ? version
                : throw new InvalidDataException("Updater version acquisition is incomplete.")).ToArray();
            // An empty list means both services were skipped as absent.
            if (versions.Length == 0)
                return "Neither declared Edge Update service is installed. No Edge Update policy key will be created.";
            return versions.Any(version => version < definition.MinimumUpdaterVersion)
                ? $"A reported Edge Update version is outside the supported {definition.MinimumUpdaterVersion}-or-later subset. No policy will be changed."
                : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or
            SecurityException or Win32Exception or ArgumentException or NotSupportedException)
        {
            // Every listed failure, including the InvalidDataExceptions raised above, is replaced
            // by this one message without an inner exception, so callers cannot tell which step
            // failed.
            throw new InvalidDataException("Edge Update executable, version or domain acquisition was incomplete; no installation absence or policy support was inferred.");
        }
    }
    /// <summary>
    /// Takes the executable from a service binary path: the quoted part when it starts with a
    /// quote, otherwise the text before the first space. The query text must be terminated UTF-16
    /// within the bound; environment variables are expanded, and the result must be a fully
    /// qualified .exe path.
    /// </summary>
    private static string ParseServiceExecutable(ServiceConfigurationText binaryPath)
    {
        // A null or multi-string value yields no bytes and so fails the length check.
        var bytes = binaryPath is { IsNull: false, IsMultiString: false } ? binaryPath.CopyQueryBytes() : [];
        // The smallest accepted buffer is 4 bytes, one UTF-16 character plus its two-byte
        // terminator; an odd length or a missing final zero pair means the value was not read
        // whole.
        if (bytes.Length is < 4 or > MaximumBinaryPathBytes || bytes.Length % sizeof(char) != 0 ||
            bytes[^1] != 0 || bytes[^2] != 0)
            throw new InvalidDataException("The updater service binary path was not acquired completely.");
        string text;
        // Little-endian, no byte order mark, and throwing on invalid sequences such as a lone
        // surrogate; the terminator is dropped before decoding.
        try { text = new System.Text.UnicodeEncoding(false, false, true).GetString(bytes, 0, bytes.Length - 2).TrimStart(); }
        catch (System.Text.DecoderFallbackException error)
        {
            throw new InvalidDataException("The updater service binary path is not valid UTF-16.", error);
        }
        // An embedded NUL is rejected rather than used as a cut-off point.
        if (text.Length == 0 || text.Contains('\0'))
            throw new InvalidDataException("The updater service binary path is missing.");
        string executable;
        if (text[0] == '"')
        {
            var close = text.IndexOf('"', 1);
            // The closing quote must exist and be followed by the end or by whitespace.
            if (close < 2 || close + 1 < text.Length && !char.IsWhiteSpace(text[close + 1]))
                throw new InvalidDataException("The quoted updater service binary path is malformed.");
            executable = text[1..close];
        }
        else
        {
            var space = text.IndexOfAny([' ', '\t']);
            executable = space < 0 ? text : text[..space];
        }
        // Variables are expanded only after the split, so an expanded value containing spaces
        // cannot move where the split falls.
        executable = Environment.ExpandEnvironmentVariables(executable);
        if (!Path.IsPathFullyQualified(executable) || executable.Contains('"') ||
            !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The updater service binary path does not name a qualified executable.");
        return executable;
    }

    /// <summary>
    /// Builds a four-part version from the file version fields only when the FileVersion string is
    /// present, otherwise null, which the caller's pattern turns into an error.
    /// </summary>
    private static Version? ReadReportedVersion(string executable)
    {
        var version = FileVersionInfo.GetVersionInfo(executable);
        return !String.IsNullOrWhiteSpace(version.FileVersion) && version.FileMajorPart >= 0 &&
            version.FileMinorPart >= 0 && version.FileBuildPart >= 0 && version.FilePrivatePart >= 0
            ? new(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart)
            : null;
    }
}
