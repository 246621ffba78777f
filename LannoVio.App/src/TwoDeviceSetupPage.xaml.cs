/*
 * Runs the per-device confirmation step of a two-device session: the participant picks a language
 * and display name before moving on to the live screen. On appearing, the page fills its fields
 * from the per-session flow store if the language is already locked, and otherwise from the saved
 * user profile. Continue writes the choice to the flow store, the session roster and optionally
 * the profile, then pushes the live page with an updated identity. A shared busy flag stops Back
 * and Continue from running while setup is in progress. A second flag stops picker refreshes from
 * re-entering themselves.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Extensions.DependencyInjection;

namespace LannoVio.App;

public partial class TwoDeviceSetupPage : ContentPage
{
    private readonly SessionIdentity _identity;
    private readonly SessionMode _mode;
    private readonly string _sessionCode;
    private readonly bool _launchedFromStart;
    private readonly SessionFlowStore _flow;
    private readonly SessionRosterStore _roster;
    private readonly UserProfileService _profileService;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Set for the whole of Continue, so repeated taps cannot save twice or push two live pages.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True only while RefreshLanguagePickerItems swaps the items, so the change events that swap
    /// raises are ignored.
    /// </summary>
    private bool _refreshingLanguagePicker;

    public TwoDeviceSetupPage(
        SessionIdentity identity,
        SessionMode mode,
        string sessionCode,
        bool launchedFromStart,
        SessionFlowStore flow,
        SessionRosterStore roster,
        UserProfileService profileService,
        IAppLogService log,
        IUserMessageService messages,
        IServiceProvider services)
    {
        InitializeComponent();
        _identity = identity;
        _mode = mode;
        // Without a supplied code, the first six characters of the session Guid's "N" form are
        // uppercased, so a Guid beginning 3f9a1c gives "3F9A1C".
        _sessionCode = string.IsNullOrWhiteSpace(sessionCode)
            ? identity.SessionId.ToString("N")[..6].ToUpperInvariant()
            : sessionCode;
        _launchedFromStart = launchedFromStart;
        _flow = flow;
        _roster = roster;
        _profileService = profileService;
        _log = log;
        _messages = messages;
        _services = services;

        LanguagePicker.ItemsSource = LanguageCatalog.GetPickerItems(-1);
        // The handler is attached after the first ItemsSource assignment, so building the initial
        // list cannot trigger a refresh.
        LanguagePicker.SelectedIndexChanged += LanguagePicker_SelectedIndexChanged;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // A Host is treated as a Provider here, for the fallback name, the label and which saved
        // language applies.
        var effectiveRole = EffectiveRole(_identity.Role);
        var profile = _profileService.Load();
        var roleFallbackName = effectiveRole == SessionRole.Provider ? "Provider" : "Patient";
        var savedName = string.IsNullOrWhiteSpace(profile.DisplayName)
            ? roleFallbackName
            : profile.DisplayName.Trim();

        var state = _flow.Load(_identity.SessionId, _identity.ParticipantId, _mode);
        // Once the session's language is locked, the language and name saved for this role win
        // over the profile defaults.
        if (state.LanguageLocked)
        {
            savedName = string.IsNullOrWhiteSpace(state.LocalDisplayName) ? savedName : state.LocalDisplayName;
            var savedCode = effectiveRole == SessionRole.Provider ? state.ProviderLanguage : state.PatientLanguage;
            LanguagePicker.SelectedIndex = LanguageCatalog.GetIndexByLangCode(savedCode);
        }
        else
        {
            LanguagePicker.SelectedIndex = LanguageCatalog.GetIndexByLangCode(profile.PreferredLanguageCode);
        }

        DisplayNameEntry.Text = savedName;
        SessionCodeLabel.Text = $"Session ID: {_sessionCode}";
        RoleLabel.Text = effectiveRole == SessionRole.Provider ? "Provider" : "Patient";
        TitleLabel.Text = "Confirm Your Language";
        SubtitleLabel.Text = _launchedFromStart
            ? "Invite sent. Confirm your side to enter the live screen."
            : "You joined successfully. Confirm your side to continue.";

        // Runs after SelectedIndex is set so the list is rebuilt around the current choice.
        RefreshLanguagePickerItems();
    }

    private void LanguagePicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // The refresh itself resets SelectedIndex, which raises this event again; without this
        // guard the refresh would recurse.
        if (_refreshingLanguagePicker)
            return;

        RefreshLanguagePickerItems();
    }

    private void RefreshLanguagePickerItems()
    {
        // Captured first because replacing ItemsSource can clear the picker's selection.
        var selectedIndex = LanguagePicker.SelectedIndex;

        _refreshingLanguagePicker = true;
        try
        {
            LanguagePicker.ItemsSource = LanguageCatalog.GetPickerItems(selectedIndex);
            LanguagePicker.SelectedIndex = selectedIndex < 0 ? -1 : selectedIndex;
        }
        finally
        {
            _refreshingLanguagePicker = false;
        }
    }

    private async void Back_Clicked(object? sender, EventArgs e)
    {
        if (_busy) return;
        await Navigation.PopAsync();
    }

    private async void Continue_Clicked(object? sender, EventArgs e)
    {
        if (_busy) return;
        SetBusy(true);

        try
        {
            var effectiveRole = EffectiveRole(_identity.Role);
            // Returning here still runs the finally block, so the controls are re-enabled.
            if (LanguagePicker.SelectedIndex < 0)
            {
                await DisplayAlert("Language Required", "Please select a language to continue.", "OK");
                return;
            }

            var langIndex = Math.Max(0, LanguagePicker.SelectedIndex);
            var langCode = LanguageCatalog.Options[langIndex].LangCode;
            var fallbackRoleName = effectiveRole == SessionRole.Provider ? "Provider" : "Patient";
            var displayName = string.IsNullOrWhiteSpace(DisplayNameEntry.Text)
                ? fallbackRoleName
                : DisplayNameEntry.Text.Trim();

            // Only the name changes; the stored language preference and text-to-speech setting are
            // reloaded and written back unchanged.
            if (SaveNameCheckBox.IsChecked)
            {
                var profile = _profileService.Load();
                _profileService.Save(displayName, profile.PreferredLanguageCode, profile.TextToSpeechPreference);
            }

            _flow.SaveTwoDeviceSetup(
                _identity.SessionId,
                _identity.ParticipantId,
                effectiveRole,
                langCode,
                displayName);

            // A title stored under the session's Guid in "D" form is used if present, otherwise
            // "Session " plus the code, for example "Session 3F9A1C".
            var sessionTitle = Preferences.Get($"session-name-{_identity.SessionId:D}", $"Session {_sessionCode}");
            // The roster entry keeps the original role and gets only the new display name.
            _roster.UpsertActive(
                _identity with { DisplayName = displayName },
                sessionTitle,
                SessionMode.TwoDevice);

            await _log.LogInfoAsync(
                nameof(TwoDeviceSetupPage),
                "Two-device setup confirmed",
                $"SessionId={_identity.SessionId:D}; Role={effectiveRole}; Lang={langCode}; SavedName={SaveNameCheckBox.IsChecked}",
                identity: _identity);

            // The live page gets the effective role, so a Host enters as Provider.
            var liveIdentity = effectiveRole != _identity.Role
                ? _identity with { Role = effectiveRole, DisplayName = displayName }
                : _identity with { DisplayName = displayName };

            // liveIdentity is passed explicitly and the other constructor arguments come from the
            // service provider.
            var liveScreen = ActivatorUtilities.CreateInstance<TwoDeviceLiveKitTestPage>(_services, liveIdentity);
            await Navigation.PushAsync(liveScreen);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync(nameof(TwoDeviceSetupPage), "Two-device setup failed", ex, identity: _identity);
            // The user sees a general error message and the details go to the log written just
            // above.
            await _messages.ShowLoggedErrorAsync(this);
        }
        finally
        {
            // Clears busy after navigation, failure or the validation return alike.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Back is not disabled here; Back_Clicked checks _busy instead.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        _busy = isBusy;
        BusyIndicator.IsVisible = isBusy;
        BusyIndicator.IsRunning = isBusy;
        ContinueButton.IsEnabled = !isBusy;
        DisplayNameEntry.IsEnabled = !isBusy;
        LanguagePicker.IsEnabled = !isBusy;
        SaveNameCheckBox.IsEnabled = !isBusy;
    }

    private static SessionRole EffectiveRole(SessionRole role)
        => role == SessionRole.Host ? SessionRole.Provider : role;
}
