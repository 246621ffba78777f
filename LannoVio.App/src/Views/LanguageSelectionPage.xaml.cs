/*
 * Lets the user pick a provider language and a patient language for a shared-device session, then
 * saves that pair and opens the conversation page. When the page appears, it restores a pair
 * already locked in the session flow store, or else fills in only the provider side from the
 * user's profile. The restore path, both picker taps and the swap all write the two nullable
 * fields and then call RefreshUi, which redraws every language-dependent control from those fields
 * alone. Starting a session needs both languages; it saves the lock and logs it before navigating.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Extensions.DependencyInjection;

namespace LannoVio.App.Views;

public partial class LanguageSelectionPage : ContentPage
{
    private readonly SessionIdentity _identity;
    private readonly IServiceProvider _services;
    private readonly UserProfileService _profileService;
    private readonly SessionFlowStore _flow;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly AvatarIntroService _intros;
    private readonly AvatarPresenter _avatar;
    /// <summary>
    /// Null means no choice yet, and RefreshUi then draws the empty card; the start button stays
    /// disabled while either field is null.
    /// </summary>
    private LanguageOption? _providerLang;
    private LanguageOption? _patientLang;

    public LanguageSelectionPage(SessionIdentity identity, IServiceProvider services, UserProfileService profileService, SessionFlowStore flow, IAppLogService log, IUserMessageService messages, AvatarIntroService intros, AvatarPresenter avatar)
    {
        InitializeComponent();
        _identity = identity;
        _services = services;
        _profileService = profileService;
        _flow = flow;
        _log = log;
        _messages = messages;
        _intros = intros;
        _avatar = avatar;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The key uses the session id in "D" (hyphenated) format, and a session with no stored
        // name shows "Untitled Session".
        var sessionName = Preferences.Get($"session-name-{_identity.SessionId:D}", "Untitled Session");
        // Takes the first six hex digits of the "N" (no hyphen) format and uppercases them, so an
        // id starting 3f2a9c1b shows as #3F2A9C.
        var shortCode = _identity.SessionId.ToString("N")[..6].ToUpperInvariant();
        SessionTitleLabel.Text = sessionName;
        SessionCodeLabel.Text = $"#{shortCode}";
        // Loaded with SharedDevice mode, the same mode under which StartSession_Clicked saves its
        // lock.
        var flowState = _flow.Load(_identity.SessionId, _identity.ParticipantId, SessionMode.SharedDevice);
        // Only the provider language is tested here; the stored patient code is looked up as it
        // stands.
        if (flowState.LanguageLocked && !string.IsNullOrWhiteSpace(flowState.ProviderLanguage))
        {
            SetProviderLang(LanguageCatalog.GetByLangCode(flowState.ProviderLanguage));
            SetPatientLang(LanguageCatalog.GetByLangCode(flowState.PatientLanguage));
        }
        else
        {
            // With no lock, only the provider side is seeded, and the patient field keeps any
            // earlier value, which is null on first appearance.
            var profile = _profileService.Load();
            if (!string.IsNullOrWhiteSpace(profile.PreferredLanguageCode))
            {
                SetProviderLang(LanguageCatalog.GetByLangCode(profile.PreferredLanguageCode));
            }
        }
        RefreshUi();
    }

    private async void Help_Tapped(object sender, TappedEventArgs e) =>
        await HelpSheet.OpenAsync(
            "Setting Up Languages",
            "Before your session begins, tell LannoVio which languages will be spoken.\n\n"
            + "Your Language — Select the language you speak as the provider or host.\n\n"
            + "Patient's Language — Select the language your patient speaks.\n\n"
            + "LannoVio will automatically translate everything in real time between these two languages. You can change the languages at any time by going back to this screen.\n\n"
            + "Tap a flag to search or browse all supported languages.");

    private async void Back_Tapped(object sender, TappedEventArgs e) =>
        await AppNavigationCoordinator.GoHomeToActiveSessionsAsync(this);

    private async void ProviderPicker_Tapped(object sender, TappedEventArgs e)
    {
        // A null result means the picker was dismissed, so the current choice and the UI are left
        // as they were.
        var selected = await PickLanguageAsync("Provider Language", _providerLang);
        if (selected is null) return;
        SetProviderLang(selected);
        RefreshUi();
    }

    private async void PatientPicker_Tapped(object sender, TappedEventArgs e)
    {
        var selected = await PickLanguageAsync("Patient Language", _patientLang);
        if (selected is null) return;
        SetPatientLang(selected);
        RefreshUi();
    }

    private void Swap_Tapped(object sender, TappedEventArgs e)
    {
        (_providerLang, _patientLang) = (_patientLang, _providerLang);
        RefreshUi();
    }

    private async void StartSession_Clicked(object? sender, EventArgs e)
    {
        // Checked again here, since RefreshUi only disables the button and a click could arrive
        // before a refresh.
        if (_providerLang is null || _patientLang is null)
        {
            await DisplayAlert("Language Required", "Please select both provider and patient languages.", "OK");
            return;
        }

        var providerLangCode = _providerLang.LangCode;
        var patientLangCode = _patientLang.LangCode;
        var profile = _profileService.Load();
        // A blank profile name falls back to "Provider". This same name is stored with the lock
        // and passed on as the display name.
        var providerName = string.IsNullOrWhiteSpace(profile.DisplayName) ? "Provider" : profile.DisplayName.Trim();

        // Saved before navigation, so a later OnAppearing on this page restores this pair through
        // the lock branch.
        _flow.SaveSharedLanguageLock(_identity.SessionId, _identity.ParticipantId, providerLangCode, patientLangCode, providerName);
        await _log.LogInfoAsync(
            category: nameof(LanguageSelectionPage),
            message: "Language setup confirmed",
            details: $"SessionId={_identity.SessionId:D}; ProviderLang={providerLangCode}; PatientLang={patientLangCode}",
            identity: _identity);
        if (_avatar.IsAvailable)
        {
            // Warms the intro for the patient's language, and only when the avatar is available.
            _intros.Warm(_patientLang!);
        }
        // The with expression gives the new page a copy of the identity carrying the provider
        // name, leaving _identity unchanged. The remaining constructor parameters are resolved
        // from _services.
        var page = ActivatorUtilities.CreateInstance<SharedConversationPage>(_services, _identity with { DisplayName = providerName }, providerLangCode, patientLangCode);
        await Navigation.PushAsync(page);
    }

    private async void NavTab_Tapped(object? sender, TappedEventArgs e)
    {
        // The tapped control's parameter must be a string naming a BottomNavTab, matched
        // case-insensitively; anything else is ignored.
        if (e.Parameter is not string param || !Enum.TryParse<LannoVio.App.Controls.BottomNavTab>(param, true, out var tab))
            return;
        await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }

    private Task<LanguageOption?> PickLanguageAsync(string title, LanguageOption? current) =>
        LangPicker.PickAsync(title, currentLangCode: current?.LangCode);

    private void SetProviderLang(LanguageOption? option) => _providerLang = option;

    private void SetPatientLang(LanguageOption? option) => _patientLang = option;

    private void RefreshUi()
    {
        if (_providerLang is not null)
        {
            ProviderLangLabel.Text = _providerLang.Title;
            // Colors come from application resources by key, so each key used here must exist or
            // the lookup throws.
            ProviderLangLabel.TextColor = (Color)Application.Current!.Resources["Ink"];
            ProviderFlagImage.Source = LanguageFlagCatalog.GetFlagAsset(_providerLang.LangCode);
            ProviderPickerCard.Stroke = (Color)Application.Current!.Resources["Indigo"];
            ProviderPickerCard.StrokeThickness = 2;
            ProviderCheckCircle.IsVisible = true;
        }
        else
        {
            ProviderLangLabel.Text = "Select language…";
            ProviderLangLabel.TextColor = (Color)Application.Current!.Resources["SubText"];
            ProviderFlagImage.Source = null;
            ProviderPickerCard.Stroke = (Color)Application.Current!.Resources["Border"];
            ProviderPickerCard.StrokeThickness = 1.5;
            ProviderCheckCircle.IsVisible = false;
        }

        if (_patientLang is not null)
        {
            PatientLangLabel.Text = _patientLang.Title;
            PatientLangLabel.TextColor = (Color)Application.Current!.Resources["Ink"];
            PatientFlagImage.Source = LanguageFlagCatalog.GetFlagAsset(_patientLang.LangCode);
            PatientPickerCard.Stroke = (Color)Application.Current!.Resources["Green"];
            PatientPickerCard.StrokeThickness = 2;
            PatientCheckCircle.IsVisible = true;
        }
        else
        {
            PatientLangLabel.Text = "Select language…";
            PatientLangLabel.TextColor = (Color)Application.Current!.Resources["SubText"];
            PatientFlagImage.Source = null;
            PatientPickerCard.Stroke = (Color)Application.Current!.Resources["Border"];
            PatientPickerCard.StrokeThickness = 1.5;
            PatientCheckCircle.IsVisible = false;
        }

        var bothSelected = _providerLang is not null && _patientLang is not null;
        // Two selections count as the same language when their language codes match exactly, not
        // their titles.
        var sameLanguage = bothSelected && _providerLang!.LangCode == _patientLang!.LangCode;

        SameLanguageWarning.IsVisible = sameLanguage;
        // A matching pair shows the warning and hides the preview, so the preview only appears for
        // two different languages.
        PairPreview.IsVisible = bothSelected && !sameLanguage;

        if (bothSelected && !sameLanguage)
        {
            PairProviderLabel.Text = _providerLang!.Title;
            PairPatientLabel.Text = _patientLang!.Title;
            PairProviderFlagImage.Source = LanguageFlagCatalog.GetFlagAsset(_providerLang.LangCode);
            PairPatientFlagImage.Source = LanguageFlagCatalog.GetFlagAsset(_patientLang.LangCode);
        }

        // The button depends only on both being selected, so a same-language pair can still be
        // started.
        StartSessionButton.IsEnabled = bothSelected;
        StartSessionButton.Opacity = bothSelected ? 1 : 0.5;
    }
}
