using LannoVio.App;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Xunit;

namespace LannoVio.Tests;

/// <summary>The home screen's jobs, on the app as it starts on the phone against the backend stand-in.</summary>
[Collection("Phone")]
public class MainPageTests(PhoneFixture phone)
{
    private SessionRosterStore Roster => phone.Services.GetRequiredService<SessionRosterStore>();

    private static bool _welcomeAnswered;

    private static NavigationPage Navigation => (NavigationPage)Application.Current!.Windows[0].Page!;

    private static MainPage Main => (MainPage)Navigation.RootPage;

    /// <summary>Brings the home screen back with its active list reloaded, as the app's own "go home" does.</summary>
    private void Home()
    {
        Assert.True(SpinWait.SpinUntil(() => phone.OnUi(() => Task.FromResult(Application.Current?.Windows.FirstOrDefault()?.Page is NavigationPage { RootPage: MainPage })), 30_000));
        while (phone.Screen().Contains("\n-- ")) phone.Do("back");
        phone.OnUi(async () => { await AppNavigationCoordinator.GoHomeToActiveSessionsAsync(Navigation.CurrentPage); return 0; });
        // The first-run welcome comes two seconds after the home screen first appears: it is answered before a job.
        if (!_welcomeAnswered && SpinWait.SpinUntil(() => phone.Screen().Contains("Choose My Language"), 5_000))
        {
            phone.Do("tap Choose My Language");
            phone.WaitFor("== SettingsPage");
            phone.OnUi(async () => { await AppNavigationCoordinator.GoHomeToActiveSessionsAsync(Navigation.CurrentPage); return 0; });
        }
        _welcomeAnswered = true;
    }

    /// <summary>A shared-device session created on the backend and kept in the roster, as starting one keeps it.</summary>
    private SessionIdentity Start(string title)
    {
        var api = phone.Services.GetRequiredService<SessionApiClient>();
        var created = phone.OnUi(() => api.CreateSessionAsync("Provider", title: title, mode: "SharedDevice"));
        var identity = new SessionIdentity(created.SessionId, created.ParticipantId, SessionRole.Provider, "Provider", created.AccessToken, created.ExpiresAt);
        Roster.UpsertActive(identity, title, SessionMode.SharedDevice);
        return identity;
    }

    [Fact]
    public void TheActiveListShowsActiveSessionsAndTheToggleSwitchesToPastOnes()
    {
        Start("Active list visit");
        var ended = Start("Past list visit");
        Roster.MarkEnded(ended.SessionId);
        Home();

        var active = phone.WaitFor("Active list visit");
        Assert.Contains("ACTIVE SESSIONS", active);
        Assert.DoesNotContain("Past list visit", active);

        phone.Do("tap SessionToggleLabel");
        var past = phone.WaitFor("PAST SESSIONS");
        Assert.Contains("Past list visit", past);
        Assert.DoesNotContain("Active list visit", past);
        Assert.Contains("See Active Sessions", past);
    }

    [Fact]
    public void EndingASessionAsksThenEndsItOnTheServerAndMovesItToPastSessions()
    {
        var identity = Start("Ending visit");
        Home();
        phone.WaitFor("Ending visit");

        phone.Do("tap End");
        phone.WaitFor("Are you sure you want to end \"Ending visit\"?");
        phone.Do("answer End");

        Assert.True(SpinWait.SpinUntil(() => !phone.Screen().Contains("Ending visit"), 10_000));
        Assert.Contains(Roster.LoadHistoryForGuest(), e => e.SessionId == identity.SessionId && e.EndedUtc.HasValue);
        var api = phone.Services.GetRequiredService<SessionApiClient>();
        var state = phone.OnUi(() => api.GetSessionStateAsync(identity.SessionId, identity.AccessToken, CancellationToken.None));
        Assert.False(state!.IsActive);
    }

    [Fact]
    public void EndingASessionTheServerRefusesShowsTheErrorAndKeepsItActive()
    {
        var stranger = new SessionIdentity(Guid.NewGuid(), Guid.NewGuid(), SessionRole.Provider, "Provider", "not-a-token", DateTimeOffset.UtcNow.AddHours(1));
        Roster.UpsertActive(stranger, "Refused visit", SessionMode.SharedDevice);
        Home();
        phone.WaitFor("Refused visit");

        phone.Do("tap End");
        phone.Do("answer End");
        phone.WaitFor("-- alert: Error --");
        phone.Do("answer OK");

        Assert.Contains(Roster.LoadActiveForGuest(), e => e.SessionId == stranger.SessionId);
        Roster.DeleteSession(stranger.SessionId);
    }

    [Fact]
    public void ResumingASharedSessionWithoutLanguagesOpensLanguageSelection()
    {
        var identity = Start("Resume visit");
        Home();
        phone.WaitFor("Resume visit");

        phone.Do("tap Resume");

        phone.WaitFor("== LanguageSelectionPage");
        Assert.Contains($"#{identity.SessionId.ToString("N")[..6].ToUpperInvariant()}", phone.Screen());
    }

    [Fact]
    public void TheJoinSheetWantsSixCharactersThenJoinsWithThePastedInvite()
    {
        var api = phone.Services.GetRequiredService<SessionApiClient>();
        var host = phone.OnUi(() => api.CreateSessionAsync("Provider", title: "Join visit", mode: "TwoDevice"));
        var invite = phone.OnUi(() => api.CreateInviteAsync(host.SessionId, SessionRole.Patient, "Patient", 60));
        Home();

        phone.Do("tap JoinNavLabel");
        phone.WaitFor("Join a Session");
        phone.Do("type JoinCodeEntry ab1");
        Assert.False(phone.OnUi(() => Task.FromResult(Main.FindByName<Button>("JoinSheetButton").IsEnabled)));

        phone.OnUi(async () => { await Clipboard.Default.SetTextAsync($"{phone.BackendUrl}/join?token={invite.InviteToken.ToLowerInvariant()}"); return 0; });
        phone.Do("tap Paste from clipboard");
        phone.WaitFor($"[JoinParsedTokenLabel]: {invite.InviteToken.ToUpperInvariant()}");
        phone.Do("tap JoinSheetButton");

        phone.WaitFor("You are joining as Patient");
    }

    [Fact]
    public void TheBottomBarAndTheDrawerOpenTheirPages()
    {
        Home();
        phone.Do("tap StartNavLabel");
        phone.WaitFor("== SessionSetupPage");
        Home();
        phone.Do("tap AccountNavLabel");
        phone.WaitFor("== AccountPage");
        Home();

        phone.Do("tap MenuIconButton");
        phone.WaitFor("[DrawerSettings]");
        phone.Do("tap DrawerSettings");
        phone.WaitFor("== SettingsPage");
        Assert.False(phone.OnUi(() => Task.FromResult(Main.FindByName<View>("SideDrawer").IsVisible)));
    }

    [Fact]
    public void HelpOpensTheHomeGuideAndGotItClosesIt()
    {
        Home();
        phone.Do("tap Help");
        phone.WaitFor("How to Use LannoVio.Ai");
        phone.Do("tap Got it");
        Assert.True(SpinWait.SpinUntil(() => !phone.Screen().Contains("How to Use LannoVio.Ai"), 5_000));
    }

    [Fact]
    public void OnFirstRunTheWelcomeOpensSettingsWithTheLanguagePicker()
    {
        Home();
        var chosen = Preferences.Default.Get("profile_preferred_language_code", "");
        Preferences.Default.Remove("profile_preferred_language_code");
        // The welcome is offered once a launch, when the home screen appears again.
        phone.OnUi(async () =>
        {
            Main.ResetOnboardingState();
            await Navigation.PushAsync(new ContentPage());
            await Navigation.PopAsync();
            return 0;
        });

        phone.WaitFor("Choose My Language");
        phone.Do("tap Choose My Language");

        phone.WaitFor("== SettingsPage");
        phone.WaitFor("Kiswahili");
        if (chosen.Length > 0) Preferences.Default.Set("profile_preferred_language_code", chosen);
    }
}
