using System.Buffers.Text;

namespace LannoVio.App.Services.Api;

/// <summary>
/// The session key as it travels in a join link's #secret= fragment (base64url): the host exports
/// it, the joining device imports it as that session's key.
/// </summary>
public static class SessionKeyBootstrap
{
    public static async Task<string> ExportSharedSecretAsync(Guid sessionId)
        => Base64Url.EncodeToString(await AesGcmSessionEncryptor.GetOrCreateKeyAsync(sessionId));

    public static async Task ImportIfProvidedAsync(Guid sessionId, string? sharedSecret)
    {
        if (string.IsNullOrWhiteSpace(sharedSecret)) return;
        await AesGcmSessionEncryptor.StoreKeyAsync(sessionId, Base64Url.DecodeFromChars(sharedSecret.Trim()));
    }
}
