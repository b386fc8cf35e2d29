using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Molds.Core.Domain;

/// <summary>
/// Maps stored tweak identifiers from former names to their current names. Identifiers are
/// application data in plan files and the journal, not mutable public labels, so the file
/// loader rewrites legacy values on every load: saving that file later leaves no legacy
/// identifier behind, while the journal is append-only and keeps its legacy form for audit.
/// </summary>
public static class LegacyTweakIds
{
    // Former name retained only for recognizing a previous stored identifier.
#pragma warning disable CA1720 // Explicit compatibility constructs the legacy identifier.
    private static readonly string LegacyParityPrefix = FormerNames.Parity + ".";
    private static readonly string LegacyDriverRowPrefix = FormerNames.DriverRows + ".";
#pragma warning restore CA1720
    private const string MoldsPrefix = "molds.";
    /// <summary>
    /// Anchored pattern: a former prefix, a dot, then a lowercase letter or digit followed by
    /// lowercase letters, digits, dots or hyphens. An uppercase or empty suffix is not legacy.
    /// </summary>
    private static readonly Regex LegacyIdValue = new(
        "^(?:"
        + FormerNames.Parity + "|"
        + FormerNames.DriverRows
        + @")\.[a-z0-9][a-z0-9.\-]*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The markers include the opening quote, so only string tokens and property names that begin
    /// with a former prefix trigger the full rewrite.
    /// </summary>
    private static readonly byte[] ParityMarker = Encoding.UTF8.GetBytes(@"""" + FormerNames.Parity + ".");
    private static readonly byte[] DriverRowMarker = Encoding.UTF8.GetBytes(@"""" + FormerNames.DriverRows + ".");
    public static IReadOnlySet<string> FormerNvidiaDriverRowIds { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "molds.nvidia.acpi-d3-elpg",
        "molds.nvidia.contiguous-memory",
        "molds.nvidia.direct-flip-vrr",
        "molds.nvidia.disable-aspm",
        "molds.nvidia.disable-dma-remapping",
        "molds.nvidia.disable-ecc",
        "molds.nvidia.disable-gc5-gc6",
        "molds.nvidia.disable-hdcp",
        "molds.nvidia.disable-uvm",
        "molds.nvidia.keep-dram-active",
        "molds.nvidia.per-core-dpc",
        "molds.nvidia.streamline-watchdog",
        "molds.nvidia.unlock-perf-limits"
    };

    /// <summary>True for any identifier that was valid only under a former name.</summary>
    public static bool IsLegacy(string id) =>
        id is not null && LegacyIdValue.IsMatch(id);

    /// <summary>Current name for a stored identifier; the identifier itself when already current.</summary>
    public static string Canonical(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        if (!IsLegacy(id))
        {
            return id;
        }

        // Anything that is not under the verified-profile prefix must be under the driver-row
        // prefix, because IsLegacy matched one of the two.
        return id.StartsWith(LegacyParityPrefix, StringComparison.Ordinal)
            ? MoldsPrefix + id[LegacyParityPrefix.Length..]
            : MoldsPrefix + id[LegacyDriverRowPrefix.Length..];
    }

    /// <summary>
    /// Former identifiers under which a current identifier could have been stored. Only
    /// frozen historical DriverRows tweaks include the old driver-row prefix; current
    /// driver-row-named tweaks are first-class identifiers and are not aliased.
    /// </summary>
    public static IReadOnlyList<string> LegacyForms(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        // Identifiers outside the current prefix never had a legacy form.
        if (!id.StartsWith(MoldsPrefix, StringComparison.Ordinal))
        {
            return [];
        }

        var suffix = id[MoldsPrefix.Length..];
        // Only frozen driver-row identifiers get two legacy forms. For example,
        // "molds.nvidia.disable-ecc" maps to both "<DriverRows>.nvidia.disable-ecc" and
        // "<Parity>.nvidia.disable-ecc".
        return FormerNvidiaDriverRowIds.Contains(id)
            ? [LegacyDriverRowPrefix + suffix, LegacyParityPrefix + suffix]
            : [LegacyParityPrefix + suffix];
    }

    /// <summary>
    /// Returns the bytes with legacy plan-entity identifiers rewritten to their current names.
    /// Exact UTF-8 bytes are preserved when no legacy identifiers are present: callers hash
    /// the result, and re-save sites must report mutation only for a byte-changing load.
    /// Authored comments and trailing commas are accepted, matching the plan loader, so a
    /// readable plan cannot be discarded as corrupt merely for carrying an authoring marker
    /// and still fail hashing afterward. Resource or structure failures propagate as JSON
    /// errors and leave the plan non-authoritative for this operation.
    /// </summary>
    public static byte[] NormalizeJson(byte[] utf8Json)
    {
        ArgumentNullException.ThrowIfNull(utf8Json);
        // Cheap byte scan first: when no quoted legacy prefix appears anywhere, the caller gets
        // the very same array back, so hashes and re-save decisions stay untouched.
        if (!ContainsLegacyMarker(utf8Json))
        {
            return utf8Json;
        }

        // A UTF-8 byte order mark is dropped before reading because Utf8JsonReader rejects it; the
        // rewritten output therefore carries no BOM.
        var source = (ReadOnlySpan<byte>)utf8Json;
        if (source.StartsWith("\uFEFF"u8))
        {
            source = source[3..];
        }

        var reader = new Utf8JsonReader(source, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        using var output = new MemoryStream(utf8Json.Length);
        // SkipValidation lets the writer mirror the reader's token stream without its own
        // structure checks; relaxed escaping keeps non-ASCII and HTML-sensitive characters
        // unescaped, so rewritten text stays close to the source.
        using (var writer = new Utf8JsonWriter(
                   output,
                   new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = true }))
        {
            var changed = false;
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.StartObject:
                        writer.WriteStartObject();
                        break;
                    case JsonTokenType.EndObject:
                        writer.WriteEndObject();
                        break;
                    case JsonTokenType.StartArray:
                        writer.WriteStartArray();
                        break;
                    case JsonTokenType.EndArray:
                        writer.WriteEndArray();
                        break;
                    case JsonTokenType.PropertyName:
                    {
                        var name = reader.GetString()!;
                        var rewritten = Canonical(name);
                        // Canonical returns the same instance when nothing is legacy, so the
                        // reference check skips the string comparison in the common case.
                        changed |= !ReferenceEquals(name, rewritten) && name != rewritten;
                        writer.WritePropertyName(rewritten);
                        break;
                    }
                    case JsonTokenType.String:
                    {
                        var value = reader.GetString()!;
                        var rewritten = Canonical(value);
                        // Nested JSON is only tried when the whole value was not itself a legacy
                        // identifier, so an identifier is never rewritten twice.
                        if (ReferenceEquals(rewritten, value) && IsNestedJsonWithLegacyId(value))
                        {
                            rewritten = NormalizeNested(value);
                        }

                        changed |= value != rewritten;
                        writer.WriteStringValue(rewritten);
                        break;
                    }
                    case JsonTokenType.Number:
                        // Copy numbers byte-for-byte instead of round-tripping them through a
                        // double: large integral identifiers (Win32 error codes, counts) stay
                        // exact, so they cannot change hash and trigger a spurious re-save.
                        writer.WriteRawValue(reader.ValueSpan, skipInputValidation: true);
                        break;
                    case JsonTokenType.True:
                        writer.WriteBooleanValue(true);
                        break;
                    case JsonTokenType.False:
                        writer.WriteBooleanValue(false);
                        break;
                    case JsonTokenType.Null:
                        writer.WriteNullValue();
                        break;
                }
            }

            writer.Flush();
            // A marker can match without any full identifier qualifying, for example "bebny." with
            // nothing after the dot; in that case the input array is returned unchanged rather
            // than a re-serialised copy whose formatting, comments or escapes differ.
            if (!changed)
            {
                return utf8Json;
            }
        }

        // Comments and original whitespace are not carried into the rewritten output.
        return output.ToArray();
    }

    /// <summary>
    /// Plan documents may pack whole nested JSON units (such as a health check) inside a
    /// string member; those need rewriting and re-quoting with their quote characters kept
    /// escaped, since a raw quote inside a JSON string is illegal.
    /// </summary>
    private static bool IsNestedJsonWithLegacyId(string value) =>
        value.Length > 1
        && value[0] is '[' or '{'
        && (value.Contains("\"" + LegacyParityPrefix, StringComparison.Ordinal)
            || value.Contains("\"" + LegacyDriverRowPrefix, StringComparison.Ordinal));

    private static string NormalizeNested(string value)
    {
        try
        {
            // Recursion goes through the string overload, which re-encodes to UTF-8 and returns
            // the same string when nothing changed.
            return NormalizeJson(value);
        }
        catch (JsonException)
        {
            // Text that looks like nested JSON but fails to parse is kept as it stands instead of
            // failing the whole outer document.
            return value;
        }
        catch (InvalidOperationException)
        {
            return value;
        }
    }

    public static string NormalizeJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Unlike the byte marker, this check looks for the prefix without the leading quote, so it
        // admits more candidates; the byte overload then filters them again.
        if (!json.Contains(LegacyParityPrefix, StringComparison.Ordinal) && !json.Contains(LegacyDriverRowPrefix, StringComparison.Ordinal))
        {
            return json;
        }

        var input = Encoding.UTF8.GetBytes(json);
        var normalized = NormalizeJson(input);
        // A reference-equal result means nothing was rewritten, so the original string is returned
        // and no decode round trip happens.
        return ReferenceEquals(input, normalized) ? json : Encoding.UTF8.GetString(normalized);
    }

    private static bool ContainsLegacyMarker(ReadOnlySpan<byte> utf8)
    {
        // This only selects whether a full JSON rewrite runs; match precision lives in
        // rewrite-time Canonical(), which checks the full identifier pattern.
        return utf8.IndexOf(ParityMarker) >= 0 || utf8.IndexOf(DriverRowMarker) >= 0;
    }
}
