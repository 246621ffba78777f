/*
 * Supplies a 32-byte random wrap key per id from MAUI SecureStorage, stored as Base64: a non-blank
 * stored entry is decoded and returned, otherwise a new key is generated, saved and returned;
 * DeleteWrapKeyAsync removes the entry.
 */
using System.Security.Cryptography;
using LannoVio.Core.Security;

namespace LannoVio.App.Services;

public sealed class MauiSecureKeyStore : ISecureKeyStore
{
    public async Task<byte[]> GetOrCreateWrapKeyAsync(string wrapKeyId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var existing = await SecureStorage.GetAsync(wrapKeyId).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(existing))
            return Convert.FromBase64String(existing);

        // Saved before being returned, so the next call for this id reads back the same bytes.
        var key = RandomNumberGenerator.GetBytes(32);
        await SecureStorage.SetAsync(wrapKeyId, Convert.ToBase64String(key)).ConfigureAwait(false);
        return key;
    }

    public Task DeleteWrapKeyAsync(string wrapKeyId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        SecureStorage.Remove(wrapKeyId);
        return Task.CompletedTask;
    }
}
