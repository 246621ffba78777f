using LannoVio.App.Controls;
using LannoVio.Azure;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Core.Services;
using LannoVio.Stubs.Phone;
using Microsoft.Maui.Storage;
using Xunit;

namespace LannoVio.Tests;

[Collection("Phone")]
public class SettingsTests(PhoneFixture phone)
{
    private static readonly string[] Switches =
        ["AutoPlaySwitch", "HapticOnTurnSwitch", "BilingualViewSwitch", "AutoFlagSwitch", "SaveTranscriptsSwitch", "BiometricSwitch", "LargerTextSwitch", "HighContrastSwitch"];

    private T Get<T>() where T : notnull => phone.Services.GetRequiredService<T>();

    private void OpenSettings() => phone.Open(BottomNavTab.Settings, "== SettingsPage");

    [Fact]
    public void EachChoiceIsStoredShownAgainAndReadWhereTheAppUsesIt()
    {
        var profiles = Get<UserProfileService>();
        var profile = profiles.Load();
        profiles.Save(profile.DisplayName, profile.PreferredLanguageCode, TextToSpeechPreference.Ai);
        OpenSettings();
        try
        {
            foreach (var name in Switches) phone.Do($"toggle {name}");
            phone.Do("tap 5 min");
            phone.Do("tap Female");
            phone.OnUi(() => ((Slider)ScreenText.Find("SpeechRateSlider")!).Value = 1.25);

            Assert.False(Preferences.Get("settings_auto_play", true));
            Assert.False(Preferences.Get("settings_bilingual_view", true));
            Assert.False(Preferences.Get("settings_auto_flag", true));
            Assert.False(Preferences.Get("settings_save_transcripts", true));
            Assert.False(Preferences.Get("settings_biometric_unlock", true));
            Assert.Equal("5", Preferences.Get("settings_auto_lock", "never"));
            var a11y = Get<AccessibilityPreferencesService>().Load();
            Assert.True(a11y.HapticTurnAlerts);
            Assert.True(a11y.LargerControls);
            Assert.True(a11y.HighContrastPanels);
            var voice = Get<AzureServiceOptions>();
            Assert.Equal("female", voice.VoiceGenderProvider!());
            Assert.Equal(1.25, voice.SpeechRateProvider!());

            OpenSettings();
            string screen = phone.Screen();
            foreach (var name in Switches)
                Assert.Contains($"switch[{name}]: {(name is "HapticOnTurnSwitch" or "LargerTextSwitch" or "HighContrastSwitch" ? "on" : "off")}", screen);
            Assert.Contains("[SpeechRateLabel]: 1.25×", screen);
        }
        finally
        {
            foreach (var name in Switches) phone.Do($"toggle {name}");
            phone.Do("tap Never");
            phone.Do("tap Random");
            phone.OnUi(() => ((Slider)ScreenText.Find("SpeechRateSlider")!).Value = 1.0);
            profiles.Save(profile.DisplayName, profile.PreferredLanguageCode, profile.TextToSpeechPreference);
        }
        Assert.True(Preferences.Get("settings_save_transcripts", false));
        Assert.False(Get<AccessibilityPreferencesService>().Load().HighContrastPanels);
    }

    [Fact]
    public async Task AGuestIsRefusedTheAiVoiceAndTheLanguageIsPickedFromTheSheet()
    {
        await phone.SignOutAndUnlinkAsync();
        var profiles = Get<UserProfileService>();
        var before = profiles.Load();
        OpenSettings();
        phone.Do("tap Native device voice");
        phone.Do("tap AI voice");
        Assert.Equal(TextToSpeechPreference.Native, profiles.Load().TextToSpeechPreference);
        Assert.Contains("Sign in to use the AI voice.", phone.Screen());
        // The device voice speaks with the locale's own country where the phone has it.
        Assert.Contains("[speaks en-GB] Hello", PhoneSteps.Printed(() =>
            Get<ITextToSpeechService>().SpeakAsync("Hello", "en-GB", CancellationToken.None).GetAwaiter().GetResult(), "[speaks"));

        phone.Do("tap Preferred Language");
        phone.WaitFor("Search languages");
        phone.Do("type SearchEntry spanish");
        phone.WaitFor("Spanish (Mexico)");
        phone.Do("tap Spanish (Mexico)");
        phone.WaitFor("[LanguageValueLabel]: Spanish (Mexico)");
        Assert.Equal("es-MX", profiles.Load().PreferredLanguageCode);
        profiles.Save(before.DisplayName, before.PreferredLanguageCode, before.TextToSpeechPreference);
    }

    [Fact]
    public void TheLinksOpenInTheBrowser()
    {
        OpenSettings();
        Assert.Contains("[launcher] open https://www.product-site.example/terms", PhoneSteps.Printed(() => phone.Do("tap Terms of service"), "[launcher]"));
        Assert.Contains("[launcher] open https://vendor.example/privacy", PhoneSteps.Printed(() => phone.Do("tap Privacy policy"), "[launcher]"));
    }

    [Fact]
    public async Task SignOutForgetsTheAccountAndOpensTheAccountPageInGuestMode()
    {
        await phone.SignInAsync();
        OpenSettings();
        phone.Do("tap Sign Out");
        phone.WaitFor("Confirm Sign Out");
        phone.Do("tap Confirm Sign Out");
        phone.WaitFor("Guest mode — sign in to unlock more");
        Assert.False(Get<PortalAuthStore>().IsSignedIn);
        Assert.True(Preferences.Get("user_explicitly_signed_out", false));
    }

    [Fact]
    public async Task EraseAppDataUnlinksTheDeviceClearsTheStoresAndGoesHome()
    {
        await phone.SignInAsync();
        string deviceId = await phone.DeviceIdAsync();
        var profile = Get<UserProfileService>().Load();
        Preferences.Set("settings_auto_lock", "15");
        // The erase deletes the local database, which the other tests go on using: a copy goes back afterwards.
        string db = Get<AppDbPathProvider>().DbPath;
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Copy(db, db + ".kept", overwrite: true);
        OpenSettings();
        try
        {
            phone.Do("tap Erase app data");
            phone.WaitFor("-- alert: Erase App Data --");
            phone.Do("answer Erase Everything");
            phone.WaitFor("== MainPage ==");

            Assert.False(Preferences.ContainsKey("settings_auto_lock"));
            Assert.Null(Get<PortalAuthStore>().Current);
            Preferences.Set("portal_base_url", phone.BackendUrl);
            Assert.Null(await Get<PortalApiClient>().CheckDeviceAuthAsync(deviceId, CancellationToken.None));
            Assert.Equal(deviceId, await phone.DeviceIdAsync());
            Assert.Single(phone.OnUi(() => Task.FromResult(Application.Current!.Windows[0].Page!.Navigation.NavigationStack)));
        }
        finally
        {
            // The erase took the phone's settings with it: point it at the backend again.
            Preferences.Set("api_base_url", phone.BackendUrl);
            Preferences.Set("portal_base_url", phone.BackendUrl);
            Get<UserProfileService>().Save(profile.DisplayName, profile.PreferredLanguageCode, profile.TextToSpeechPreference);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Move(db + ".kept", db, overwrite: true);
        }
    }

    [Fact]
    public void TheProfileIsSavedAndReadBackAndTheLanguageCountsAsChosenOnlyWhenSet()
    {
        var profiles = Get<UserProfileService>();
        var before = profiles.Load();
        try
        {
            profiles.Save("Dr. Ada", "", TextToSpeechPreference.Ai);
            Assert.Equal(new UserProfile("Dr. Ada", "", TextToSpeechPreference.Ai), profiles.Load());
            Assert.False(profiles.HasChosenLanguage());
            profiles.Save("Dr. Ada", "fr-FR", TextToSpeechPreference.Native);
            Assert.True(profiles.HasChosenLanguage());
            Preferences.Set("profile_tts_preference", 7);
            Assert.Equal(TextToSpeechPreference.Native, profiles.Load().TextToSpeechPreference);
        }
        finally
        {
            profiles.Save(before.DisplayName, before.PreferredLanguageCode, before.TextToSpeechPreference);
        }
    }
}
