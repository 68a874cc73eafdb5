namespace TalneTra.Platform.Support;

using System.IO;
using System.Text.Json;

/// <summary>
/// Where someone stuck can write. Every address carries the programme's
/// code. The settings directory may hold a <c>feedback.json</c> with
/// replacement addresses.
/// </summary>
public sealed record SupportLinks(
    string Max,
    string Telegram,
    string Page)
{
    /// <summary>
    /// Both bot addresses take the programme's code in the start parameter, and the page takes it
    /// in app.
    /// </summary>
    private const string MaxBot = "https://max.ru/example_support_bot";

    private const string TelegramBot = "https://t.me/example_support_bot";

    private const string SupportPage = "https://support.example/support";

    private const string OverrideFileName = "feedback.json";

    /// <summary>
    /// The default addresses, carrying the programme's code.
    /// </summary>
    public static SupportLinks For(string applicationCode) => new(
        Max: $"{MaxBot}?start={applicationCode}",
        Telegram: $"{TelegramBot}?start={applicationCode}",
        Page: $"{SupportPage}?app={applicationCode}");

    /// <summary>
    /// The defaults, overridden field by field from
    /// <c>feedback.json</c> when that file is present and names a given
    /// address.
    /// </summary>
    public static SupportLinks ReadFrom(string settingsDirectory, string applicationCode)
    {
        // The defaults are built first so that every path below, including a failed read, can
        // return them unchanged.
        var defaults = For(applicationCode);
        string path = Path.Combine(settingsDirectory, OverrideFileName);
        if (!File.Exists(path)) return defaults;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // A replacement is used whole, so it carries the programme's code only if the file's
            // own address already contains it.
            return new SupportLinks(
                Replacement(document, "max") ?? defaults.Max,
                Replacement(document, "telegram") ?? defaults.Telegram,
                Replacement(document, "page") ?? defaults.Page);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed file gives all three defaults rather than a partial
            // result.
            return defaults;
        }
    }

    /// <summary>
    /// Null means keep the default: a root that is not an object, a missing key, a non-string value
    /// and a blank string all give null.
    /// </summary>
    private static string? Replacement(JsonDocument document, string name)
    {
        string? value =
            document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.String
                ? element.GetString() : null;
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
