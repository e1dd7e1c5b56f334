/*
 * Checks the language catalogs for exact phrases, phrases with a number inside, and text with no
 * entry, which comes back unchanged.
 */
using System.Globalization;
using Xunit;

// Switching the language changes the process culture, so this class runs alone.
[CollectionDefinition("Language", DisableParallelization = true)]
public sealed class LanguageCollection { }

[Collection("Language")]
public sealed class ShellTests
{
    [Fact]
    public void CatalogsTranslateExactTextAndPatterns()
    {
        // The starting culture is saved so finally can restore it and clear the default thread
        // cultures before checking that Spanish is back.
        CultureInfo culture = CultureInfo.CurrentCulture;
        try
        {
            OrbitaLanguage.Set("en");
            Assert.Equal("My session", OrbitaLanguage.T("Mi sesión"));
            // The 7 is carried into the translated pattern.
            Assert.Equal("7 tables available", OrbitaLanguage.T("7 mesas disponibles"));
            Assert.Equal("Sin traducción", OrbitaLanguage.T("Sin traducción"));
            OrbitaLanguage.Set("pt");
            Assert.Equal("Salvar esta mão", OrbitaLanguage.T("Guardar esta mano"));
        }
        finally
        {
            OrbitaLanguage.Set("es");
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
        }
        Assert.Equal("Mi sesión", OrbitaLanguage.T("Mi sesión"));
    }
}
