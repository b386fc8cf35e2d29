/*
 * Immutable record holding one captured tweak state as JSON text, with its tweak ID, schema
 * version and UTC capture time.
 */
namespace Molds.Core.Domain;

public sealed record BackupArtifact
{
    public required string TweakId { get; init; }

    public required int SchemaVersion { get; init; }

    public required DateTimeOffset CapturedAtUtc { get; init; }

    public required string PayloadJson { get; init; }

    /// <summary>
    /// Defaults to an empty map with ordinal keys.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
}
