/*
 * Builds and checks a record of which OBS locale files must be kept for the selected OBS
 * installations. Observe reads global.ini and, in the user layout, a user.ini under a possibly
 * relocated root, then takes the General/Language value. If no language is set, it asks the
 * injected automatic callback for per-installation locale requirements. It then groups the given
 * locale files by directory, maps each directory to one install root, and asks the injected module
 * callback for a plugin's default locale. Preserve and SameSelection run Validate on the evidence
 * before using it, and ObsIniScalarReader supplies the strict INI parsing.
 */
using System.IO;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

internal sealed class ObsConfiguredLocaleSelection
{
    private readonly ApplicationFileRecipeRoots _roots;
    private readonly ApplicationPathPatternReader _paths;
    private readonly IApplicationIniFileResourceTransport _files;
    private readonly ObsLocaleConfigurationLayout _layout;
    /// <summary>
    /// Optional callback used only when no language is configured; if it is null, Observe throws in
    /// that case.
    /// </summary>
    private readonly Func<ObsStandardProfileObservation, CancellationToken, ObsAutomaticLocaleObservation> _automatic;
    /// <summary>
    /// Optional callback used only for plugin locale directories; if it is null, any plugin
    /// directory in the input makes Observe throw.
    /// </summary>
    private readonly Func<string, CancellationToken, ObsModuleLocaleObservation> _module;
    internal ObsConfiguredLocaleSelection(ApplicationFileRecipeRoots roots, ObsLocaleConfigurationLayout layout, IApplicationIniFileResourceTransport files, Func<string, FileAttributes> attributes, Func<string, IEnumerable<string>> enumerate, Func<ObsStandardProfileObservation, CancellationToken, ObsAutomaticLocaleObservation> automatic = null, Func<string, CancellationToken, ObsModuleLocaleObservation> module = null)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(attributes);
        ArgumentNullException.ThrowIfNull(enumerate);
        // Only declared enum values pass, so a cast integer such as
        // (ObsLocaleConfigurationLayout)99 is rejected here.
        if (!Enum.IsDefined(layout)) throw new InvalidDataException("OBS locale consumer layout is unknown.");
        _roots = roots;
        _layout = layout;
        _files = files;
        // The path reader expands patterns through the same roots that resolve configuration
        // paths, so a relocated location is resolved in the same scope as the default paths.
        _paths = new ApplicationPathPatternReader(attributes, enumerate, roots.Resolve);
        _automatic = automatic;
        _module = module;
    }
    /// <summary>
    /// Reads one INI file and returns the bytes that the binding validated, so later parsing reads
    /// exactly the content that was bound. A missing observation, missing bytes or an observation
    /// from another context is rejected.
    /// </summary>
    private (byte[] Bytes, ObsLocaleConfigSource Source) Read(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ApplicationIniFileObservation observed = _files.Observe(path, token);
        token.ThrowIfCancellationRequested();
        if (observed == null || observed.Context != _roots.Context || observed.Bytes == null) throw new InvalidDataException("OBS locale source context or content is incomplete.");
        // The collection expression builds a new array, so the bound and parsed bytes stay the
        // same even if the observation's buffer later changes.
        byte[] bytes = [.. observed.Bytes];
        ApplicationIniFileBinding binding = ApplicationIniFileBinding.BindAcquired(observed.Context, path, bytes, observed.Information);
        binding.ValidateMaterial(path, bytes);
        return (bytes, new ObsLocaleConfigSource(path, binding));
    }
    internal ObsConfiguredLocaleEvidence Observe(ObsStandardProfileObservation installation, IReadOnlyList<string> localeFiles, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        ObsStandardProfileSelection.Validate(installation);
        // Taking at most 1025 entries detects an oversized list without reading all of it; for
        // example, 2000 paths give 1025 entries, which fails the 1024 bound below.
        var locales = localeFiles.Take(1025).ToArray();
        if (installation.Context != _roots.Context || installation.RootsDigest != _roots.ScopeDigest || locales.Length > 1024 || locales.Length != localeFiles.Count || locales.Any(p => !Ordinary(p))) throw new InvalidDataException("OBS locale selection differs from its installation/account scope.");
        // The search always starts from global.ini, because in the user layout this file holds the
        // relocation key.
        string configFile = _roots.Resolve(@"%APPDATA%\obs-studio\global.ini");
        var first = Read(configFile, token);
        var sources = new List<ObsLocaleConfigSource> { first.Source };
        (byte[] Bytes, ObsLocaleConfigSource Source) selected = first;
        if (_layout == ObsLocaleConfigurationLayout.UserConfiguration)
        {
            // In the user layout, global.ini may point to another configuration root. The location
            // replaces the APPDATA root only when it expands to at least one existing path and
            // that path is a directory. A non-empty location that expands to nothing leaves the
            // APPDATA root in place.
            string location = ObsIniScalarReader.Read(first.Bytes, "Locations", "Configuration");
            string root = _roots.Root("APPDATA");
            if (!string.IsNullOrEmpty(location))
            {
                if (!Ordinary(location)) throw new InvalidDataException("OBS relocated configuration location is unsupported or ambiguous.");
                if (_paths.Expand(location, token).Count != 0)
                {
                    if (!_paths.IsDirectory(location)) throw new InvalidDataException("OBS configuration location is not an acquired directory.");
                    root = location;
                }
            }
            // configFile is reassigned here, so the evidence names user.ini in this layout;
            // Validate relies on that file name.
            configFile = Path.Combine(root, "obs-studio", "user.ini");
            selected = Read(configFile, token);
            sources.Add(selected.Source);
        }
        // A null result means the key is absent and leads to automatic selection. An empty string
        // means the key is present but empty and is later treated as en-US.
        string language = ObsIniScalarReader.Read(selected.Bytes, "General", "Language");
        if (!string.IsNullOrEmpty(language) && !Locale(language)) throw new InvalidDataException("OBS language token is unsupported or ambiguous.");
        // Hashing the source content hashes in reading order, global then user, ties every
        // requirement digest below to the exact configuration bytes.
        string configDigest = ApplicationIniFileBinding.Digest(string.Join("|", sources.Select(s => s.Binding.OriginalContentSha256)));
        var requirements = new Dictionary<string, (IReadOnlyList<string> Locales, string Digest)>(StringComparer.Ordinal);
        ObsAutomaticMappingEvidence automatic = null;
        if (language == null)
        {
            long automaticStart = System.Diagnostics.Stopwatch.GetTimestamp();
            ObsAutomaticLocaleObservation observation = _automatic?.Invoke(installation, token);
            long automaticEnd = System.Diagnostics.Stopwatch.GetTimestamp();
            token.ThrowIfCancellationRequested();
            // The callback's reported start and end must fall inside the window measured around
            // the call, so stale or reused observations fail. It must also report one or two
            // installations.
            if (observation == null || observation.Context != _roots.Context || observation.StartedTimestamp < automaticStart || observation.EndedTimestamp < observation.StartedTimestamp || observation.EndedTimestamp > automaticEnd || observation.Installations is not { Count: >= 1 and <= 2 }) throw new InvalidDataException("OBS automatic locale requires fresh acquired preferred-language/catalog mapping.");
            // Take(3) rechecks that enumerating the list agrees with its reported Count and still
            // stays within two entries.
            var mappings = observation.Installations.Take(3).ToArray();
            if (mappings.Length != observation.Installations.Count || mappings.Length > 2) throw new InvalidDataException("OBS automatic locale mapping enumeration is incomplete.");
            foreach (ObsAutomaticLocaleRequirement mapping in mappings)
            {
                // Each mapping needs 1 to 129 valid locale tokens with no case-insensitive
                // duplicates and a 64-character uppercase hex inputs digest. TryAdd rejects a
                // repeated installation directory. The stored digest chains configDigest with the
                // mapping's own digest.
                if (mapping is not { RequiredLocales: { Count: >= 1 and <= 129 } }
                    || mapping.RequiredLocales.Any(l => l == null || !Locale(l))
                    || mapping.RequiredLocales.Distinct(StringComparer.OrdinalIgnoreCase).Count() != mapping.RequiredLocales.Count
                    || !Hash(mapping.InputsDigest)
                    || !requirements.TryAdd(mapping.InstallationDirectory, (Array.AsReadOnly(mapping.RequiredLocales.ToArray()), ApplicationIniFileBinding.Digest(configDigest + mapping.InputsDigest))))
                    throw new InvalidDataException("OBS automatic locale mapping is incomplete or duplicated.");
            }
            // Evidence is optional, but when present it must match this scope and the same
            // timestamps. Each index row must match a mapping by directory, carry identical
            // locales in identical order, and have an inputs digest equal to Digest(evidenceDigest
            // + directory).
            automatic = observation.Evidence;
            if (automatic != null)
            {
                ObsAutomaticLocaleProducer.ValidateEvidence(automatic);
                string evidenceDigest = ObsAutomaticLocaleProducer.EvidenceDigest(automatic);
                if (automatic.RootsDigest != _roots.ScopeDigest
                    || automatic.Before.Context != _roots.Context
                    || automatic.StartedTimestamp != observation.StartedTimestamp
                    || automatic.EndedTimestamp != observation.EndedTimestamp
                    || automatic.Indexes.Count != mappings.Length
                    || automatic.Indexes.Any(row =>
                    {
                        ObsAutomaticLocaleRequirement mapping = mappings.SingleOrDefault(m => m.InstallationDirectory == row.InstallationDirectory);
                        return mapping == null || !mapping.RequiredLocales.SequenceEqual(row.RequiredLocales, StringComparer.Ordinal) || mapping.InputsDigest != ApplicationIniFileBinding.Digest(evidenceDigest + row.InstallationDirectory);
                    }))
                    throw new InvalidDataException("OBS automatic requirements differ from the acquired mapping evidence.");
            }
        }
        else foreach (ApplicationBinaryVersion binary in installation.ReportedBinaries) requirements.Add(ObsStandardProfileSelection.InstallRoot(binary.Path), (new[] { language.Length == 0 ? "en-US" : language }, configDigest));
        var roots = installation.ReportedBinaries.Select(b => ObsStandardProfileSelection.InstallRoot(b.Path)).ToArray();
        // Set equality rejects both a mapping for an unreported root and a reported root without a
        // mapping.
        if (!requirements.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(roots)) throw new InvalidDataException("OBS locale mapping omitted or added an installation.");
        var directories = new List<ObsLocaleDirectoryRequirement>();
        // Parent directories are de-duplicated and sorted ordinally, so Directories always comes
        // out in the same order for the same input, which SameSelection's serialized comparison
        // depends on.
        foreach (string directory in locales.Select(p => Path.GetDirectoryName(p) ?? string.Empty).Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal))
        {
            // The directory must lie strictly under one install root; the trailing backslash stops
            // C:\OBS from matching C:\OBS2.
            string installRoot = roots.SingleOrDefault(i => directory.StartsWith(i + "\\", StringComparison.Ordinal)) ?? throw new InvalidDataException("OBS locale resource has no selected installation.");
            // en-US is always required in addition to the mapped locales; the case-insensitive set
            // stops en-us and en-US from both being kept.
            var required = new HashSet<string>(requirements[installRoot].Locales, StringComparer.OrdinalIgnoreCase) { "en-US" };
            string consumer = "OBS_CORE_LOCALE", digest = requirements[installRoot].Digest;
            if (directory != Path.Combine(installRoot, "data", "obs-studio", "locale"))
            {
                string prefix = Path.Combine(installRoot, "data", "obs-plugins") + "\\";
                // A plugin directory must have the form root\data\obs-plugins\name\locale with a
                // single, non-empty name segment. For example, with prefix
                // C:\OBS\data\obs-plugins\ and directory C:\OBS\data\obs-plugins\foo\locale,
                // removing the prefix and the 7-character \locale leaves foo, which has no
                // backslash, so it passes.
                if (!directory.StartsWith(prefix, StringComparison.Ordinal) || !directory.EndsWith("\\locale", StringComparison.Ordinal) || directory.Length <= prefix.Length + 7 || directory.Substring(prefix.Length, directory.Length - 7 - prefix.Length).Contains('\\')) throw new InvalidDataException("OBS locale directory differs from the declared core/plugin patterns.");
                long moduleStart = System.Diagnostics.Stopwatch.GetTimestamp();
                ObsModuleLocaleObservation moduleObservation = _module?.Invoke(directory, token);
                long moduleEnd = System.Diagnostics.Stopwatch.GetTimestamp();
                token.ThrowIfCancellationRequested();
                // The module observation must name this exact directory, fall inside the timed
                // call window, and give a valid default locale and an uppercase hex digest.
                if (moduleObservation == null || moduleObservation.Context != _roots.Context || moduleObservation.Directory != directory || moduleObservation.StartedTimestamp < moduleStart || moduleObservation.EndedTimestamp < moduleObservation.StartedTimestamp || moduleObservation.EndedTimestamp > moduleEnd || !Locale(moduleObservation.DefaultLocale) || !Hash(moduleObservation.ConsumerEvidenceDigest))
                    throw new InvalidDataException("OBS plugin default-locale consumer was not acquired for this exact directory.");
                // The plugin's default locale is also kept, and the directory digest chains the
                // installation digest with the module's evidence digest.
                required.Add(moduleObservation.DefaultLocale); consumer = "OBS_MODULE_DEFAULT_LOCALE"; digest = ApplicationIniFileBinding.Digest(requirements[installRoot].Digest + moduleObservation.ConsumerEvidenceDigest);
            }
            // Locales are stored in ordinal order so that equal selections serialize identically.
            directories.Add(new ObsLocaleDirectoryRequirement(directory, Array.AsReadOnly(required.Order(StringComparer.Ordinal).ToArray()), consumer, digest));
        }
        token.ThrowIfCancellationRequested();
        var evidence = new ObsConfiguredLocaleEvidence
        {
            SchemaVersion = 1,
            Layout = _layout,
            Context = _roots.Context,
            RootsDigest = _roots.ScopeDigest,
            ConfigurationFile = configFile,
            ConfiguredLanguage = language,
            Sources = Array.AsReadOnly(sources.ToArray()),
            Directories = Array.AsReadOnly(directories.ToArray()),
            StartedTimestamp = start,
            EndedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp(),
            AutomaticEvidence = automatic
        };
        // The freshly built evidence goes through the same checks as stored evidence, so Observe
        // cannot return a record that Preserve would later refuse.
        Validate(evidence);
        return evidence;
    }
    /// <summary>
    /// Accepts exactly 64 characters of digits or uppercase A to F; lowercase hex is rejected.
    /// </summary>
    private static bool Hash(string value) => value is { Length: 64 } && value.All(c => (char.IsAsciiDigit(c) || c is >= 'A' and <= 'F'));
    /// <summary>
    /// A path counts as ordinary only if the verifier reads it back unchanged, so any form it would
    /// normalize differently is rejected.
    /// </summary>
    private static bool Ordinary(string value) => Molds.Platform.Windows.Security.WindowsTrustVerifier.TryReadFilePath(value, out string exact) && exact == value;
    /// <summary>
    /// Accepts 2 to 64 ASCII letters, digits and single inner hyphens: en-US passes, while -en, en-
    /// and zh--CN fail. A null value throws, which is why ValidLocaleToken checks for null first.
    /// </summary>
    private static bool Locale(string value)
    {
        int length = value.Length;
        return length is >= 2 and <= 64 && value[0] != '-' && value[^1] != '-' && !value.Contains("--", StringComparison.Ordinal) && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
    }
    internal static bool ValidLocaleToken(string value) => value != null && Locale(value);
    internal static void Validate(ObsConfiguredLocaleEvidence value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ApplicationIniFileBinding.ValidateContext(value.Context);
        // An empty configured language is allowed, matching the present-but-empty key case that
        // Observe maps to en-US.
        if (value.SchemaVersion != 1 || !Enum.IsDefined(value.Layout) || !Hash(value.RootsDigest) || !Ordinary(value.ConfigurationFile) || value.Sources is not { Count: >= 1 and <= 2 } || value.Directories == null || value.Directories.Count > 128 || value.StartedTimestamp < 0 || value.EndedTimestamp < value.StartedTimestamp || value.ConfiguredLanguage is { Length: > 0 } && !Locale(value.ConfiguredLanguage)) throw new InvalidDataException("Captured OBS locale evidence is incomplete.");
        var paths = new HashSet<string>(StringComparer.Ordinal);
        foreach (ObsLocaleConfigSource source in value.Sources)
        {
            // Source paths must be distinct and bound to the same machine and actor as the
            // evidence context.
            if (source == null || source.Binding == null || !Ordinary(source.Path) || !paths.Add(source.Path) || source.Binding.MachineSha256 != value.Context.MachineSha256 || source.Binding.ActorSha256 != value.Context.ActorSha256) throw new InvalidDataException("Captured OBS locale source identity is incomplete.");
            source.Binding.ValidateMetadata(source.Path);
        }
        // The legacy layout must have exactly one source, which is global.ini. The user layout
        // must have two sources, with user.ini as the selected file.
        if (!paths.Contains(value.ConfigurationFile) || (value.Layout == ObsLocaleConfigurationLayout.LegacyGlobal ? value.Sources.Count != 1 || Path.GetFileName(value.ConfigurationFile) != "global.ini" : value.Sources.Count != 2 || Path.GetFileName(value.ConfigurationFile) != "user.ini")) throw new InvalidDataException("Captured OBS locale source differs from its selected layout.");
        var consumers = new HashSet<string>(StringComparer.Ordinal);
        foreach (ObsLocaleDirectoryRequirement directory in value.Directories)
        {
            // Each directory appears once, names one of the two consumer kinds, and holds 1 to 130
            // distinct valid locales that include en-US.
            if (directory == null || !Ordinary(directory.Directory) || !consumers.Add(directory.Directory) || directory.Consumer is not ("OBS_CORE_LOCALE" or "OBS_MODULE_DEFAULT_LOCALE") || !Hash(directory.DependencyDigest) || directory.RequiredLocales is not { Count: >= 1 and <= 130 } || directory.RequiredLocales.Any(l => l == null || !Locale(l)) || directory.RequiredLocales.Distinct(StringComparer.OrdinalIgnoreCase).Count() != directory.RequiredLocales.Count || !directory.RequiredLocales.Contains("en-US", StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Captured OBS locale directory requirements are incomplete.");
        }
        ObsAutomaticMappingEvidence automatic = value.AutomaticEvidence;
        if (automatic != null)
        {
            ObsAutomaticLocaleProducer.ValidateEvidence(automatic);
            // Automatic evidence may exist only when no language key was read and must share the
            // record's context and roots digest.
            if (value.ConfiguredLanguage != null || automatic.Before.Context != value.Context || automatic.RootsDigest != value.RootsDigest) throw new InvalidDataException("Captured automatic locale evidence differs from its configuration/account scope.");
        }
    }
    /// <summary>
    /// Decides whether a locale file is kept by comparing its name without extension to its
    /// directory's required locales, ignoring case; for example, de-DE.ini is kept when de-DE is
    /// required. A file whose directory is not in the evidence makes this throw rather than return
    /// false.
    /// </summary>
    internal static bool Preserve(ObsConfiguredLocaleEvidence evidence, string path)
    {
        Validate(evidence);
        string directory = Path.GetDirectoryName(path);
        var row = evidence.Directories.SingleOrDefault(d => d.Directory == directory) ?? throw new InvalidDataException("OBS locale path has no acquired directory requirements.");
        return row.RequiredLocales.Contains(Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Timestamps are zeroed and automatic evidence is compared by digest, so two captures of the
    /// same selection taken at different times compare equal. The rest is compared by JSON text, so
    /// list order matters.
    /// </summary>
    internal static bool SameSelection(ObsConfiguredLocaleEvidence a, ObsConfiguredLocaleEvidence b)
    {
        Validate(a);
        Validate(b);
        ObsAutomaticMappingEvidence automaticA = a.AutomaticEvidence, automaticB = b.AutomaticEvidence;
        bool sameAutomatic = automaticA == null ? automaticB == null : automaticB != null && ObsAutomaticLocaleProducer.EvidenceDigest(automaticA) == ObsAutomaticLocaleProducer.EvidenceDigest(automaticB);
        return sameAutomatic && System.Text.Json.JsonSerializer.Serialize(a with { StartedTimestamp = 0, EndedTimestamp = 0, AutomaticEvidence = null }) == System.Text.Json.JsonSerializer.Serialize(b with { StartedTimestamp = 0, EndedTimestamp = 0, AutomaticEvidence = null });
    }
}
internal static class ObsIniScalarReader
{
    /// <summary>
    /// Returns the value of the single key=value row in the named section, or null if there is
    /// none. A repeated key throws. The key must match the text before '=' exactly, with no
    /// trimming. Only \\, \n and \r are unescaped; any other backslash is kept, so a\q stays a\q
    /// and a\n becomes a, newline.
    /// </summary>
    internal static string Read(byte[] bytes, string section, string key)
    {
        string value = null;
        bool found = false;
        foreach (var row in Rows(bytes))
        {
            if (row.Header || row.Section != section) continue;
            int separator = row.Text.IndexOf('=');
            if (separator < 0 || row.Text[..separator] != key) continue;
            if (found) throw new InvalidDataException("OBS configuration has ambiguous duplicate scalar values.");
            found = true;
            string raw = row.Text[(separator + 1)..];
            var result = new System.Text.StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                bool escaped = raw[i] == '\\' && i + 1 < raw.Length && raw[i + 1] is '\\' or 'n' or 'r';
                if (escaped) result.Append(raw[++i] switch { 'n' => '\n', 'r' => '\r', _ => '\\' });
                else result.Append(raw[i]);
            }
            value = result.ToString();
        }
        return found ? value : null;
    }
    /// <summary>
    /// Treats every section header as a locale tag and requires each tag to be a valid locale with
    /// exactly one Name= row. At most 512 sections and at least one are allowed. Rows before the
    /// first header have no section and are ignored.
    /// </summary>
    internal static IReadOnlyList<string> ReadLocaleIndex(byte[] bytes)
    {
        var tags = new List<string>();
        var named = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in Rows(bytes))
        {
            if (row.Header)
            {
                if (tags.Count == 512) throw new InvalidDataException("OBS locale index exceeds its complete section bound.");
                tags.Add(row.Section);
            }
            else if (row.Section != null && row.Text.StartsWith("Name=", StringComparison.Ordinal) && !named.Add(row.Section)) throw new InvalidDataException("OBS locale index has duplicate display-name fields.");
        }
        if (tags.Count == 0 || tags.Any(tag => !ObsConfiguredLocaleSelection.ValidLocaleToken(tag) || !named.Contains(tag))) throw new InvalidDataException("OBS locale index is missing valid tags or display-name fields.");
        return Array.AsReadOnly(tags.ToArray());
    }
    /// <summary>
    /// Splits the text into rows tagged with their current section and yields them lazily, so the
    /// checks below run when the first row is requested.
    /// </summary>
    private static IEnumerable<(string Section, string Text, bool Header)> Rows(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // 4 << 20 is 4,194,304 bytes, so files over 4 MiB are rejected before decoding.
        if (bytes.Length > 4 << 20) throw new InvalidDataException("OBS configuration exceeds the acquired file bound.");
        // A leading UTF-8 byte order mark is skipped, and the throwing decoder turns any invalid
        // byte sequence into an InvalidDataException.
        int start = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
        string text;
        try { text = new System.Text.UTF8Encoding(false, true).GetString(bytes, start, bytes.Length - start); }
        catch (System.Text.DecoderFallbackException exception) { throw new InvalidDataException("OBS configuration is not acquired strict UTF-8.", exception); }
        if (text.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'))) throw new InvalidDataException("OBS configuration contains unsupported control bytes.");
        string current = null;
        var sections = new HashSet<string>(StringComparer.Ordinal);
        // CRLF and lone CR are both normalized to LF so that every line ending splits the same
        // way.
        foreach (string rawLine in text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n'))
        {
            // Only leading whitespace is removed; trailing spaces stay in the row, so
            // Language=de-DE followed by a space yields a value that fails the locale check.
            string trimmed = rawLine.TrimStart('\t', ' ');
            if (trimmed.Length == 0 || trimmed[0] == '#') continue;
            if (trimmed[0] == '[')
            {
                int close = trimmed.IndexOf(']');
                // A header needs a non-empty name before the first ']' and only spaces or tabs
                // after it, so [] and [a]x are rejected.
                if (close <= 1 || trimmed[(close + 1)..].Any(c => c is not ('\t' or ' '))) throw new InvalidDataException("OBS configuration section is malformed or unsupported.");
                current = trimmed[1..close];
                if (!sections.Add(current)) throw new InvalidDataException("OBS configuration has ambiguous duplicate sections.");
                yield return (current, trimmed, true);
            }
            else yield return (current, trimmed, false);
        }
    }
}
