/*
 * Turns an exported question script into bound edit plans and the fingerprints that guard them.
 * Bind checks the script's size limits and its single CRC header, then picks the blocks named by a
 * definition's question aliases. For each block it resolves a unique token, the current value, the
 * target value and an optional default value, and it prepares the rewritten block text for the
 * target and the default. Bind also hashes each question's schema and every block it did not
 * select. Fingerprint and OtherFingerprint later hash the same kinds of state, so they can be
 * compared to find changes between exports.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Molds.Core.Bios.Nvram;

public static class ScewinQuestionPolicy
{
    /// <summary>
    /// Takes the identifier after "Map String =" or "Token =", stopping before any trailing //
    /// comment or the end of the line.
    /// </summary>
    private static readonly Regex TokenLine = new(@"^(?:Map String|Token)\s*=\s*(?<id>[^\r\n/]+?)(?=\s*//|\s*$)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    /// <summary>
    /// The optional star marks the option that is currently selected. The id is the hex text inside
    /// the brackets, and the label is the rest of the line.
    /// </summary>
    private static readonly Regex Option = new(
        @"(?<star>\*?)[ \t]*\[(?<id>[0-9A-Fa-f]+)\][ \t]*(?<label>[^\r\n]*)\r?$", RegexOptions.Multiline);
    /// <summary>
    /// Accepts a hex-looking value with an optional 0x prefix, but Bind later parses this value
    /// only with ulong.TryParse.
    /// </summary>
    private static readonly Regex ValueLine = new(@"^Value\s*=\s*(?<value>(?:0x)?[0-9A-Fa-f]+)(?=\s*//|\s*$)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// Makes tokens comparable: "0x00a1" becomes "A1", and "000" becomes "0" through the PadLeft
    /// after the zeros are trimmed. Tokens that are not pure hex are only upper-cased.
    /// </summary>
    public static string NormalizeToken(string token)
    {
        token = token.Trim();
        if (token.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase)) token = token[2..];
        if (token.Length is < 1 or > 128 || token.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('_' or '-' or ':'))) throw new InvalidDataException("An unambiguous setup token is required.");
        return token.All(System.Uri.IsHexDigit) ? token.TrimStart('0').ToUpperInvariant().PadLeft(1, '0') : token.ToUpperInvariant();
    }

    public static string Token(AmiHiiBlock block)
    {
        var matches = TokenLine.Matches(block.Text).ToArray();
        // A "Map String" line takes precedence, so a block that has both a Map String line and a
        // Token line resolves to the Map String id.
        var canonical = matches.Where(m => m.Value.StartsWith("Map String", System.StringComparison.OrdinalIgnoreCase)).ToArray();
        var owned = canonical.Length > 0 ? canonical : matches;
        // Zero matches or several matches of the winning kind both throw. Bind relies on this to
        // skip blocks that have no token.
        if (owned.Length != 1) throw new InvalidDataException("Exactly one question token is required.");
        return NormalizeToken(owned[0].Groups["id"].Value);
    }

    /// <summary>
    /// Throws unless the header has exactly one HIICrc32 line. It returns the CRC digits
    /// upper-cased and without any 0x prefix.
    /// </summary>
    public static string HeaderCrc(AmiHiiScript script)
    {
        var matches = Regex.Matches(script.Header, @"^HIICrc32\s*=\s*(?:0x)?(?<crc>[0-9A-Fa-f]+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (matches.Count != 1) throw new InvalidDataException("An original HII CRC header is required.");
        return matches[0].Groups["crc"].Value.ToUpperInvariant();
    }

    /// <summary>
    /// Strips the selection stars and line-ending differences, so the hash depends on the
    /// question's shape and not on which option is selected.
    /// </summary>
    private static string WithoutSelection(string text) => Regex.Replace(text, @"\*(?=\s*\[)", string.Empty).Replace("\r\n", "\n", System.StringComparison.Ordinal);

    /// <summary>
    /// Every fingerprint is a hash of JSON-serialized data. Renaming or reordering the serialized
    /// members therefore changes every result.
    /// </summary>
    private static string Hash(object value) => NvramVariableSnapshot.Hash(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>
    /// Returns the whole block with the star moved onto the option whose id matches, with case
    /// ignored. Only text from the first "Options =" line onward is rewritten.
    /// </summary>
    private static string Choose(string text, string id)
    {
        var options = Regex.Match(text, @"^Options\s*=", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (!options.Success) throw new InvalidDataException("No enumerated options.");
        var body = Regex.Replace(text[options.Index..], @"\*(?=\s*\[)", string.Empty);
        var target = Option.Matches(body).Where(m => m.Groups["id"].Value.Equals(id, System.StringComparison.OrdinalIgnoreCase)).ToArray();
        if (target.Length != 1) throw new InvalidDataException("Ambiguous option identity.");
        // The id group's index is relative to the body, so index - 1 is the opening bracket, and
        // the star is inserted directly before it.
        return text[..options.Index] + body.Insert(target[0].Groups["id"].Index - 1, "*");
    }

    public static ScewinBinding Bind(AmiHiiScript script, NvramTweakDefinition definition)
    {
        // Allows from 1 to 16384 blocks, and no line in any block may be longer than 4096
        // characters.
        if (script.Blocks.Count is < 1 or > 16384 || script.Blocks.Any(b => b.Text.Split('\n').Any(line => line.Length > 4096))) throw new InvalidDataException("Question source exceeds its declared bounds.");
        // Called only for its check: a header with zero or several CRC lines stops binding.
        HeaderCrc(script);
        // Aliases that resolve to the same block are merged by Index, so the questions are
        // processed in script order.
        var selected = definition.SetupQuestionAliases.SelectMany(script.Find).DistinctBy(b => b.Index).OrderBy(b => b.Index).ToArray();
        if (selected.Length == 0) throw new InvalidDataException("The current export has no matching question.");
        if (selected.Length > 1024) throw new InvalidDataException("Selected question count exceeds the transaction bound.");
        // Collects the tokens of every block, and drops blocks that have no single token, so
        // duplicates can be detected across the whole script.
        var tokens = script.Blocks.Select(b =>
        {
            try { return Token(b); }
            catch (InvalidDataException) { return null; }
        }).Where(t => t != null).ToArray();
        var instances = new List<ScewinQuestion>();
        foreach (var b in selected)
        {
            var token = Token(b);
            // Throws if another block normalizes to the same token, because an edit keyed by that
            // token could then reach the wrong question.
            if (tokens.Count(t => t == token) != 1) throw new InvalidDataException("A setup token is repeated or ambiguous.");
            var optionStart = NvramTweakEvaluator.OptionsStart(b);
            // No options section means a numeric question. It needs a decimal Value line and
            // consecutive Minimum and Maximum lines.
            if (optionStart < 0)
            {
                var value = ValueLine.Match(b.Text);
                var bounds = Regex.Match(b.Text, @"^Minimum\s*=\s*(?<min>\d+)\s*\r?\nMaximum\s*=\s*(?<max>\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // The first target alias must be a decimal number. For example, with Minimum 0,
                // Maximum 10 and Value 5, a target of 8 is accepted and a target of 12 throws.
                if (!value.Success || !bounds.Success || !ulong.TryParse(value.Groups["value"].Value, out var current) || !ulong.TryParse(definition.TargetOptionAliases.FirstOrDefault(), out var target) || !ulong.TryParse(bounds.Groups["min"].Value, out var min) || !ulong.TryParse(bounds.Groups["max"].Value, out var max) || min > max || current < min || current > max || target < min || target > max) throw new InvalidDataException("A numeric question needs a documented numeric target and bounds.");
                // Picks the first default alias that parses, falls in range and differs from the
                // target. Non-numeric aliases become null and never satisfy the range test.
                var numericDefault = definition.DefaultOptionAliases.Select(x => ulong.TryParse(x, out var n) ? (ulong?)n : null).FirstOrDefault(x => x >= min && x <= max && x != target);
                string Number(ulong n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string NumberText(ulong n) => b.Text[..value.Groups["value"].Index] + Number(n) + b.Text[(value.Groups["value"].Index + value.Groups["value"].Length)..];
                // The schema hash uses the text with the value replaced by the minimum, so it
                // stays the same whatever the current value is.
                instances.Add(new ScewinQuestion(token, b.QuestionName, token, Number(current), Number(target), numericDefault is null ? null : Number(numericDefault.Value), b.Text, NumberText(target), numericDefault is null ? null : NumberText(numericDefault.Value), Hash(NumberText(min))));
                continue;
            }
            var options = Option.Matches(b.Text[optionStart..]).ToArray();
            // Requires from 1 to 256 options, ids that are unique ignoring case, and exactly one
            // starred option.
            if (options.Length is < 1 or > 256 || options.Select(m => m.Groups["id"].Value.ToUpperInvariant()).Distinct().Count() != options.Length || options.Count(m => m.Groups["star"].Success && m.Groups["star"].Value == "*") != 1) throw new InvalidDataException("Exactly one current option and unique option IDs are required.");
            // Tries the aliases in order. The first alias that matches exactly one cleaned option
            // label gives that option's upper-cased id.
            string? Choice(IReadOnlyList<string> labels) => labels.Select(label => options.Where(o => AmiHiiScriptParser.CleanQuestionName(o.Groups["label"].Value).Equals(label, System.StringComparison.OrdinalIgnoreCase)).ToArray()).FirstOrDefault(a => a.Length == 1)?.Single().Groups["id"].Value.ToUpperInvariant();
            var targetId = Choice(definition.TargetOptionAliases) ?? throw new InvalidDataException("The target option is not exposed.");
            var currentId = options.Single(o => o.Groups["star"].Value == "*").Groups["id"].Value.ToUpperInvariant();
            var standard = Regex.Match(b.Text[..optionStart], @"^BIOS Default\s*=\s*\[(?<id>[0-9A-Fa-f]+)\]", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // The block's own "BIOS Default" is used when it differs from the target and names an
            // existing option. Otherwise the default aliases are tried.
            var standardId = standard.Success && standard.Groups["id"].Value.ToUpperInvariant() != targetId && options.Any(o => o.Groups["id"].Value.Equals(standard.Groups["id"].Value, System.StringComparison.OrdinalIgnoreCase)) ? standard.Groups["id"].Value.ToUpperInvariant() : Choice(definition.DefaultOptionAliases);
            // A default equal to the target would be a no-op restore, so no default is recorded.
            if (standardId == targetId) standardId = null;
            instances.Add(new ScewinQuestion(token, b.QuestionName, token, currentId, targetId, standardId, b.Text, Choose(b.Text, targetId), standardId == null ? null : Choose(b.Text, standardId), Hash(WithoutSelection(b.Text))));
        }
        var selectedIndexes = selected.Select(b => b.Index).ToHashSet();
        // Unselected blocks are compared by their text with normalized line endings, so edits
        // anywhere else in the script change this hash.
        var otherState = script.Blocks.Where(b => !selectedIndexes.Contains(b.Index)).Select(b => b.Text.Replace("\r\n", "\n", System.StringComparison.Ordinal)).ToArray();
        return new ScewinBinding(script, instances.ToArray(), Hash(otherState));
    }

    /// <summary>
    /// Adds the script's newline between the header and the block only when the header does not
    /// already end with one.
    /// </summary>
    public static byte[] Document(AmiHiiScript script, string block) => script.Encode(script.Header + (script.Header.EndsWith('\n') ? string.Empty : script.NewLine) + block);
    /// <summary>
    /// Excludes blocks by token, not by index. Blocks without a valid token are always kept in the
    /// hash.
    /// </summary>
    public static string OtherFingerprint(AmiHiiScript script, IReadOnlyCollection<string> selected) => Hash(script.Blocks.Where(b =>
    {
        try { return !selected.Contains(Token(b)); }
        catch (InvalidDataException) { return true; }
    }).Select(b => b.Text.Replace("\r\n", "\n", System.StringComparison.Ordinal)).ToArray());

    /// <summary>
    /// Hashes every block's text in script order.
    /// </summary>
    public static string StateFingerprint(AmiHiiScript script) => Hash(script.Blocks.Select(b => b.Text.Replace("\r\n", "\n", System.StringComparison.Ordinal)).ToArray());
    /// <summary>
    /// Changes to the context, firmware, tool, header CRC, unselected blocks, or any question's
    /// current value or schema all change this fingerprint.
    /// </summary>
    public static string Fingerprint(ScewinExport observation, ScewinBinding binding) => Hash(new
    {
        context = observation.ContextIdentity,
        firmware = BiosFirmwareFingerprint.Key(observation.Firmware),
        toolSha256 = observation.ToolSha256,
        headerCrc = HeaderCrc(binding.Script),
        otherState = binding.OtherStateSha256,
        questions = binding.Questions.Select(q => new { q.Key, q.Current, q.SchemaSha256 }).ToArray()
    });
}
