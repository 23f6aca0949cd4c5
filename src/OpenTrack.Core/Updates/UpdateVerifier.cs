using System.Security.Cryptography;

namespace OpenTrack.Updates;

/// <summary>
/// Verifies a downloaded file before it is installed: its size and SHA-256 against the feed, then its detached
/// ECDSA P-256 / SHA-256 signature over the same bytes.
/// </summary>
public static class UpdateVerifier
{
    /// <summary>
    /// The updater's public key. Verification refuses any feed file whose signature was made by a different key.
    /// </summary>
    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEaZ/sefnmPuYKvZdBPnpM1ZV8/I94
        is3G+oDU7K4rm3TDF6X84WUpxqnFGcJwP2oz9SqLR7n+rFgV4QL6feKXUA==
        -----END PUBLIC KEY-----
        """;

    public static bool Verify(string path, UpdateFile file, string publicKeyPem = PublicKeyPem)
    {
        // A file without a signature is refused even when its size and hash match.
        if (string.IsNullOrEmpty(file.Signature))
        {
            return false;
        }

        // The size and hash are checked first, so a wrong file fails before any key or signature
        // parsing.
        byte[] data = File.ReadAllBytes(path);
        if (data.Length != file.Size)
        {
            return false;
        }

        // ToHexString gives uppercase hex, so the feed's digest is compared ignoring case.
        string digest = Convert.ToHexString(SHA256.HashData(data));
        if (!digest.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(
                data,
                Convert.FromBase64String(file.Signature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // Bad base64, a malformed PEM or an invalid key or signature counts as failed
            // verification.
            return false;
        }
    }
}
