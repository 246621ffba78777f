using System.Security.Cryptography;
using Microsoft.Maui.Storage;

namespace LannoVio.App.Platforms.Android.Security;

/// <summary>
/// The local data passphrase: 32 random bytes made once per install and kept in SecureStorage,
/// whose values the platform key store protects.
/// </summary>
public static class HardwareBackedKeyManager
{
    private const string PassphraseKey = "local-db-passphrase-v1";

    public static byte[] GetOrCreateLocalDbPassphraseBytes()
    {
        var stored = SecureStorage.Default.GetAsync(PassphraseKey).GetAwaiter().GetResult();
        if (!string.IsNullOrEmpty(stored))
            return Convert.FromHexString(stored);

        var passphrase = RandomNumberGenerator.GetBytes(32);
        SecureStorage.Default.SetAsync(PassphraseKey, Convert.ToHexString(passphrase)).GetAwaiter().GetResult();
        return passphrase;
    }
}
