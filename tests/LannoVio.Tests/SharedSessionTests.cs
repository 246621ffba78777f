using System.Text.Json;
using LannoVio.App;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.App.Views;
using LannoVio.Stubs.Backend;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Xunit;

namespace LannoVio.Tests;

/// <summary>The shared-device session and its avatar, on the phone against the backend and speech stand-ins.</summary>
[Collection("Phone")]
public class SharedSessionTests(PhoneFixture phone)
{
    private const string Voice = "es-MX-DaliaNeural";

    private T Get<T>() where T : notnull => phone.Services.GetRequiredService<T>();

    /// <summary>The window's navigation; on the UI thread only.</summary>
    private static INavigation Navigation => Application.Current!.Windows[0].Page!.Navigation;

    private Page Top => phone.OnUi(() => Task.FromResult(Navigation.NavigationStack[^1]));

    /// <summary>Home's New Session, a blank name, then English for the provider and Spanish for the patient.</summary>
    private SharedConversationPage StartSession(params string[] heard)
    {
        TestDevice.Hear(heard);
        Until(() => Top is MainPage, 30);
        phone.OnUi(() => Navigation.PushAsync(Get<SessionSetupPage>()).ContinueWith(_ => 0));
        phone.Do("tap Shared Device");
        phone.WaitFor("[SessionTitleEntry]");
        phone.Do("tap Start Session");
        Assert.Contains($"[SessionTitleLabel]: {DateTime.Now:MMM d} Session", phone.WaitFor("== LanguageSelectionPage =="));
        Pick("PatientPickerCard", "Patient Language", "Español (México)");
        Pick("ProviderPickerCard", "Provider Language", "Español (México)");
        phone.WaitFor("[SameLanguageWarning]");
        Pick("ProviderPickerCard", "Provider Language", "English");
        phone.WaitFor("[PairPreview]");
        phone.Do("tap Start Session");
        phone.WaitFor("== SharedConversationPage ==");
        return (SharedConversationPage)Top;
    }

    private void Pick(string card, string title, string language)
    {
        phone.Do("tap " + card);
        phone.WaitFor("[TitleLabel]: " + title);
        phone.Do("tap " + language);
        Until(() => !phone.Screen().Contains("[LangPicker]"));
    }

    /// <summary>The avatar's bridge reports the speech over, as the renderer does when it has said it.</summary>
    private void EndAvatarSpeech(SharedConversationPage page)
    {
        var avatar = Get<AvatarPresenter>();
        Until(() => avatar.IsSpeaking);
        phone.OnUi(() => ((IWebViewController)page.FindByName<WebView>("AvatarView"))
            .SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, "lannovio-avatar://speech-ended")));
    }

    private static void Until(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException("condition not met in time");
            Thread.Sleep(100);
        }
    }

    private static int Count(string screen, string text) => screen.Split(text).Length - 1;

    /// <summary>What the page's toast shows, from the moment a conversation page appears.</summary>
    private List<string> RecordToasts()
    {
        var toasts = new List<string>();
        phone.OnUi(() => Application.Current!.PageAppearing += (_, page) =>
        {
            if (page is SharedConversationPage)
                page.FindByName<Label>("ToastLabel").PropertyChanged += (label, e) =>
                {
                    if (e.PropertyName == nameof(Label.Text)) lock (toasts) toasts.Add(((Label)label!).Text);
                };
        });
        return toasts;
    }

    [Fact]
    public void ASharedSessionTranslatesEachSpeakerIntoBothTranscriptsAndResumesFromHome()
    {
        var page = StartSession("Where does it hurt", "@0.75 Me duele la cabeza desde ayer", "", "@0.74 Tomo ibuprofeno");
        EndAvatarSpeech(page);
        phone.WaitFor("[ProviderMicButton]");

        phone.Do("tap ProviderMicButton");
        Assert.Equal(2, Count(phone.WaitFor("[es] Where does it hurt"), "[es] Where does it hurt"));
        phone.WaitFor("[PatientMicLabel]: Tap mic to speak");

        // At the confidence floor the turn goes out without review.
        phone.Do("tap PatientMicButton");
        var screen = phone.WaitFor("[en] Me duele la cabeza desde ayer");
        Assert.Equal(2, Count(screen, "[en] Me duele la cabeza desde ayer"));
        Assert.DoesNotContain("[ReviewSheet]", screen);
        phone.WaitFor("[PatientMicLabel]: Tap mic to speak");

        // Silence; while the patient holds the turn the provider's mic starts nothing.
        phone.Do("tap PatientMicButton");
        phone.WaitFor("[PatientMicLabel]: Listening...");
        phone.Do("tap ProviderMicButton");
        Assert.DoesNotContain("[ProviderMicLabel]: Listening...", phone.Screen());
        phone.WaitFor("[PatientMicLabel]: No speech detected", 15);

        // Below the floor the line goes to review; discarding sends nothing.
        phone.Do("tap PatientMicButton");
        Assert.Contains("I'm only 74% sure", phone.WaitFor("[ReviewSheet]"));
        phone.Do("tap No, discard and try again");
        phone.WaitFor("[PatientMicLabel]: Recording discarded");
        Until(() => !phone.Screen().Contains("[ReviewSheet]"));
        Assert.DoesNotContain("Tomo ibuprofeno", phone.Screen());

        // Home, then back into the session as home resumes it: the transcript is there and the avatar does not greet again.
        var identity = phone.OnUi(() => Get<SessionAuthStore>().LoadAsync());
        var flow = Get<SessionFlowStore>().Load(identity!.SessionId, identity.ParticipantId, SessionMode.SharedDevice);
        phone.Do("tap Home");
        // As a user would, come back once the page has let its hub connection go.
        Until(() => Top is MainPage && !Get<SessionRealtimeClient>().IsConnected);
        Thread.Sleep(500);
        var lifecycle = new List<string>();
        Action<string, object?> record = (type, _) => { lock (lifecycle) lifecycle.Add(type); };
        Get<AvatarPresenter>().Lifecycle += record;
        try
        {
            phone.OnUi(() => Navigation.PushAsync(ActivatorUtilities.CreateInstance<SharedConversationPage>(
                phone.Services, identity, flow.ProviderLanguage, flow.PatientLanguage)).ContinueWith(_ => 0));
            Assert.Equal(2, Count(phone.WaitFor("[en] Me duele la cabeza desde ayer"), "[en] Me duele la cabeza desde ayer"));
            Until(() => lifecycle.Contains("ready"));
            Thread.Sleep(2500);
            Assert.DoesNotContain("speak_started", lifecycle);
        }
        finally
        {
            Get<AvatarPresenter>().Lifecycle -= record;
            phone.OnUi(() => Navigation.PopToRootAsync().ContinueWith(_ => 0));
        }
    }

    [Fact]
    public void TheAvatarGreetsInThePatientsLanguageSpeaksTheProviderAndEndsWithThePage()
    {
        var toasts = RecordToasts();
        var spoken = new List<string>();
        Action<string, object?> record = (type, metadata) =>
        {
            if (type == "speak_started") lock (spoken) spoken.Add(JsonSerializer.Serialize(metadata));
        };
        Get<AvatarPresenter>().Lifecycle += record;
        try
        {
            var page = StartSession("Where does it hurt");
            Until(() => spoken.Count == 1);
            Assert.Contains("Intro avatar is loading, slide the device", toasts);
            Assert.Contains($"\"locale\":\"es-MX\",\"voice\":\"{Voice}\",\"cached\":true", spoken[0]);
            var stream = phone.OnUi(() => Task.FromResult(((UrlWebViewSource)page.FindByName<WebView>("AvatarView").Source).Url));
            EndAvatarSpeech(page);

            phone.WaitFor("[ProviderMicButton]");
            phone.Do("tap ProviderMicButton");
            Until(() => spoken.Count == 2);
            Assert.Contains($"\"locale\":\"es-MX\",\"voice\":\"{Voice}\",\"cached\":false", spoken[1]);

            phone.Do("tap Home");
            Until(() => Top is MainPage);
            using var http = new HttpClient();
            Until(() => http.GetStringAsync(stream).Result.Contains(": ended."));
        }
        finally
        {
            Get<AvatarPresenter>().Lifecycle -= record;
        }
    }

    [Fact]
    public async Task WithNoAvatarWorkerTheDeviceSpeaksAndARefusedTurnShowsTheLimitOverlay()
    {
        // A backend with no avatar worker whose guests get one translation minute.
        await using var limited = BackendHost.Create(["--urls", "http://127.0.0.3:0", "--guest-minute-limit", "1", "--avatar-workers", "0"]);
        await limited.StartAsync();
        string url = Preferences.Default.Get(ApiSettings.ApiBaseUrlPreferenceKey, "");
        Preferences.Default.Set(ApiSettings.ApiBaseUrlPreferenceKey, limited.Urls.Single());
        var toasts = RecordToasts();
        try
        {
            StartSession("Where does it hurt", "Me duele la cabeza");
            phone.WaitFor("[ProviderMicLabel]: Tap mic to speak");
            phone.Do("tap ProviderMicButton");
            phone.WaitFor("[es] Where does it hurt");
            Assert.Contains("Avatar not available, please try again", toasts);
            phone.WaitFor("[PatientMicLabel]: Tap mic to speak");

            // Another device of the same guest uses up the minute; the patient's turn is then refused.
            var identity = await Get<SessionAuthStore>().LoadAsync();
            await Get<SessionApiClient>().AddEventAsync(identity!.SessionId, identity.AccessToken,
                new SessionEventRequest("b25l", "nonce", "aad", "key-1", "AES-GCM", "message", SessionRole.Host, 60), CancellationToken.None);
            phone.Do("tap PatientMicButton");
            Assert.Contains("[QuotaLimitSubLabel]: You've used all 1 free translation minutes.", phone.WaitFor("[QuotaLimitOverlay]"));

            // Its minute used up, the guest who starts another session from the Start tab lands on the Account page.
            phone.Open(LannoVio.App.Controls.BottomNavTab.Start, "== SessionSetupPage");
            phone.Do("tap Shared Device");
            phone.WaitFor("[SessionTitleEntry]");
            phone.Do("tap Start Session");
            phone.WaitFor("== AccountPage");
        }
        finally
        {
            phone.OnUi(() => Navigation.PopToRootAsync().ContinueWith(_ => 0));
            Preferences.Default.Set(ApiSettings.ApiBaseUrlPreferenceKey, url);
            await Get<GuestEntitlementService>().EnsureRegisteredAsync(CancellationToken.None);
            await limited.StopAsync();
        }
    }

    [Fact]
    public async Task ThePresenterSpeaksOnlyOverAReadyStreamAndGivesTheChromeBackWhenTheSpeechEnds()
    {
        var avatar = new AvatarPresenter(Get<IHttpClientFactory>());
        var (view, scrim, chrome) = (new WebView { IsVisible = false, Opacity = 0 }, new BoxView { IsVisible = false }, new Label { Text = "chrome" });
        phone.OnUi(() => Navigation.PushAsync(new ContentPage { Content = new Grid { Children = { chrome, scrim, view } } }).ContinueWith(_ => 0));
        var events = new List<string>();
        int ended = 0;
        avatar.Lifecycle += (type, _) => { lock (events) events.Add(type); };
        avatar.SpeakEnded += () => ended++;
        phone.OnUi(() => { avatar.Attach(view, scrim); avatar.AttachChrome([chrome]); });
        try
        {
            Assert.False(phone.OnUi(() => avatar.SpeakAsync("Hola", "es-MX", Voice, true, false)).Started);
            Assert.False(phone.OnUi(() => avatar.PreloadAsync(phone.BackendUrl + "/avatar/stream/" + Guid.NewGuid(), "attentive", null)));

            var session = await Get<SessionApiClient>().CreateSessionAsync("Dr. Host", title: "Avatar", mode: "SharedDevice");
            var allocation = await Get<AvatarSessionClient>().AllocateAsync(session.SessionId, null, session.AccessToken, CancellationToken.None);
            Assert.True(phone.OnUi(() => avatar.PreloadAsync(allocation!.StreamUrl, "attentive", allocation.WorkerId)));
            Assert.True(avatar.IsReady);

            // The prepared greeting plays from the renderer's cache, over the chrome.
            phone.OnUi(() => avatar.PrepareGreetingAsync("Hola", "es-MX", Voice, true).ContinueWith(_ => 0));
            var greeting = phone.OnUi(() => avatar.SpeakAsync("Hola", "es-MX", Voice, true, idleFadeOnEnd: true));
            Assert.Equal((true, true, true), (greeting.Started, greeting.Cached, avatar.IsSpeaking));
            Assert.Equal((true, 1d, 0d, true), phone.OnUi(() => Task.FromResult((view.IsVisible, view.Opacity, chrome.Opacity, chrome.InputTransparent))));

            // Only the bridge's own links are the presenter's; its end signal ends the speech, and the panel fades out after it.
            Assert.False(avatar.TryHandleNavigation("https://example.org/"));
            Assert.True(phone.OnUi(() => Task.FromResult(avatar.TryHandleNavigation("lannovio-avatar://speech-ended"))));
            Assert.Equal((false, 1), (avatar.IsSpeaking, ended));
            Until(() => phone.OnUi(() => Task.FromResult(!view.IsVisible && chrome.Opacity == 1 && !chrome.InputTransparent)), 10);

            // Another text is rendered afresh and ends by itself once its length has passed.
            var turn = phone.OnUi(() => avatar.SpeakAsync("Buenos días", "es-MX", Voice, true, idleFadeOnEnd: false));
            Assert.Equal((true, false), (turn.Started, turn.Cached));
            await avatar.WaitForSpeechEndAsync(5000);
            Assert.Equal((false, 2), (avatar.IsSpeaking, ended));

            phone.OnUi(() => avatar.EndSessionAsync().ContinueWith(_ => 0));
            Assert.False(avatar.IsReady);
            Assert.Equal(["preload_failed", "ready", "speak_started", "speak_ended", "speak_started", "speak_ended"], events);
        }
        finally
        {
            phone.OnUi(() => Navigation.PopAsync().ContinueWith(_ => 0));
        }
    }
}
