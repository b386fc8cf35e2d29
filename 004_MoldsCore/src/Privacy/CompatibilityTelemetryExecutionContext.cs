/*
 * Writes and checks the JSON execution context stored in backup metadata, beside a schema version
 * and an originating transaction ID. Create serializes the system profile fields together with a
 * caller's observation. Read returns null only when none of the three metadata keys exists. It
 * throws InvalidDataException for any partial, mis-cased, oversized or malformed set. The five
 * property names produced by the anonymous type in Create must match the names Read accepts, or
 * newly written contexts will not read back.
 */
using System.Text.Json;
using Molds.Core.Domain;

namespace Molds.Core.Privacy;

/// <summary>Encodes the stable execution context bound to a stable apply backup.</summary>
public static class CompatibilityTelemetryExecutionContext
{
    public const string VersionKey = "execution-context-schema";
    public const string ContextKey = "execution-context";
    public const string OriginKey = "execution-origin-transaction";
    public const int MaximumContextCharacters = 64 * 1024;

    public static string Create(SystemProfile system, string observation)
    {
        ArgumentNullException.ThrowIfNull(system);
        // The observation is capped at 32,768 characters, half the context bound. A null version
        // must be rejected here because ToString is called on it below.
        if (string.IsNullOrWhiteSpace(observation) || observation.Length > 32 * 1024 ||
            string.IsNullOrWhiteSpace(system.OperatingSystem) || system.OperatingSystemVersion is null ||
            string.IsNullOrWhiteSpace(system.Architecture))
        {
            throw new InvalidDataException("The execution context observation is incomplete.");
        }
        var payload = new
        {
            system.OperatingSystem,
            WindowsVersion = system.OperatingSystemVersion.ToString(),
            system.Architecture,
            system.IsElevated,
            ConfigurationObservation = observation,
        };
        string context = JsonSerializer.Serialize(payload);
        // Rechecked after serializing because escaping lengthens text; each double quote in the
        // observation becomes two characters. An observation within its own cap can therefore
        // still yield JSON longer than 65,536 characters.
        if (context.Length > MaximumContextCharacters) throw new InvalidDataException("The execution context exceeds its application bound.");
        return context;
    }

    /// <summary>Returns null only for a legacy backup without the execution-context schema.</summary>
    public static (string Context, Guid OriginTransactionId)? Read(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        if (backup.Metadata is null) throw new InvalidDataException("Backup metadata is missing.");
        string[] keys = [VersionKey, ContextKey, OriginKey];
        // Presence is detected case-insensitively. A mis-cased key then counts as present and is
        // rejected below, instead of being mistaken for a legacy backup with no context.
        string[] present = backup.Metadata.Keys.Where(k => keys.Contains(k, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (present.Length == 0) return null;
        // Each key must appear once, in exact case; a key that is also present under another
        // casing raises the match count above three. The version must be "1", and the origin must
        // be a hyphenated "D" GUID other than Guid.Empty.
        if (present.Length != keys.Length || keys.Any(k => !backup.Metadata.Keys.Contains(k, StringComparer.Ordinal)) ||
            backup.Metadata[VersionKey] != "1" ||
            !Guid.TryParseExact(backup.Metadata[OriginKey], "D", out Guid origin) || origin == Guid.Empty)
        {
            throw new InvalidDataException("The saved execution context is missing, ambiguous or unsupported.");
        }
        string context = backup.Metadata[ContextKey];
        if (string.IsNullOrWhiteSpace(context) || context.Length > MaximumContextCharacters)
            throw new InvalidDataException("The saved execution context is empty or exceeds its bound.");
        try
        {
            using JsonDocument document = JsonDocument.Parse(context);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("The saved execution context is not an object.");
            string[] names = ["OperatingSystem", "WindowsVersion", "Architecture", "IsElevated", "ConfigurationObservation"];
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                // Only the five exact-case names are accepted. The case-insensitive set also
                // catches a property repeated in the JSON, which the enumeration would otherwise
                // yield twice.
                if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
                    throw new InvalidDataException("The saved execution context fields are ambiguous.");
                if (property.Name == "IsElevated")
                {
                    if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        throw new InvalidDataException("The saved elevation observation is not Boolean.");
                }
                else if (property.Value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.Value.GetString()))
                {
                    throw new InvalidDataException("The saved execution observation is incomplete.");
                }
            }
            if (seen.Count != names.Length) throw new InvalidDataException("The saved execution context is incomplete.");
            JsonElement windows = document.RootElement.GetProperty("WindowsVersion");
            if (!Version.TryParse(windows.GetString(), out _)) throw new InvalidDataException("The saved Windows version observation is invalid.");
        }
        catch (JsonException exception)
        {
            // Only JSON parse errors are wrapped here. The InvalidDataException thrown inside the
            // block is not a JsonException and passes through unchanged.
            throw new InvalidDataException("The saved execution context JSON is malformed.", exception);
        }
        return (context, origin);
    }
}
