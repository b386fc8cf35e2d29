using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Application;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// One runtime requirement for a directory: the locales its consumer needs and the digest of the
/// dependency being acquired.
/// </summary>
internal sealed record ObsLocaleDirectoryRequirement(
    string Directory,
    IReadOnlyList<string> RequiredLocales,
    string Consumer,
    string DependencyDigest);

/// <summary>
/// Runtime requirement for the OBS locales used at one installation directory.
/// </summary>
internal sealed record ObsAutomaticLocaleRequirement(
    string InstallationDirectory,
    IReadOnlyList<string> RequiredLocales,
    string InputsDigest)
{
    /// <summary>
    /// Single-locale shorthand that wraps the locale in a one-element read-only list.
    /// </summary>
    internal ObsAutomaticLocaleRequirement(string installationDirectory, string locale, string inputsDigest)
        : this(installationDirectory, Array.AsReadOnly(new[] { locale }), inputsDigest) { }
}

/// <summary>Observation parameters for automatic OBS locale consumers.</summary>
internal sealed record ObsAutomaticLocaleObservation(
    ApplicationIniFileContext Context,
    long StartedTimestamp,
    long EndedTimestamp,
    IReadOnlyList<ObsAutomaticLocaleRequirement> Installations)
{
    /// <summary>
    /// This is set through an initializer rather than a positional parameter, but record equality
    /// still compares it along with the positional members.
    /// </summary>
    internal ObsAutomaticMappingEvidence Evidence { get; init; }
}

/// <summary>
/// Observation parameters for the language resources of one OBS module directory.
/// </summary>
internal sealed record ObsModuleLocaleObservation(
    ApplicationIniFileContext Context,
    long StartedTimestamp,
    long EndedTimestamp,
    string Directory,
    string DefaultLocale,
    string? ConsumerEvidenceDigest);

/// <summary>
/// Configured OBS locale state of a product together with the directory requirements derived from it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ObsConfiguredLocaleEvidence
{
    /// <summary>
    /// Deserialization throws if any required member is missing from the JSON, and the Disallow
    /// attribute also rejects unknown properties.
    /// </summary>
    public required int SchemaVersion { get; init; }

    public required ObsLocaleConfigurationLayout Layout { get; init; }

    public required ApplicationIniFileContext Context { get; init; }

    public required string RootsDigest { get; init; }

    public required string ConfigurationFile { get; init; }

    public required string ConfiguredLanguage { get; init; }

    public required IReadOnlyList<ObsLocaleConfigSource> Sources { get; init; }

    public required IReadOnlyList<ObsLocaleDirectoryRequirement> Directories { get; init; }

    public required long StartedTimestamp { get; init; }

    public required long EndedTimestamp { get; init; }

    /// <summary>
    /// This is the only member not marked required, so JSON without it still deserializes.
    /// </summary>
    public ObsAutomaticMappingEvidence AutomaticEvidence { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, so logging an instance prints this fixed text
    /// instead of every member's value.
    /// </summary>
    public override string ToString()
        => "Acquired OBS locale requirements (GET dependencies,not restore or native authority)";
}
