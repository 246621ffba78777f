/*
 * Immutable request and response records for the API layer, covering session events, device and
 * guest registration, telehealth checkpoints and session state; the trailing parameters with
 * defaults can be omitted when constructing.
 */
namespace LannoVio.App.Services.Api;

/// <summary>
/// SpeakerRole may be null, and SpeakingSeconds is 0 when not supplied.
/// </summary>
public sealed record SessionEventRequest(
    string Ciphertext,
    string Nonce,
    string Aad,
    string KeyId,
    string Algorithm,
    string EventType,
    SessionRole? SpeakerRole,
    int SpeakingSeconds = 0);

public sealed record DeviceRegisterRequest(
    string DeviceId,
    string Platform,
    string PushToken,
    string? Model,
    string? OsVersion,
    string AppVersion);

/// <summary>
/// When omitted, LimitReached is false, TelehealthMinutesUsed is 0 and TelehealthMinuteLimit is
/// null.
/// </summary>
public sealed record TelehealthCheckpointResult(
    bool Accepted,
    int TelehealthSeconds,
    bool LimitReached = false,
    int TelehealthMinutesUsed = 0,
    int? TelehealthMinuteLimit = null);

public sealed record SessionStateResponse(
    Guid SessionId,
    bool IsActive,
    DateTimeOffset? EndedUtc);

public sealed record GuestRegisterRequest(
    string DeviceId,
    string Platform);

public sealed record GuestSessionUsedRequest(
    string DeviceId);
