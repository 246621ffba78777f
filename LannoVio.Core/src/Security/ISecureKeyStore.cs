namespace LannoVio.Core.Security;

/// <summary>
/// Provides and removes the wrapping keys held in the secure key store.
/// </summary>
public interface ISecureKeyStore
{
    /// <summary>
    /// Creates the key on first use, so the first call for a new id returns fresh material.
    /// </summary>
    Task<byte[]> GetOrCreateWrapKeyAsync(string wrapKeyId, CancellationToken ct);
    /// <summary>
    /// Once the wrap key is deleted, every key wrapped under it can no longer be unwrapped.
    /// </summary>
    Task DeleteWrapKeyAsync(string wrapKeyId, CancellationToken ct);
}
