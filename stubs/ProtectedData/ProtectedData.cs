// Stands in for Windows DPAPI (the System.Security.Cryptography.ProtectedData package), which only
// works on Windows. Only what LinkIdentity calls: ProtectedData.Protect/Unprotect for the current user.
// Sealing is AES-GCM under a random 256-bit key kept in a file only this user can read
// (~/.config/zenvador-dpapi/user.key, mode 0600); the entropy is bound in as associated data.
namespace System.Security.Cryptography;

/// <summary>Whose secret a sealed blob is; only the current user is stood in for.</summary>
public enum DataProtectionScope
{
    CurrentUser = 0,
}

/// <summary>Seals and unseals bytes for the current user, as DPAPI does on Windows.</summary>
public static class ProtectedData
{
    /// <summary>Marks a blob this stand-in sealed.</summary>
    private const byte Version = 1;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    /// <summary>Version byte, nonce, tag, then the sealed bytes.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        byte[] blob = new byte[1 + NonceBytes + TagBytes + userData.Length];
        blob[0] = Version;
        Span<byte> nonce = blob.AsSpan(1, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(UserKey(), TagBytes);
        gcm.Encrypt(nonce, userData, blob.AsSpan(1 + NonceBytes + TagBytes), blob.AsSpan(1 + NonceBytes, TagBytes), optionalEntropy);
        return blob;
    }

    /// <summary>Throws <see cref="CryptographicException" /> for a blob this user did not seal with this entropy.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceBytes + TagBytes || encryptedData[0] != Version)
            throw new CryptographicException("The data is not a sealed blob.");
        byte[] plain = new byte[encryptedData.Length - 1 - NonceBytes - TagBytes];
        using var gcm = new AesGcm(UserKey(), TagBytes);
        gcm.Decrypt(encryptedData.AsSpan(1, NonceBytes), encryptedData.AsSpan(1 + NonceBytes + TagBytes),
            encryptedData.AsSpan(1 + NonceBytes, TagBytes), plain, optionalEntropy);
        return plain;
    }

    /// <summary>This user's key, made on first use in a file created readable by the owner alone.</summary>
    private static byte[] UserKey()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "zenvador-dpapi");
        string path = Path.Combine(dir, "user.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string tmp = path + "." + Guid.NewGuid().ToString("N");
        using (var s = new FileStream(tmp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            s.Write(RandomNumberGenerator.GetBytes(32));
        // Two first uses at once: the first key moved in wins, the other is dropped.
        try { File.Move(tmp, path); }
        catch (IOException) { File.Delete(tmp); }
        return File.ReadAllBytes(path);
    }
}
