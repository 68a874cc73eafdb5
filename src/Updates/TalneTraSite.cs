using System;
using System.Net.Http;

namespace TalneTra.Platform.Updates;

/// <summary>
/// Locations where all TalneTra programs are downloaded from.
/// </summary>
public static class TalneTraSite
{
	/// <summary>The manifest that is published with every new release.</summary>
	public static readonly Uri Manifest = new("https://updates.example/downloads/releases.json");

	/// <summary>The public key that all releases are signed with (PEM).</summary>
	public const string ReleaseKey = "-----BEGIN PUBLIC KEY-----\n"
		+ "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAELwDO1wA1MswXsovU6IModockvbBk\n"
		+ "ARgpqXYUK7smNObXHmxImbF2wLZeaCkQnY/2QF1ul4GcdAWskrLkiw9ZwQ==\n"
		+ "-----END PUBLIC KEY-----";

	/// <summary>An <see cref="HttpClient"/> with a 30-second timeout and the program's User-Agent.</summary>
	public static HttpClient CreateClient(string program, string version) => new()
	{
		Timeout = TimeSpan.FromSeconds(30),
		DefaultRequestHeaders = { { "User-Agent", $"{program}/{version}" } }
	};
}
