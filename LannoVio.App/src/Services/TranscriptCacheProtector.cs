using System.Security.Cryptography;
using System.Text;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace LannoVio.App.Services;

/// <summary>
/// Encrypts/decrypts sensitive text values written to Preferences using an AES-256-CBC key.
/// The key comes from the hardware-backed key manager; if that fails, a random key kept in
/// <see cref="SecureStorage"/> is used. Values that were not encrypted pass through
/// <see cref="Decrypt"/> unchanged.
/// </summary>
public static class TranscriptCacheProtector
{
    private const string PrefsKey = "cache-enc-key-v1";
    /// <summary>
    /// The key is resolved once, when the type is first used. If that yields null, both Encrypt and
    /// Decrypt return their input unchanged.
    /// </summary>
    private static readonly byte[]? CachedKey = LoadOrCreateKey();

    /// <summary>Encrypts <paramref name="plaintext"/> and returns a base64 blob. No-op for null or empty strings.</summary>
    public static string Encrypt(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext)) return plaintext;
        var key = CachedKey;
        if (key is null) return plaintext;
        try
        {
            using var aes = new AesCryptoServiceProvider { Key = key, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
            using var encryptor = aes.CreateEncryptor();
            var data = Encoding.UTF8.GetBytes(plaintext);
            // The blob is a 16-byte random IV followed by the ciphertext. A 5-byte plaintext pads
            // to 16 bytes, giving 32 bytes, or 44 base64 characters.
            var encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);
            var combined = new byte[aes.IV.Length + encrypted.Length];
            Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
            Buffer.BlockCopy(encrypted, 0, combined, aes.IV.Length, encrypted.Length);
            return Convert.ToBase64String(combined);
        }
        catch
        {
            return plaintext; // Fail safe: return plaintext rather than losing the value.
        }
    }

    /// <summary>Decrypts a blob produced by <see cref="Encrypt"/>, or returns the input unchanged if it was not encrypted.</summary>
    public static string Decrypt(string ciphertext)
    {
        if (string.IsNullOrEmpty(ciphertext)) return ciphertext;
        var key = CachedKey;
        if (key is null) return ciphertext;
        try
        {
            var combined = Convert.FromBase64String(ciphertext);
            // The shortest real blob is the IV plus one block, 32 bytes. Shorter decoded input is
            // treated as not encrypted.
            if (combined.Length < 32) return ciphertext;
            var iv = new byte[16];
            Buffer.BlockCopy(combined, 0, iv, 0, 16);
            var encryptedData = new byte[combined.Length - 16];
            Buffer.BlockCopy(combined, 16, encryptedData, 0, encryptedData.Length);
            using var aes = new AesCryptoServiceProvider { Key = key, IV = iv, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
            using var decryptor = aes.CreateDecryptor();
            var decrypted = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch
        {
            return ciphertext; // Not an encrypted value — pass through unchanged.
        }
    }

    /// <summary>
    /// Key sources are tried in order: the hardware key, the legacy Preferences hex, the
    /// SecureStorage hex, and finally a new random key saved to SecureStorage. Returns null only
    /// when all of them fail.
    /// </summary>
    private static byte[]? LoadOrCreateKey()
    {
        // Earlier builds kept a copy of the hardware key bytes in Preferences; it is only read
        // when the key manager is unavailable and is removed once the key manager answers.
        var legacyHex = Preferences.Get(PrefsKey, string.Empty);
        try
        {
            // Production path: Android KeyStore hardware-backed AES-256 key.
            var keyBytes = LannoVio.App.Platforms.Android.Security.HardwareBackedKeyManager.GetOrCreateLocalDbPassphraseBytes();
            // The legacy Preferences copy is removed only after the hardware key manager has
            // answered.
            if (!string.IsNullOrEmpty(legacyHex))
                Preferences.Remove(PrefsKey);
            return keyBytes;
        }
        catch
        {
            var legacyKey = ParseHexKey(legacyHex);
            if (legacyKey is not null)
                return legacyKey;

            // Fallback: random AES-256 key kept in SecureStorage for test environments or older Android.
            try
            {
                // SecureStorage is async but is waited on synchronously here, because this runs
                // inside a static initializer.
                var storedKey = ParseHexKey(SecureStorage.Default.GetAsync(PrefsKey).GetAwaiter().GetResult());
                if (storedKey is not null)
                    return storedKey;

                var newKey = RandomNumberGenerator.GetBytes(32);
                // The key is stored as 64 lowercase hex characters, the exact form ParseHexKey
                // reads back.
                SecureStorage.Default.SetAsync(PrefsKey, Convert.ToHexString(newKey).ToLowerInvariant()).GetAwaiter().GetResult();
                return newKey;
            }
            catch
            {
                return null;
            }
        }
    }

    private static byte[]? ParseHexKey(string? hex)
    {
        // Exactly 64 characters give 32 bytes, and any other length returns null. A character that
        // is not hex makes Convert.ToByte throw.
        if (string.IsNullOrWhiteSpace(hex) || hex.Length != 64)
            return null;
        var keyBytes = new byte[32];
        for (var i = 0; i < 32; i++)
            keyBytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return keyBytes;
    }
}
