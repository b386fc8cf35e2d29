/*
 * Indexes a BIOS setting catalog for one machine context. The constructor precomputes a row per
 * entry (normalized name and alias keys, lowercased search text, considered risk, applicability)
 * and builds an alias map. Search filters and ranks those rows, while ResolveAlias and
 * IsApplicable read the same state, so every answer reflects the context passed at construction.
 */
namespace Molds.Core.Bios;

public sealed record BiosCatalogFilter
{
  public string Query { get; init; } = "";

  public BiosCategory? Category { get; init; }

  public bool CompatibleOnly { get; init; }

  public BiosRiskLevel? MaximumRisk { get; init; }

  public BiosRecommendation? Recommendation { get; init; }

  public BiosApplicationRoute? Route { get; init; }
}

public sealed class BiosCatalogSearch
{
  private readonly Dictionary<string, BiosSettingEntry> _aliases;
  private readonly Row[] _rows;

  public BiosCatalogSearch(BiosCatalogDocument catalog, BiosMachineContext context)
  {
    ArgumentNullException.ThrowIfNull(catalog);
    ArgumentNullException.ThrowIfNull(context);

    _aliases = new(StringComparer.Ordinal);
    var ambiguousKeys = new HashSet<string>(StringComparer.Ordinal);

    _rows = new Row[catalog.Entries.Count];
    for (var i = 0; i < catalog.Entries.Count; i++)
    {
      var entry = catalog.Entries[i];
      var aliasKeys = entry.Aliases.Append(entry.Name).Select(BiosText.NormalizeAlias)
        .Where(k => k.Length > 0).Distinct().ToArray();
      foreach (var key in aliasKeys)
      {
        // A key already held by an entry with a different Id is ambiguous. Removal waits until the
        // loop ends so that a third claimant cannot re-add the key.
        if (!_aliases.TryAdd(key, entry) && _aliases[key].Id != entry.Id)
          ambiguousKeys.Add(key);
      }

      // Query terms are lowercased the same way, so term matching is case-insensitive.
      var haystack = string.Join(' ', new[] { entry.Name, entry.Summary, entry.Id }
        .Concat(entry.Aliases)).ToLowerInvariant();

      _rows[i] = new(entry,
        BiosText.NormalizeAlias(entry.Name),
        aliasKeys,
        haystack,
        ConsideredRisk(entry),
        BiosPlanAdmission.IsApplicable(entry, context, out _));
    }

    // Ambiguous aliases resolve to nothing at all.
    foreach (var key in ambiguousKeys)
      _aliases.Remove(key);
  }

  public int Count => _rows.Length;

  /// Unambiguous firmware-name lookup.
  public BiosSettingEntry? ResolveAlias(string firmwareName)
  {
    var key = BiosText.NormalizeAlias(firmwareName);
    // A name that normalizes to empty returns null without a lookup.
    return key.Length > 0 && _aliases.TryGetValue(key, out var entry) ? entry : null;
  }

  /// <summary>
  /// Linear scan; an unknown id yields false.
  /// </summary>
  public bool IsApplicable(string entryId) =>
    _rows.Any(r => r.Entry.Id == entryId && r.Applicable);

  public IReadOnlyList<BiosSettingEntry> Search(BiosCatalogFilter filter)
  {
    ArgumentNullException.ThrowIfNull(filter);

    // Terms drive matching; query, the whole normalized text, only drives ranking.
    var terms = filter.Query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Select(t => t.ToLowerInvariant()).ToArray();
    var query = BiosText.NormalizeAlias(filter.Query);

    var hits = new List<(BiosSettingEntry Entry, int Rank, int Position)>();
    for (var position = 0; position < _rows.Length; position++)
    {
      var row = _rows[position];

      // Unset criteria don't restrict. MaximumRisk keeps rows at or below it in enum order.
      if (filter.Category is { } category && row.Entry.Category != category) continue;
      if (filter.CompatibleOnly && !row.Applicable) continue;
      if (filter.MaximumRisk is { } risk && row.ConsideredRisk > risk) continue;
      if (filter.Recommendation is { } recommendation && row.Entry.Recommendation != recommendation) continue;
      if (filter.Route is { } route && !row.Entry.ApplicationRoutes.Contains(route)) continue;

      var rank = 0;
      if (terms.Length > 0)
      {
        if (!terms.All(t => row.Haystack.Contains(t, StringComparison.Ordinal))) continue;
        // Exact alias match ranks 3, a name prefix ranks 2 and any other all-terms match ranks 1.
        rank = row.AliasKeys.Contains(query) ? 3
          : row.NameKey.StartsWith(query, StringComparison.Ordinal) ? 2
          : 1;
      }

      hits.Add((row.Entry, rank, position));
    }

    // Equal ranks keep catalog order, and an empty query ranks every row 0.
    return hits.OrderByDescending(r => r.Rank).ThenBy(r => r.Position)
      .Select(r => r.Entry).ToArray();
  }

  /// The risk of the one change this bios considers (it would apply to the staged value),
  /// falling back to the worst declared change when the current value is unknown.
  public static BiosRiskLevel ConsideredRisk(BiosSettingEntry entry)
  {
    ArgumentNullException.ThrowIfNull(entry);

    var change = entry.ConsideredChange;
    if (change != null)
    {
      // A considered change without a declared rule falls through to the worst declared change.
      var declared = BiosRiskRules.Find(entry, change.From, change.To);
      if (declared != null) return BiosRiskRules.Assess(declared).Level;
    }

    if (entry.RiskByChange.Count != 0)
      return entry.RiskByChange.Select(BiosRiskRules.Assess).Max(a => a.Level);

    // With no declared changes at all, the entry counts as R4.
    return BiosRiskLevel.R4;
  }

  private sealed record Row(BiosSettingEntry Entry, string NameKey, string[] AliasKeys,
    string Haystack, BiosRiskLevel ConsideredRisk, bool Applicable);
}
