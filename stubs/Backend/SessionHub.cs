// Stand-in for the app's SignalR session hub (/hubs/session?access_token=...), written from
// SessionRealtimeClient and SessionEndMonitor: one group per session; it relays what a connection
// announces to the session's other connections, tells a newcomer who is already connected, and
// holds the speaking turn.
using Microsoft.AspNetCore.SignalR;

namespace LannoVio.Stubs.Backend;

public sealed class SessionHub(Store store) : Hub
{
    private Participant Me => (Participant)Context.Items["participant"]!;
    private string Group => Me.Session.Id.ToString("D");
    private IClientProxy Others => Clients.OthersInGroup(Group);
    private object Presence => PresenceOf(Me);
    private static object PresenceOf(Participant p) => new { participantId = p.Id, role = p.Role, displayName = p.DisplayName };

    public override async Task OnConnectedAsync()
    {
        // The token was checked before the connection was accepted (see Program.cs).
        Participant participant;
        List<Participant> present;
        lock (store.Gate)
        {
            participant = store.Participant(Context.GetHttpContext()!.Request.Query["access_token"])
                ?? throw new HubException("Invalid access token.");
            participant.Connections++;
            participant.LastSeenUtc = DateTimeOffset.UtcNow;
            present = participant.Session.Participants.Where(p => p != participant && p.Connections > 0).ToList();
        }
        Context.Items["participant"] = participant;
        await Groups.AddToGroupAsync(Context.ConnectionId, Group);
        await Others.SendAsync("participant:connected", Presence);
        // The newcomer hears of each participant already connected, as they hear of it.
        foreach (var p in present) await Clients.Caller.SendAsync("participant:connected", PresenceOf(p));
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (!Context.Items.ContainsKey("participant")) return;
        bool turnReleased;
        lock (store.Gate)
        {
            Me.Connections--;
            Me.LastSeenUtc = DateTimeOffset.UtcNow;
            turnReleased = Me.Connections == 0 && Me.Session.ActiveSpeaker == Me.Id;
            if (turnReleased) Me.Session.ActiveSpeaker = null;
        }
        await Others.SendAsync("participant:disconnected", Presence);
        if (turnReleased) await Others.SendAsync("turn:changed", new { activeParticipantId = (Guid?)null });
    }

    /// <summary>Grants the turn when nobody else holds it; everyone, the speaker too, hears who holds it.</summary>
    public async Task<bool> BeginSpeaking()
    {
        lock (store.Gate)
        {
            if (Me.Session.ActiveSpeaker is { } holder && holder != Me.Id) return false;
            Me.Session.ActiveSpeaker = Me.Id;
        }
        await Clients.Group(Group).SendAsync("turn:changed", new { activeParticipantId = Me.Id });
        return true;
    }

    public async Task EndSpeaking()
    {
        lock (store.Gate)
        {
            if (Me.Session.ActiveSpeaker != Me.Id) return;
            Me.Session.ActiveSpeaker = null;
        }
        await Clients.Group(Group).SendAsync("turn:changed", new { activeParticipantId = (Guid?)null });
    }

    public Task NotifyReady(string? languageCode) => Others.SendAsync("participant:ready",
        new { participantId = Me.Id, role = Me.Role, displayName = Me.DisplayName, languageCode });

    public Task NotifyNewEvent(long seq) => Others.SendAsync("event:new", new { seq });

    public Task ExchangeKey(string publicKeyBase64) => Others.SendAsync("key:exchanged", new { publicKey = publicKeyBase64 });

    public Task NotifyPresence(bool paused) => Others.SendAsync("presence:paused", new { paused });

    public Task NotifyTtsPlaying(bool playing) => Others.SendAsync("tts:playing", new { playing });

    public Task RequestRefresh(string reason) => Others.SendAsync("session:refresh", new { reason });
}
