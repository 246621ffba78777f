namespace LannoVio.Core.Security;

/// <summary>
/// Authenticated encryption for transcript data.
/// </summary>
public interface ICryptoService
{
    /// <summary>
    /// The same associatedData must be passed to Decrypt, or authentication fails; binding
    /// identifiers here stops a blob from being moved to another record.
    /// </summary>
    EncryptedBlob Encrypt(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData);
    byte[] Decrypt(EncryptedBlob blob, ReadOnlySpan<byte> associatedData);

    /// <summary>Identifies which secret-store entry holds the wrapping key.</summary>
    string WrapKeyId { get; }

    /// <summary>
    /// Wrapping is asynchronous because the wrap key comes from the secure key store.
    /// </summary>
    Task<EncryptedBlob> WrapKeyAsync(ReadOnlyMemory<byte> rawKey, CancellationToken ct);
    Task<byte[]> UnwrapKeyAsync(EncryptedBlob wrappedKey, CancellationToken ct);
}
