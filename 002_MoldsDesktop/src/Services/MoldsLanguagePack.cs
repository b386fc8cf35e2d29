using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Molds.Desktop.Services;

/// <summary>
/// The translation table for one non-English language.
///
/// It is embedded in the executable and loaded on demand — English never
/// reads this assembly resource at all. The table is plain data: each
/// string carries the <c>{0}</c>, <c>{1}</c>… holes the English text uses.
///
/// Translation is one exact lookup, or — for the sentences that carry a
/// package number, a price, a name or a path — a template: the fixed words are
/// translated once and the <c>{n}</c> holes come from translating each piece
/// on its own. So "{0} prompts cost {1}" needs only its own entry.
///
/// A string with no entry translates to itself, not to a blank. English under a
/// translated title is a rough finish; an empty button is a broken one.
/// </summary>
public sealed class MoldsLanguagePack
{
    /// <summary>
    /// Unbounded, a long session would grow this forever. Past the cap the
    /// cache simply starts over.
    /// </summary>
    private const int CacheLimit = 20000;

    private static readonly object Gate = new();
    private static readonly Dictionary<MoldsLanguage, MoldsLanguagePack?> Packs = new();
    private static readonly Regex Placeholder = new(@"\{(\d+)\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Cached results are stored null-forgiving; every value written here comes from Resolve, which
    /// returns a non-null string.
    /// </summary>
    private readonly Dictionary<string, string?> _cache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _strings;
    private readonly Template[] _templates;

    private MoldsLanguagePack(Dictionary<string, string> strings)
    {
        _strings = strings;

        var templates = new List<Template>();
        foreach (var (english, translation) in strings)
        {
            if (!Placeholder.IsMatch(english))
            {
                continue;
            }

            // No template for a sentence that is only holes and words: "{0} {1}"
            // has no literal anchor and would match everything. The skip is
            // scoped to THIS entry — every other entry still becomes a template.
            var literalText = Placeholder.Replace(english, string.Empty);
            if (literalText.Count(char.IsLetter) < 3)
            {
                continue;
            }

            // Split with a capturing group yields literal, number, literal… so even indices are
            // literal runs and odd ones hole numbers; "{0} prompts cost {1}" gives ["", "0", "
            // prompts cost ", "1", ""].
            var parts = Placeholder.Split(english);
            var pattern = new StringBuilder("^");
            var holes = new List<int>();

            // Split yields the literal runs and the hole numbers alternating.
            for (var i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 0)
                {
                    pattern.Append(Regex.Escape(parts[i]));
                }
                else
                {
                    // Lazy groups let the literal text between holes decide where each value ends;
                    // a repeated hole number still gets its own group.
                    pattern.Append("(.+?)");
                    holes.Add(int.Parse(parts[i], System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            pattern.Append('$');
            templates.Add(new Template(
                parts[0],
                parts[^1],
                new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                holes.ToArray(),
                translation));
        }

        // The most specific sentence wins when two templates overlap — a
        // prefix-then-suffix match on its own cannot look inside the muddle
        // between them.
        _templates = templates.OrderByDescending(t => t.Prefix.Length + t.Suffix.Length).ToArray();
    }

    public int Count => _strings.Count;

    /// <summary>The pack for a language, or <see langword="null"/> for English.</summary>
    public static MoldsLanguagePack? For(MoldsLanguage language)
    {
        if (language == MoldsLanguage.English)
        {
            return null;
        }

        lock (Gate)
        {
            // A null pack is cached as well, so a missing or unreadable resource is attempted only
            // once per language.
            if (Packs.TryGetValue(language, out var cached))
            {
                return cached;
            }

            var pack = Load(MoldsLocalization.IdOf(language));
            Packs[language] = pack;
            return pack;
        }
    }

    private static MoldsLanguagePack? Load(string id)
    {
        try
        {
            using var stream = typeof(MoldsLanguagePack).Assembly
                .GetManifestResourceStream($"Molds.Desktop.Localization.strings-{id}.json");
            if (stream is null)
            {
                return null;
            }

            var document = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
            var strings = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, value) in document)
            {
                // Blank keys or translations are dropped, so a blank entry can never turn a label
                // into an empty string.
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                {
                    strings[key] = value;
                }
            }

            return new MoldsLanguagePack(strings);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            // An unreadable pack means English. Never a blank interface.
            return null;
        }
    }

    /// <summary>English in, this language out. Untranslated means unchanged.</summary>
    public string Translate(string english)
    {
        // The lock guards the cache, never the resolve — and not even for the
        // whole miss path. Two threads racing on the same novel sentence just
        // resolve it twice; a short lock is the whole cost.
        lock (_cache)
        {
            if (_cache.TryGetValue(english, out var known))
            {
                return known!;
            }
        }

        var translated = Resolve(english, 0);

        lock (_cache)
        {
            // Clearing the whole cache at the limit keeps memory bounded without tracking use;
            // entries are simply resolved again afterwards.
            if (_cache.Count >= CacheLimit)
            {
                _cache.Clear();
            }

            _cache[english] = translated;
        }

        return translated;
    }

    private string Resolve(string english, int depth)
    {
        if (_strings.TryGetValue(english, out var translation))
        {
            return translation;
        }

        // Labels wear different whitespace in different places, and the
        // dictionary must not care.
        var trimmed = english.Trim();
        if (trimmed.Length != english.Length && _strings.TryGetValue(trimmed, out var padded))
        {
            // Only the trimmed core is swapped, so "  Save " keeps its padding around the
            // translated word.
            return english.Replace(trimmed, padded, StringComparison.Ordinal);
        }

        // Templates do not nest, and a whole directive guide is not a sentence.
        if (depth > 0 || english.Length > 600)
        {
            return english;
        }

        foreach (var template in _templates)
        {
            // The ordinal prefix and suffix checks are a cheap filter that skips most templates
            // before the regex runs.
            if (!english.StartsWith(template.Prefix, StringComparison.Ordinal)
                || !english.EndsWith(template.Suffix, StringComparison.Ordinal))
            {
                continue;
            }

            var match = template.Pattern.Match(english);
            if (!match.Success)
            {
                continue;
            }

            // Sized by the highest hole number, not the hole count, because holes are stored by
            // number and a template may skip or reorder them.
            var values = new string[template.Holes.Length == 0 ? 0 : template.Holes.Max() + 1];
            var translatable = true;

            // A hole may itself be a sentence. That sentence is looked up the
            // same way this one is, so the hole holds the translation, not English.
            for (var i = 0; i < template.Holes.Length; i++)
            {
                var hole = match.Groups[i + 1].Value;
                var value = Resolve(hole, depth + 1);
                var words = hole.Count(char.IsWhiteSpace);

                // Short holes are data, not prose: a format hint, a PIN, a file
                // name. They stay as they are. A long sentence left in English
                // would spoil the translation around it, so this template steps
                // aside and the next one gets its turn.
                if (ReferenceEquals(value, hole) && (words >= 8 || words >= 4 && hole.Contains(". ", StringComparison.Ordinal)))
                {
                    translatable = false;
                    break;
                }

                values[template.Holes[i]] = value;
            }

            if (!translatable)
            {
                continue;
            }

            // A hole the translation names but the English never filled is left as its literal
            // "{n}" rather than emptied.
            return Placeholder.Replace(
                template.Translation,
                hole => int.Parse(hole.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) is var index
                        && index < values.Length
                            ? values[index] ?? hole.Value
                            : hole.Value);
        }

        return english;
    }

    private sealed record Template(string Prefix, string Suffix, Regex Pattern, int[] Holes, string Translation);
}
