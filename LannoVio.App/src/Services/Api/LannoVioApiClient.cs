/*
 * Declares immutable positional records for session API responses: creating a session, creating an
 * invite, joining, listing participants, appending an event and reading events back, with value
 * equality from the record type.
 */
using System;

namespace LannoVio.App.Services.Api;

public sealed record CreateSessionResponse(Guid SessionId, Guid ParticipantId, string AccessToken, DateTimeOffset ExpiresAt, string SessionCode);
public sealed record CreateInviteResponse(Guid InviteId, string InviteToken, DateTimeOffset ExpiresAt);
public sealed record JoinSessionResponse(Guid SessionId, Guid ParticipantId, SessionRole Role, string DisplayName, string AccessToken, DateTimeOffset ExpiresAt, string Title);
public sealed record ParticipantResponse(Guid ParticipantId, SessionRole Role, string DisplayName, bool IsConnected, DateTimeOffset LastSeenUtc);
public sealed record AddEventResponse(long Seq);
/// <summary>
/// An event carries its content only as strings for ciphertext, nonce, associated data, key id and
/// algorithm; there is no plaintext field.
/// </summary>
public sealed record SessionEventResponse(
    long Seq,
    Guid SessionId,
    Guid ParticipantId,
    SessionRole SpeakerRole,
    string Ciphertext,
    string Nonce,
    string Aad,
    string KeyId,
    string Algorithm,
    string EventType,
    DateTimeOffset CreatedUtc);
