using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TalneTra.Platform.Updates;

/// <summary>
/// What the release site publishes: each product's newest release and each data package, by name.
/// </summary>
public sealed record ReleaseManifest(
    IReadOnlyDictionary<string, ProductRelease> Products,
    IReadOnlyDictionary<string, DataPackage> Data)
{
    /// <summary>
    /// Web defaults read the manifest's camelCase names, as SignedLicense reads its licences.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The manifest in the given bytes, which the caller has already checked the signature of.</summary>
    public static ReleaseManifest Parse(ReadOnlySpan<byte> document) =>
        JsonSerializer.Deserialize<ReleaseManifest>(document, Json)
            ?? throw new JsonException("The release manifest is empty.");
}

/// <summary>One product release: its version, when it came out, the files it is offered as.</summary>
public sealed record ProductRelease(Version Version, DateTimeOffset Released, IReadOnlyList<ReleaseFile> Files);

/// <summary>
/// A file published for a release, for one operating system.
/// </summary>
/// <param name="Os">The operating system the file runs on.</param>
/// <param name="Flavour">How the file runs; its meaning is determined by the application.</param>
/// <param name="Name">The file's name — how it is offered under its download address.</param>
/// <param name="Size">The size of the file in bytes.</param>
/// <param name="Sha256">The SHA-256 of the file's bytes.</param>
public sealed record ReleaseFile(string Os, string Flavour, string Name, long Size, string Sha256);

/// <summary>A published data package: a version, its file and what it hashes to.</summary>
public sealed record DataPackage(string Version, string Name, long Size, string Sha256);
