using System.Security.Cryptography;
using System.Text;

namespace AlreLix.Shared.Security;

/// <summary>
/// 升级包签名校验：ECDSA P-256 / SHA-256，签名对象为小写十六进制 SHA-256 字符串的 UTF-8 字节，
/// 签名为 Base64（IEEE P1363，r||s），公钥为 Base64 的 SubjectPublicKeyInfo。
/// </summary>
public static class UpdatePackageSigner
{
    /// <summary>
    /// 测试公钥；其私钥不在仓库中。服务只认配置 AlreLix:UpdatePublicKey，未配置时不接受任何更新包。
    /// </summary>
    public const string DefaultTestPublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2SCKHH5X6e2cUAmGUyyx7uY694ewyy3n2SNpsVZ4Xp2Fb0uj8+RF2TY6y5QkwVy5lkiINl3gZdOel5VktCFuBQ==";

    /// <summary>
    /// 校验 signature 是否为 sha256Hex 的有效签名；任何输入格式错误都返回 false。
    /// </summary>
    public static bool VerifyHashHex(string sha256Hex, string signature, string publicKeyBase64)
    {
        // Blank input is rejected before any decoding takes place.
        if (string.IsNullOrWhiteSpace(sha256Hex) || string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            return false;
        }

        var hash = sha256Hex.Trim();
        // A SHA-256 digest is 32 bytes, which is 64 hex characters. Upper- and lower-case digits
        // are both accepted here.
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
        {
            return false;
        }

        // Only FormatException and CryptographicException become false; any other exception
        // propagates to the caller.
        try
        {
            var signatureBytes = Convert.FromBase64String(signature.Trim());
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64.Trim()), out _);
            // The signed message is the lower-cased hex text, not the raw digest, so "AB…" and
            // "ab…" verify the same way.
            var data = Encoding.UTF8.GetBytes(hash.ToLowerInvariant());
            // VerifyData hashes the UTF-8 text again with SHA-256 and reads the signature in the
            // IEEE P1363 layout.
            return ecdsa.VerifyData(data, signatureBytes, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
