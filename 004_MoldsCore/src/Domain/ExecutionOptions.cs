/*
 * Immutable options record for one execution run; the two confirmation records are omitted from
 * JSON when null.
 */
using System.Text.Json.Serialization;

namespace Molds.Core.Domain;

public sealed record ExecutionOptions
{
    public ExecutionMode Mode { get; init; }
    public bool AdvancedConsent { get; init; }
    public string? BenchmarkSessionId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SmbClientStoredCacheRequestConfirmation? SmbClientStoredCacheConfirmation { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public QosNetworkControlStoredMappingsRequestConfirmation? QosNetworkControlStoredMappingsConfirmation { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary with ordinal, case-sensitive keys; a caller-supplied
    /// dictionary keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Properties { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
