/*
 * Prefixes selected unavailable-detection messages with install evidence, and answers
 * install-presence queries for the steam id or an application optimisation id. Both paths expand
 * path patterns through an ApplicationPathPatternReader over File.GetAttributes and
 * Directory.EnumerateFileSystemEntries. The public overloads only supply that native reader to the
 * internal ones. The listed filesystem and data errors are caught: Annotate then returns the
 * detection untouched, and ObserveInstalled returns null.
 */
using System.Security;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Apps;

/// <summary>Annotates pending application optimisation detections with concrete install evidence.</summary>
public static class ApplicationTransportPresenceObserver
{
    /// <summary>
    /// Reasons for application changes that remain unavailable until their transports are qualified.
    /// Only these exact reasons are annotated.
    /// </summary>
    private static readonly Dictionary<string, string> PendingReasons = new(
        StringComparer.Ordinal)
    {
        ["apps.optimize-brave"] =
            "Brave changes are unavailable until the mixed policy, file and recovery transport is qualified.",
        ["apps.optimize-discord"] =
            "Discord file changes are unavailable until the selected context and native recovery transport are qualified.",
        ["apps.optimize-edge"] =
            "Edge policy and file changes are unavailable until the selected context, existing-key and file recovery transports are qualified.",
        ["apps.optimize-obs"] =
            "OBS file changes are unavailable until the selected context and native recovery transport are qualified.",
        ["apps.optimize-spotify"] =
            "Spotify file changes are unavailable until the selected context and native recovery transport are qualified."
    };

    /// <summary>Steam's client executable paths.</summary>
    public static readonly IReadOnlyList<string> SteamEvidencePaths =
    [
        "%ProgramFiles(x86)%\\Steam\\steam.exe",
        "%ProgramFiles%\\Steam\\steam.exe"
    ];

    /// <remarks>
    /// Only a pending reason is annotated with install evidence; any other detection is
    /// returned unchanged.
    /// </remarks>
    public static TweakDetection Annotate(
        string tweakId, TweakDetection detection, CancellationToken cancellationToken)
        => Annotate(tweakId, detection, NativePaths(), cancellationToken);
    internal static TweakDetection Annotate(
        string tweakId, TweakDetection detection, ApplicationPathPatternReader paths, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(detection);
        ArgumentNullException.ThrowIfNull(paths);
        // The message must equal the pending reason exactly, so an annotated message no longer
        // matches and is never prefixed twice.
        if (detection.Applicability != Applicability.NotApplicable ||
            !PendingReasons.TryGetValue(tweakId, out var reason) ||
            !string.Equals(detection.Message, reason, StringComparison.Ordinal))
        {
            return detection;
        }
        bool installed;
        try
        {
            installed = IsInstalled(
                WindowsApplicationOptimizationCatalog.FileRecipeDefinition(tweakId), paths, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidDataException or ArgumentException or NotSupportedException or SecurityException)
        {
            // On a read failure the original message is kept, so no install claim is made without
            // evidence.
            return detection;
        }
        // For example, apps.optimize-obs with an existing obs64.exe becomes "Installed on this PC.
        // " followed by the unchanged reason.
        return detection with
        {
            Message = (installed ? "Installed on this PC. " : "Not installed on this PC. ") +
                reason
        };
    }
    private static bool IsInstalled(
        ApplicationOptimizationDefinition definition,
        ApplicationPathPatternReader paths,
        CancellationToken cancellationToken)
    {
        if (definition.Id != "apps.optimize-obs")
        {
            // For ids other than apps.optimize-obs, any expanded path counts as evidence, with no
            // IsFile check.
            return paths.ExpandAll(definition.InstallEvidencePaths, cancellationToken).Count > 0;
        }
        // OBS counts only an existing obs64.exe file.
        var obsBasenamePatterns = definition.InstallEvidencePaths
            .Where(path => string.Equals(
                Path.GetFileName(path), "obs64.exe", StringComparison.OrdinalIgnoreCase));
        // Only patterns whose final segment is obs64.exe are expanded, and a match counts only
        // when IsFile confirms it; with no such patterns the result is false.
        foreach (var path in paths.ExpandAll(obsBasenamePatterns, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (paths.IsFile(path)) { return true; }
        }
        return false;
    }
    /// <summary>
    /// Observes filesystem-only install evidence for Steam or an application optimisation;
    /// null when the id is unknown or the evidence cannot be read.
    /// </summary>
    public static bool? ObserveInstalled(string presenceId, CancellationToken cancellationToken = default)
        => ObserveInstalled(presenceId, NativePaths(), cancellationToken);
    internal static bool? ObserveInstalled(
        string presenceId, ApplicationPathPatternReader paths, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(paths);
        try
        {
            if (presenceId == "steam")
            {
                // The steam id needs no catalog entry, only a file at one of SteamEvidencePaths.
                foreach (var path in paths.ExpandAll(SteamEvidencePaths, cancellationToken))
                {
                    if (paths.IsFile(path)) { return true; }
                }
                return false;
            }
            // An unknown id yields null rather than false, so callers can tell an unknown id from
            // a missing install.
            if (!WindowsApplicationOptimizationCatalog.IsApplicationOptimizationId(presenceId))
            {
                return null;
            }
            return IsInstalled(
                WindowsApplicationOptimizationCatalog.FileRecipeDefinition(presenceId), paths, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidDataException or ArgumentException or NotSupportedException or SecurityException)
        { return null; }
    }
    private static ApplicationPathPatternReader NativePaths() => new(
        File.GetAttributes,
        Directory.EnumerateFileSystemEntries,
        null);
}
