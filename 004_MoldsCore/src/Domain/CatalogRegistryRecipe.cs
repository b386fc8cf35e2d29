namespace Molds.Core.Domain;

/// <summary>
/// One registry edit recipe projected from the shared recipe catalog.
/// </summary>
/// <param name="Id">Stable recipe identifier.</param>
/// <param name="Hive">Target hive.</param>
/// <param name="Values">Values to write.</param>
/// <param name="Name">User-facing name.</param>
/// <param name="Description">User-facing description.</param>
/// <param name="WarningTitle">Title shown before applying.</param>
/// <param name="Warning">Warning copy shown before applying.</param>
/// <param name="ScopeLabel">Scope badge copy.</param>
/// <param name="Level">Risk level character.</param>
/// <param name="RequiresRestart">Whether a restart is required.</param>
/// <param name="Evidence">Short evidence bullet list.</param>
public sealed record CatalogRegistryRecipe(
    string Id,
    CatalogRegistryHive Hive,
    IReadOnlyList<CatalogRegistryValue> Values,
    string Name,
    string Description,
    string WarningTitle,
    string Warning,
    string ScopeLabel,
    char Level,
    bool RequiresRestart,
    IReadOnlyList<string> Evidence)
{
    /// <summary>
    /// True when any value carries a Text payload, so a recipe mixing REG_DWORD and REG_SZ values
    /// counts as a string recipe. An empty Values list yields false. The result is recomputed on
    /// every read and is not cached, so it always reflects the current contents of Values.
    /// </summary>
    public bool IsString => Values.Any(v => v.Text is not null);

    /// <summary>
    /// Minimum Windows build (inclusive) when recipe-scoped; <c>null</c> means no build gate.
    /// </summary>
    public int? MinimumBuild { get; init; }

    /// <summary>
    /// Whether the recipe requires an NVIDIA adapter.
    /// </summary>
    public bool RequiresNvidia { get; init; }
}
