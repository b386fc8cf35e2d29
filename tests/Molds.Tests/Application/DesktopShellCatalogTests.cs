using Molds.Application.Presentation;
using Molds.Contracts.Presentation;
using Molds.Core.Domain;

namespace Molds.Tests.Application;

public sealed class DesktopShellCatalogTests
{
    [Fact]
    public void Catalog_turns_tweak_metadata_into_validated_shell_cards()
    {
        TweakMetadata[] metadata =
        [
            Meta("privacy.disable-advertising-id", "Disable advertising ID", "Molds turns off the advertising ID."),
            Meta("gaming.disable-game-capture", "Disable game capture", "Turns off background capture."),
            Meta("experiment.network-eee.eee-enabled", "EEE enabled", "Internal variant.", TweakClassification.Experimental),
            Meta("experiment.network-eee.eee-disabled", "EEE disabled", "Internal variant.", TweakClassification.Experimental),
        ];

        var shell = new DesktopShellCatalog().Create(metadata);

        // Four metadata entries give three cards. Of the two network-eee variants only
        // eee-disabled appears, and it comes ahead of the input order.
        Assert.Equal(
            ["experiment.network-eee.eee-disabled", "privacy.disable-advertising-id", "gaming.disable-game-capture"],
            shell.TweakCards.Select(card => card.Id));
        var privacy = shell.TweakCards.Single(card => card.Id == "privacy.disable-advertising-id");
        Assert.Equal(UiCategory.Privacy, privacy.Category);
        Assert.Equal(GeneralSection.Privacy, privacy.GeneralSection);
        Assert.Equal(TweakCardState.Scanning, privacy.State);
        // "Molds" in the description is shown as "MOLDS" on the card.
        Assert.StartsWith("MOLDS turns off", privacy.ShortDescription);
        // The experimental card gets a display title, a benchmark-required state and a product
        // area section that its metadata does not hold.
        var eee = shell.TweakCards.Single(card => card.Id == "experiment.network-eee.eee-disabled");
        Assert.Equal("Energy-Efficient Ethernet", eee.Title);
        Assert.Equal(TweakCardState.BenchmarkRequired, eee.State);
        Assert.Equal(ProductAreaSection.NetworkAdapterTuner, eee.ProductAreaSection);
        // No detection is supplied, so the overview is not detected and plain cards stay Scanning.
        Assert.False(shell.SystemOverview.IsDetected);
    }

    /// <summary>
    /// AlreadyCompliant and NotApplicable decide the state on their own. NonReversible and Excluded
    /// give Unsupported, ReadOnly gives Informational, and Advanced gives Optional.
    /// </summary>
    [Theory]
    [InlineData(Applicability.AlreadyCompliant, ProductDecision.Core, Reversibility.Simple, TweakCardState.AlreadyOptimized)]
    [InlineData(Applicability.Applicable, ProductDecision.Core, Reversibility.Simple, TweakCardState.Recommended)]
    [InlineData(Applicability.Applicable, ProductDecision.Advanced, Reversibility.Simple, TweakCardState.Optional)]
    [InlineData(Applicability.Applicable, ProductDecision.Core, Reversibility.NonReversible, TweakCardState.Unsupported)]
    [InlineData(Applicability.Applicable, ProductDecision.Core, Reversibility.ReadOnly, TweakCardState.Informational)]
    [InlineData(Applicability.Applicable, ProductDecision.Excluded, Reversibility.Simple, TweakCardState.Unsupported)]
    [InlineData(Applicability.NotApplicable, ProductDecision.Core, Reversibility.Simple, TweakCardState.NotApplicable)]
    public void Card_state_follows_detection_decision_and_reversibility(
        Applicability applicability, ProductDecision decision, Reversibility reversibility, TweakCardState expected)
    {
        var metadata = Meta("qol.show-file-extensions", "Show file extensions", "Shows extensions.") with
        {
            Decision = decision,
            Reversibility = reversibility,
        };

        var card = new TweakCardContractFactory().Create(metadata, new TweakDetection(applicability, "Detected."));

        Assert.Equal(expected, card.State);
        // Only Simple reversibility counts as reversible.
        Assert.Equal(reversibility == Reversibility.Simple, card.IsReversible);
    }

    private static TweakMetadata Meta(
        string id, string name, string description, TweakClassification classification = TweakClassification.SafeAndDocumented) => new()
    {
        Id = id,
        Name = name,
        Description = description,
        Classification = classification,
        Decision = ProductDecision.Core,
        Reversibility = Reversibility.Simple,
    };
}
