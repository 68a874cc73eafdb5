/*
 * Checks how the interface language is chosen. A choice saved in the settings folder wins over the
 * system culture. When nothing is stored, or what is stored cannot be used, the system culture
 * passed to Read decides. Each test gets its own temporary folder, and Dispose restores the UI
 * culture so that an Apply in one test does not carry into the next.
 */
namespace TalneTra.Platform.Tests;

using System.Globalization;
using TalneTra.Platform.Localization;

public class LanguageTests : IDisposable
{
    private readonly string settings = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Captured before any test calls Apply, so that Dispose can put it back.
    /// </summary>
    private readonly CultureInfo before = CultureInfo.CurrentUICulture;

    public void Dispose()
    {
        CultureInfo.CurrentUICulture = before;
        // Reset in case Apply set the default for new threads; null leaves new threads on the
        // system culture.
        CultureInfo.DefaultThreadCurrentUICulture = null;
        Directory.Delete(settings, recursive: true);
    }

    [Fact]
    public void ASavedChoiceReadsBackWhateverTheSystemLanguage()
    {
        LanguagePreference.Save(settings, InterfaceLanguage.Russian);
        // An en-US system would give English, so Russian here can only come from the saved file.
        var language = LanguagePreference.Read(settings, CultureInfo.GetCultureInfo("en-US"));
        LanguagePreference.Apply(language);

        Assert.Equal(InterfaceLanguage.Russian, LanguagePreference.Current);
        Assert.Equal("Русский", LanguagePreference.NativeName(language));
        Assert.Equal("ru", LanguagePreference.Code(language));

        LanguagePreference.Save(settings, InterfaceLanguage.English);
        // Saving again replaces the earlier choice, and a Russian system does not override it.
        Assert.Equal(InterfaceLanguage.English, LanguagePreference.Read(settings, CultureInfo.GetCultureInfo("ru-RU")));
    }

    /// <summary>
    /// Each case falls back to the system culture: a missing file, truncated JSON, an unknown code,
    /// and RU in capitals. Any ru culture, ru-KZ included, gives Russian, and any other gives
    /// English.
    /// </summary>
    [Theory]
    [InlineData(null, "ru-KZ", InterfaceLanguage.Russian)]
    [InlineData(null, "de-DE", InterfaceLanguage.English)]
    [InlineData("{\"language\":", "ru-RU", InterfaceLanguage.Russian)]
    [InlineData("""{"language":"de"}""", "ru-RU", InterfaceLanguage.Russian)]
    [InlineData("""{"language":"RU"}""", "en-US", InterfaceLanguage.English)]
    public void WithNothingUsableStoredTheSystemLanguageDecides(string? stored, string system, InterfaceLanguage expected)
    {
        if (stored is not null) File.WriteAllText(Path.Combine(settings, "language.json"), stored);

        Assert.Equal(expected, LanguagePreference.Read(settings, CultureInfo.GetCultureInfo(system)));
    }
}
