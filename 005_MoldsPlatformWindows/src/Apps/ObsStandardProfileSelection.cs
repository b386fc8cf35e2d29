/*
 * Finds the installed 64-bit OBS executables under the program-files roots and reads each one's
 * reported version. It confirms that the standard obs-studio configuration directory under
 * %APPDATA% exists, and that no portable-mode marker file sits in any install root. The results go
 * into an evidence record, which Observe passes through Validate before returning it.
 * SameSelection compares two records by what they select, ignoring their timestamps.
 * ValidateResources checks that a backup's quarantine and INI entries stay inside that selection.
 */
using Molds.Application;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Deserialization rejects any JSON property this record does not declare.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ObsStandardProfileObservation
{
    public required int SchemaVersion { get; init; }
    public required ApplicationIniFileContext Context { get; init; }
    public required string RootsDigest { get; init; }
    public required string ConfigurationDirectory { get; init; }
    public required IReadOnlyList<ApplicationBinaryVersion> ReportedBinaries { get; init; }
    public required IReadOnlyList<string> AbsentPortableMarkers { get; init; }
    public required long StartedAtTimestamp { get; init; }
    public required long CompletedAtTimestamp { get; init; }
    /// <summary>
    /// Left out of the JSON when no consumer was observed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ObsReviewedConsumerEvidence? ReviewedConsumer { get; init; }
    /// <summary>
    /// Always false, so a serialized copy also states that launch mode and consumer version were
    /// not verified by this evidence.
    /// </summary>
    public bool RuntimeLaunchModeVerified => false;
    public bool ConsumerVersionQualified => false;

    public override string ToString() =>
        "OBS selected standard profile and reported versions (not consumer or mutation qualification)";
}

internal sealed class ObsStandardProfileSelection
{
    /// <summary>
    /// The path reader resolves patterns with the same roots that Observe later uses to resolve the
    /// configuration path.
    /// </summary>
    internal ObsStandardProfileSelection(ApplicationFileRecipeRoots roots,
        Func<string, FileAttributes> attributes, Func<string, IEnumerable<string>> enumerate,
        Func<string, CancellationToken, Version> reportedVersion,
        ObsReviewedConsumerSelection? consumer = null)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(attributes);
        ArgumentNullException.ThrowIfNull(enumerate);
        ArgumentNullException.ThrowIfNull(reportedVersion);
        _roots = roots;
        _paths = new(attributes, enumerate, roots.Resolve);
        _reportedVersion = reportedVersion;
        _consumer = consumer;
    }

    /// <summary>
    /// Removes three directory levels, for example C:\Program Files\obs-studio\bin\64bit\obs64.exe
    /// becomes C:\Program Files\obs-studio.
    /// </summary>
    internal static string InstallRoot(string binary) =>
        Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(binary))!)!;

    internal ObsStandardProfileObservation Observe(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var started = Stopwatch.GetTimestamp();
        var binaries = new List<ApplicationBinaryVersion>();
        // Paths are deduplicated case-insensitively and sorted ordinally, so the same install
        // gives the same sequence every time that SameSelection compares.
        foreach (var path in _paths.ExpandAll(BinaryPatterns, token)
                     .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            if (!_paths.IsFile(path)) throw new InvalidDataException("Declared OBS executable is not a regular observed file.");
            var version = _reportedVersion(path, token); token.ThrowIfCancellationRequested();
            // System.Version uses -1 for missing parts, so a two-part version such as 30.1 is
            // rejected here, as is a major version of 0.
            if (version is null || version.Major <= 0 || version.Minor < 0 || version.Build < 0 || version.Revision < 0)
                throw new InvalidDataException("OBS reported executable version was not acquired.");
            binaries.Add(new(path, version.Major, version.Minor, version.Build, version.Revision));
        }
        // There is one pattern per program-files root, so at most two distinct executables can be
        // found.
        if (binaries.Count is < 1 or > 2) throw new InvalidDataException("OBS installation selection is missing or exceeds its declared binary scope.");
        var configuration = _roots.Resolve("%APPDATA%\\obs-studio");
        // The pattern must match exactly once and be a directory.
        if (_paths.Expand(configuration, token).Count != 1 || !_paths.IsDirectory(configuration))
            throw new InvalidDataException("The explicitly selected standard OBS configuration is not an observed directory.");
        var markers = Markers(binaries).ToArray();
        // Each marker path must match nothing, because a portable install would keep its
        // configuration somewhere other than %APPDATA%.
        foreach (var marker in markers)
            if (_paths.Expand(marker, token).Count != 0)
                throw new InvalidDataException("OBS portable marker requires a separate configuration selection.");
        token.ThrowIfCancellationRequested();
        var value = new ObsStandardProfileObservation
        {
            SchemaVersion = 1,
            Context = _roots.Context,
            RootsDigest = _roots.ScopeDigest,
            ConfigurationDirectory = configuration,
            ReportedBinaries = Array.AsReadOnly(binaries.ToArray()),
            AbsentPortableMarkers = Array.AsReadOnly(markers),
            StartedAtTimestamp = started,
            CompletedAtTimestamp = Stopwatch.GetTimestamp()
        };
        // The consumer sees the base record, and `with` then adds its result to a copy.
        if (_consumer is not null)
            value = value with { ReviewedConsumer = _consumer.Observe(value, token) };
        // Running Validate here means Observe never returns a record that Validate would reject.
        Validate(value);
        return value;
    }

    internal static void Validate(ObsStandardProfileObservation value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ApplicationIniFileBinding.ValidateContext(value.Context);
        // The digest must be exactly 64 uppercase hex characters, and lowercase fails.
        if (value.SchemaVersion != 1 || value.RootsDigest is not { Length: 64 }
            || value.RootsDigest.Any(c => c is not (>= '0' and <= '9' or >= 'A' and <= 'F'))
            || !Ordinary(value.ConfigurationDirectory)
            || Path.GetFileName(value.ConfigurationDirectory) != "obs-studio"
            || value.StartedAtTimestamp < 0 || value.CompletedAtTimestamp < value.StartedAtTimestamp
            || value.ReportedBinaries is not { Count: >= 1 and <= 2 }
            || value.AbsentPortableMarkers is null)
            throw new InvalidDataException("Captured OBS standard-profile evidence is incomplete.");
        // Duplicates are caught case-insensitively, while the suffix check below is
        // case-sensitive.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var binary in value.ReportedBinaries)
        {
            if (binary is null || !Ordinary(binary.Path)
                || !binary.Path.EndsWith("\\obs-studio\\bin\\64bit\\obs64.exe", StringComparison.Ordinal)
                || !paths.Add(binary.Path) || binary.Major <= 0 || binary.Minor < 0 || binary.Build < 0 || binary.Revision < 0)
                throw new InvalidDataException("Captured OBS reported executable selection is invalid.");
        }
        // Markers are recomputed from the binaries and must match in content and order, so a
        // record cannot leave out a checked marker.
        if (!value.AbsentPortableMarkers.SequenceEqual(Markers(value.ReportedBinaries), StringComparer.Ordinal))
            throw new InvalidDataException("Captured OBS portable-marker observation does not cover the selected installations.");
        if (value.ReviewedConsumer is not null)
            ObsReviewedConsumerSelection.Validate(value.ReviewedConsumer, value);
    }

    /// <summary>
    /// A path counts only if TryReadFilePath returns it unchanged.
    /// </summary>
    private static bool Ordinary(string path) =>
        Security.WindowsTrustVerifier.TryReadFilePath(path, out var actual) && actual == path;

    /// <summary>
    /// Invalid input throws instead of returning false; SchemaVersion and the timestamps are not
    /// compared, so observations taken at different times can match.
    /// </summary>
    internal static bool SameSelection(ObsStandardProfileObservation a, ObsStandardProfileObservation b)
    {
        Validate(a); Validate(b);
        return a.Context == b.Context && a.RootsDigest == b.RootsDigest
            && a.ConfigurationDirectory == b.ConfigurationDirectory
            && a.ReportedBinaries.SequenceEqual(b.ReportedBinaries)
            && a.AbsentPortableMarkers.SequenceEqual(b.AbsentPortableMarkers, StringComparer.Ordinal)
            && ((a.ReviewedConsumer is null && b.ReviewedConsumer is null)
                || (a.ReviewedConsumer is not null && b.ReviewedConsumer is not null
                    && ObsReviewedConsumerSelection.SameSelection(a.ReviewedConsumer, b.ReviewedConsumer)));
    }

    /// <summary>
    /// The record must also match this instance's roots, not just be well formed.
    /// </summary>
    internal void ValidateResources(ObsStandardProfileObservation value, ApplicationOptimizationBackup backup)
    {
        Validate(value);
        if (value.Context != _roots.Context || value.RootsDigest != _roots.ScopeDigest
            || value.ConfigurationDirectory != _roots.Resolve("%APPDATA%\\obs-studio"))
            throw new InvalidDataException("OBS selection differs from its acquired account and configuration roots.");
        foreach (var item in backup.Quarantine)
        {
            var configured = item.OriginalPath == Path.Combine(value.ConfigurationDirectory, "logs")
                || item.OriginalPath == Path.Combine(value.ConfigurationDirectory, "crashes");
            // The trailing backslash keeps a sibling such as C:\Program Files\obs-studio-old from
            // matching the root C:\Program Files\obs-studio.
            var installed = value.ReportedBinaries.Any(b => item.OriginalPath.StartsWith(InstallRoot(b.Path) + "\\", StringComparison.Ordinal));
            // Each quarantined path must be exactly the logs or crashes directory, or lie
            // somewhere under a selected install root.
            if (!configured && !installed) throw new InvalidDataException("Selected OBS resource has no corresponding acquired installation or configuration.");
        }
        // Every INI entry must be global.ini in the configuration directory; an empty list passes.
        if (backup.IniFiles.Any(f => f.FilePath != Path.Combine(value.ConfigurationDirectory, "global.ini")))
            throw new InvalidDataException("Selected OBS preference differs from its explicit standard configuration.");
    }

    private static readonly string[] BinaryPatterns =
    [
        "%PROGRAMFILES%\\obs-studio\\bin\\64bit\\obs64.exe",
        "%PROGRAMFILES(X86)%\\obs-studio\\bin\\64bit\\obs64.exe"
    ];
    private static readonly string[] MarkerNames =
        ["portable_mode", "obs_portable_mode", "portable_mode.txt", "obs_portable_mode.txt"];

    /// <summary>
    /// Gives four paths per install root, so two distinct roots give eight and two binaries sharing
    /// one root give four after case-insensitive deduplication; the paths are ordered ordinally.
    /// </summary>
    private static IEnumerable<string> Markers(IEnumerable<ApplicationBinaryVersion> binaries) =>
        binaries.SelectMany(b => MarkerNames.Select(n => Path.Combine(InstallRoot(b.Path), n)))
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal);

    private readonly ApplicationFileRecipeRoots _roots;
    /// <summary>
    /// Expands path patterns and classifies files and directories through the injected attributes
    /// and enumerate delegates.
    /// </summary>
    private readonly ApplicationPathPatternReader _paths;
    private readonly Func<string, CancellationToken, Version> _reportedVersion;
    private readonly ObsReviewedConsumerSelection? _consumer;
}
