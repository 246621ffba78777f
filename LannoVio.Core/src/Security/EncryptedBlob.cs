namespace LannoVio.Core.Security;

/// <summary>
/// Envelope holding ciphertext together with the nonce and tag it was sealed with.
/// </summary>
public sealed record EncryptedBlob(byte[] CipherText, byte[] Nonce, byte[] Tag);
