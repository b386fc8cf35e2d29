using Molds.Desktop.Services;

namespace Molds.Tests.Desktop;

public sealed class ServicesLocalizationTests
{
    [Fact]
    public void A_stored_language_translates_the_interface_and_falls_back_to_english()
    {
        // Resolve trims and ignores case, so " DE " is German. An unknown code gives English, and
        // text with no entry comes back unchanged.
        var localization = new MoldsLocalization { Language = MoldsLocalization.Resolve(" DE ") };

        Assert.Equal(MoldsLanguage.German, localization.Language);
        Assert.Equal("Einstellungen", localization["Settings"]);
        Assert.Equal("Apply every recommended tweak", localization.Translate("Apply every recommended tweak"));
        Assert.Equal(MoldsLanguage.English, MoldsLocalization.Resolve("xx"));
    }
}
