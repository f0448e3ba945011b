/*
 * Checks the English text that Localization returns for plain keys, formatted keys, raw error
 * messages and job phases, and that each listed language's catalog carries every English key.
 */
using RiperLab;

namespace RiperLab.Tests;

// Localization starts in English; Change and Initialize need a WPF application, so they are not run here.
public class LocalizationTests
{
    [Fact]
    public void TFallsBackToTheKeyAndFormatsOnlyWithArguments()
    {
        Assert.Equal("noSuchKey", Localization.T("noSuchKey"));
        // With no arguments the text comes back untouched; formatting it would throw on the
        // unnumbered braces.
        Assert.Equal("{0} {braces}", Localization.T("{0} {braces}"));
        // 5 242 880 bytes divided by 1 048 576 gives 5.0, which the English transfer text shows as
        // "5.0 MiB".
        Assert.Equal("5.0 MiB", Localization.T("transfer", 5_242_880 / 1_048_576.0));
    }

    [Fact]
    public void MessageTranslatesKeysThenTakesTheFirstKeywordThatMatches()
    {
        Assert.Equal(Localization.T("engineStopped"), Localization.Message("engineStopped"));
        // The text holds both "timeout" and "HTTP", so the timeout keyword must be tried before
        // the network one.
        Assert.Equal(Localization.T("errorTimeout"), Localization.Message("HTTP timeout after 30 s"));
        Assert.Equal(Localization.T("errorNetwork"), Localization.Message("HTTP 404"));
        Assert.Equal(Localization.T("tooMany"), Localization.Message("plus de 1 000 liens"));
        Assert.Equal(Localization.T("errorFormat"), Localization.Message("Format non pris en charge"));
        // Unmatched text falls back to unknownError, or to the key given as the second argument.
        Assert.Equal(Localization.T("unknownError"), Localization.Message("something else"));
        Assert.Equal(Localization.T("errorCapture"), Localization.Message("something else", "errorCapture"));
    }

    [Fact]
    public void PhaseShowsAKnownStateOverThePhase()
    {
        // A failed or source state replaces the phase name, while a running state shows the phase.
        Assert.Equal("Failed", Localization.Phase("Géométrie", "failed"));
        Assert.Equal("Model file needed", Localization.Phase("Téléchargement", "source"));
        Assert.Equal("Geometry", Localization.Phase("Géométrie", "running"));
        Assert.Equal("Downloading", Localization.Phase("Unknown phase", "running"));
    }

    [Fact]
    public void EveryCatalogHoldsEveryEnglishKey()
    {
        var english = Localization.Catalog("en");
        foreach (var language in Localization.Languages)
        {
            var catalog = Localization.Catalog(language.Code);
            // The assertion message names the language code and the missing key.
            Assert.All(english.Keys, key => Assert.True(catalog.ContainsKey(key), language.Code + " lacks " + key));
        }
    }
}
