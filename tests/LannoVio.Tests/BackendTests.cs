using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Stubs.Backend;
using Microsoft.AspNetCore.Builder;
using Microsoft.Maui.Storage;
using Xunit;

namespace LannoVio.Tests;

/// <summary>The app's own backend clients, as MauiProgram registers them, against the backend stand-in.</summary>
[Collection("Phone")]
public class BackendTests(PhoneFixture phone)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    private T Get<T>() where T : notnull => phone.Services.GetRequiredService<T>();

    private static SessionEventRequest Event(string ciphertext, SessionRole role, int speakingSeconds = 0) =>
        new(ciphertext, "nonce", "aad", "key-1", "AES-GCM", "message", role, speakingSeconds);

    private async Task<(CreateSessionResponse Host, JoinSessionResponse Guest)> StartAndJoinAsync()
    {
        var api = Get<SessionApiClient>();
        var host = await api.CreateSessionAsync("Dr. Host", title: "Visit", mode: "TwoDevice", ct: Ct);
        var invite = await api.CreateInviteAsync(host.SessionId, SessionRole.Patient, "Patient", 60, Ct);
        var guest = await api.JoinSessionAsync(invite.InviteToken, "Ana", "second-device", Ct);
        return (host, guest);
    }

    [Fact]
    public async Task ASessionIsCreatedInvitedJoinedAndItsEventsAreReadBackInOrderAsGiven()
    {
        var api = Get<SessionApiClient>();
        var (host, guest) = await StartAndJoinAsync();
        Assert.Equal(host.SessionId, guest.SessionId);
        Assert.Equal((SessionRole.Patient, "Ana", "Visit"), (guest.Role, guest.DisplayName, guest.Title));
        Assert.Equal(2, (await api.GetParticipantsAsync(host.SessionId, host.AccessToken, Ct)).Count);

        long first = await api.AddEventAsync(host.SessionId, host.AccessToken, Event("aGVsbG8=", SessionRole.Host), Ct);
        long second = await api.AddEventAsync(guest.SessionId, guest.AccessToken, Event("aG9sYQ==", SessionRole.Patient), Ct);
        Assert.True(second > first);

        var events = await api.GetEventsAsync(guest.SessionId, guest.AccessToken, 0, 50, Ct);
        Assert.Equal([(first, "aGVsbG8=", SessionRole.Host), (second, "aG9sYQ==", SessionRole.Patient)],
            events.Select(e => (e.Seq, e.Ciphertext, e.SpeakerRole)));
        Assert.Equal(guest.ParticipantId, events[1].ParticipantId);
        Assert.Equal(second, Assert.Single(await api.GetEventsAsync(host.SessionId, host.AccessToken, first, 50, Ct)).Seq);
    }

    [Fact]
    public async Task AMessageOnTheHubReachesTheOtherParticipantAndOnlyOneHoldsTheTurn()
    {
        var (host, guest) = await StartAndJoinAsync();
        var hostHub = new SessionRealtimeClient(Get<ApiSettings>(), Get<IAppLogService>());
        var guestHub = new SessionRealtimeClient(Get<ApiSettings>(), Get<IAppLogService>());
        var newEvent = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        var turn = new TaskCompletionSource<Guid?>(TaskCreationOptions.RunContinuationsAsynchronously);
        guestHub.OnEventNew += (_, seq) => newEvent.TrySetResult(seq);
        guestHub.OnTurnChanged += (_, id) => turn.TrySetResult(id);
        try
        {
            await hostHub.ConnectAsync(host.AccessToken, Ct);
            await guestHub.ConnectAsync(guest.AccessToken, Ct);

            Assert.True(await hostHub.BeginSpeakingAsync(Ct));
            Assert.Equal(host.ParticipantId, await turn.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.False(await guestHub.BeginSpeakingAsync(Ct));

            await hostHub.NotifyNewEventAsync(7, Ct);
            Assert.Equal(7, await newEvent.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            await hostHub.DisconnectAsync(Ct);
            await guestHub.DisconnectAsync(Ct);
        }
    }

    [Fact]
    public async Task AGuestPastItsLimitsIsCappedAndRefusedWithTheKindOfLimit()
    {
        // A backend whose guests get one session and one translation minute.
        await using var limited = BackendHost.Create(["--urls", "http://127.0.0.3:0", "--guest-session-limit", "1", "--guest-minute-limit", "1"]);
        await limited.StartAsync();
        string url = Preferences.Default.Get(ApiSettings.ApiBaseUrlPreferenceKey, "");
        Preferences.Default.Set(ApiSettings.ApiBaseUrlPreferenceKey, limited.Urls.Single());
        var api = Get<SessionApiClient>();
        var guests = Get<GuestEntitlementService>();
        try
        {
            string deviceId = await Get<DeviceRegistrationService>().GetOrCreateDeviceIdAsync(Ct);
            Assert.False((await guests.EnsureRegisteredAsync(Ct)).IsCapped);
            var created = await api.CreateSessionAsync("Guest", guestDeviceId: deviceId, ct: Ct);
            await guests.RecordSessionStartedAsync(Ct);
            Assert.True(guests.IsCapped());

            var sessions = await Assert.ThrowsAsync<UsageLimitReachedException>(() => api.CreateSessionAsync("Guest", guestDeviceId: deviceId, ct: Ct));
            Assert.Equal(UsageLimitKind.Sessions, sessions.Kind);
            Assert.Equal("You've used all 1 free sessions.", sessions.Message);

            await api.AddEventAsync(created.SessionId, created.AccessToken, Event("b25l", SessionRole.Host, 60), Ct);
            var minutes = await Assert.ThrowsAsync<UsageLimitReachedException>(() =>
                api.AddEventAsync(created.SessionId, created.AccessToken, Event("dHdv", SessionRole.Host), Ct));
            Assert.Equal(UsageLimitKind.Translation, minutes.Kind);
        }
        finally
        {
            Preferences.Default.Set(ApiSettings.ApiBaseUrlPreferenceKey, url);
            await guests.EnsureRegisteredAsync(Ct);
            await limited.StopAsync();
        }
    }
}
