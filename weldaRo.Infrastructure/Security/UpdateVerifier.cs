using System.Security.Cryptography;

namespace weldaRo.Security;

/// <summary>
/// Checks the signature of an update manifest and the SHA-256 of a downloaded package.
/// </summary>
public static class UpdateVerifier
{
    /// <summary>
    /// The manifest does not say which algorithm signed it, so an ECDSA key (P1363 signature) and
    /// an RSA key (PKCS#1 v1.5) are both accepted, each with SHA-256.
    /// </summary>
    public static bool VerifyManifest(byte[] canonicalJson, byte[] signature, string publicKeyPem)
    {
        ArgumentNullException.ThrowIfNull(canonicalJson);
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            return ecdsa.VerifyData(canonicalJson, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            // Not an EC key: the PEM is read again as RSA below.
        }
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        return rsa.VerifyData(canonicalJson, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// The expected value is the hex digest from the manifest, compared without regard to case.
    /// </summary>
    public static async Task<bool> VerifySha256Async(string filePath, string expectedSha256, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return string.Equals(Convert.ToHexString(hash), expectedSha256?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
