/*
 * Wraps and unwraps raw keys with AES-GCM under one wrap key, which is fetched from the secure key
 * store on first use and then cached on the instance. Each wrap uses a fresh random 12-byte nonce
 * and a 16-byte tag, with the UTF-8 bytes of WrapKeyId as associated data. The direct Encrypt and
 * Decrypt methods always throw.
 */
using System.Security.Cryptography;
using System.Text;
using LannoVio.Core.Security;

namespace LannoVio.App.Services;

public sealed class AesGcmCryptoService(ISecureKeyStore keys) : ICryptoService
{
    private const int NonceSizeInBytes = 12;
    private const int TagSizeInBytes = 16;

    private byte[]? _wrapKey;

    /// <summary>
    /// This string is both the store lookup name and the associated data, so changing it makes
    /// earlier wrapped keys fail to unwrap.
    /// </summary>
    public string WrapKeyId => "LannoVio.WrapKey.v1";

    private async Task<byte[]> GetWrapKeyAsync(CancellationToken ct)
    {
        if (_wrapKey is not null)
        {
            return _wrapKey;
        }
        _wrapKey = await keys.GetOrCreateWrapKeyAsync(WrapKeyId, ct).ConfigureAwait(false);
        return _wrapKey;
    }

    public EncryptedBlob Encrypt(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData)
    {
        throw new InvalidOperationException("Encrypt requires a DEK; use ConversationService which manages keys.");
    }

    public byte[] Decrypt(EncryptedBlob blob, ReadOnlySpan<byte> associatedData)
    {
        throw new InvalidOperationException("Decrypt requires a DEK; use ConversationService which manages keys.");
    }

    public async Task<EncryptedBlob> WrapKeyAsync(ReadOnlyMemory<byte> rawKey, CancellationToken ct)
    {
        var wrapKey = await GetWrapKeyAsync(ct).ConfigureAwait(false);
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeInBytes);
        var tag = new byte[TagSizeInBytes];
        // GCM output is as long as its input, so a 32-byte key yields 32 cipher bytes alongside
        // the nonce and tag.
        var cipher = new byte[rawKey.Length];
        using var aes = new AesGcm(wrapKey, TagSizeInBytes);
        aes.Encrypt(nonce, rawKey.Span, cipher, tag, Encoding.UTF8.GetBytes(WrapKeyId));
        return new EncryptedBlob(cipher, nonce, tag);
    }

    public async Task<byte[]> UnwrapKeyAsync(EncryptedBlob wrappedKey, CancellationToken ct)
    {
        var wrapKey = await GetWrapKeyAsync(ct).ConfigureAwait(false);
        var plain = new byte[wrappedKey.CipherText.Length];
        using var aes = new AesGcm(wrapKey, TagSizeInBytes);
        // A wrong tag, nonce, ciphertext or associated data makes AesGcm throw instead of
        // returning bytes.
        aes.Decrypt(wrappedKey.Nonce, wrappedKey.CipherText, wrappedKey.Tag, plain, Encoding.UTF8.GetBytes(WrapKeyId));
        return plain;
    }
}
