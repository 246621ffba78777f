/*
 * Declares contracts for categorized logging and per-session encryption, plus the kinds of usage
 * limit; only signatures appear here.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using LannoVio.Data;
using Microsoft.Maui.Storage;

namespace LannoVio.App.Services.Api;

public interface IAppLogService
{
    /// <summary>
    /// Every log level takes a category and message, with optional details and session identity.
    /// </summary>
    Task LogInfoAsync(
        string category,
        string message,
        string? details = null,
        SessionIdentity? identity = null,
        CancellationToken ct = default);

    Task LogWarningAsync(
        string category,
        string message,
        string? details = null,
        SessionIdentity? identity = null,
        CancellationToken ct = default);

    /// <summary>
    /// Only the error level also accepts an exception.
    /// </summary>
    Task LogErrorAsync(
        string category,
        string message,
        Exception? exception = null,
        string? details = null,
        SessionIdentity? identity = null,
        CancellationToken ct = default);
}

public interface IEncryptor
{
    /// <summary>
    /// Each crypto call is keyed by session id; only encryption takes the aad string.
    /// </summary>
    Task<EncryptedPayload> EncryptAsync(Guid sessionId, string plaintext, string aad, CancellationToken ct);
    Task<string> DecryptAsync(Guid sessionId, EncryptedPayload payload, CancellationToken ct);

    Task SetKeyFromInviteTokenAsync(Guid sessionId, string inviteToken, CancellationToken ct);

    Task<byte[]> GetEcdhPublicKeyAsync(Guid sessionId, CancellationToken ct);
    /// <summary>
    /// Takes the partner's public key bytes, the counterpart of GetEcdhPublicKeyAsync's output, for
    /// the same session id.
    /// </summary>
    Task DeriveFromPartnerKeyAsync(Guid sessionId, byte[] partnerPublicKeyBytes, CancellationToken ct);

    Task<bool> HasSessionKeyAsync(Guid sessionId, CancellationToken ct);
}

public enum UsageLimitKind { Translation, Telehealth, Sessions, PaymentOverdue }
