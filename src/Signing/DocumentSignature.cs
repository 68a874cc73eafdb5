namespace TalneTra.Platform.Signing;

using System.Security.Cryptography;

/// <summary>
/// ECDSA over the NIST P-256 curve with SHA-256.
/// </summary>
public sealed record SigningKeys(string PrivateKeyPem, string PublicKeyPem);

public static class DocumentSignature
{
    public static SigningKeys CreateKeys()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // PKCS#8 for the private key and SubjectPublicKeyInfo for the public key are the PEM forms
        // that the other methods import.
        return new SigningKeys(key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }

    public static string PublicKeyOf(string privateKeyPem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        return key.ExportSubjectPublicKeyInfoPem();
    }

    public static string Sign(ReadOnlySpan<byte> document, string privateKeyPem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        // The IEEE P1363 form is r and s concatenated at fixed width, so a P-256 signature is
        // always 64 bytes, which IsValid depends on.
        byte[] signature = key.SignData(document,
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Convert.ToBase64String(signature);
    }

    /// <summary>
    /// Reports a signature that does not parse as the mere absence of a
    /// match, so that a corrupted document reads as invalid.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<byte> document, string signature, string publicKeyPem)
    {
        // Two 32-byte halves. Text that is not Base64, decodes to fewer bytes or would overflow
        // the buffer is rejected before any key is loaded.
        byte[] signatureBytes = new byte[64];
        if (!Convert.TryFromBase64String(signature.Trim(), signatureBytes, out int written) || written != signatureBytes.Length)
            return false;
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        return key.VerifyData(document, signatureBytes,
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
