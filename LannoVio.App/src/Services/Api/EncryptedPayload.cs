namespace LannoVio.App.Services.Api;

public sealed record EncryptedPayload(string Ciphertext, string Nonce, string Aad, string KeyId, string Algorithm);
