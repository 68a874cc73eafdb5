// What a TalneTra program does at its start, each result printed.
// Arguments: the settings folder, the release manifest's address, the release key's PEM file.
using TalneTra.Platform.Licensing;
using TalneTra.Platform.Localization;
using TalneTra.Platform.Support;
using TalneTra.Platform.Updates;

string settings = args[0];
var manifest = new Uri(args[1]);
string publicKey = File.ReadAllText(args[2]);

var language = LanguagePreference.Read(settings);
LanguagePreference.Apply(language);
Console.WriteLine($"Language: {LanguagePreference.NativeName(language)}");

var support = SupportLinks.ReadFrom(settings, "example");
Console.WriteLine($"Support: {support.Max}");
Console.WriteLine($"Support: {support.Telegram}");
Console.WriteLine($"Support: {support.Page}");

// The example holds no private key: only a licence issued with the private half of the given key passes.
string licenseFile = Path.Combine(settings, "license.json");
var status = File.Exists(licenseFile)
    ? SignedLicense.Read(File.ReadAllText(licenseFile))
        .StatusFor("Example", new MachineFingerprint([Environment.MachineName]), publicKey, DateTimeOffset.Now)
    : LicenseStatus.Trial;
Console.WriteLine($"Licence: {status}");

using var http = TalneTraSite.CreateClient("Example", "1.0.0");
var updater = new ProgramUpdater(new UpdateChecker(http, manifest, publicKey), new UpdateInstaller(http),
    InstalledProgram.Current("Example"), Environment.ProcessPath, Path.Combine(settings, "updates"));
var update = await updater.Check();
if (update is null)
{
    Console.WriteLine("Example is current.");
    return;
}
Console.WriteLine($"Update: {update.Version}");
// The new build is started in place of this one, which ends here.
ProgramUpdater.Start(await updater.Install(update));
