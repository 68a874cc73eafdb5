/*
 * Runs the update path against a fake site. UpdateChecker fetches and verifies the signed release
 * manifest, and ProgramUpdater picks the build for the installed program. UpdateInstaller
 * downloads that build, checks its size and hash, unpacks the executable and puts it in place of
 * the running one, keeping the old build for a rollback. Each test gets a temporary folder holding
 * a running executable with build 1.0.0, and a TableHandler whose Files table is the whole site.
 * Publish fills that table, and a request for any address not in it fails as a network error
 * would.
 */
namespace TalneTra.Platform.Tests;

using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using TalneTra.Platform.Signing;
using TalneTra.Platform.Updates;

// Executables are given Unix modes, and the library copies them only outside Windows.
[UnsupportedOSPlatform("windows")]
public class UpdateTests : IDisposable
{
    /// <summary>
    /// The manifest and the downloads share this folder, so a file name in the manifest resolves to
    /// an address beside it.
    /// </summary>
    private const string Site = "http://updates.test/downloads/";
    private static readonly Uri ManifestAddress = new(Site + "releases.json");
    private static readonly SigningKeys Keys = DocumentSignature.CreateKeys();
    /// <summary>
    /// This linux/portable pair matches the single file entry that Publish lists.
    /// </summary>
    private static readonly InstalledProgram Installed = new("Example", new Version(1, 0, 0), "linux", "portable");
    private static readonly byte[] Dictionary = Encoding.UTF8.GetBytes("dictionary 2026.02");

    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly TableHandler site = new();
    private readonly HttpClient http;
    private readonly string running;
    private readonly UpdateChecker checker;
    private readonly UpdateInstaller installer;
    /// <summary>
    /// Uses the same work folder that AZipArchiveIsReadToo passes to Prepare directly.
    /// </summary>
    private readonly ProgramUpdater updater;

    public UpdateTests()
    {
        http = new HttpClient(site);
        running = Path.Combine(folder, "Example");
        File.WriteAllText(running, "build 1.0.0");
        // Owner may read, write and execute. The install test checks that the new executable ends
        // up with this same mode.
        File.SetUnixFileMode(running, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        checker = new UpdateChecker(http, ManifestAddress, Keys.PublicKeyPem);
        installer = new UpdateInstaller(http);
        updater = new ProgramUpdater(checker, installer, Installed, running, Path.Combine(folder, "work"));
    }

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>Answers from a table of addresses and bytes; any other address fails as an unreachable site would.</summary>
    private sealed class TableHandler : HttpMessageHandler
    {
        public Dictionary<string, byte[]> Files { get; } = [];

        /// <summary>
        /// The key is the full address string, so a request must match a published address exactly.
        /// A miss throws HttpRequestException, which the checker reports as UpdateError.Network.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            Files.TryGetValue(request.RequestUri!.ToString(), out var bytes)
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) })
                : Task.FromException<HttpResponseMessage>(new HttpRequestException("No route to " + request.RequestUri));
    }

    /// <summary>Collects progress as it is reported, unlike Progress, which posts it later.</summary>
    private sealed class Recorder : List<double>, IProgress<double>
    {
        /// <summary>
        /// Adds each value as it arrives, so progress[^1] can be read as soon as Install returns.
        /// </summary>
        public void Report(double value) => Add(value);
    }

    /// <summary>
    /// Publishes the archive as Example 2.0.0 for linux/portable beside a signed manifest that also lists
    /// the dictionary package; size and hash are the archive's own unless given.
    /// </summary>
    private void Publish(byte[] archive, string name, long? size = null, string? sha256 = null, string? privateKeyPem = null)
    {
        site.Files[Site + name] = archive;
        site.Files[Site + "dictionary-2026.02.zip"] = Dictionary;
        // In the $$ raw string the holes are written {{ }}, so the JSON's single braces stay
        // literal. A size or hash passed in replaces the real one, which publishes an entry that
        // does not match its file.
        var manifest = Encoding.UTF8.GetBytes($$"""
            {"products":{"Example":{"version":"2.0.0","released":"2026-12-01T00:00:00Z","files":[
              {"os":"linux","flavour":"portable","name":"{{name}}","size":{{size ?? archive.Length}},"sha256":"{{sha256 ?? Hash(archive)}}"}] } },
             "data":{"dictionary":{"version":"2026.02","name":"dictionary-2026.02.zip","size":{{Dictionary.Length}},"sha256":"{{Hash(Dictionary)}}"} } }
            """);
        site.Files[ManifestAddress.ToString()] = manifest;
        // The signature is published at the manifest address with .sig added. Signing with any key
        // other than Keys makes Check fail with BadSignature.
        site.Files[ManifestAddress + ".sig"] = Encoding.UTF8.GetBytes(DocumentSignature.Sign(manifest, privateKeyPem ?? Keys.PrivateKeyPem));
    }

    /// <summary>
    /// Uppercase hexadecimal, which is what Convert.ToHexString gives.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>A .zip or .tar.gz made in the temporary folder, holding one file that only its owner may read and write.</summary>
    private byte[] Archive(string extension, string entryName, string content)
    {
        string build = Directory.CreateDirectory(Path.Combine(folder, "build" + extension)).FullName;
        string file = Path.Combine(build, entryName);
        File.WriteAllText(file, content);
        // Owner may read and write but not execute, so the install test can show that the new file
        // takes its mode from the running executable and not from the archive.
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        string archive = Path.Combine(folder, "archive" + extension);
        // The zip holds the file at its root, while the tar.gz puts it under Example-2.0.0/. The
        // installer is therefore tried on both layouts.
        if (extension == ".zip")
            ZipFile.CreateFromDirectory(build, archive);
        else
            using (var gzip = new GZipStream(File.Create(archive), CompressionLevel.Fastest))
            using (var tar = new TarWriter(gzip))
                tar.WriteEntry(file, "Example-2.0.0/" + entryName);
        return File.ReadAllBytes(archive);
    }

    [Fact]
    public async Task ANewerBuildIsFoundBesideTheManifest()
    {
        Publish([1, 2, 3], "Example-linux.tar.gz");

        var update = await updater.Check();

        Assert.NotNull(update);
        Assert.Equal(new Version(2, 0, 0), update.Version);
        // The download address is the file name from the manifest, resolved against the manifest's
        // folder.
        Assert.Equal(new Uri(Site + "Example-linux.tar.gz"), update.Download);
        // Comes from the manifest's released field.
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero), update.ReleasedAt);
    }

    [Fact]
    public async Task NothingIsOfferedWhenCurrentWhenNoFileFitsOrWithoutAFlavour()
    {
        Publish([1, 2, 3], "Example-linux.tar.gz");

        // Each case on its own makes Check return null: the installed version equals the published
        // one, no file is listed for the os, or there is no flavour.
        Assert.Null(await checker.Check(Installed with { Version = new Version(2, 0, 0) }));
        Assert.Null(await checker.Check(Installed with { Os = "windows" }));
        Assert.Null(await checker.Check(Installed with { Flavour = null }));
    }

    [Fact]
    public async Task TheManifestMustBeSignedByTheSellerAndReachable()
    {
        // Signed with a fresh key instead of the seller's, so the signature check fails.
        Publish([1, 2, 3], "Example-linux.tar.gz", privateKeyPem: DocumentSignature.CreateKeys().PrivateKeyPem);
        var bad = await Assert.ThrowsAsync<UpdateException>(() => updater.Check());
        Assert.Equal(UpdateError.BadSignature, bad.Error);

        // With the table empty, the manifest request fails as it would if the site were
        // unreachable.
        site.Files.Clear();
        var unreachable = await Assert.ThrowsAsync<UpdateException>(() => updater.Check());
        Assert.Equal(UpdateError.Network, unreachable.Error);
    }

    [Fact]
    public async Task ANewerDataPackageIsDownloadedAndChecked()
    {
        Publish([1, 2, 3], "Example-linux.tar.gz");

        // 2026.01 is older than the listed 2026.02, so the package is downloaded. Asking with
        // 2026.02 gives null.
        var newer = await updater.DownloadNewerData("dictionary", "2026.01");

        Assert.NotNull(newer);
        Assert.Equal("2026.02", newer.Value.Package.Version);
        Assert.Equal(Dictionary, newer.Value.Bytes);
        Assert.Null(await updater.DownloadNewerData("dictionary", "2026.02"));
    }

    [Fact]
    public async Task DataWhoseSizeOrHashDiffersIsBadArchive()
    {
        Publish([1, 2, 3], "Example-linux.tar.gz");
        var listed = new DataPackage("2026.02", "dictionary-2026.02.zip", Dictionary.Length, Hash(Dictionary));

        // One entry lists a size one byte too large, and the other lists the hash of different
        // content. Either one is rejected once the downloaded bytes are checked.
        foreach (var wrong in new[] { listed with { Size = Dictionary.Length + 1 }, listed with { Sha256 = Hash([1]) } })
            Assert.Equal(UpdateError.BadArchive, (await Assert.ThrowsAsync<UpdateException>(() => checker.DownloadData(wrong))).Error);
    }

    [Fact]
    public async Task AnUpdateTakesThePlaceOfTheRunningExecutable()
    {
        Publish(Archive(".tar.gz", "Example", "build 2.0.0"), "Example-linux.tar.gz");
        var progress = new Recorder();

        // Install returns the path of the executable now in place, which is the running one.
        Assert.Equal(running, await updater.Install((await updater.Check())!, progress));

        Assert.Equal(1, progress[^1]);
        Assert.Equal("build 2.0.0", File.ReadAllText(running));
        // The replaced build is kept beside the running executable, under its name plus
        // PreviousSuffix.
        Assert.Equal("build 1.0.0", File.ReadAllText(running + UpdateInstaller.PreviousSuffix));
        Assert.Equal(File.GetUnixFileMode(running + UpdateInstaller.PreviousSuffix), File.GetUnixFileMode(running));
    }

    [Fact]
    public async Task AZipArchiveIsReadToo()
    {
        Publish(Archive(".zip", "Example", "build 2.0.0"), "Example-linux.zip");

        var prepared = await installer.Prepare((await updater.Check())!, Path.Combine(folder, "work"), "Example");

        Assert.Equal("build 2.0.0", File.ReadAllText(prepared.NewExecutable));
    }

    [Theory]
    [InlineData("Example", 1, null)]
    [InlineData("Example", 0, "00")]
    [InlineData("Other", 0, null)]
    public async Task AWrongArchiveIsBadArchiveAndChangesNothing(string entryName, long extraSize, string? sha256)
    {
        var archive = Archive(".tar.gz", entryName, "build 2.0.0");
        Publish(archive, "Example-linux.tar.gz", archive.Length + extraSize, sha256);

        var error = await Assert.ThrowsAsync<UpdateException>(async () => await updater.Install((await updater.Check())!));

        Assert.Equal(UpdateError.BadArchive, error.Error);
        // The failure leaves the running executable as it was.
        Assert.Equal("build 1.0.0", File.ReadAllText(running));
    }

    [Fact]
    public void RollingBackSwapsTheKeptAndTheReplacedExecutable()
    {
        // No previous build exists yet, so there is nothing to roll back to.
        Assert.False(UpdateInstaller.CanRollBack(running));
        File.WriteAllText(running + UpdateInstaller.PreviousSuffix, "build 0.9.0");

        Assert.True(UpdateInstaller.CanRollBack(running));
        // RollBack swaps the two files, so the build it replaces becomes the kept one.
        UpdateInstaller.RollBack(running);

        Assert.Equal("build 0.9.0", File.ReadAllText(running));
        Assert.Equal("build 1.0.0", File.ReadAllText(running + UpdateInstaller.PreviousSuffix));
    }

    [Fact]
    public async Task ThisCopyIsReadFromItsEntryAssembly()
    {
        var version = Assembly.GetEntryAssembly()!.GetName().Version!;
        var current = InstalledProgram.Current("Example");

        // A Version with no Build component reports -1 for it, and Math.Max turns that into 0 so
        // the version compares as three parts.
        Assert.Equal(new Version(version.Major, version.Minor, Math.Max(0, version.Build)), current.Version);
        // The test host carries no ReleaseFlavour, so it is no release: nothing is asked of the seller's site.
        Assert.Null(current.Flavour);
        Assert.Null(await ProgramUpdater.ForThisProgram("Example", http, folder).Check());
        Assert.Empty(site.Files);

        using var client = TalneTraSite.CreateClient("Example", "1.0.0");
        // The user agent is the product name and the version joined by a slash.
        Assert.Equal("Example/1.0.0", client.DefaultRequestHeaders.UserAgent.ToString());
    }
}
