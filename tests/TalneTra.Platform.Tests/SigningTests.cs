/*
 * Checks DocumentSignature. A signature made with a private key verifies under its public key,
 * given either directly or through PublicKeyOf. IsValid returns false, rather than throwing, for a
 * changed document, another key, text that is not base64, or a signature of the wrong length.
 */
namespace TalneTra.Platform.Tests;

using System.Text;
using TalneTra.Platform.Signing;

public class SigningTests
{
    private static readonly byte[] Document = Encoding.UTF8.GetBytes("the document");

    [Fact]
    public void ASignatureHoldsUnderThePublicKey()
    {
        var keys = DocumentSignature.CreateKeys();
        string signature = DocumentSignature.Sign(Document, keys.PrivateKeyPem);

        Assert.True(DocumentSignature.IsValid(Document, signature, keys.PublicKeyPem));
        Assert.True(DocumentSignature.IsValid(Document, signature, DocumentSignature.PublicKeyOf(keys.PrivateKeyPem)));
    }

    [Fact]
    public void AnythingElseIsInvalid()
    {
        var keys = DocumentSignature.CreateKeys();
        string signature = DocumentSignature.Sign(Document, keys.PrivateKeyPem);

        // Only the case of the last letter differs.
        Assert.False(DocumentSignature.IsValid(Encoding.UTF8.GetBytes("the documenT"), signature, keys.PublicKeyPem));
        Assert.False(DocumentSignature.IsValid(Document, signature, DocumentSignature.CreateKeys().PublicKeyPem));
        Assert.False(DocumentSignature.IsValid(Document, "not base64!", keys.PublicKeyPem));
        // Zero-filled signatures one byte either side of 64 both give false, not an exception.
        Assert.False(DocumentSignature.IsValid(Document, Convert.ToBase64String(new byte[63]), keys.PublicKeyPem));
        Assert.False(DocumentSignature.IsValid(Document, Convert.ToBase64String(new byte[65]), keys.PublicKeyPem));
    }
}
