using System;
using System.Security.Cryptography;

namespace TalneTra.Platform.Signing;

/// <summary>An ECDSA P-256 key pair in PEM form.</summary>
public sealed record SigningKeys(string PrivateKeyPem, string PublicKeyPem);

/// <summary>
/// Signs documents and verifies their signatures with ECDSA P-256 and SHA-256.
/// </summary>
public static class DocumentSignature
{
    /// <summary>A fresh key pair.</summary>
    public static SigningKeys CreateKeys()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // PKCS#8 for the private key and SubjectPublicKeyInfo for the public one, the usual PEM
        // forms.
        return new(key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>The public key of a private one, in PEM form.</summary>
    public static string PublicKeyOf(string privateKeyPem)
    {
        using var key = ECDsa.Create();

        key.ImportFromPem(privateKeyPem);

        return key.ExportSubjectPublicKeyInfoPem();
    }

    /// <summary>The signature of a document, in base64 — the r and s values, each 32 bytes.</summary>
    public static string Sign(ReadOnlySpan<byte> document, string privateKeyPem)
    {
        using var key = ECDsa.Create();

        key.ImportFromPem(privateKeyPem);

        // Fixed-field format gives 64 bytes for P-256 no matter the values, unlike DER, whose
        // length varies.
        return Convert.ToBase64String(key.SignData(document, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>Whether a signature vouches for a document under a public key.</summary>
    public static bool IsValid(ReadOnlySpan<byte> document, string signature, string publicKeyPem)
    {
        // A P-256 signature in fixed-field form is exactly 64 bytes, so anything that decodes to
        // another length is rejected before the key is loaded.
        Span<byte> raw = stackalloc byte[64];

        // Whitespace around the text is trimmed; text that is not base64, or that decodes to more
        // than 64 bytes, fails to decode and counts as invalid.
        if (!Convert.TryFromBase64String(signature.Trim(), raw, out var written) || written != raw.Length)
            return false;

        using var key = ECDsa.Create();

        key.ImportFromPem(publicKeyPem);

        return key.VerifyData(document, raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

}
