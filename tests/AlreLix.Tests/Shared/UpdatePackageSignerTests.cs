/*
 * Tests UpdatePackageSigner.VerifyHashHex using a P-256 key pair generated for each test. The
 * signature is made with SHA-256 over the UTF-8 bytes of the lowercase hex hash string, not over
 * the raw hash bytes. Bad or mismatched input must give false rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using AlreLix.Shared.Security;
using Xunit;

namespace AlreLix.Tests.Shared;

public class UpdatePackageSignerTests
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes of "package".
    /// </summary>
    private static readonly string Hash = Convert.ToHexString(SHA256.HashData("package"u8.ToArray())).ToLowerInvariant();

    /// <summary>
    /// Makes a new key every call. It returns the public key as base64 SubjectPublicKeyInfo and the
    /// signature as base64.
    /// </summary>
    private static (string PublicKey, string Signature) Sign(string hashHex)
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = ecdsa.SignData(Encoding.UTF8.GetBytes(hashHex), HashAlgorithmName.SHA256);
        return (Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()), Convert.ToBase64String(signature));
    }

    [Fact]
    public void AcceptsGoodSignatureAndRefusesChangedHash()
    {
        var (publicKey, signature) = Sign(Hash);
        var changed = Convert.ToHexString(SHA256.HashData("other"u8.ToArray())).ToLowerInvariant();

        Assert.True(UpdatePackageSigner.VerifyHashHex(Hash, signature, publicKey));
        Assert.False(UpdatePackageSigner.VerifyHashHex(changed, signature, publicKey));
    }

    [Fact]
    public void RefusesMalformedInputAndForeignKey()
    {
        var (publicKey, signature) = Sign(Hash);

        // A signature that is not base64, an undecodable key, a hash that is not hex, and the
        // built-in key (which did not sign this data) each give false.
        Assert.False(UpdatePackageSigner.VerifyHashHex(Hash, "not base64!", publicKey));
        Assert.False(UpdatePackageSigner.VerifyHashHex(Hash, signature, "AAAA"));
        Assert.False(UpdatePackageSigner.VerifyHashHex("xyz", signature, publicKey));
        Assert.False(UpdatePackageSigner.VerifyHashHex(Hash, signature, UpdatePackageSigner.DefaultTestPublicKeyBase64));
    }
}
