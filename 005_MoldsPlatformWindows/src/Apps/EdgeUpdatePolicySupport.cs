using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using Molds.Core.Domain;
using Molds.Application.Contracts;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Privacy;

namespace Molds.Platform.Windows.Apps;
/// <summary>Reads exact Edge Update provenance before opening channel-default policy targets.</summary>
internal static partial class EdgeUpdatePolicySupport
{
    /// <summary>
    /// Upper bound on a service binary path in bytes; nothing in this file reads it.
    /// </summary>
    private const int MaximumBinaryPathBytes = 8192;
    internal static string? GetUnavailableReason() => GetUnavailableReason(EdgeChannelUpdateMode.StableManual);
    /// <summary>
    /// Production wiring: real file system, folder lookup, service configuration probe, file
    /// version reader and the fresh domain-join reading.
    /// </summary>
    internal static string? GetUnavailableReason(EdgeChannelUpdateMode mode) => GetUnavailableReason(
        mode,
        new(File.GetAttributes, Directory.EnumerateFileSystemEntries),
        Environment.GetFolderPath,
        service => WindowsServiceStatusProbe.ReadBaseConfigurationDetails(service),
        ReadReportedVersion,
        WindowsApplicationOptimizationTweak.ReadFreshEdgeAdDomainJoined);
    internal static string? GetUnavailableReason(ApplicationPathPatternReader paths,
        Func<Environment.SpecialFolder, string> readRoot,
        Func<string, ServiceBaseConfigurationObservation> readService,
        Func<string, Version> readVersion,
        Func<bool?> readJoined) => GetUnavailableReason(
            EdgeChannelUpdateMode.StableManual,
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
        // Resolving the definition first means an unknown mode fails before any probe runs.
        var definition = EdgeManualUpdatePolicyDefinition.For(mode);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(readRoot);
        ArgumentNullException.ThrowIfNull(readService);
        ArgumentNullException.ThrowIfNull(readVersion);
        ArgumentNullException.ThrowIfNull(readJoined);
        try
        {
            var joined = readJoined();
            // An unknown membership is treated as failed acquisition rather than as "not joined",
            // so it never turns into a plain refusal reason.
            if (!joined.HasValue) throw new InvalidDataException("Domain membership was not acquired.");
            if (!joined.Value)
                return "The Edge Update channel-default policy requires acquired Active Directory domain membership. No policy will be changed.";
            var browser = BrowserPrivacySupport.GetEdgeInstallationUnavailableReason(paths, readRoot);
            if (browser is not null) return browser;
            // Case-insensitive so both services pointing at one updater executable count it, and
            // read its version, only once.
            var executables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var serviceName in new[] { "edgeupdate", "edgeupdatem" })
            {
                var observation = readService(serviceName);
                // A missing observation, one for a different service, or one whose completion
                // precedes its start is rejected as an untrustworthy reading.
                if (observation is null || !string.Equals(
                        observation.ServiceName,
                        serviceName,
                        StringComparison.OrdinalIgnoreCase)
                    || observation.CompletedAtUtc < observation.StartedAtUtc)
                    throw new InvalidDataException("Updater service acquisition is incomplete.");
                // A service that is absent with no configuration is skipped; absence with
                // configuration falls through and fails the completeness check below.
                if (observation.ServiceAbsent && observation.Configuration is null) continue;
                if (!observation.ReadSucceeded || observation.Configuration is not { } details ||
                    observation.ErrorCode is not null || observation.IncompleteReason is not null)
                    throw new InvalidDataException("Updater service configuration was not acquired.");
                var path = ParseServiceExecutable(details.BinaryPath);
                var matches = paths.ExpandAll(path);
                // The parsed path must name exactly one existing file and expand to itself, so a
                // path containing wildcards or resolving elsewhere is refused.
                if (matches.Count != 1 || !string.Equals(matches[0], path, StringComparison.OrdinalIgnoreCase) ||
                    !paths.IsFile(matches[0]))
                    throw new InvalidDataException("Updater executable acquisition is incomplete.");
                executables.Add(path);
            }
            // Every component must be non-negative; a Version built without build or revision
            // reports -1 there, so such a two-part version fails here.
            var versions = executables.Select(path => readVersion(path) is { Major: >= 0, Minor: >= 0, Build: >= 0, Revision: >= 0 } version
                ? version
                : throw new InvalidDataException("Updater version acquisition is incomplete.")).ToArray();
            // Both services absent gives an empty set, which is a refusal reason rather than an
            // error.
            if (versions.Length == 0)
                return "Neither declared Edge Update service is installed. No Edge Update policy key will be created.";
            // Any single updater below the minimum blocks the policy, e.g. one at the minimum and
            // one just below it still refuses.
            return versions.Any(version => version < definition.MinimumUpdaterVersion)
                ? $"A reported Edge Update version is outside the supported {definition.MinimumUpdaterVersion}-or-later subset. No policy will be changed."
                : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or
            SecurityException or Win32Exception or ArgumentException or NotSupportedException)
        {
            throw new InvalidDataException("Edge Update executable, version or domain acquisition was incomplete; no installation absence or policy support was inferred.");
        }
    }
    /// <summary>
    /// Returns null when the file carries no file version string, which the caller treats as
    /// incomplete acquisition.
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
