/*
 * Models one BIOS setting, plus coverage and myth-review notes, as immutable records whose
 * optional members default to empty lists or strings, and exposes the catalog embedded in the
 * assembly as JSON. Load returns a lazily cached result of LoadUncached. LoadUncached opens the
 * manifest resource and hands the stream to BiosCatalogLoader, or returns an error result if the
 * resource is absent.
 */
namespace Molds.Core.Bios;

public sealed record BiosSettingEntry
{
    public required string Id { get; init; }
    public required BiosCategory Category { get; init; }
    public required string Name { get; init; }
    public required string Summary { get; init; }
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
    public IReadOnlyList<BiosPlatform> Platforms { get; init; } = Array.Empty<BiosPlatform>();
    public IReadOnlyList<BiosValueOption> Values { get; init; } = Array.Empty<BiosValueOption>();
    /// <summary>
    /// An omitted documented default reads as the text "unknown" rather than an empty string.
    /// </summary>
    public string DocumentedDefault { get; init; } = "unknown";
    public required string Mechanism { get; init; }
    /// <summary>
    /// With no initializer and no required modifier, an omitted considered change takes its type's
    /// default value.
    /// </summary>
    public BiosConsideredChange ConsideredChange { get; init; }
    public string BenefitContext { get; init; } = "";
    public string Tradeoff { get; init; } = "";
    public BiosImpactSet Impacts { get; init; } = new();
    public BiosEvidence Evidence { get; init; } = new();
    public IReadOnlyList<string> Dependencies { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Conflicts { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> IndirectEffects { get; init; } = Array.Empty<string>();
    public string ReturnToOriginal { get; init; } = "";
    public IReadOnlyList<BiosChangeRisk> RiskByChange { get; init; } = Array.Empty<BiosChangeRisk>();
    public IReadOnlyList<BiosApplicationRoute> ApplicationRoutes { get; init; } = Array.Empty<BiosApplicationRoute>();
    public string Verification { get; init; } = "";
    /// <summary>
    /// Reboot defaults to required, so an entry must set false explicitly to claim it applies
    /// without one, while cold boot defaults to not required.
    /// </summary>
    public bool RebootRequired { get; init; } = true;
    public bool ColdBootRequired { get; init; }
    public bool PhysicalInterventionPossible { get; init; }
    public required BiosRecommendation Recommendation { get; init; }
    public BiosEvidenceTypes EvidenceTypes { get; init; } = new();
    public IReadOnlyList<string> SourceIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Unknowns { get; init; } = Array.Empty<string>();
    public string MenuPath { get; init; } = "";
}

public sealed record BiosCoverageItem
{
    public required string Topic { get; init; }
    public required BiosCoverageStatus Status { get; init; }
    public string Note { get; init; } = "";
}

public sealed record BiosMythReview
{
    public required string Claim { get; init; }
    public required string Verdict { get; init; }
    public IReadOnlyList<string> SourceIds { get; init; } = Array.Empty<string>();
}

public static class BiosCatalogResource
{
    public const string ResourceName = "Molds.Core.Bios.Catalog.bios-catalog.v1.json";

    /// <summary>
    /// ExecutionAndPublication makes concurrent first callers wait on a single run of LoadUncached,
    /// and every later Load shares that result, including a missing-resource error.
    /// </summary>
    private static readonly Lazy<BiosCatalogLoadResult> Cached =
        new(LoadUncached, LazyThreadSafetyMode.ExecutionAndPublication);

    public static BiosCatalogLoadResult Load() => Cached.Value;

    /// <summary>
    /// Callers wanting a fresh read can call this directly and skip the cache.
    /// </summary>
    public static BiosCatalogLoadResult LoadUncached()
    {
        // The using declaration disposes the stream when this method returns, so the loader must
        // finish reading before it returns.
        using var stream = typeof(BiosCatalogResource).Assembly.GetManifestResourceStream(ResourceName);
        // A missing resource yields a null catalog with one Error issue at the root path "$"
        // instead of an exception.
        return stream is null
            ? new BiosCatalogLoadResult(null, new[]
            {
                new BiosCatalogIssue(BiosCatalogIssueSeverity.Error, "$", "The embedded BIOS catalog is missing.")
            })
            : BiosCatalogLoader.Load(stream);
    }
}
