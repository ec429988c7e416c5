/*
 * The text tables: the chosen language's table, the key itself for an unknown key, and the change
 * event, which fires only on a real change.
 */
namespace DraleRio.Core.Tests;

/// <summary>
/// Localizer.Language is static state shared with other test classes. Each test therefore restores
/// English in finally.
/// </summary>
public class LocalizerTests
{
    [Fact]
    public void LanguagePicksTheTableAndUnknownKeysShowThemselves()
    {
        try
        {
            Localizer.Language = AppLanguage.Romanian;
            Assert.Equal("Anulează", Localizer.L("button.cancel"));
            Assert.Equal("Certificat: ana", Localizer.L("status.certificate", "ana"));
            Localizer.Language = AppLanguage.English;
            Assert.Equal("Cancel", Localizer.L("button.cancel"));
            Assert.Equal("no.such.key", Localizer.L("no.such.key"));
        }
        finally { Localizer.Language = AppLanguage.English; }
    }

    [Fact]
    public void LanguageChangedFiresOnlyOnARealChange()
    {
        Localizer.Language = AppLanguage.English;
        int raised = 0;
        // A named local function lets the exact same handler be removed in finally.
        void OnChanged() => raised++;
        Localizer.LanguageChanged += OnChanged;
        try
        {
            // Setting the language it already has raises nothing. Going from English to Romanian
            // and then setting Romanian again raises once.
            Localizer.Language = AppLanguage.English;
            Assert.Equal(0, raised);
            Localizer.Language = AppLanguage.Romanian;
            Localizer.Language = AppLanguage.Romanian;
            Assert.Equal(1, raised);
        }
        finally
        {
            Localizer.LanguageChanged -= OnChanged;
            Localizer.Language = AppLanguage.English;
        }
    }
}
