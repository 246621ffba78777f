/*
 * Keeps a roster of sessions this device has joined or heard about, stored as one JSON array under
 * a single Preferences key. Every read parses the whole array through LoadAll. Every change reads
 * the array, edits a copy and writes all of it back through Save. The Load methods split entries
 * into active ones (not ended, with a token, not yet expired) and history, which is exactly the
 * rest, optionally narrowed to guest entries (no portal user id) or to one portal user.
 */
using System.Text.Json;
using LannoVio.App.Services.Api;

namespace LannoVio.App.Services;

public sealed class SessionRosterStore
{
    private const string SessionRosterKey = "session_roster_v1";

    public IReadOnlyList<SessionRosterEntry> LoadAll()
    {
        // Callers never see an exception here: nothing stored, unreadable text and a JSON literal
        // null all come back as an empty list.
        try
        {
            var raw = Preferences.Get(SessionRosterKey, string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
                return Array.Empty<SessionRosterEntry>();
            return JsonSerializer.Deserialize<List<SessionRosterEntry>>(raw) ?? new List<SessionRosterEntry>();
        }
        catch
        {
            return Array.Empty<SessionRosterEntry>();
        }
    }

    public IReadOnlyList<SessionRosterEntry> LoadActive() =>
        LoadAll()
            .Where(x => !x.EndedUtc.HasValue && !string.IsNullOrEmpty(x.AccessToken) && x.ExpiresAt > DateTimeOffset.UtcNow)
            .OrderByDescending(x => x.CreatedUtc)
            .ToList();

    /// <summary>
    /// History is newest first by end time, falling back to expiry for entries never ended: one
    /// ended at 10:00 and one that expired at 12:00 list the 12:00 one first.
    /// </summary>
    public IReadOnlyList<SessionRosterEntry> LoadHistory() =>
        LoadAll()
            .Where(x => x.EndedUtc.HasValue || string.IsNullOrEmpty(x.AccessToken) || x.ExpiresAt <= DateTimeOffset.UtcNow)
            .OrderByDescending(x => x.EndedUtc ?? x.ExpiresAt)
            .ToList();

    public IReadOnlyList<SessionRosterEntry> LoadActiveForGuest() =>
        LoadAll()
            .Where(x => x.PortalUserId is null && !x.EndedUtc.HasValue && !string.IsNullOrEmpty(x.AccessToken) && x.ExpiresAt > DateTimeOffset.UtcNow)
            .OrderByDescending(x => x.CreatedUtc)
            .ToList();

    public IReadOnlyList<SessionRosterEntry> LoadHistoryForGuest() =>
        LoadAll()
            .Where(x => x.PortalUserId is null && (x.EndedUtc.HasValue || string.IsNullOrEmpty(x.AccessToken) || x.ExpiresAt <= DateTimeOffset.UtcNow))
            .OrderByDescending(x => x.EndedUtc ?? x.ExpiresAt)
            .ToList();

    public IReadOnlyList<SessionRosterEntry> LoadActiveForUser(int portalUserId) =>
        LoadAll()
            .Where(x => x.PortalUserId == portalUserId && !x.EndedUtc.HasValue && !string.IsNullOrEmpty(x.AccessToken) && x.ExpiresAt > DateTimeOffset.UtcNow)
            .OrderByDescending(x => x.CreatedUtc)
            .ToList();

    public IReadOnlyList<SessionRosterEntry> LoadHistoryForUser(int portalUserId) =>
        LoadAll()
            .Where(x => x.PortalUserId == portalUserId && (x.EndedUtc.HasValue || string.IsNullOrEmpty(x.AccessToken) || x.ExpiresAt <= DateTimeOffset.UtcNow))
            .OrderByDescending(x => x.EndedUtc ?? x.ExpiresAt)
            .ToList();

    public void UpsertActive(SessionIdentity identity, string? title, SessionMode mode = SessionMode.SharedDevice) =>
        UpsertActive(identity, title, mode, null);

    public void UpsertActive(SessionIdentity identity, string? title, SessionMode mode, int? portalUserId)
    {
        var list = LoadAll().ToList();
        // An entry is keyed by session and participant together, so joining one session as two
        // participants gives two entries.
        var idx = list.FindIndex(x => x.SessionId == identity.SessionId && x.ParticipantId == identity.ParticipantId);
        var entry = new SessionRosterEntry(
            identity.SessionId,
            identity.ParticipantId,
            identity.Role,
            identity.DisplayName,
            identity.AccessToken,
            identity.ExpiresAt,
            title,
            DateTimeOffset.UtcNow,
            null,
            mode,
            portalUserId);
        // Replacing in place also keeps the entry's list position, which matters for the tail Save
        // keeps.
        if (idx >= 0)
        {
            // keep original createdUtc
            list[idx] = entry with { CreatedUtc = list[idx].CreatedUtc };
        }
        else
        {
            list.Add(entry);
        }

        Save(list);
    }

    public void SyncFromServer(Guid sessionId, string? title, SessionMode mode, DateTimeOffset createdUtc, DateTimeOffset? endedUtc, int? portalUserId = null)
    {
        var list = LoadAll().ToList();
        // Matches on session id alone, so only the first entry for that session is touched when
        // several participants share it.
        var idx = list.FindIndex(x => x.SessionId == sessionId);
        if (idx >= 0)
        {
            var existing = list[idx];
            // For known sessions only EndedUtc comes from the server; title and mode stay as
            // stored, and an unchanged end time skips the write.
            if (existing.EndedUtc == endedUtc) return;
            list[idx] = existing with { EndedUtc = endedUtc };
            Save(list);
            return;
        }

        // Unknown sessions get a placeholder with an empty participant id and token; the empty
        // token keeps it out of every active list, and its expiry is eight hours after creation.
        list.Add(new SessionRosterEntry(
            sessionId,
            Guid.Empty,
            SessionRole.Host,
            string.Empty,
            string.Empty,
            createdUtc.AddHours(8),
            title,
            createdUtc,
            endedUtc,
            mode,
            portalUserId));
        Save(list);
    }

    public void RenameSession(Guid sessionId, string newTitle)
    {
        // Rename, delete and MarkEnded act on every entry with this session id, whatever its
        // participant.
        var list = LoadAll().Select(x => x.SessionId == sessionId ? x with { Title = newTitle } : x).ToList();
        Save(list);
    }

    public void DeleteSession(Guid sessionId)
    {
        var list = LoadAll().Where(x => x.SessionId != sessionId).ToList();
        Save(list);
    }

    public void MarkEnded(Guid sessionId)
    {
        // Also overwrites EndedUtc on entries already ended.
        var list = LoadAll().Select(x =>
            x.SessionId == sessionId
                ? x with { EndedUtc = DateTimeOffset.UtcNow }
                : x).ToList();
        Save(list);
    }

    private static void Save(IReadOnlyList<SessionRosterEntry> entries)
    {
        try
        {
            // TakeLast keeps the tail, so with 305 entries the first five in the list are dropped;
            // a failed write is ignored and the earlier value stays.
            var clipped = entries.TakeLast(300).ToList();
            Preferences.Set(SessionRosterKey, JsonSerializer.Serialize(clipped));
        }
        catch
        {
        }
    }
}
