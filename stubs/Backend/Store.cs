// Stand-in for the data behind the app's own servers: sessions, invites, participants, events, notes,
// guest and portal accounts, device links, avatar sessions and client logs, kept in memory for the
// life of the process (no database). Callers hold Gate while they read or change it.
using System.Security.Cryptography;
using System.Text.Json;

namespace LannoVio.Stubs.Backend;

public sealed class Store(IConfiguration config)
{
    public readonly object Gate = new();
    public readonly int GuestSessionLimit = config.GetValue("guest-session-limit", 5);
    public readonly int GuestMinuteLimit = config.GetValue("guest-minute-limit", 30);
    public readonly int GuestTelehealthMinuteLimit = config.GetValue("guest-telehealth-minute-limit", 30);

    public readonly Dictionary<Guid, Session> Sessions = new();
    public readonly Dictionary<string, GuestAccount> Guests = new();
    public readonly List<PortalUser> Users = new();
    public readonly List<DeviceLink> Links = new();
    public readonly Dictionary<string, PendingLink> PendingLinks = new();
    public readonly Dictionary<string, (int UserId, string PortalPath)> Handoffs = new();
    public readonly Dictionary<string, JsonElement> Devices = new();
    public readonly Dictionary<Guid, AvatarSession> Avatars = new();
    public readonly List<LogEntry> Logs = new();

    public static string NewToken() => RandomNumberGenerator.GetHexString(40, lowercase: true);

    public Participant? Participant(string? accessToken) => string.IsNullOrEmpty(accessToken) ? null
        : Sessions.Values.SelectMany(s => s.Participants)
            .FirstOrDefault(p => p.AccessToken == accessToken && p.ExpiresAt > DateTimeOffset.UtcNow);

    public PortalUser? User(string? accessToken) => string.IsNullOrEmpty(accessToken) ? null
        : Links.Where(l => l.AccessToken == accessToken && l.ExpiresAt > DateTimeOffset.UtcNow)
            .Select(l => Users.First(u => u.Id == l.UserId)).FirstOrDefault();

    public GuestAccount Guest(string deviceId)
    {
        if (!Guests.TryGetValue(deviceId, out var guest))
            Guests[deviceId] = guest = new GuestAccount { Id = Guests.Count + 1, DeviceId = deviceId };
        return guest;
    }

    /// <summary>Whose usage a session counts against: its portal user, else its guest device.</summary>
    public Usage? Owner(Session s) =>
        (Usage?)Users.FirstOrDefault(u => u.Id == s.PortalUserId)
        ?? (s.GuestDeviceId is { Length: > 0 } id ? Guest(id) : null);

    /// <summary>The limit a usage has passed for this call, as the 402 body's code and title, or null.</summary>
    public (string Code, string Title)? LimitPassed(Usage? usage, bool newSession, bool telehealth)
    {
        // Every account here is on the free plan (the stand-in has no billing: nobody has paid), so the
        // guest limits hold for portal accounts too.
        if (usage is not { } g) return null;
        if (newSession && g.SessionsUsed >= GuestSessionLimit)
            return ("SESSION_LIMIT_REACHED", $"You've used all {GuestSessionLimit} free sessions.");
        if (telehealth && g.TelehealthSecondsUsed >= GuestTelehealthMinuteLimit * 60)
            return ("TELEHEALTH_LIMIT_REACHED", $"You've used all {GuestTelehealthMinuteLimit} free telehealth minutes.");
        if (g.SecondsUsed >= GuestMinuteLimit * 60)
            return ("TRANSLATION_LIMIT_REACHED", $"You've used all {GuestMinuteLimit} free translation minutes.");
        return null;
    }

    public object Entitlements(GuestAccount g) => new
    {
        guestAccountId = g.Id, deviceId = g.DeviceId, platform = g.Platform,
        status = g.IsCapped(this) ? "capped" : "active",
        sessionsUsed = g.SessionsUsed, minutesUsed = g.SecondsUsed / 60,
        sessionLimit = GuestSessionLimit, minuteLimit = GuestMinuteLimit,
        freePlanSessionLimit = GuestSessionLimit, freePlanMinuteLimit = GuestMinuteLimit,
        isCapped = g.IsCapped(this), capRedirectUrl = (string?)null,
        telehealthMinutesUsed = g.TelehealthSecondsUsed / 60, telehealthMinuteLimit = GuestTelehealthMinuteLimit,
        secondsUsed = g.SecondsUsed, telehealthSecondsUsed = g.TelehealthSecondsUsed,
    };
}

public class Usage
{
    public int SessionsUsed, SecondsUsed, TelehealthSecondsUsed;
}

public sealed class GuestAccount : Usage
{
    public int Id;
    public string DeviceId = "", Platform = "";
    public bool IsCapped(Store s) => SessionsUsed >= s.GuestSessionLimit;
}

public sealed class PortalUser : Usage
{
    public int Id, OrgId;
    public string Email = "", DisplayName = "", OrgName = "";
    public string? RoleTitle, PreferredLanguage;
    public DateTimeOffset CreatedUtc = DateTimeOffset.UtcNow;
}

public sealed class DeviceLink
{
    public Guid Id = Guid.NewGuid();
    public string DeviceId = "", AccessToken = Store.NewToken();
    public int UserId;
    public DateTimeOffset ExpiresAt = DateTimeOffset.UtcNow.AddDays(30), LastActiveUtc = DateTimeOffset.UtcNow;
}

public sealed record PendingLink(string Email, string DeviceId, DateTimeOffset ExpiresAt);

public sealed class Session
{
    public Guid Id = Guid.NewGuid();
    public string Code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
    public string? Title, Mode, GuestDeviceId;
    public int? OrgId, PortalUserId;
    public DateTimeOffset CreatedUtc = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedUtc;
    public int TelehealthSeconds;
    public Guid? ActiveSpeaker;
    public readonly List<Participant> Participants = new();
    public readonly List<Invite> Invites = new();
    public readonly List<object> Events = new();
    public readonly List<(Guid ParticipantId, object Note)> Notes = new();
}

public sealed class Participant(Session session, string role, string displayName, string? deviceId)
{
    public readonly Session Session = session;
    public Guid Id = Guid.NewGuid();
    public string Role = role, DisplayName = displayName, AccessToken = Store.NewToken();
    public string? DeviceId = deviceId;
    public DateTimeOffset ExpiresAt = DateTimeOffset.UtcNow.AddHours(12), LastSeenUtc = DateTimeOffset.UtcNow;
    public int Connections;
}

public sealed class Invite
{
    public Guid Id = Guid.NewGuid();
    // A code a person can type: the app upper-cases what is typed, so codes are upper case and matched so.
    public string Token = RandomNumberGenerator.GetHexString(8), Role = "", DisplayName = "";
    public DateTimeOffset ExpiresAt;
    public Participant? UsedBy;
}

public sealed class AvatarSession
{
    public Guid Id = Guid.NewGuid(), SessionId;
    public string Status = "allocated";
    public string? Reason;
    public readonly List<JsonElement> Events = new();
}

public sealed record LogEntry(
    string? Level, string? Category, string? Message, string? Details, string? Exception, string? StackTrace,
    Guid? SessionId, Guid? ParticipantId, string? DeviceId, string? AppVersion, string? Platform,
    DateTimeOffset? OccurredUtc);
