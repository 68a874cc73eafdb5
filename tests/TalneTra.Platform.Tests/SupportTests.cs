/*
 * Checks how support addresses are found. For gives default addresses for a program name. ReadFrom
 * starts from these and replaces only the addresses that feedback.json in the settings folder
 * gives as non-blank strings. Each test writes into its own temporary folder.
 */
namespace TalneTra.Platform.Tests;

using TalneTra.Platform.Support;

public class SupportTests : IDisposable
{
    private readonly string settings = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(settings, recursive: true);

    private SupportLinks ReadWith(string feedback)
    {
        File.WriteAllText(Path.Combine(settings, "feedback.json"), feedback);
        return SupportLinks.ReadFrom(settings, "dict");
    }

    [Fact]
    public void FeedbackJsonReplacesJustTheAddressesItNames()
    {
        var defaults = SupportLinks.For("dict");
        Assert.All([defaults.Max, defaults.Telegram, defaults.Page], address => Assert.EndsWith("=dict", address));
        // No feedback.json exists yet, so ReadFrom gives exactly the defaults, compared as a
        // record by value.
        Assert.Equal(defaults, SupportLinks.ReadFrom(settings, "dict"));

        Assert.Equal(defaults with { Telegram = "https://t.me/other" }, ReadWith("""{"telegram":"https://t.me/other"}"""));
    }

    [Fact]
    public void ABlankOrNonStringValueOrABrokenFileKeepsTheDefaults()
    {
        var defaults = SupportLinks.For("dict");

        Assert.Equal(defaults, ReadWith("""{"max":"  ","telegram":7,"page":null}"""));
        // Truncated JSON keeps every default, including the max address the file had begun to
        // give.
        Assert.Equal(defaults, ReadWith("""{"max":"https://max.ru/other","""));
    }
}
