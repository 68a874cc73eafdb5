/*
 * Checks signed licences from issue to status. A licence is issued with a private key, written,
 * read back, and given a status by StatusFor under the public key for a product, a computer, the
 * time of the check and, optionally, a release date. All tests share one key pair, one token and
 * one check time. Status fills in these defaults so that each test changes only what it checks.
 */
namespace TalneTra.Platform.Tests;

using System.Text.Json;
using TalneTra.Platform.Licensing;
using TalneTra.Platform.Signing;

public class LicenseTests
{
    private static readonly SigningKeys Keys = DocumentSignature.CreateKeys();
    /// <summary>
    /// This is also the token's two time values, so the thirty days of the overdue test count from
    /// here.
    /// </summary>
    private static readonly DateTimeOffset CheckedAt = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly MachineFingerprint ThisComputer = new(["board-1", "disk-2"]);

    /// <summary>
    /// The machine parts are the same two that ThisComputer has, so the defaults give Valid.
    /// </summary>
    private static readonly LicenseToken Token = new(
        "Example", "KEY-1", ["board-1", "disk-2"], new DateOnly(2027, 6, 30), CheckedAt, CheckedAt);

    private static LicenseStatus Status(SignedLicense license, MachineFingerprint? machine = null,
        DateTimeOffset? now = null, DateTimeOffset? releasedAt = null) =>
        license.StatusFor("Example", machine ?? ThisComputer, Keys.PublicKeyPem, now ?? CheckedAt, releasedAt);

    [Fact]
    public void AnIssuedLicenceReadsBackAndVerifies()
    {
        var read = SignedLicense.Read(SignedLicense.Issue(Token, Keys.PrivateKeyPem).Write());

        var token = read.TrustedToken(Keys.PublicKeyPem);
        Assert.NotNull(token);
        Assert.Equal(("Example", "KEY-1", new DateOnly(2027, 6, 30)), (token.Product, token.Key, token.UpdatesUntil));
        Assert.Equal<string>(Token.Machine, token.Machine);
        Assert.Equal(LicenseStatus.Valid, Status(read));
    }

    /// <summary>
    /// None of these parses into a licence: JSON null, an object with no fields, a token with no
    /// signature, and a blank token even with a signature present.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("{}")]
    [InlineData("""{"token":"{}"}""")]
    [InlineData("""{"token":" ","signature":"c2ln"}""")]
    public void ReadRefusesATextWithoutTokenOrSignature(string text) =>
        Assert.Throws<JsonException>(() => SignedLicense.Read(text));

    [Fact]
    public void AChangedTokenOrAnotherKeyIsInvalid()
    {
        var license = SignedLicense.Issue(Token, Keys.PrivateKeyPem);

        // Replacing KEY-1 in the signed token text keeps the old signature, which then no longer
        // matches.
        Assert.Equal(LicenseStatus.Invalid, Status(license with { Token = license.Token.Replace("KEY-1", "KEY-2") }));
        // The token is intact, but it is signed with a key other than the one the check uses.
        Assert.Equal(LicenseStatus.Invalid, Status(SignedLicense.Issue(Token, DocumentSignature.CreateKeys().PrivateKeyPem)));
    }

    [Fact]
    public void TheProductAndTheComputerMustBeTheLicencesOwn()
    {
        var license = SignedLicense.Issue(Token, Keys.PrivateKeyPem);

        Assert.Equal(LicenseStatus.OtherProduct, SignedLicense.Issue(Token with { Product = "Other" }, Keys.PrivateKeyPem)
            .StatusFor("Example", ThisComputer, Keys.PublicKeyPem, CheckedAt));
        // Parts in another order still match, because MachineFingerprint sorts them. A changed,
        // missing or extra part does not match.
        Assert.Equal(LicenseStatus.Valid, Status(license, new MachineFingerprint(["disk-2", "board-1"])));
        Assert.Equal(LicenseStatus.OtherComputer, Status(license, new MachineFingerprint(["board-1", "disk-3"])));
        Assert.Equal(LicenseStatus.OtherComputer, Status(license, new MachineFingerprint(["board-1"])));
        Assert.Equal(LicenseStatus.OtherComputer, Status(license, new MachineFingerprint(["board-1", "disk-2", "net-3"])));
    }

    [Fact]
    public void ACheckIsOverdueOneSecondAfterThirtyDays()
    {
        var license = SignedLicense.Issue(Token, Keys.PrivateKeyPem);

        // Thirty days to the second after the check time is still Valid, and one second later is
        // CheckOverdue.
        Assert.Equal(LicenseStatus.Valid, Status(license, now: CheckedAt.AddDays(30)));
        Assert.Equal(LicenseStatus.CheckOverdue, Status(license, now: CheckedAt.AddDays(30).AddSeconds(1)));
    }

    [Fact]
    public void AReleaseIsCoveredUpToTheLastDayOfUpdates()
    {
        var license = SignedLicense.Issue(Token, Keys.PrivateKeyPem);
        // UpdatesUntil is 2027-06-30, so its last second at UTC is the latest release it covers.
        var lastDay = new DateTimeOffset(2027, 6, 30, 23, 59, 59, TimeSpan.Zero);

        Assert.Equal(LicenseStatus.Valid, Status(license, releasedAt: lastDay));
        Assert.Equal(LicenseStatus.ReleaseNotCovered, Status(license, releasedAt: lastDay.AddSeconds(1)));
        // 01:00 on the next day at UTC+3 is still the last day at UTC.
        Assert.True(Token.CoversRelease(new DateTimeOffset(2027, 7, 1, 1, 0, 0, TimeSpan.FromHours(3))));
        // Without a release date the updates period is not looked at.
        var lapsed = SignedLicense.Issue(Token with { UpdatesUntil = new DateOnly(2026, 1, 1) }, Keys.PrivateKeyPem);
        Assert.Equal(LicenseStatus.Valid, Status(lapsed));
    }
}
