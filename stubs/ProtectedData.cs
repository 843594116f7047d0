// Stand-in for the Windows DPAPI package (System.Security.Cryptography.ProtectedData), compiled only into the
// tests on Linux, where DPAPI does not exist. Not Microsoft's code: a real round trip with AES-GCM under a key
// derived from the caller's entropy, the user name and the scope; the app itself keeps the real package.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("Données protégées tronquées.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    private static byte[] DeriveKey(byte[]? entropy, DataProtectionScope scope)
    {
        var owner = Text.Encoding.UTF8.GetBytes(scope == DataProtectionScope.CurrentUser ? Environment.UserName : Environment.MachineName);
        return SHA256.HashData([.. entropy ?? [], 0, .. owner]);
    }
}
