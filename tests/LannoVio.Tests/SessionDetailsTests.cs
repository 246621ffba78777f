using System.Text.Json;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Xunit;

namespace LannoVio.Tests;

[Collection("Phone")]
public class SessionDetailsTests(PhoneFixture phone)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    private T Get<T>() where T : notnull => phone.Services.GetRequiredService<T>();

    /// <summary>A finished shared-device session of this guest device with two transcript lines, opened from the home list's past sessions.</summary>
    private async Task<SessionIdentity> OpenFinishedSessionAsync()
    {
        await phone.SignOutAndUnlinkAsync();
        var created = await Get<SessionApiClient>().CreateSessionAsync("Dr. Test", ct: Ct);
        var identity = new SessionIdentity(created.SessionId, created.ParticipantId, SessionRole.Host, "Dr. Test", created.AccessToken, created.ExpiresAt);
        string title = $"Knee {created.SessionCode}";
        var roster = Get<SessionRosterStore>();
        roster.UpsertActive(identity, title);
        roster.MarkEnded(identity.SessionId);
        var started = DateTimeOffset.UtcNow.AddMinutes(-20);
        SessionMetricsStore.SetSessionStarted(identity.SessionId, started);
        SessionMetricsStore.SetSessionEnded(identity.SessionId, started.AddMinutes(12));
        SessionMetricsStore.AppendTranscript(identity.SessionId, new SessionTranscriptSnapshot(1, started.AddMinutes(1), "provider", "Where does it hurt?", "[es] Where does it hurt?", "en-US", "es-MX", 0.95));
        SessionMetricsStore.AppendTranscript(identity.SessionId, new SessionTranscriptSnapshot(2, started.AddMinutes(2), "patient", "Me duele la rodilla", "[en] Me duele la rodilla", "es-MX", "en-US", 0.6));
        Preferences.Set($"session-invite-link-{identity.SessionId:D}", $"{phone.BackendUrl}/join?token=INVITE01");

        // Home loads its lists as it appears: it comes back from another page.
        phone.Open(LannoVio.App.Controls.BottomNavTab.Settings, "== SettingsPage");
        phone.OnUi(() => Application.Current!.Windows[0].Page!.Navigation.PopToRootAsync().ContinueWith(_ => 0));
        phone.WaitFor("See Past Sessions", 30);
        phone.Do("tap See Past Sessions");
        phone.WaitFor(title);
        phone.Do($"tap {title}");
        phone.WaitFor("== SessionDetailsPage");
        return identity;
    }

    private void Action(string menu, string item, string shows)
    {
        phone.Do($"tap {menu}");
        phone.WaitFor(shows);
        phone.Do($"tap {item}");
    }

    [Fact]
    public async Task OpenedFromTheHomeListItShowsTheTranscriptThroughItsFilters()
    {
        await OpenFinishedSessionAsync();
        string screen = phone.WaitFor("[TranscriptCountLabel]: 2 of 2");
        Assert.Contains("[DurationValueLabel]: 0:12:00", screen);
        Assert.Contains("label: Low confidence", screen);

        Action("Filter", "Patient only", "Filter transcript");
        phone.Do("toggle ShowTranslationsSwitch");
        screen = phone.WaitFor("[TranscriptCountLabel]: 1 of 2");
        // Without the bilingual view the host reads the patient in the host's language.
        Assert.Contains("label: [en] Me duele la rodilla", screen);
        Assert.DoesNotContain("Where does it hurt?", screen);

        phone.Do("type FilterSearchEntry nothing-like-it");
        phone.WaitFor("[TranscriptCountLabel]: 0 of 2");
        phone.Do("tap Reset filters");
        phone.WaitFor("[TranscriptCountLabel]: 2 of 2");
        phone.Do("tap Done");
    }

    [Fact]
    public async Task TheRenameTheEncryptedNotesAndTheFlagAreKept()
    {
        var session = await OpenFinishedSessionAsync();
        Action("More", "Rename session", "Session actions");
        phone.WaitFor("Save name");
        phone.Do("type RenameEntry Knee follow-up");
        phone.Do("tap Save name");
        phone.WaitFor("[TitleLabel]: Knee follow-up");
        Assert.Equal("Knee follow-up", Get<SessionRosterStore>().LoadAll().Single(r => r.SessionId == session.SessionId).Title);

        Action("More", "Add notes", "Session actions");
        phone.WaitFor("Save notes");
        phone.Do("type NotesEditor Ice twice a day");
        phone.Do("tap Save notes");
        string stored = Preferences.Get($"session-notes-{session.SessionId:D}", "");
        Assert.NotEqual("Ice twice a day", stored);
        Assert.Equal("Ice twice a day", TranscriptCacheProtector.Decrypt(stored));
        IReadOnlyList<EncryptedPayload> posted = [];
        for (var until = DateTime.UtcNow.AddSeconds(15); posted.Count == 0 && DateTime.UtcNow < until; await Task.Delay(100))
            posted = await Get<SessionApiClient>().GetSessionNotesAsync(session.SessionId, session.ParticipantId, Ct);
        string note = await Get<IEncryptor>().DecryptAsync(session.SessionId, Assert.Single(posted), Ct);
        Assert.Equal("Ice twice a day", JsonDocument.Parse(note).RootElement.GetProperty("Text").GetString());

        Action("More", "Flag for review", "Edit notes");
        phone.WaitFor("-- alert: Flagged --");
        phone.Do("answer OK");
        Assert.True(Preferences.Get($"session-flagged-{session.SessionId:D}", false));
    }

    [Fact]
    public async Task TheInviteLinkIsCopiedAndARowIsSpoken()
    {
        await OpenFinishedSessionAsync();
        Action("Share", "Copy invite link", "Share session");
        phone.WaitFor("-- alert: Copied --");
        phone.Do("answer OK");
        Assert.Equal($"{phone.BackendUrl}/join?token=INVITE01", await Clipboard.Default.GetTextAsync());

        Assert.Contains("Where does it hurt?", PhoneSteps.Printed(() => phone.Do("tap Speak"), "Where does it hurt?"));
    }

    [Fact]
    public async Task DeleteRemovesTheSessionFromThisDevice()
    {
        var session = await OpenFinishedSessionAsync();
        Action("More", "Delete session", "Session actions");
        phone.WaitFor("-- alert: Delete Session --");
        phone.Do("answer Delete");
        phone.WaitFor("== MainPage ==");
        Assert.DoesNotContain(Get<SessionRosterStore>().LoadAll(), r => r.SessionId == session.SessionId);
        Assert.Empty(SessionMetricsStore.GetTranscript(session.SessionId));
        Assert.False(Preferences.ContainsKey($"session-invite-link-{session.SessionId:D}"));
    }

    [Fact]
    public void CachedTextIsEncryptedWithTheDeviceKeyAndPlainTextPassesThrough()
    {
        string blob = TranscriptCacheProtector.Encrypt("Patient reports knee pain");
        Assert.NotEqual("Patient reports knee pain", blob);
        Assert.NotEqual(blob, TranscriptCacheProtector.Encrypt("Patient reports knee pain"));
        Assert.Equal("Patient reports knee pain", TranscriptCacheProtector.Decrypt(blob));
        Assert.Equal("not encrypted", TranscriptCacheProtector.Decrypt("not encrypted"));
        Assert.Equal("", TranscriptCacheProtector.Encrypt(""));
    }
}
