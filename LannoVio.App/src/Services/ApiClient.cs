using System.ComponentModel;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using LannoVio.App.Services.Api;

namespace LannoVio.App.Services;

/// <summary>One row in the global roster — a session the operator has been issued + the
/// access token + role needed to act as that participant against the server.
///
/// <see cref="DisplayName"/> is the name typed when the session was created.</summary>
public sealed record SessionRosterEntry(
    Guid SessionId,
    Guid ParticipantId,
    SessionRole Role,
    string DisplayName,
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string Title,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? EndedUtc,
    SessionMode Mode = SessionMode.SharedDevice,
    int? PortalUserId = null);

/// <summary>Remaining-quota snapshot mirrored from the API for UI consumers.
///
/// <see cref="TranslationLimitMins"/> null = unmetered.
/// All time values are seconds for simple subtraction at the call site; the limit columns
/// stay in minutes.</summary>
public sealed record QuotaState(
    int? TranslationLimitMins,
    int TranslationUsedSecs,
    int? TelehealthLimitMins,
    int TelehealthUsedSecs)
{
    /// <summary>
    /// 30 mins becomes 1800 s, and null stays null (unmetered).
    /// </summary>
    public int? TranslationLimitSecs => TranslationLimitMins is { } m ? m * 60 : null;
    public int? TelehealthLimitSecs => TelehealthLimitMins is { } m ? m * 60 : null;
    /// <summary>
    /// A null limit is never exhausted, and usage exactly at the limit counts as exhausted.
    /// </summary>
    public bool TranslationExhausted => TranslationLimitSecs is { } lim && TranslationUsedSecs >= lim;
    public bool TelehealthExhausted => TelehealthLimitSecs is { } lim && TelehealthUsedSecs >= lim;
    /// <summary>
    /// Unmetered reports int.MaxValue instead of null, so callers can compare without a null check.
    /// Overuse clamps to 0, e.g. 30 mins = 1800 s limit with 1900 s used gives 0.
    /// </summary>
    public int TranslationRemainingSecs => TranslationLimitSecs is { } lim ? Math.Max(0, lim - TranslationUsedSecs) : int.MaxValue;
    public int TelehealthRemainingSecs => TelehealthLimitSecs is { } lim ? Math.Max(0, lim - TelehealthUsedSecs) : int.MaxValue;
}
