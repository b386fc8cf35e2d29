namespace Molds.Core.Domain;

/// <summary>
/// The canonical identity of the capability that carries independent graphics-adapter
/// enumeration status. The status is information in its own right, never a throttled
/// copy of the diagnostic list capability or a generic integer.
/// </summary>
public static class GraphicsAdapterEnumerationStatusContract
{
    /// <summary>Capability key under which the status is reported.</summary>
    public const string CapabilityKey = "GraphicsAdapterEnumerationStatus";

    /// <summary>The canonical non-culture-sensitive spelling of each status value.</summary>
    public static string Serialize(GraphicsAdapterEnumerationStatus status) => status switch
    {
        GraphicsAdapterEnumerationStatus.Complete => nameof(GraphicsAdapterEnumerationStatus.Complete),
        GraphicsAdapterEnumerationStatus.Missing => nameof(GraphicsAdapterEnumerationStatus.Missing),
        GraphicsAdapterEnumerationStatus.Incomplete => nameof(GraphicsAdapterEnumerationStatus.Incomplete),
        GraphicsAdapterEnumerationStatus.Ambiguous => nameof(GraphicsAdapterEnumerationStatus.Ambiguous),
        GraphicsAdapterEnumerationStatus.DetectionError => nameof(GraphicsAdapterEnumerationStatus.DetectionError),
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown graphics-adapter enumeration status."),
    };

    /// <summary>Parses the canonical spelling; throws for anything else.</summary>
    public static GraphicsAdapterEnumerationStatus Parse(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        return TryParse(value, out var status)
            ? status
            : throw new FormatException($"'{value}' is not a canonical graphics-adapter enumeration status.");
    }

    /// <summary>
    /// Parses only the exact canonical spelling: no case folding, invariant-variant match,
    /// trimming, or substitution. Unknown values stay unparsed.
    /// </summary>
    public static bool TryParse(string? value, out GraphicsAdapterEnumerationStatus status)
    {
        // Missing is only a placeholder for the out value when parsing fails; callers must check
        // the return value.
        status = GraphicsAdapterEnumerationStatus.Missing;

        // The round trip through Serialize rejects numeric strings such as "1" and comma-joined
        // flag forms that Enum.TryParse would otherwise accept, so only the exact name is parsed.
        if (value is null
            || !Enum.TryParse<GraphicsAdapterEnumerationStatus>(value, ignoreCase: false, out var parsed)
            || !Enum.IsDefined(parsed)
            || !string.Equals(value, Serialize(parsed), StringComparison.Ordinal))
        {
            return false;
        }

        status = parsed;
        return true;
    }
}
