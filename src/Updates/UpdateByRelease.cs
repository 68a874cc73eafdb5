using System.Reflection;
using System.Security.Cryptography;
using TalneTra.Platform.Signing;

namespace TalneTra.Platform.Updates;

/// <summary>One installed copy, named so the server picks the build for it.</summary>
public sealed record InstalledProgram(string Product, Version Version, string Os, string? Flavour)
{
    /// <summary>What this copy of the program is, from its own assembly — nothing is asked of the caller.</summary>
    public static InstalledProgram Current(string product)
    {
        var assembly = Assembly.GetEntryAssembly() ?? throw new InvalidOperationException("No entry assembly.");
        var flavour  = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                               .FirstOrDefault(attribute => attribute.Key == "ReleaseFlavour")?.Value;
        var version  = assembly.GetName().Version ?? new Version(0, 0);
        // A missing build number is -1, clamped to 0 so 1.2 and 1.2.0 compare equal; the revision
        // is dropped.
        return new InstalledProgram(product, new Version(version.Major, version.Minor, Math.Max(0, version.Build)),
                                     OperatingSystem.IsWindows() ? "windows" : "linux",
                                     string.IsNullOrEmpty(flavour) ? null : flavour);
    }
}

/// <summary>A newer build of this program, as its manifest lists it.</summary>
public sealed record AvailableUpdate(string Product, Version Version, ReleaseFile File, Uri Download, DateTimeOffset ReleasedAt);

/// <summary>
/// Asks the release site what the newest build of this program is, and fetches data packages when they are wanted.
/// The manifest must be signed by the seller; every data package's size and SHA-256 are checked against it.
/// </summary>
public sealed class UpdateChecker
{
    public UpdateChecker(HttpClient http, Uri manifest, string publicKeyPem)
    {
        this.http      = http;
        this.manifest  = manifest;
        this.publicKey = publicKeyPem;
    }

    /// <summary>The newer build of <paramref name="program"/>'s product, or <c>null</c> when it is current.</summary>
    public async Task<AvailableUpdate?> Check(InstalledProgram program, CancellationToken cancellation = default)
    {
        // Only copies stamped with a ReleaseFlavour ever look for an update.
        if (program.Flavour is null) return null; // a dev build — no release to compare against

        var release = (await Manifest(cancellation)).Products.GetValueOrDefault(program.Product);
        if (release is null || release.Version <= program.Version) return null;

        // Both Os and Flavour must match exactly; a release without a file for this system and
        // edition yields null, as if current.
        var file = release.Files.FirstOrDefault(candidate => candidate.Os == program.Os && candidate.Flavour == program.Flavour);
        // The file name resolves against the manifest's URI, so a relative name lands beside the
        // manifest.
        return file is null ? null : new AvailableUpdate(program.Product, release.Version, file, new Uri(manifest, file.Name), release.Released);
    }

    /// <summary>The named data package, or <c>null</c> when <paramref name="currentVersion"/> already is it.</summary>
    public async Task<DataPackage?> CheckData(string package, string currentVersion, CancellationToken cancellation = default)
    {
        var data = await Manifest(cancellation);
        // Versions are compared ordinally as text, so "10" sorts before "9"; listed versions must
        // keep a fixed width for newer to compare greater.
        return data.Data.TryGetValue(package, out var listed) && string.CompareOrdinal(listed.Version, currentVersion) > 0
            ? listed : null;
    }

    /// <summary>The data package's archive, checked against the manifest before it is handed back.</summary>
    public async Task<byte[]> DownloadData(DataPackage package, CancellationToken cancellation = default)
    {
        byte[] bytes;
        // Network failures and timeouts become UpdateException here; the caller's cancellation
        // propagates unchanged.
        try { bytes = await http.GetByteArrayAsync(new Uri(manifest, package.Name), cancellation); }
        catch (HttpRequestException caught) { throw new UpdateException(UpdateError.Network, "The data package cannot be downloaded.", caught); }
        catch (TaskCanceledException caught) when (!cancellation.IsCancellationRequested)
                                            { throw new UpdateException(UpdateError.Network, "The update site does not answer.", caught); }

        // Size is compared first as a cheap reject; the hex comparison ignores case, so either
        // case of checksum in the manifest matches.
        if (bytes.Length != package.Size
            || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException(UpdateError.BadArchive, $"The data package {package.Name} is not the one the manifest describes.");
        return bytes;
    }

    public async Task<ReleaseManifest> Manifest(CancellationToken cancellation = default)
    {
        try
        {
            // The document is fetched as raw bytes rather than parsed JSON so that the bytes
            // checked and the bytes parsed are the same.
            var document  = await http.GetByteArrayAsync(manifest, cancellation);
            // The signature URI is the manifest's full text with ".sig" appended, so a manifest
            // URI carrying a query string gets the suffix after the query.
            var signature = await http.GetStringAsync(new Uri(manifest + ".sig"), cancellation);
            // The signature covers the exact downloaded bytes, and parsing only happens after it
            // passes, so nothing unsigned ever reaches the parser.
            if (!DocumentSignature.IsValid(document, signature, publicKey))
                throw new UpdateException(UpdateError.BadSignature, "The release manifest is not signed by the seller.");
            return ReleaseManifest.Parse(document);
        }
        catch (HttpRequestException caught)                                    { throw new UpdateException(UpdateError.Network, "The update site cannot be reached.", caught); }
        catch (TaskCanceledException caught) when (!cancellation.IsCancellationRequested)
                                                                              { throw new UpdateException(UpdateError.Network, "The update site does not answer.", caught); }
    }

    private readonly HttpClient http;
    private readonly Uri        manifest;
    private readonly string     publicKey;
}

/// <summary>A build ready to be started in place of this one.</summary>
public sealed record PreparedUpdate(Version Version, string NewExecutable);
