using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Maui.Storage;

namespace LannoVio.App.Services.Api;

/// <summary>
/// Encrypts session events and notes with AES-256-GCM under one key per session, kept in
/// SecureStorage. The key comes from the invite token, from an ECDH (P-256) exchange with the
/// partner device, or from a join link's secret (SessionKeyBootstrap).
/// </summary>
public sealed class AesGcmSessionEncryptor : IEncryptor
{
    public const string Algorithm = "AES-256-GCM";
    // Key ids end in the payload format version; readers skip the retired ":v1" format.
    private const string KeyIdVersion = ":v2";
    private const int TagSize = 16;

    // This device's ECDH key pair per session, kept for the app's lifetime so re-broadcasts send
    // the same public key.
    private readonly ConcurrentDictionary<Guid, ECDiffieHellman> _ecdhKeys = new();

    public async Task<EncryptedPayload> EncryptAsync(Guid sessionId, string plaintext, string aad, CancellationToken ct)
    {
        var key = await GetOrCreateKeyAsync(sessionId);
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var data = Encoding.UTF8.GetBytes(plaintext);
        var box = new byte[data.Length + TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, data, box.AsSpan(0, data.Length), box.AsSpan(data.Length), Encoding.UTF8.GetBytes(aad));
        return new EncryptedPayload(Convert.ToBase64String(box), Convert.ToBase64String(nonce), aad, KeyId(sessionId, key), Algorithm);
    }

    public async Task<string> DecryptAsync(Guid sessionId, EncryptedPayload payload, CancellationToken ct)
    {
        // An older algorithm or key id format, or a payload sealed without associated data.
        if (payload.Algorithm != Algorithm || string.IsNullOrEmpty(payload.Aad) || payload.KeyId?.EndsWith(KeyIdVersion) != true)
            throw new LegacySessionPayloadException(payload.KeyId, payload.Algorithm);

        var key = await ReadKeyAsync(sessionId);
        if (key is null || payload.KeyId != KeyId(sessionId, key))
            throw new SessionKeyMismatchException(payload.KeyId);

        var box = Convert.FromBase64String(payload.Ciphertext);
        var data = new byte[box.Length - TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(Convert.FromBase64String(payload.Nonce), box.AsSpan(0, data.Length), box.AsSpan(data.Length), data, Encoding.UTF8.GetBytes(payload.Aad));
        }
        catch (AuthenticationTagMismatchException ex)
        {
            // GCM cannot tell a wrong key from altered data: either way this key cannot read it.
            throw new SessionKeyMismatchException(payload.KeyId, ex);
        }
        return Encoding.UTF8.GetString(data);
    }

    public Task SetKeyFromInviteTokenAsync(Guid sessionId, string inviteToken, CancellationToken ct)
    {
        // The joining side upper-cases the token it was given, so the case is not part of the key.
        var token = Encoding.UTF8.GetBytes(inviteToken.Trim().ToUpperInvariant());
        return StoreKeyAsync(sessionId, HKDF.DeriveKey(HashAlgorithmName.SHA256, token, 32, sessionId.ToByteArray(), "invite"u8.ToArray()));
    }

    public Task<byte[]> GetEcdhPublicKeyAsync(Guid sessionId, CancellationToken ct)
        => Task.FromResult(EcdhKey(sessionId).ExportSubjectPublicKeyInfo());

    public Task DeriveFromPartnerKeyAsync(Guid sessionId, byte[] partnerPublicKeyBytes, CancellationToken ct)
    {
        using var partner = ECDiffieHellman.Create();
        partner.ImportSubjectPublicKeyInfo(partnerPublicKeyBytes, out _);
        var shared = EcdhKey(sessionId).DeriveRawSecretAgreement(partner.PublicKey);
        return StoreKeyAsync(sessionId, HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, sessionId.ToByteArray(), "ecdh"u8.ToArray()));
    }

    public async Task<bool> HasSessionKeyAsync(Guid sessionId, CancellationToken ct)
        => await ReadKeyAsync(sessionId) is not null;

    private ECDiffieHellman EcdhKey(Guid sessionId)
        => _ecdhKeys.GetOrAdd(sessionId, _ => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));

    // Stable for one key, different for another: the session and a fingerprint of the key.
    private static string KeyId(Guid sessionId, byte[] key)
        => $"{sessionId:N}:{Convert.ToHexString(SHA256.HashData(key), 0, 8).ToLowerInvariant()}{KeyIdVersion}";

    private static string StorageKey(Guid sessionId) => $"session-key-{sessionId:D}";

    internal static async Task<byte[]?> ReadKeyAsync(Guid sessionId)
    {
        var stored = await SecureStorage.Default.GetAsync(StorageKey(sessionId));
        return string.IsNullOrWhiteSpace(stored) ? null : Convert.FromBase64String(stored);
    }

    internal static Task StoreKeyAsync(Guid sessionId, byte[] key)
        => SecureStorage.Default.SetAsync(StorageKey(sessionId), Convert.ToBase64String(key));

    /// <summary>A session that has no key yet (e.g. on a shared device) gets a random one.</summary>
    internal static async Task<byte[]> GetOrCreateKeyAsync(Guid sessionId)
    {
        var key = await ReadKeyAsync(sessionId);
        if (key is not null) return key;
        key = RandomNumberGenerator.GetBytes(32);
        await StoreKeyAsync(sessionId, key);
        return key;
    }
}
