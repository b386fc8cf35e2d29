using Molds.Application.Presentation;
using Molds.Platform.Windows.Catalog;

namespace Molds.Tests.Platform;

public sealed class CatalogWindowsTweakCatalogTests
{
    [Fact]
    public void Start_builds_every_tweak_and_a_valid_shell_catalog_over_them()
    {
        // As DesktopCompositionRoot does: the whole catalog, then the shell catalog over its metadata.
        var tweaks = WindowsTweakCatalog.CreateForTesting(() => 16 * 1024 * 1024).CreateAll();

        var shell = new DesktopShellCatalog().Create(tweaks.Select(tweak => tweak.Metadata));

        shell.Validate();
        Assert.NotEmpty(shell.TweakCards);
        // Card ids must be unique under ordinal comparison, so ids that differ only by letter case
        // count as distinct.
        Assert.Equal(shell.TweakCards.Count, shell.TweakCards.Select(card => card.Id).Distinct(StringComparer.Ordinal).Count());
    }
}
