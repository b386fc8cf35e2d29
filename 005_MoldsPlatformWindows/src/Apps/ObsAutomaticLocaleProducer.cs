using Molds.Platform.Windows.Security;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Apps;

/// <summary>Canonical acquired evidence from which OBS locale requirements are derived.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ObsAutomaticMappingEvidence(
    string RootsDigest,
    PreferredUiLanguageObservation Before,
    PreferredUiLanguageObservation After,
    IReadOnlyList<ObsLocaleIndexEvidence> Indexes,
    long StartedTimestamp,
    long EndedTimestamp)
{
    /// <summary>
    /// Returns a fixed description instead of the generated record text, so formatting the evidence
    /// never prints its digests, paths or preference lists.
    /// </summary>
    public override string ToString() => "OBS automatic locale input evidence (not runtime language or mutation qualification)";
}

internal sealed class ObsAutomaticLocaleProducer
{
    /// <summary>
    /// The scope captured at construction; every later step is compared against it.
    /// </summary>
    private readonly ApplicationFileRecipeRoots _roots;
    /// <summary>
    /// Re-reads the current scope on each Check, so a change of account or roots during acquisition
    /// is detected.
    /// </summary>
    private readonly Func<CancellationToken, ApplicationFileRecipeRoots> _currentRoots;
    private readonly IApplicationIniFileResourceTransport _files;
    private readonly ApplicationPathPatternReader _paths;
    private readonly Func<CancellationToken, PreferredUiLanguageObservation> _preferences;

    internal ObsAutomaticLocaleProducer(
        ApplicationFileRecipeRoots roots,
        Func<CancellationToken, ApplicationFileRecipeRoots> currentRoots,
        IApplicationIniFileResourceTransport files,
        Func<string, FileAttributes> attributes,
        Func<string, IEnumerable<string>> enumerate,
        Func<CancellationToken, PreferredUiLanguageObservation> preferences)
    {
        _roots = roots ?? throw new ArgumentNullException(nameof(roots));
        _currentRoots = currentRoots ?? throw new ArgumentNullException(nameof(currentRoots));
        _files = files ?? throw new ArgumentNullException(nameof(files));
        ArgumentNullException.ThrowIfNull(attributes);
        ArgumentNullException.ThrowIfNull(enumerate);
        // Path expansion resolves through the captured roots, so patterns are interpreted in the
        // same scope that Check guards.
        _paths = new(attributes, enumerate, roots.Resolve);
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
    }

    /// <summary>
    /// Checks cancellation on both sides of the scope comparison, because the delegate call itself
    /// may take time.
    /// </summary>
    private void Check(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!_roots.SameScope(_currentRoots(token))) throw new InvalidDataException("OBS automatic locale account/root scope changed.");
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// The start and end timestamps bracket the delegate call, and RequireFresh receives them along
    /// with the captured context, so a reading taken outside this window or for another account is
    /// rejected.
    /// </summary>
    private PreferredUiLanguageObservation Preferences(CancellationToken token)
    {
        Check(token);
        long start = Stopwatch.GetTimestamp();
        PreferredUiLanguageObservation observation = _preferences(token);
        long end = Stopwatch.GetTimestamp();
        Check(token);
        return WindowsPreferredUiLanguageReader.RequireFresh(observation, _roots.Context, start, end);
    }

    /// <summary>
    /// Returns a snapshot of locale.ini together with its file binding; Observe calls this twice
    /// per root and compares the two results.
    /// </summary>
    private (byte[] Bytes, ObsLocaleConfigSource Source) Index(string path, CancellationToken token)
    {
        Check(token);
        // The path must expand to exactly one match and be a plain file, which rules out missing
        // files and directories.
        if (_paths.Expand(path, token).Count != 1 || !_paths.IsFile(path)) throw new InvalidDataException("The declared OBS locale index is not an observed ordinary file.");
        Check(token);
        ApplicationIniFileObservation first = _files.Observe(path, token);
        Check(token);
        if (first is null || first.Context != _roots.Context || first.Bytes is null) throw new InvalidDataException("OBS locale index content or account was not acquired.");
        // Copies the bytes so that the binding, the parser and the later comparison all work on
        // this one snapshot.
        byte[] bytes = [.. first.Bytes];
        ApplicationIniFileBinding binding = ApplicationIniFileBinding.BindAcquired(first.Context, path, bytes, first.Information);
        binding.ValidateMaterial(path, bytes);
        return (bytes, new(path, binding));
    }

    private string[] Members(string root, CancellationToken token)
    {
        string selection = Path.Combine(root, "data", "obs-studio", "locale", "*.ini");
        IReadOnlyList<string> expanded = _paths.Expand(selection, token);
        Check(token);
        if (expanded.Count > 1024) throw new InvalidDataException("OBS locale membership exceeds the complete selection bound.");
        string[] members = expanded.Take(1025).ToArray();
        // Rejects a listing that lost entries while being materialized, repeats a path, or
        // contains anything that is not a file.
        if (members.Length != expanded.Count || members.Length > 1024 || members.Distinct(StringComparer.Ordinal).Count() != members.Length || members.Any(p => !_paths.IsFile(p))) throw new InvalidDataException("OBS locale membership is incomplete,duplicated or not file-only.");
        Check(token);
        return [.. members.Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// The before and after preference readings bracket every per-root interval, which is the same
    /// ordering ValidateEvidence later requires.
    /// </summary>
    internal ObsAutomaticLocaleObservation Observe(ObsStandardProfileObservation installation, CancellationToken token)
    {
        Check(token);
        long start = Stopwatch.GetTimestamp();
        ObsStandardProfileSelection.Validate(installation);
        // The installation must belong to the same account context and the same root-scope digest
        // as this producer.
        if (installation.Context != _roots.Context || installation.RootsDigest != _roots.ScopeDigest) throw new InvalidDataException("OBS automatic locale differs from its installation selection.");
        PreferredUiLanguageObservation preferences = Preferences(token);
        List<ObsLocaleIndexEvidence> acquired = [];
        // Install roots are visited in ordinal order, so the evidence order, and therefore its
        // digest, does not depend on the order the binaries were reported in.
        foreach (string root in installation.ReportedBinaries.Select(static b => ObsStandardProfileSelection.InstallRoot(b.Path)).Order(StringComparer.Ordinal))
        {
            Check(token);
            long indexStart = Stopwatch.GetTimestamp();
            string path = Path.Combine(root, "data", "obs-studio", "locale.ini");
            var first = Index(path, token);
            IReadOnlyList<string> tags = ObsIniScalarReader.ReadLocaleIndex(first.Bytes);
            string[] members = Members(root, token);
            string[] required = Required(tags, preferences.Names, members);
            // Reads locale.ini and the directory a second time after the required set is computed;
            // the source, the bytes and the sorted membership must all match the first read.
            var second = Index(path, token);
            string[] membersAgain = Members(root, token);
            if (first.Source != second.Source || !first.Bytes.AsSpan().SequenceEqual(second.Bytes) || !members.SequenceEqual(membersAgain, StringComparer.Ordinal)) throw new InvalidDataException("OBS locale index or membership changed within acquisition.");
            acquired.Add(new(root, first.Source, [.. tags], [.. members], [.. required], indexStart, Stopwatch.GetTimestamp()));
        }
        PreferredUiLanguageObservation end = Preferences(token);
        Check(token);
        // A preference order that changed during acquisition would make the required sets
        // inconsistent, so the result is rejected.
        if (!preferences.Names.SequenceEqual(end.Names, StringComparer.Ordinal)) throw new InvalidDataException("User UI language preference order changed across OBS index reads.");
        ObsAutomaticMappingEvidence evidence = new(_roots.ScopeDigest, preferences, end, Array.AsReadOnly(acquired.ToArray()), start, Stopwatch.GetTimestamp());
        ValidateEvidence(evidence);
        string digest = EvidenceDigest(evidence);
        // Each requirement digest hashes the evidence digest concatenated with its install
        // directory, which ties it both to this whole evidence and to its own root.
        return new(_roots.Context, start, evidence.EndedTimestamp, [.. acquired.Select(i => new ObsAutomaticLocaleRequirement(i.InstallationDirectory, i.RequiredLocales, ApplicationIniFileBinding.Digest(digest + i.InstallationDirectory)))])
        { Evidence = evidence };
    }

    /// <summary>
    /// Maps the Windows preferences, in order, to OBS tags. For each name, the first tag that is a
    /// prefix of it wins; otherwise the first tag sharing its first two characters is used. For
    /// example, tags [en-US, fr-FR, de-DE] and names [fr-CA, de-DE] give [fr-FR, de-DE]. Names with
    /// no match are dropped, and repeated results are kept only once.
    /// </summary>
    internal static string[] MapOrdered(IReadOnlyList<string> tags, IReadOnlyList<string> windows)
    {
        // Accepts 1 to 512 distinct, valid tags and at most 128 valid Windows names; anything else
        // throws instead of producing a partial mapping.
        if (tags.Count is < 1 or > 512 || tags.Any(t => !ObsConfiguredLocaleSelection.ValidLocaleToken(t)) || tags.Distinct(StringComparer.Ordinal).Count() != tags.Count || windows.Count > 128 || windows.Any(n => !WindowsPreferredUiLanguageReader.ValidName(n))) throw new InvalidDataException("OBS locale matching inputs are incomplete.");
        List<string> mapped = [];
        foreach (string name in windows)
        {
            string? neutral = null, exact = null;
            foreach (string tag in tags)
            {
                // The exact search keeps scanning after a neutral match is found, so a later exact
                // tag still takes precedence over an earlier neutral one.
                if (name.StartsWith(tag, StringComparison.Ordinal)) { exact = tag; break; }
                if (neutral is null && name.AsSpan(0, 2).SequenceEqual(tag.AsSpan(0, 2))) neutral = tag;
            }
            string? result = exact ?? neutral;
            if (result is not null && !mapped.Contains(result, StringComparer.Ordinal)) mapped.Add(result);
        }
        return [.. mapped];
    }

    /// <summary>
    /// en-US is always required. Preferred tags are added only while they rank above en-US and only
    /// if a matching file exists. For example, a mapping of [fr-FR, en-US, de-DE] with all three
    /// files present gives [en-US, fr-FR].
    /// </summary>
    internal static string[] Required(IReadOnlyList<string> tags, IReadOnlyList<string> windows, IReadOnlyList<string> members)
    {
        // File names are compared case-insensitively, so fr-fr.ini satisfies the tag fr-FR.
        HashSet<string> present = members.Select(Path.GetFileNameWithoutExtension).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!present.Contains("en-US")) throw new InvalidDataException("OBS English base locale file was not observed.");
        HashSet<string> required = new(StringComparer.OrdinalIgnoreCase) { "en-US" };
        foreach (string tag in MapOrdered(tags, windows)) { if (tag == "en-US") break; if (present.Contains(tag)) required.Add(tag); }
        return [.. required.Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Re-derives everything that is checkable from the stored evidence: freshness of the
    /// preference readings, one or two index entries, the scope and account of each binding,
    /// ordering of the time intervals, the shape of each membership, and the required set itself.
    /// </summary>
    internal static void ValidateEvidence(ObsAutomaticMappingEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        if (!Hash(evidence.RootsDigest) || evidence.Before is null || evidence.After is null || evidence.Indexes?.Count is not >= 1 or > 2 || evidence.StartedTimestamp < 0 || evidence.EndedTimestamp < evidence.StartedTimestamp) throw new InvalidDataException("OBS automatic input evidence is incomplete.");
        // The after reading is checked against the before reading's context, so both readings must
        // come from the same account.
        PreferredUiLanguageObservation before = WindowsPreferredUiLanguageReader.RequireFresh(evidence.Before, evidence.Before.Context, evidence.StartedTimestamp, evidence.EndedTimestamp), after = WindowsPreferredUiLanguageReader.RequireFresh(evidence.After, before.Context, evidence.StartedTimestamp, evidence.EndedTimestamp);
        if (!before.Names.SequenceEqual(after.Names, StringComparer.Ordinal)) throw new InvalidDataException("OBS automatic preference input is unstable.");
        HashSet<string> installs = new(StringComparer.Ordinal);
        foreach (ObsLocaleIndexEvidence item in evidence.Indexes)
        {
            // Each index interval must start after the before reading ends and finish before the
            // after reading starts.
            if (item is null || !Ordinary(item.InstallationDirectory) || !installs.Add(item.InstallationDirectory) || item.Index is null || item.Index.Binding is null || item.Index.Path != Path.Combine(item.InstallationDirectory, "data", "obs-studio", "locale.ini") || item.Index.Binding.MachineSha256 != before.Context.MachineSha256 || item.Index.Binding.ActorSha256 != before.Context.ActorSha256 || item.StartedTimestamp < before.EndedTimestamp || item.EndedTimestamp < item.StartedTimestamp || item.EndedTimestamp > after.StartedTimestamp || item.OrderedTags is null || item.PresentLocalePaths is null || item.PresentLocalePaths.Count > 1024 || item.RequiredLocales is null) throw new InvalidDataException("OBS acquired index scope or interval is invalid.");
            item.Index.Binding.ValidateMetadata(item.Index.Path);
            string parent = Path.Combine(item.InstallationDirectory, "data", "obs-studio", "locale");
            // Every present path must sit directly in that root's locale directory as a canonical
            // .ini path, and the stored required set must equal a fresh Required computation.
            if (item.PresentLocalePaths.Any(p => !Ordinary(p) || Path.GetDirectoryName(p) != parent || !p.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)) || item.PresentLocalePaths.Distinct(StringComparer.Ordinal).Count() != item.PresentLocalePaths.Count || !item.RequiredLocales.SequenceEqual(Required(item.OrderedTags, before.Names, item.PresentLocalePaths), StringComparer.Ordinal)) throw new InvalidDataException("OBS acquired membership or required fallback set differs from its inputs.");
        }
    }

    internal static string EvidenceDigest(ObsAutomaticMappingEvidence evidence)
    {
        ValidateEvidence(evidence);
        // Only the before preferences are hashed, because ValidateEvidence has already proven the
        // after reading has the same names. The schema string versions the digested shape.
        return ApplicationIniFileBinding.Digest(JsonSerializer.Serialize(new { Schema = "obs-automatic-locale-inputs-v1", evidence.RootsDigest, Preferences = WindowsPreferredUiLanguageReader.ContentDigest(evidence.Before), Indexes = evidence.Indexes.Select(i => new { i.InstallationDirectory, i.Index, i.OrderedTags, i.PresentLocalePaths, i.RequiredLocales }) }));
    }

    /// <summary>
    /// Accepts only a 64-character hexadecimal string in uppercase.
    /// </summary>
    private static bool Hash(string? value) => value is not null && value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    /// <summary>
    /// A path counts only when it is already in the canonical form the verifier returns, so aliased
    /// or non-normalized spellings fail.
    /// </summary>
    private static bool Ordinary(string value) => Security.WindowsTrustVerifier.TryReadFilePath(value, out string? canonical) && canonical == value;
}

/// <summary>One configured OBS locale index path with its acquired file binding.</summary>
internal sealed record ObsLocaleConfigSource(
    string Path,
    ApplicationIniFileBinding Binding);
