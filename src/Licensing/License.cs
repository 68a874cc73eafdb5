namespace TalneTra.Platform.Licensing;

using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using TalneTra.Platform.Signing;

/// <summary>
/// A licence: the product, the key, the machine it is bound to, the end
/// of its updates period, and when it was issued and last checked.
/// </summary>
public sealed record LicenseToken(
    string Product,
    string Key,
    ImmutableArray<string> Machine,
    DateOnly UpdatesUntil,
    DateTimeOffset IssuedAt,
    DateTimeOffset CheckedAt)
{
    /// <summary>
    /// Whether a release issued at the given moment is covered: its UTC
    /// date falls on or before the end of the updates period.
    /// </summary>
    public bool CoversRelease(DateTimeOffset releasedAt) =>
        DateOnly.FromDateTime(releasedAt.UtcDateTime) <= UpdatesUntil;
}

/// <summary>
/// A signed licence: the token as a JSON text and the signature over its
/// bytes, so the programme verifies before it reads what it says.
/// </summary>
public sealed record SignedLicense(string Token, string Signature)
{
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively. Issue, Read and Write
    /// all share these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// This is measured from CheckedAt. A check 30 days ago still passes, and one more second makes
    /// it overdue.
    /// </summary>
    public const int DaysWithoutCheck = 30;

    public static SignedLicense Issue(LicenseToken token, string privateKeyPem)
    {
        // The signature covers exactly these UTF-8 bytes. The token stays text so it is verified
        // as signed, because any reformatting would break the match.
        string text = JsonSerializer.Serialize(token, Json);
        return new SignedLicense(text, DocumentSignature.Sign(Encoding.UTF8.GetBytes(text), privateKeyPem));
    }

    public static SignedLicense Read(string text)
    {
        // Literal JSON null gives null here. Missing properties give null strings, hence the blank
        // check.
        var license = JsonSerializer.Deserialize<SignedLicense>(text, Json)
            ?? throw new JsonException("The licence has no token or signature.");
        return string.IsNullOrWhiteSpace(license.Token) || string.IsNullOrWhiteSpace(license.Signature)
            ? throw new JsonException("The licence has no token or signature.")
            : license;
    }

    public string Write() => JsonSerializer.Serialize(this, Json);

    public LicenseToken? TrustedToken(string publicKeyPem)
    {
        // This is repeated here because a SignedLicense can be constructed without going through
        // Read.
        if (string.IsNullOrWhiteSpace(Token) || string.IsNullOrWhiteSpace(Signature)
            || !DocumentSignature.IsValid(Encoding.UTF8.GetBytes(Token), Signature, publicKeyPem))
        {
            return null;
        }
        try
        {
            // A token text of null deserialises to null, which StatusFor reports as Invalid.
            return JsonSerializer.Deserialize<LicenseToken>(Token, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the licence permits the installation now: the signature
    /// holds, the key is this programme's, it was signed for this
    /// machine, a check succeeded within the last thirty days, and a
    /// given release falls within the updates period.
    /// </summary>
    public LicenseStatus StatusFor(
        string product, MachineFingerprint machine, string publicKeyPem,
        DateTimeOffset now, DateTimeOffset? releasedAt = null)
    {
        // The order decides which status is reported when several apply. The signature comes
        // first, so unverified content is never trusted.
        var token = TrustedToken(publicKeyPem);
        if (token is null) return LicenseStatus.Invalid;
        if (token.Product != product) return LicenseStatus.OtherProduct;
        if (!machine.Matches(new MachineFingerprint(token.Machine))) return LicenseStatus.OtherComputer;
        if (now - token.CheckedAt > TimeSpan.FromDays(DaysWithoutCheck)) return LicenseStatus.CheckOverdue;
        // The release is checked only when the caller supplies a release date.
        if (releasedAt is { } released && !token.CoversRelease(released)) return LicenseStatus.ReleaseNotCovered;
        return LicenseStatus.Valid;
    }
}

/// <summary>
/// Why an installation may or may not read as licensed.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// The licence permits the installation.
    /// </summary>
    Valid,

    /// <summary>
    /// No licence: the installation is a trial.
    /// </summary>
    Trial,

    /// <summary>
    /// The trial is spent.
    /// </summary>
    Expired,

    /// <summary>
    /// The licence belongs to another machine.
    /// </summary>
    OtherComputer,

    /// <summary>
    /// No successful check within the last thirty days.
    /// </summary>
    CheckOverdue,

    /// <summary>
    /// The release date falls after the licensed updates period.
    /// </summary>
    ReleaseNotCovered,

    /// <summary>
    /// The licence is another programme's.
    /// </summary>
    OtherProduct,

    /// <summary>
    /// The signature does not hold, or the token does not read.
    /// </summary>
    Invalid,
}
