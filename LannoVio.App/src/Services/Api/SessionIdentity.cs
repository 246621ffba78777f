/*
 * Immutable record with value equality, holding one participant's session, role, display name,
 * access token and expiry.
 */
using System;

namespace LannoVio.App.Services.Api;

public sealed record SessionIdentity(
    Guid SessionId,
    Guid ParticipantId,
    SessionRole Role,
    string DisplayName,
    string AccessToken,
    DateTimeOffset ExpiresAt);
