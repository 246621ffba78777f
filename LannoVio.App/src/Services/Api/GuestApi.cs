using System;
using System.Net.Http;
using System.Net.Http.Json;

namespace LannoVio.App.Services.Api;

/// <summary>Summary of one guest session.</summary>
public sealed record GuestSessionSummary(
    Guid SessionId,
    string? Title,
    string Mode,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? EndedUtc);

/// <summary>Free-tier usage and limit information for one guest device.</summary>
public sealed record GuestEntitlementsResponse(
    int GuestAccountId,
    string DeviceId,
    string Platform,
    string Status,
    int SessionsUsed,
    int MinutesUsed,
    int SessionLimit,
    int MinuteLimit,
    int FreePlanSessionLimit = 0,
    int FreePlanMinuteLimit = 0,
    bool IsCapped = false,
    string? CapRedirectUrl = null,
    int TelehealthMinutesUsed = 0,
    int TelehealthMinuteLimit = 0,
    int SecondsUsed = 0,
    int TelehealthSecondsUsed = 0);

/// <summary>Structured diagnostic log entry payload.</summary>
public sealed record CreateLogRequest(
    string Level,
    string Category,
    string Message,
    string? Details,
    string? Exception,
    string? StackTrace,
    Guid? SessionId,
    Guid? ParticipantId,
    string? DeviceId,
    string? AppVersion,
    string? Platform,
    DateTimeOffset? OccurredUtc);
