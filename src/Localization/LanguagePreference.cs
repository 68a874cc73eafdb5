namespace TalneTra.Platform.Localization;

using System.Globalization;

/// <summary>
/// The two fixed languages a programme's shell can be shown in.
/// </summary>
public enum InterfaceLanguage
{
    /// <summary>
    /// Files store the language code, not the enum value, so reordering these members leaves saved
    /// choices intact.
    /// </summary>
    Russian,
    English
}

public static class LanguagePreference
{
    /// <summary>
    /// The two languages on offer.
    /// </summary>
    public static IReadOnlyList<InterfaceLanguage> All { get; } =
        [InterfaceLanguage.Russian, InterfaceLanguage.English];

    /// <summary>
    /// The language the current process is shown in.
    /// </summary>
    public static InterfaceLanguage Current => FromSystem(CultureInfo.CurrentUICulture);

    /// <summary>
    /// The stored choice. The first launch has none: the interface
    /// language of the system decides then, only a Russian one opening in
    /// Russian, anything else in English.
    /// </summary>
    public static InterfaceLanguage Read(string settingsDirectory) =>
        Read(settingsDirectory, CultureInfo.CurrentUICulture);

    /// <summary>
    /// A valid stored choice always wins. The given culture is consulted only when nothing usable
    /// is stored.
    /// </summary>
    public static InterfaceLanguage Read(string settingsDirectory, CultureInfo systemLanguage) =>
        Stored(settingsDirectory) ?? FromSystem(systemLanguage);

    public static void Save(string settingsDirectory, InterfaceLanguage language)
    {
        // This is needed on a first save, when the settings directory may not exist yet.
        Directory.CreateDirectory(settingsDirectory);
        // This writes {"language":"ru"} or {"language":"en"}, under the key that Stored reads.
        string text = System.Text.Json.JsonSerializer.Serialize(
            new Dictionary<string, string> { [LanguageKey] = Code(language) });
        File.WriteAllText(Path.Combine(settingsDirectory, FileName), text);
    }

    /// <summary>
    /// Shows the current process in the given language.
    /// </summary>
    public static void Apply(InterfaceLanguage language)
    {
        var culture = CultureInfo.GetCultureInfo(Code(language));
        CultureInfo.CurrentUICulture = culture;
        // CurrentUICulture covers only the calling thread. The default also reaches threads
        // created afterwards.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// The language in its own spelling, in its own language.
    /// </summary>
    public static string NativeName(InterfaceLanguage language) => language switch
    {
        InterfaceLanguage.Russian => "Русский",
        InterfaceLanguage.English => "English",
        _ => throw new ArgumentOutOfRangeException(nameof(language)),
    };

    public static string Code(InterfaceLanguage language) => language switch
    {
        InterfaceLanguage.Russian => "ru",
        InterfaceLanguage.English => "en",
        _ => throw new ArgumentOutOfRangeException(nameof(language)),
    };

    /// <summary>
    /// Only the language part counts, so ru-RU and ru-KZ both give Russian. Every other culture,
    /// the invariant one included, gives English.
    /// </summary>
    private static InterfaceLanguage FromSystem(CultureInfo culture) =>
        culture.TwoLetterISOLanguageName == "ru"
            ? InterfaceLanguage.Russian
            : InterfaceLanguage.English;

    /// <summary>
    /// Null for a missing file, a broken file, a non-object root, a missing or non-string key, or
    /// an unknown code such as "de".
    /// </summary>
    private static InterfaceLanguage? Stored(string settingsDirectory)
    {
        string path = Path.Combine(settingsDirectory, FileName);
        if (!File.Exists(path)) return null;
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            string? code = json.RootElement is { ValueKind: System.Text.Json.JsonValueKind.Object } root
                && root.TryGetProperty(LanguageKey, out var value)
                && value.ValueKind == System.Text.Json.JsonValueKind.String
                    ? value.GetString() : null;
            // Matching is exact and case-sensitive, so "RU" is not recognised. No match yields
            // null.
            return All.Where(language => Code(language) == code).Select(language => (InterfaceLanguage?)language).FirstOrDefault();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A file that cannot be read counts as a first launch, not as an error.
            return null;
        }
    }

    private const string FileName = "language.json";
    private const string LanguageKey = "language";
}
