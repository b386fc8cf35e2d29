using System.Text;
using Molds.Core.Bios;

namespace Molds.Tests.Core;

public sealed class BiosCatalogTests
{
    /// <summary>
    /// Builds an entry that passes every catalog rule: one platform for any vendor, two values, a
    /// risk row from any value to the considered target, one route and one vendor source. Each test
    /// then breaks a single rule with `with`.
    /// </summary>
    private static BiosSettingEntry Entry(string id, BiosRiskLevel level, BiosRiskDimensions dimensions,
        BiosApplicationRoute route, params string[] conflicts) => new()
    {
        Id = id,
        Category = BiosCategory.Cpu,
        Name = "Setting " + id,
        Summary = "Summary.",
        Mechanism = "Mechanism.",
        Platforms = [new BiosPlatform { Vendor = BiosPlatformVendor.Any }],
        Values = [new BiosValueOption { Value = "Enabled" }, new BiosValueOption { Value = "Disabled" }],
        ConsideredChange = new BiosConsideredChange { From = "Enabled", To = "Disabled" },
        RiskByChange = [new BiosChangeRisk { From = "*", To = "Disabled", Level = level, Dimensions = dimensions, Rationale = "Why." }],
        ApplicationRoutes = [route],
        Recommendation = BiosRecommendation.ConditionalOption,
        SourceIds = ["vendor"],
        Conflicts = conflicts,
    };

    /// <summary>
    /// Highest rating here is Low, which an R1 level covers; raising one dimension to High is what
    /// makes R1 too low.
    /// </summary>
    private static readonly BiosRiskDimensions Low = new()
    {
        Stability = BiosDimensionRating.Low, Data = BiosDimensionRating.None, BootControl = BiosDimensionRating.None,
        Security = BiosDimensionRating.None, WearThermal = BiosDimensionRating.None, RecoveryDifficulty = BiosDimensionRating.Low,
    };

    private static BiosCatalogDocument Catalog(params BiosSettingEntry[] entries) => new()
    {
        SchemaVersion = 1,
        CatalogRevision = "test-1",
        ReviewedUtc = "2026-01-01",
        Sources =
        [
            new BiosSource { Id = "vendor", Url = "https://example.com/manual", Title = "Manual", Organization = "Vendor", Accessed = "2026-01-01", Kind = BiosSourceKind.OfficialVendor, Supports = "Mechanism." },
            new BiosSource { Id = "forum", Url = "https://example.com/forum", Title = "Forum", Organization = "Forum", Accessed = "2026-01-01", Kind = BiosSourceKind.CommunityHint, Supports = "Claim." },
        ],
        Entries = entries,
    };

    /// <summary>
    /// Goes through Serialize and the byte loader, so every case is checked after parsing and not
    /// only as an in-memory object.
    /// </summary>
    private static BiosCatalogLoadResult Load(BiosCatalogDocument catalog) =>
        BiosCatalogLoader.Load(Encoding.UTF8.GetBytes(BiosCatalogLoader.Serialize(catalog)));

    [Fact]
    public void A_sourced_classified_plannable_entry_loads_as_a_usable_catalog()
    {
        var result = Load(Catalog(Entry("cpu.c-states", BiosRiskLevel.R1, Low, BiosApplicationRoute.GuideUefi)));

        Assert.True(result.IsUsable, string.Join("; ", result.Issues.Select(issue => issue.Message)));
        Assert.Equal("Setting cpu.c-states", result.Catalog!.Entries.Single().Name);
    }

    [Fact]
    public void The_catalog_shipped_in_Core_loads_as_usable()
    {
        var result = BiosCatalogResource.LoadUncached();

        Assert.True(result.IsUsable, string.Join("; ", result.Issues.Select(issue => issue.Message)));
    }

    [Theory]
    [InlineData("community-source-only")]
    [InlineData("level-below-dimensions")]
    [InlineData("platform-critical-automated")]
    [InlineData("one-sided-conflict")]
    [InlineData("unsourced-stated-impact")]
    public void Catalog_rules_make_a_violating_catalog_unusable(string violation)
    {
        var entry = Entry("cpu.c-states", BiosRiskLevel.R1, Low, BiosApplicationRoute.GuideUefi);
        // Each case departs from the valid entry in one way: a community-only source, a level
        // below a High dimension, an R4 row on the OemDocumented route, a conflict named by one
        // side only, or an impact stated without a source.
        var catalog = violation switch
        {
            "community-source-only" => Catalog(entry with { SourceIds = ["forum"] }),
            "level-below-dimensions" => Catalog(Entry("cpu.c-states", BiosRiskLevel.R1, Low with { Stability = BiosDimensionRating.High }, BiosApplicationRoute.GuideUefi)),
            "platform-critical-automated" => Catalog(Entry("cpu.c-states", BiosRiskLevel.R4, Low with { Security = BiosDimensionRating.High }, BiosApplicationRoute.OemDocumented)),
            "one-sided-conflict" => Catalog(Entry("cpu.a", BiosRiskLevel.R1, Low, BiosApplicationRoute.GuideUefi, "cpu.b"), Entry("cpu.b", BiosRiskLevel.R1, Low, BiosApplicationRoute.GuideUefi)),
            _ => Catalog(entry with { Impacts = new BiosImpactSet { AvgFps = new BiosImpact { Expectation = BiosImpactExpectation.Increase } } }),
        };

        var result = Load(catalog);

        Assert.False(result.IsUsable);
        // Unusable alone is not enough; at least one issue must be an Error.
        Assert.Contains(result.Issues, issue => issue.Severity == BiosCatalogIssueSeverity.Error);
    }

    [Fact]
    public void A_catalog_of_another_schema_version_is_refused_before_it_is_read()
    {
        // A foreign schema version stops loading at once: no catalog and exactly one issue, so no
        // other rule reports anything.
        var result = Load(Catalog(Entry("cpu.c-states", BiosRiskLevel.R1, Low, BiosApplicationRoute.GuideUefi)) with { SchemaVersion = 2 });

        Assert.Null(result.Catalog);
        Assert.Equal("$.schemaVersion", Assert.Single(result.Issues).Path);
    }
}
