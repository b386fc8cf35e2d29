/*
 * Turns a reported board and BIOS identity into a normalized form and a cache key, checks cached
 * schema references against size bounds and the tweak catalogue, and builds those references from
 * a parsed setup script. Key relies on Normalize, so any incomplete identity throws before a key
 * exists. Validate reuses Key and the catalogue to reject a malformed cache entry as a whole.
 * FirmwareRuntimeWriteLocks is separate in-memory state: a set of locked variables for each
 * context string, behind one lock.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Molds.Core.Bios.Nvram;

/// <summary>Exact BIOS firmware identity. Normalization requires non-empty parts; Unknown never normalizes.</summary>
public sealed record BiosFirmwareIdentity(
    string BoardManufacturer, string BoardProduct,
    string BiosVendor, string BiosVersion, string BiosReleaseDate);

public static class BiosFirmwareFingerprint
{
    public static BiosFirmwareIdentity Normalize(BiosFirmwareIdentity identity)
    {
        // Blank, "Unknown" in any case, text over 256 characters, or any control character fails
        // the whole identity, so a partial identity never yields a key.
        string Part(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Equals("Unknown",
                StringComparison.OrdinalIgnoreCase)
                || value.Length > 256 || value.Any(char.IsControl))
                throw new InvalidDataException("Complete bounded firmware identity required.");
            // Runs of whitespace collapse to one space before uppercasing, e.g. "  Maker   co "
            // becomes "MAKER CO".
            return Regex.Replace(value.Trim(), @"\s+", " ").ToUpperInvariant();
        }

        var date = Part(identity.BiosReleaseDate);
        // The date has already been through Part. Text in one of the three digit formats is
        // rewritten as yyyy-MM-dd so equal dates share a key; any other text stays as Part
        // returned it.
        if (DateTime.TryParseExact(date, ["MM/dd/yyyy", "yyyy-MM-dd", "yyyyMMdd"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed))
            date = parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        return new BiosFirmwareIdentity(Part(identity.BoardManufacturer), Part(identity.BoardProduct),
            Part(identity.BiosVendor), Part(identity.BiosVersion), date);
    }

    /// <summary>
    /// The key has a readable part and a hash. The readable part is lossy: each run of characters
    /// outside A-Z, 0-9, dot, underscore and hyphen becomes "_", and it is cut to 120 characters.
    /// </summary>
    public static string Key(BiosFirmwareIdentity identity)
    {
        var normal = Normalize(identity);
        var raw = new[] { normal.BoardManufacturer, normal.BoardProduct, normal.BiosVendor,
            normal.BiosVersion, normal.BiosReleaseDate };
        // The hash is taken over the JSON array rather than the joined text, so part boundaries
        // count. Parts "A_B","C" and "A","B_C" give the same readable text but different hashes.
        var hash = NvramVariableSnapshot.Hash(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(raw));
        var readable = Regex.Replace(string.Join("_", raw), "[^A-Z0-9._-]+", "_")
            .Trim('_', '.');
        // For parts "MAKER CO.","B1",... the readable text starts "MAKER_CO._B1". The first 24
        // characters of the hash are appended.
        return "bios_" + readable[..Math.Min(readable.Length, 120)] + "_" + hash[..24];
    }
}

/// <summary>A cited BIOS value and its catalogue-scoped question. Never an offset or a write sequence.</summary>
public sealed record BiosSchemaQuestionReference(
    string TweakId, string Question, string? Token, NvramReadOption[] Options,
    string? DocumentedDefaultHex);

public static class BiosSchemaReferences
{
    /// <summary>
    /// Upper bound, 8 MiB, on the decoded QuestionSource bytes checked in Validate.
    /// </summary>
    public const int MaximumScriptBytes = 8 * 1024 * 1024;

    public static void Validate(BiosSchemaCacheEntry entry)
    {
        if (entry?.Identity is null)
            throw new InvalidDataException("Missing schema reference identity.");
        // The key itself is discarded; the call only makes an incomplete identity throw.
        BiosFirmwareFingerprint.Key(entry.Identity);
        // A null BundledSourceSha256 passes this check. A non-null value must be exactly 64 hex
        // digits.
        if (entry.SchemaVersion != 1 || entry.Questions is null || entry.Questions.Length > 4096 ||
            entry.Provenance is not ("Bundled" or "ManualReference" or "QualifiedExportReference") ||
            entry.BundledSourceSha256 is { } sha && (sha.Length != 64 || !sha.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid schema reference envelope.");
        foreach (var question in entry.Questions)
        {
            // Each question must name a catalogue tweak and have 1 to 256 options with distinct
            // hex values, compared case-insensitively. A documented default must equal one
            // option's Hex exactly, which is a case-sensitive match.
            if (question is null || NvramTweakCatalog.Find(question.TweakId) is null ||
                string.IsNullOrWhiteSpace(question.Question) || question.Question.Length > 512 ||
                question.Question.Any(char.IsControl) ||
                question.Token is { } token && (token.Length > 64 || token.Any(char.IsControl)) ||
                question.Options is null || question.Options.Length is < 1 or > 256 ||
                question.Options.Any(o => o is null || o.Hex is null || o.Hex.Length is < 1 or > 16 ||
                    !o.Hex.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(o.Label) ||
                    o.Label.Length > 512 || o.Label.Any(char.IsControl)) ||
                question.Options.Select(o => o.Hex).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                    != question.Options.Length ||
                question.DocumentedDefaultHex is { } def &&
                    !question.Options.Any(o => o.Hex == def))
                throw new InvalidDataException("Invalid catalogue-scoped question reference.");
        }
        // The optional source is Base64. It is decoded, bounded, parsed, and its returned header
        // CRC is discarded. Every parsed block must then be a setup question alias of some
        // catalogue tweak.
        if (entry.QuestionSource is { } encoded)
        {
            byte[] decoded;
            try { decoded = Convert.FromBase64String(encoded); }
            catch (FormatException ex) { throw new InvalidDataException("Invalid encoded question source.", ex); }
            if (decoded.Length is < 1 or > MaximumScriptBytes)
                throw new InvalidDataException("Question source exceeds its bound.");
            var script = AmiHiiScriptParser.Parse(decoded);
            _ = ScewinQuestionPolicy.HeaderCrc(script);
            if (script.Blocks.Any(b => !NvramTweakCatalog.All.Any(d =>
                d.SetupQuestionAliases.Contains(b.QuestionName, StringComparer.OrdinalIgnoreCase))))
                throw new InvalidDataException("Only catalogue question source may be cached.");
        }
    }

    public static BiosSchemaQuestionReference[] FromScript(AmiHiiScript script)
    {
        // Scripts with more than 16,384 blocks, or with any block line longer than 4,096
        // characters, are rejected before any regex work.
        if (script.Blocks.Count > 16_384 || script.Blocks.Any(b =>
            b.Text.Split('\n').Any(line => line.Length > 4096)))
            throw new InvalidDataException("Schema reference exceeds the question bounds.");
        var refs = new List<BiosSchemaQuestionReference>();
        foreach (var tweak in NvramTweakCatalog.All)
        {
            foreach (var block in NvramTweakEvaluator.Evaluate(script, tweak).Blocks)
            {
                // Blocks with no Options line give no reference. The Options match index splits
                // the text: options are read only from it onward, the BIOS default only from
                // before it.
                var optionsMatch = Regex.Match(block.Text, @"^Options\s*=", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (!optionsMatch.Success) continue;
                // Options are lines like "*[01] Enabled". The optional "*" is dropped, the hex is
                // uppercased to "01", and the label goes through CleanQuestionName.
                var options = Regex.Matches(block.Text[optionsMatch.Index..],
                        @"(?:\*[ \t]*)?\[(?<hex>[A-Fa-f0-9]+)\][ \t]*(?<label>[^\r\n]*)\r?$",
                        RegexOptions.Multiline)
                    .Select(m => new NvramReadOption(m.Groups["hex"].Value.ToUpperInvariant(),
                        AmiHiiScriptParser.CleanQuestionName(m.Groups["label"].Value)))
                    .ToArray();
                // Takes a Token or Map String value, stopping before a trailing // comment.
                var token = Regex.Match(block.Text,
                    @"^(?:Token|Map String)\s*=\s*(?<value>[^\r\n]*?)(?=\s*//|\r?$)",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
                var documented = Regex.Match(block.Text[..optionsMatch.Index],
                    @"^BIOS Default\s*=\s*\[(?<hex>[A-Fa-f0-9]+)\]",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
                var defHex = documented.Success ? documented.Groups["hex"].Value.ToUpperInvariant() : null;
                refs.Add(new BiosSchemaQuestionReference(tweak.Id, block.QuestionName,
                    token.Success ? token.Groups["value"].Value.Trim() : null, options, defHex));
            }
        }
        return refs.ToArray();
    }
}

/// <summary>The discovered firmware operation gate: exclusive, context-local, volatile.</summary>
public sealed class FirmwareRuntimeWriteLocks
{
    /// <summary>
    /// A process-wide instance shared by callers that do not create their own.
    /// </summary>
    public static FirmwareRuntimeWriteLocks Shared { get; } = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, HashSet<NvramVariableId>> _locked = new(StringComparer.Ordinal);

    /// <summary>
    /// Adds to any existing set for the context. A null variable throws, but variables before it
    /// stay recorded.
    /// </summary>
    public void Record(string contextIdentity, IEnumerable<NvramVariableId> variables)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contextIdentity);
        ArgumentNullException.ThrowIfNull(variables);
        lock (_gate)
        {
            if (!_locked.TryGetValue(contextIdentity, out var set))
                _locked[contextIdentity] = set = new HashSet<NvramVariableId>();
            foreach (var variable in variables)
                set.Add(variable ?? throw new ArgumentException("A variable identity is required.",
                    nameof(variables)));
        }
    }

    /// <summary>
    /// True only when every given variable is locked for the context. An empty sequence returns
    /// false, and so does a context with no entry.
    /// </summary>
    public bool IsLocked(string contextIdentity, IEnumerable<NvramVariableId> variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        if (string.IsNullOrWhiteSpace(contextIdentity)) return false;
        lock (_gate)
        {
            if (!_locked.TryGetValue(contextIdentity, out var set)) return false;
            bool any = false;
            foreach (var variable in variables)
            {
                if (!set.Contains(variable)) return false;
                any = true;
            }
            return any;
        }
    }

    public bool HasAnyLock(string contextIdentity)
    {
        // A blank context counts as having no locks, so it returns false rather than throwing as
        // Record does.
        if (string.IsNullOrWhiteSpace(contextIdentity)) return false;
        lock (_gate)
            return _locked.TryGetValue(contextIdentity, out var set) && set.Count > 0;
    }
}
