/*
 * Loads a JSON catalog of BIOS settings from bytes or a stream and reports every problem it finds
 * as an issue with a path. Input is checked for size, valid JSON and schema version 1 before it is
 * deserialized into the document. If any of these early checks fails, the result has no catalog
 * and a single error. Otherwise the validator makes several passes: sources first, to build the id
 * map the later passes use, then entries, then conflict symmetry across all entries, then myths.
 * It collects issues instead of throwing, and only issues of Error severity make the result
 * unusable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Molds.Core.Bios;

/// <summary>Validation output. Errors make a catalog unusable; warnings are reviewable but survivable.</summary>
public sealed record BiosCatalogIssue(BiosCatalogIssueSeverity Severity, string Path, string Message);

/// <summary>
/// Result of loading a catalog. When <see cref="IsUsable"/> is false the catalog must not be used; the
/// reason is always present so the UI can explain itself rather than show nothing.
/// </summary>
public sealed record BiosCatalogLoadResult(BiosCatalogDocument? Catalog, IReadOnlyList<BiosCatalogIssue> Issues)
{
    /// <summary>
    /// Warnings never block use. A catalog whose only issue is the "Entry has no sources." warning
    /// is usable, while any Error makes it unusable. So does a null Catalog, as in every Refused
    /// result.
    /// </summary>
    public bool IsUsable => Catalog is not null && Issues.All(i => i.Severity != BiosCatalogIssueSeverity.Error);
}

/// <summary>
/// Reads a versioned JSON catalog strictly: unknown schema versions, oversized input and shape errors are
/// reported rather than guessed at.
/// </summary>
public static class BiosCatalogLoader
{
    /// <summary>Hard ceiling on catalog size so a swapped file cannot exhaust memory.</summary>
    public const int MaximumCatalogBytes = 4 * 1024 * 1024;

    /// <summary>
    /// One shared options instance is used both to deserialize in Load and to write in Serialize,
    /// so written output uses the same camelCase names and string enums that loading expects.
    /// </summary>
    public static JsonSerializerOptions SerializerOptions { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // These settings make reading strict: unknown properties, comments and trailing commas all
        // throw JsonException, which Load reports as a schema mismatch. MaxDepth is reused by the
        // version probe. Never means null properties are still written.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            AllowTrailingCommas = false,
            MaxDepth = 32,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// The checks run in order: empty, oversize, JSON validity and schema version, deserialization,
    /// then structural validation. Each of the earlier failures returns at once with one error.
    /// </summary>
    public static BiosCatalogLoadResult Load(ReadOnlySpan<byte> utf8Json)
    {
        if (utf8Json.Length == 0)
            return Refused("$", "Catalog is empty.");
        // The cap is inclusive, so an input of exactly MaximumCatalogBytes is accepted.
        if (utf8Json.Length > MaximumCatalogBytes)
            return Refused("$", $"Catalog exceeds {MaximumCatalogBytes} bytes.");

        // Peek the version first so a future catalog reports "unsupported version" instead of a shape error.
        try
        {
            using JsonDocument probe = JsonDocument.Parse(utf8Json.ToArray(),
                new JsonDocumentOptions { MaxDepth = SerializerOptions.MaxDepth });
            // The root must be an object whose schemaVersion is a JSON number that fits an int and
            // equals 1. A missing property, a string "1", the number 2 or a root array all get
            // this refusal.
            if (probe.RootElement.ValueKind != JsonValueKind.Object
                || !probe.RootElement.TryGetProperty("schemaVersion", out JsonElement version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out int found)
                || found != 1)
            {
                return Refused("$.schemaVersion", "Only schema version 1 is supported.");
            }
        }
        catch (JsonException ex)
        {
            // Malformed JSON is caught here. That means the catch around Deserialize only sees
            // shape errors in input that is already valid JSON.
            return Refused("$", "Catalog is not valid JSON: " + ex.Message);
        }

        BiosCatalogDocument? document;
        try
        {
            // The original span is deserialized again with the strict options. The probe only
            // checked the version, so unknown members or wrong types can still fail here.
            document = JsonSerializer.Deserialize<BiosCatalogDocument>(utf8Json, SerializerOptions);
        }
        catch (JsonException ex)
        {
            // The exception's JSON path points at the member that failed. The root path "$" is
            // used when none is available.
            return Refused(ex.Path ?? "$", "Catalog does not match the schema: " + ex.Message);
        }

        if (document is null)
            return Refused("$", "Catalog is null.");

        // Validator issues come back alongside the document even when they include errors. Callers
        // must check IsUsable rather than the presence of Catalog.
        return new BiosCatalogLoadResult(document, BiosCatalogValidator.Validate(document));
    }

    /// <summary>Load from a stream within the bounds. Reads at most the cap and rejects oversized input.</summary>
    public static BiosCatalogLoadResult Load(System.IO.Stream stream)
    {
        // The stream is read to its end but not disposed here, so ownership stays with the caller.
        ArgumentNullException.ThrowIfNull(stream);
        using var buffer = new System.IO.MemoryStream();
        byte[] chunk = new byte[81920];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            // The limit is checked before each chunk is written, so the buffer never grows past
            // the cap and reading stops early. For example, after 51 full chunks (4,177,920
            // bytes), another 81,920 would make 4,259,840, which exceeds 4,194,304 and is refused.
            if (buffer.Length + read > MaximumCatalogBytes)
                return Refused("$", $"Catalog exceeds {MaximumCatalogBytes} bytes.");
            buffer.Write(chunk, 0, read);
        }
        // An empty stream produces an empty array here, which the byte overload rejects as
        // "Catalog is empty."
        return Load(buffer.ToArray());
    }

    /// <summary>
    /// The output is indented and is not validated before it is returned.
    /// </summary>
    public static string Serialize(BiosCatalogDocument catalog) => JsonSerializer.Serialize(catalog, SerializerOptions);

    /// <summary>
    /// The result has a null catalog and one Error issue, so IsUsable is false.
    /// </summary>
    private static BiosCatalogLoadResult Refused(string path, string message) =>
        new(null, [new BiosCatalogIssue(BiosCatalogIssueSeverity.Error, path, message)]);
}

/// <summary>
/// Structural validation beyond what JSON Schema can express: identifier grammar, referential integrity,
/// risk-rule consistency, and the source requirement for plannable entries.
/// </summary>
public static partial class BiosCatalogValidator
{
    /// <summary>Bound on a single description so a catalog entry cannot smuggle unbounded text.</summary>
    public const int MaximumTextLength = 4000;

    /// <summary>
    /// An entry id is a lowercase alphanumeric head followed by one or more dot segments, each
    /// starting with a letter or digit and allowing hyphens. "cpu.smt" and "mem.xmp-profile" match.
    /// "cpu", "CPU.smt" and "cpu.-x" do not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(\\.[a-z0-9][a-z0-9-]*)+$", RegexOptions.CultureInvariant)]
    private static partial Regex EntryIdPattern();

    /// <summary>
    /// A source id has 1 to 64 characters: it starts with a letter or digit, and the rest may add
    /// dot, underscore and hyphen. For example, "amd-ppr_1.2" matches.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex SourceIdPattern();

    /// <summary>
    /// Only these kinds satisfy the official-source requirement for ConditionalOption entries.
    /// </summary>
    private static readonly BiosSourceKind[] OfficialKinds =
        [BiosSourceKind.OfficialVendor, BiosSourceKind.Standard, BiosSourceKind.Microsoft, BiosSourceKind.OemManual];

    public static IReadOnlyList<BiosCatalogIssue> Validate(BiosCatalogDocument catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var issues = new List<BiosCatalogIssue>();

        void Error(string path, string message) => issues.Add(new(BiosCatalogIssueSeverity.Error, path, message));
        void Warn(string path, string message) => issues.Add(new(BiosCatalogIssueSeverity.Warning, path, message));

        if (catalog.SchemaVersion != 1)
            Error("$.schemaVersion", "Unsupported schema version.");
        if (string.IsNullOrWhiteSpace(catalog.CatalogRevision))
            Error("$.catalogRevision", "Catalog revision is required.");

        // Sources with an invalid id, and later duplicates, are left out of this map. Entries and
        // myths that cite them are then reported as citing an unknown source id.
        var sources = new Dictionary<string, BiosSource>(StringComparer.Ordinal);
        for (int i = 0; i < catalog.Sources.Count; i++)
        {
            BiosSource source = catalog.Sources[i];
            string path = $"$.sources[{i}]";
            if (!SourceIdPattern().IsMatch(source.Id)) Error(path + ".id", "Invalid source id.");
            else if (!sources.TryAdd(source.Id, source)) Error(path + ".id", "Duplicate source id '" + source.Id + "'.");

            // The URL must parse as absolute with the https scheme, so an http or relative URL is
            // an error.
            if (!Uri.TryCreate(source.Url, UriKind.Absolute, out Uri? accessed) || accessed.Scheme != Uri.UriSchemeHttps)
                Error(path + ".url", "Source URL must be an absolute https URL.");
            CheckText(issues, path + ".title", source.Title, required: true);
            CheckText(issues, path + ".supports", source.Supports, required: true);
        }

        var entries = new Dictionary<string, BiosSettingEntry>(StringComparer.Ordinal);
        // This maps each normalized alias to the first entry that claimed it. The entry's Name is
        // checked with its aliases, so names clash too. "Resizable BAR" on one entry and
        // "resizable-bar" on another both become "resizablebar" and are reported. Repeats within
        // one entry are not errors.
        var aliasOwner = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < catalog.Entries.Count; i++)
        {
            BiosSettingEntry entry = catalog.Entries[i];
            string path = $"$.entries[{i}]";

            // Entries whose id is invalid or duplicated are left out of the entries map, so
            // conflict references to them are later reported as unknown.
            if (!EntryIdPattern().IsMatch(entry.Id)) Error(path + ".id", "Invalid entry id '" + entry.Id + "'.");
            else if (!entries.TryAdd(entry.Id, entry)) Error(path + ".id", "Duplicate entry id '" + entry.Id + "'.");
            CheckText(issues, path + ".name", entry.Name, required: true, maximum: 120);
            CheckText(issues, path + ".summary", entry.Summary, required: true, maximum: 240);
            CheckText(issues, path + ".mechanism", entry.Mechanism, required: true);

            foreach (string alias in entry.Aliases.Append(entry.Name))
            {
                string normalized = BiosText.NormalizeAlias(alias);
                // An alias made only of punctuation, such as "---", normalizes to empty and is
                // reported here.
                if (normalized.Length == 0) { Error(path + ".aliases", "Empty alias."); continue; }
                if (aliasOwner.TryGetValue(normalized, out string? owner) && owner != entry.Id)
                    Error(path + ".aliases", $"Alias '{alias}' is also used by '{owner}'; aliases must resolve to one entry.");
                else
                    aliasOwner[normalized] = entry.Id;
            }

            // The set is case-insensitive, so "Enabled" and "enabled" count as duplicates. The
            // riskByChange and considered-change lookups below also match regardless of case.
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BiosValueOption value in entry.Values)
            {
                if (string.IsNullOrWhiteSpace(value.Value) || !values.Add(value.Value))
                    Error(path + ".values", "Empty or duplicate value '" + value.Value + "'.");
            }

            if (entry.Platforms.Count == 0)
                Error(path + ".platforms", "At least one platform is required ('Any' when general).");

            foreach (string reference in AllSourceIds(entry))
            {
                if (!sources.ContainsKey(reference))
                    Error(path, "Unknown source id '" + reference + "'.");
            }

            for (int j = 0; j < entry.RiskByChange.Count; j++)
            {
                BiosChangeRisk change = entry.RiskByChange[j];
                string changePath = $"{path}.riskByChange[{j}]";
                // From may be "*", meaning any listed value. To must always be a listed value.
                if (change.From != "*" && !values.Contains(change.From))
                    Error(changePath + ".from", "'" + change.From + "' is not a listed value.");
                if (!values.Contains(change.To))
                    Error(changePath + ".to", "'" + change.To + "' is not a listed value.");

                // The declared level is compared by enum order against the floor that the rules
                // compute from the change's dimensions. The automated-route check uses the
                // computed level, not the declared one.
                BiosRiskRules.Assessment assessment = BiosRiskRules.Assess(change);
                if (change.Level < assessment.ComputedFloor)
                {
                    Error(changePath + ".level",
                        $"Declared {change.Level} is below the {assessment.ComputedFloor} required by its dimensions.");
                }
                if (assessment.Level == BiosRiskLevel.R4 &&
                    (entry.ApplicationRoutes.Contains(BiosApplicationRoute.OemDocumented) ||
                     entry.ApplicationRoutes.Contains(BiosApplicationRoute.OemProfile)))
                {
                    Error(changePath, "A platform-critical (R4) change cannot have an automated route.");
                }
                CheckText(issues, changePath + ".rationale", change.Rationale, required: true);
            }

            // Only plannable options must be source-backed. Informational entries may legitimately be thinner.
            if (entry.Recommendation == BiosRecommendation.ConditionalOption)
            {
                // Only source ids that resolve to a known source of an official kind count.
                // Unknown ids were already reported above.
                bool sourced = entry.SourceIds.Concat(entry.Evidence.SourceIds)
                    .Any(id => sources.TryGetValue(id, out BiosSource? source) && OfficialKinds.Contains(source.Kind));
                if (!sourced)
                    Error(path + ".sourceIds", "A plannable option needs at least one official/standard source.");
                if (entry.ConsideredChange is null)
                    Error(path + ".consideredChange", "A plannable option needs a considered change.");
                else if (!values.Contains(entry.ConsideredChange.To))
                    Error(path + ".consideredChange.to", "Considered target is not a listed value.");
                if (entry.RiskByChange.Count == 0)
                    Error(path + ".riskByChange", "A plannable option needs a classified change.");
                // A route list that is empty, or holds only InformationalOnly, does not count as
                // an application route.
                if (!entry.ApplicationRoutes.Any(r => r != BiosApplicationRoute.InformationalOnly))
                    Error(path + ".applicationRoutes", "A plannable option needs an application route.");
            }
            else if (entry.ApplicationRoutes.Any(r => r != BiosApplicationRoute.InformationalOnly))
            {
                // Entries that are not ConditionalOption may list InformationalOnly or no routes
                // at all.
                Error(path + ".applicationRoutes", $"{entry.Recommendation} entries are informational only; no application route.");
            }

            // A stated impact must be source-backed or marked not-demonstrated.
            foreach ((string impactName, BiosImpact impact) in Impacts(entry.Impacts))
            {
                // Only Increase, Decrease and Mixed count as stated impacts. Any other expectation
                // needs no source.
                bool stated = impact.Expectation is BiosImpactExpectation.Increase
                    or BiosImpactExpectation.Decrease or BiosImpactExpectation.Mixed;
                if (stated && impact.SourceIds.Count == 0)
                    Error(path + ".impacts." + impactName, "A stated impact needs a source; use 'not-demonstrated' otherwise.");
            }

            // This is a warning, so it does not affect IsUsable.
            if (entry.SourceIds.Count == 0)
                Warn(path + ".sourceIds", "Entry has no sources.");
        }

        // Conflicts are checked in a second pass because they may name entries that appear later.
        // The declaration must be symmetric: if A lists B, then B must list A.
        for (int i = 0; i < catalog.Entries.Count; i++)
        {
            BiosSettingEntry entry = catalog.Entries[i];
            foreach (string conflict in entry.Conflicts)
            {
                if (conflict == entry.Id)
                    Error($"$.entries[{i}].conflicts", "An entry cannot conflict with itself.");
                else if (!entries.TryGetValue(conflict, out BiosSettingEntry? other))
                    Error($"$.entries[{i}].conflicts", "Unknown conflict id '" + conflict + "'.");
                else if (!other.Conflicts.Contains(entry.Id))
                    Error($"$.entries[{i}].conflicts", "Conflict with '" + conflict + "' must be declared on both entries.");
            }
        }

        // Myths are checked only for required text and for source references that resolve.
        for (int i = 0; i < catalog.Myths.Count; i++)
        {
            CheckText(issues, $"$.myths[{i}].claim", catalog.Myths[i].Claim, required: true);
            CheckText(issues, $"$.myths[{i}].verdict", catalog.Myths[i].Verdict, required: true);
            foreach (string reference in catalog.Myths[i].SourceIds)
            {
                if (!sources.ContainsKey(reference))
                    Error($"$.myths[{i}]", "Unknown source id '" + reference + "'.");
            }
        }

        return issues;
    }

    /// <summary>
    /// This gathers every source id the entry cites: its own ids, its evidence ids and each
    /// impact's ids.
    /// </summary>
    private static IEnumerable<string> AllSourceIds(BiosSettingEntry entry) =>
        entry.SourceIds
            .Concat(entry.Evidence.SourceIds)
            .Concat(Impacts(entry.Impacts).SelectMany(i => i.Impact.SourceIds));

    /// <summary>
    /// The nine impacts are yielded in a fixed order, paired with the names used in issue paths.
    /// </summary>
    public static IEnumerable<(string Name, BiosImpact Impact)> Impacts(BiosImpactSet set)
    {
        yield return ("avgFps", set.AvgFps);
        yield return ("frametimeOnePercentLows", set.FrametimeOnePercentLows);
        yield return ("memoryLatency", set.MemoryLatency);
        yield return ("dpcIsr", set.DpcIsr);
        yield return ("inputLatency", set.InputLatency);
        yield return ("power", set.Power);
        yield return ("temperature", set.Temperature);
        yield return ("noise", set.Noise);
        yield return ("boot", set.Boot);
    }

    /// <summary>
    /// Null or whitespace text is an error only when it is required, and it returns before the
    /// other checks. Length is counted in UTF-16 chars, with a default maximum of 4000.
    /// </summary>
    private static void CheckText(List<BiosCatalogIssue> issues, string path, string? text, bool required, int maximum = MaximumTextLength)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            if (required) issues.Add(new(BiosCatalogIssueSeverity.Error, path, "Text is required."));
            return;
        }
        if (text.Length > maximum)
            issues.Add(new(BiosCatalogIssueSeverity.Error, path, $"Text exceeds {maximum} characters."));
        // Newline and tab are allowed, but carriage return is not, so text containing "\r\n" is
        // reported.
        if (text.Any(c => char.IsControl(c) && c is not '\n' and not '\t'))
            issues.Add(new(BiosCatalogIssueSeverity.Error, path, "Text contains control characters."));
    }
}
