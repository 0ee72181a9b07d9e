// STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the service
// only when it is not built on Windows, where the real package is used. It encrypts with AES-GCM under
// a random 256-bit key kept in a machine-local key file (created on first use, owner-only), so data
// protected here can be read back only on this machine. It is not DPAPI: it is not tied to the
// Windows machine or user secrets.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly string KeyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "alrelix-dpapi-standin.key");

    private static readonly Lazy<byte[]> Key = new(LoadOrCreateKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadOrCreateKey()
    {
        if (File.Exists(KeyPath)) return File.ReadAllBytes(KeyPath);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            // CreateNew: when two processes race, the loser reads the winner's key below.
            using var fs = new FileStream(KeyPath, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            fs.Write(key);
            fs.Flush(flushToDisk: true);
            return key;
        }
        catch (IOException) when (File.Exists(KeyPath))
        {
            return File.ReadAllBytes(KeyPath);
        }
    }
}
