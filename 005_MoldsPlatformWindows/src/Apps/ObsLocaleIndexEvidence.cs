using System.IO.MemoryMappedFiles;


namespace Molds.Platform.Windows.Apps;

/// <summary>Immutable exact ObsLocale observation supplied before any JSON parsing.</summary>
internal sealed record ObsLocaleIndexEvidence(
    string InstallationDirectory,
    ObsLocaleConfigSource Index,
    IReadOnlyList<string> OrderedTags,
    IReadOnlyList<string> PresentLocalePaths,
    IReadOnlyList<string> RequiredLocales,
    long StartedTimestamp,
    long EndedTimestamp);
