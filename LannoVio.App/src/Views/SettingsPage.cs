/*
 * Backs a settings screen where each control reads from local storage and writes straight back to
 * it, with no separate save step. On each appearance LoadAllSettings fills the controls from three
 * stores: the profile service for language and text-to-speech choice, the accessibility service
 * for haptics, larger controls and contrast, and key-value Preferences for the rest. The _loading
 * flag is raised during that fill so change handlers, which fire when controls are set in code,
 * skip persisting. Tap handlers set a field, restyle the matching controls through an
 * Apply...State method, then persist. A separate action erases all local data through a reset
 * service and returns to the root page.
 */
using Microsoft.Extensions.DependencyInjection;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.App.Branding;

namespace LannoVio.App.Views;

public partial class SettingsPage
{
    /// <summary>
    /// Language code shown in the picker row; reloaded from the profile on each appearance, and
    /// falls back to "en-US" when the stored code is blank.
    /// </summary>
    private string _selectedLangCode = "en-US";
    /// <summary>
    /// Holds "native" or "ai"; decides which audio row is highlighted and whether the voice gender
    /// and speech rate sections are visible.
    /// </summary>
    private string _audioSource = "native";
    /// <summary>
    /// Matched against "random", "male" and "female"; any other stored string leaves no gender
    /// segment highlighted.
    /// </summary>
    private string _voiceGender = "random";
    /// <summary>
    /// Auto-lock choice as a string, "1", "5", "15" or "never", compared exactly in
    /// ApplyLockSegmentState.
    /// </summary>
    private string _autoLock = "never";

    // Preference keys
    private const string SpeechRateKey    = "settings_speech_rate";
    /// <summary>
    /// Keys for values kept directly in Preferences; reads and writes must use the same key, since
    /// Preferences.Get returns the supplied default for a key never written.
    /// </summary>
    private const string VoiceGenderKey   = "settings_voice_gender";
    private const string AutoPlayKey      = "settings_auto_play";
    private const string PushNotifKey     = "settings_push_notifications";
    private const string SessionRemKey    = "settings_session_reminders";
    private const string QualityAlertKey  = "settings_quality_alerts";
    private const string ProductUpdKey    = "settings_product_updates";
    private const string BilingualViewKey = "settings_bilingual_view";
    private const string AutoFlagKey      = "settings_auto_flag";
    private const string SaveTranscriptsKey = "settings_save_transcripts";
    private const string BiometricKey     = "settings_biometric_unlock";
    private const string AutoLockKey      = "settings_auto_lock";

    private readonly UserProfileService _profileService;
    private readonly AccessibilityPreferencesService _a11yService;
    private readonly IAppLogService _log;
    private readonly PortalAuthStore _portalAuth;
    /// <summary>
    /// True only while OnAppearing fills the controls; toggle and slider handlers check it so
    /// values loaded from storage are not written back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by RequestLanguagePickerOnAppear and consumed once by the next OnAppearing.
    /// </summary>
    private bool _openLanguagePickerOnAppear;

    public SettingsPage(
        UserProfileService profileService,
        AccessibilityPreferencesService a11yService,
        IAppLogService log,
        PortalAuthStore portalAuth)
    {
        InitializeComponent();
        _profileService = profileService;
        _a11yService = a11yService;
        _log = log;
        _portalAuth = portalAuth;
        // Drawer options and commands are wired once here, while the drawer's profile text is
        // refreshed on every appearance.
        ConfigureSideDrawer();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        SideDrawer.Reset();

        // Must be raised before LoadAllSettings, because assigning IsToggled or slider values from
        // code raises their change events.
        _loading = true;
        try
        {
            LoadAllSettings();
            RefreshDrawerProfile();
        }
        finally
        {
            // Lowered in finally even if loading throws, so later user changes are still saved.
            _loading = false;
        }

        if (_openLanguagePickerOnAppear)
        {
            _openLanguagePickerOnAppear = false;
            // The picker opens after a short delay rather than inside OnAppearing, so the page is
            // shown first; the flag is cleared beforehand so a later reappearance does not reopen
            // it.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(350), () =>
                LanguageRow_Tapped(this, new TappedEventArgs(null)));
        }
    }

    public void RequestLanguagePickerOnAppear()
    {
        // Only records the request; the picker opens on the next OnAppearing, so this must be
        // called before the page is shown.
        _openLanguagePickerOnAppear = true;
    }

    protected override void OnDisappearing()
    {
        LangPicker.Cancel();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        // Back press goes to the picker first; the page's default back handling runs only when
        // HandleBackButton returns false.
        return LangPicker.HandleBackButton() || base.OnBackButtonPressed();
    }

    private void RefreshDrawerProfile()
    {
        // A null session means a guest; AppBranding turns the session into the drawer's title,
        // initial and subtitle.
        var session = _portalAuth.Current;
        SideDrawer.ProfileTitle = AppBranding.UserTypeLabel(session);
        SideDrawer.ProfileInitials = AppBranding.UserTypeLetter(session);
        SideDrawer.ProfileSubtitle = AppBranding.UserSubtitle(session);
        SideDrawer.FooterText = AppBranding.DrawerVersionText;
    }

    private async void Menu_Clicked(object sender, TappedEventArgs e)
    {
        await SideDrawer.ToggleAsync();
    }

    // ── Load all settings ─────────────────────────────────────

    private void LoadAllSettings()
    {
        VersionLabel.Text  = AppBranding.DrawerVersionText;
        FooterLabel.Text   = AppBranding.FooterLegalText;

        var profile = _profileService.Load();

        // Language
        _selectedLangCode  = string.IsNullOrWhiteSpace(profile.PreferredLanguageCode)
            ? "en-US" : profile.PreferredLanguageCode;
        UpdateLanguageLabel();

        // Audio source
        var guest   = _portalAuth.Current == null;
        // Guests see a hint and an AI row dimmed to 45% opacity; AudioAi_Tapped also ignores their
        // taps.
        GuestAiVoiceHint.IsVisible = guest;
        AudioAiRow.Opacity = guest ? 0.45 : 1d;
        // Any preference other than Ai shows as native. The stored value is shown as is even for a
        // guest, so a guest whose profile holds Ai sees the AI row selected.
        _audioSource = profile.TextToSpeechPreference == TextToSpeechPreference.Ai ? "ai" : "native";
        ApplyAudioRadioState();

        // Voice gender (persisted in Preferences, defaults to "random").
        _voiceGender = Preferences.Get(VoiceGenderKey, "random");
        ApplyVoiceGenderState();

        // Speech rate
        var rate = Preferences.Get(SpeechRateKey, 1.0);
        // The stored rate is clamped to 0.5–1.5 for display, so a stored 2.0 shows as 1.50×.
        // Because _loading is set, the slider handler does not write the clamped value back, and
        // the stored 2.0 stays until the user moves the slider.
        SpeechRateSlider.Value = Math.Clamp(rate, 0.5, 1.5);
        SpeechRateLabel.Text   = $"{SpeechRateSlider.Value:F2}×";

        // Toggles
        AutoPlaySwitch.IsToggled          = Preferences.Get(AutoPlayKey, true);
        // Haptic alerts live in the accessibility service, not Preferences, and
        // HapticOnTurnSwitch_Toggled saves them back there.
        HapticOnTurnSwitch.IsToggled      = _a11yService.Load().HapticTurnAlerts;

        // Defaults apply only when a key has never been written; every toggle here defaults to on
        // except product updates.
        PushNotificationsSwitch.IsToggled = Preferences.Get(PushNotifKey, true);
        SessionRemindersSwitch.IsToggled  = Preferences.Get(SessionRemKey, true);
        QualityAlertsSwitch.IsToggled     = Preferences.Get(QualityAlertKey, true);
        ProductUpdatesSwitch.IsToggled    = Preferences.Get(ProductUpdKey, false);

        BilingualViewSwitch.IsToggled     = Preferences.Get(BilingualViewKey, true);
        AutoFlagSwitch.IsToggled          = Preferences.Get(AutoFlagKey, true);

        SaveTranscriptsSwitch.IsToggled   = Preferences.Get(SaveTranscriptsKey, true);
        BiometricSwitch.IsToggled         = Preferences.Get(BiometricKey, true);

        // Auto lock
        _autoLock = Preferences.Get(AutoLockKey, "never");
        ApplyLockSegmentState();

        // Accessibility
        var a11y = _a11yService.Load();
        // A second Load from the accessibility service; it is a separate read from the one used
        // for haptics above.
        LargerTextSwitch.IsToggled      = a11y.LargerControls;
        HighContrastSwitch.IsToggled    = a11y.HighContrastPanels;
    }

    /// <summary>
    /// Called once from the constructor; sets which drawer item is current, which parts of the
    /// drawer show, and what each drawer entry does.
    /// </summary>
    private void ConfigureSideDrawer()
    {
        SideDrawer.CurrentItem = "Settings";
        SideDrawer.ShowProfileCard = true;
        SideDrawer.ShowFooterText = true;
        SideDrawer.ShowSecurityFooter = false;
        SideDrawer.ShowFooterBrand = false;
        // Each drawer command hands navigation to AppNavigationCoordinator with the matching
        // bottom-tab value.
        SideDrawer.HomeCommand = new Command(async () =>
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, Controls.BottomNavTab.Home));
        SideDrawer.StartCommand = new Command(async () =>
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, Controls.BottomNavTab.Start));
        SideDrawer.JoinCommand = new Command(async () =>
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, Controls.BottomNavTab.Join));
        SideDrawer.AccountCommand = new Command(async () =>
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, Controls.BottomNavTab.Login));
        // Tapping the profile card runs the same command as the account entry, opening the Login
        // tab.
        SideDrawer.ProfileCommand = SideDrawer.AccountCommand;
    }

    // ── Language picker ───────────────────────────────────────

    private async void LanguageRow_Tapped(object sender, TappedEventArgs e)
    {
        var selected = await LangPicker.PickAsync(
            "Preferred Language", _selectedLangCode, "Used as your default in new sessions.");
        // A null result means the picker closed without a choice, so nothing changes.
        if (selected is null) return;

        _selectedLangCode = selected.LangCode;
        UpdateLanguageLabel();

        // Persist immediately - no Save needed
        var profile = _profileService.Load();
        // The profile is reloaded and saved with its other fields unchanged, so only the language
        // is replaced.
        _profileService.Save(profile.DisplayName, selected.LangCode, profile.TextToSpeechPreference);
    }

    /// <summary>
    /// Fills the language row from LanguageCatalog using _selectedLangCode.
    /// </summary>
    private void UpdateLanguageLabel()
    {
        // When the code is not in the catalog, the raw code becomes the title, the en-US flag is
        // used and the native-name label is hidden.
        var lang = LanguageCatalog.GetByLangCode(_selectedLangCode);
        LanguageValueLabel.Text = lang?.Title ?? _selectedLangCode;
        LanguageFlagImage.Source = lang?.FlagAsset ?? LanguageFlagCatalog.GetFlagAsset("en-US");
        LanguageNativeLabel.Text = lang?.HasNativeName == true ? lang.NativeName : string.Empty;
        LanguageNativeLabel.IsVisible = lang?.HasNativeName ?? false;
    }

    // ── Audio source (AI / Native) ────────────────────────────

    private void AudioNative_Tapped(object sender, TappedEventArgs e) => SelectAudio("native");
    private void AudioAi_Tapped(object sender, TappedEventArgs e)
    {
        // Require account sign-in to use AI cloud voice. Guests are locked to device voice.
        if (_portalAuth.Current == null) return;
        // Only signed-in users reach this call; the guest check above returns first.
        SelectAudio("ai");
    }

    private void SelectAudio(string key)
    {
        _audioSource = key;
        ApplyAudioRadioState();

        // Persist TTS preference
        var profile = _profileService.Load();
        // Any key other than "ai" is saved as Native.
        var ttsPreference = key == "ai" ? TextToSpeechPreference.Ai : TextToSpeechPreference.Native;
        // As in the language handler, display name and language come from a fresh Load, so only
        // the text-to-speech choice changes.
        _profileService.Save(profile.DisplayName, profile.PreferredLanguageCode, ttsPreference);
    }

    private void ApplyAudioRadioState()
    {
        // Native
        var nativeSelected = _audioSource == "native";
        // Each row is styled from its own comparison; the selected row gets a tinted background
        // and a radio with a thick 6-unit stroke, while the other gets a thin grey outline.
        AudioNativeRow.BackgroundColor    = nativeSelected
            ? Color.FromArgb("#EEF0FD") : Colors.Transparent;
        AudioNativeIconBox.BackgroundColor = nativeSelected
            ? Colors.White : Color.FromArgb("#EEF0FD");
        AudioNativeIconBox.Stroke         = nativeSelected
            ? Color.FromArgb("#C7CCEF") : Colors.Transparent;
        AudioNativeIconBox.StrokeThickness = nativeSelected ? 1.5 : 0;
        AudioNativeRadio.Stroke           = nativeSelected
            ? Color.FromArgb("#3B4ECC") : Color.FromArgb("#E4E5EE");
        AudioNativeRadio.StrokeThickness  = nativeSelected ? 6 : 1.5;
        AudioNativeRadio.BackgroundColor  = nativeSelected ? Colors.White : Colors.Transparent;

        // AI
        var aiSelected = _audioSource == "ai";
        AudioAiRow.BackgroundColor     = aiSelected
            ? Color.FromArgb("#EEF0FD") : Colors.Transparent;
        AudioAiIconBox.BackgroundColor = aiSelected
            ? Colors.White : Color.FromArgb("#EEF0FD");
        AudioAiIconBox.Stroke          = aiSelected
            ? Color.FromArgb("#C7CCEF") : Colors.Transparent;
        AudioAiIconBox.StrokeThickness = aiSelected ? 1.5 : 0;
        AudioAiRadio.Stroke            = aiSelected
            ? Color.FromArgb("#3B4ECC") : Color.FromArgb("#E4E5EE");
        AudioAiRadio.StrokeThickness   = aiSelected ? 6 : 1.5;
        AudioAiRadio.BackgroundColor   = aiSelected ? Colors.White : Colors.Transparent;

        // Voice gender & speech rate only apply to AI voice — hide when native is selected.
        var aiVisible = _audioSource == "ai";
        VoiceGenderSection.IsVisible = aiVisible;
        VoiceGenderSeparator.IsVisible = aiVisible;
        SpeechRateSection.IsVisible = aiVisible;
    }

    // ── Voice gender ──────────────────────────────────────────

    private void VoiceGenderRandom_Tapped(object sender, TappedEventArgs e) => SelectVoiceGender("random");
    private void VoiceGenderMale_Tapped(object sender, TappedEventArgs e)   => SelectVoiceGender("male");
    private void VoiceGenderFemale_Tapped(object sender, TappedEventArgs e) => SelectVoiceGender("female");

    private void SelectVoiceGender(string gender)
    {
        _voiceGender = gender;
        ApplyVoiceGenderState();
        // Saved after the UI updates, and written again even when the already selected segment is
        // tapped.
        Preferences.Set(VoiceGenderKey, gender);
    }

    private void ApplyVoiceGenderState()
    {
        // SetSegment marks a segment selected when its comparison is true; these strings must
        // match what the tap handlers pass.
        SetSegment(VoiceGenderRandomSeg, VoiceGenderRandomLabel, _voiceGender == "random");
        SetSegment(VoiceGenderMaleSeg,   VoiceGenderMaleLabel,   _voiceGender == "male");
        SetSegment(VoiceGenderFemaleSeg, VoiceGenderFemaleLabel, _voiceGender == "female");
    }

    // ── Speech rate ───────────────────────────────────────────

    private void SpeechRateSlider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        // The label updates on every change, including during load, but saving is skipped while
        // _loading.
        SpeechRateLabel.Text = $"{e.NewValue:F2}×";
        if (_loading) return;
        Preferences.Set(SpeechRateKey, e.NewValue);
    }

    // ── Toggle handlers ───────────────────────────────────────

    private void AutoPlaySwitch_Toggled(object sender, ToggledEventArgs e)
    {
        // Each toggle handler below follows this pattern: write the new value under its key unless
        // the change came from loading.
        if (!_loading) Preferences.Set(AutoPlayKey, e.Value);
    }

    private void HapticOnTurnSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (_loading) return;
        var prefs = _a11yService.Load();
        // Copies the loaded preferences with one field replaced, so the other accessibility
        // settings are saved unchanged.
        _a11yService.Save(prefs with { HapticTurnAlerts = e.Value });
    }

    private void PushNotificationsSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (!_loading) Preferences.Set(PushNotifKey, e.Value);
    }

    private void SessionRemindersSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (!_loading) Preferences.Set(SessionRemKey, e.Value);
    }

    private void QualityAlertsSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (!_loading) Preferences.Set(QualityAlertKey, e.Value);
    }

    private void ProductUpdatesSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (!_loading) Preferences.Set(ProductUpdKey, e.Value);
    }

    private void BilingualViewSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (!_loading) Preferences.Set(BilingualViewKey, e.Value);
    }

    private void AutoFlagSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (!_loading) Preferences.Set(AutoFlagKey, e.Value);
    }

    private void SaveTranscriptsSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (!_loading) Preferences.Set(SaveTranscriptsKey, e.Value);
    }

    private void BiometricSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (!_loading) Preferences.Set(BiometricKey, e.Value);
    }

    // ── Auto lock segments ────────────────────────────────────

    private void Lock1Min_Tapped(object sender, TappedEventArgs e)    => SelectLock("1");
    private void Lock5Min_Tapped(object sender, TappedEventArgs e)    => SelectLock("5");
    private void Lock15Min_Tapped(object sender, TappedEventArgs e)   => SelectLock("15");
    private void LockNever_Tapped(object sender, TappedEventArgs e)   => SelectLock("never");

    private void SelectLock(string value)
    {
        _autoLock = value;
        ApplyLockSegmentState();
        // Stored as the segment string, which is what LoadAllSettings reads back into _autoLock.
        Preferences.Set(AutoLockKey, value);
    }

    private void ApplyLockSegmentState()
    {
        SetSegment(Lock1MinSeg,  Lock1MinLabel,  _autoLock == "1");
        SetSegment(Lock5MinSeg,  Lock5MinLabel,  _autoLock == "5");
        SetSegment(Lock15MinSeg, Lock15MinLabel, _autoLock == "15");
        SetSegment(LockNeverSeg, LockNeverLabel, _autoLock == "never");
    }

    // ── Data & privacy ────────────────────────────────────────

    private async void HipaaPolicy_Tapped(object sender, TappedEventArgs e)
        => await Launcher.OpenAsync("https://www.product-site.example/security");

    /// <summary>
    /// After the user confirms, resolves DeviceResetService from the app's service provider, runs
    /// the reset and logs whether the device was unlinked. It warns the user when unlinking failed,
    /// then resets onboarding on the MainPage and pops back to the root.
    /// </summary>
    private async void ClearTranscripts_Tapped(object sender, TappedEventArgs e)
    {
        // Full local reset — sessions + messages + profile + encryption keys — and unlink this
        // install from the account so it doesn't silently re-sign-in and "not delete" on reopen.
        if (!await DisplayAlert("Erase App Data",
              "This signs you out and removes everything LannoVio has stored on this device: sessions and transcripts, your language and settings, and all session encryption keys. This device is also unlinked from your account, so it won't sign itself back in.\n\nCloud history on your account is not affected, and you can sign in on this device again at any time. This cannot be undone.",
              "Erase Everything", "Cancel"))
            return;

        try
        {
            // GetRequiredService throws when the service is not registered; that lands in the
            // catch below like any other reset failure.
            var reset = IPlatformApplication.Current!.Services.GetRequiredService<DeviceResetService>();
            var result = await reset.ResetAsync(); // wipes local data + logs out + unlinks device (best-effort)

            await _log.LogInfoAsync("SettingsPage", "Full device reset completed by user",
                $"DeviceUnlinked={result.DeviceUnlinked}");

            // A false DeviceUnlinked still means local data was erased; the user is told to repeat
            // the erase online to finish unlinking.
            if (!result.DeviceUnlinked)
                await DisplayAlert("Erased — But Still Linked",
                    "Everything on this device was erased, but we couldn't reach LannoVio to unlink it from your account, so it may sign itself back in. Connect to the internet and use Erase App Data again to finish unlinking.",
                    "OK");

            // Onboarding state on the MainPage in the stack is reset before popping, so the root
            // shows fresh onboarding; if no MainPage is in the stack, the call is skipped.
            Navigation.NavigationStack.OfType<MainPage>().FirstOrDefault()?.ResetOnboardingState();
            await Navigation.PopToRootAsync();   // land on Home (fresh onboarding), not back on this page
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("SettingsPage", "Device reset failed", ex);
            // The failure alert has its own try so an error while showing it does not escape this
            // async void handler.
            try
            {
                await DisplayAlert("Couldn't Erase Everything",
                    "Something went wrong while clearing this device's data. Some information may still be stored. Please try again, or reinstall the app if the problem persists.",
                    "OK");
            }
            catch { }
        }
    }

    // ── Accessibility toggles ─────────────────────────────────

    private void LargerTextSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (_loading) return;
        var prefs = _a11yService.Load();
        _a11yService.Save(prefs with { LargerControls = e.Value });
        // The font scale is applied right after saving, so the change takes effect without
        // reopening the page.
        FontScaleManager.Apply(e.Value);
    }

    private void HighContrastSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (_loading) return;
        var prefs = _a11yService.Load();
        _a11yService.Save(prefs with { HighContrastPanels = e.Value });
        // Contrast is applied the same way, immediately after the saved value changes.
        ContrastManager.Apply(e.Value);
    }

    // ── Bottom links ──────────────────────────────────────────

    private async void HelpSupport_Tapped(object sender, TappedEventArgs e)
        => await Launcher.OpenAsync("https://www.product-site.example/support");

    private async void SendFeedback_Tapped(object sender, TappedEventArgs e)
        => await Launcher.OpenAsync("https://www.product-site.example/contact");

    private async void TermsOfService_Tapped(object sender, TappedEventArgs e)
        => await Launcher.OpenAsync("https://www.product-site.example/terms");
}
