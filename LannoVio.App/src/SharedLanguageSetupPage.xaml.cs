/*
 * Lets one device choose a provider language and a patient language before a shared-device
 * conversation. On appearing it restores a locked pair from the session flow store, or else
 * preselects the profile's preferred language for the provider and leaves the patient unset. Every
 * selection change rebuilds both pickers' item lists. Starting checks both picks, keeps the two
 * languages different, saves the lock, logs it and pushes a conversation page built through the
 * service provider.
 */
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Extensions.DependencyInjection;

namespace LannoVio.App;

public partial class SharedLanguageSetupPage : ContentPage
{
    private readonly SessionIdentity _identity;
    private readonly IServiceProvider _services;
    private readonly UserProfileService _profileService;
    private readonly SessionFlowStore _flow;
    private readonly IAppLogService _log;
    /// <summary>
    /// Set while RefreshLanguagePickerItems swaps item sources, so the SelectedIndexChanged events
    /// raised by those swaps return early instead of starting another refresh.
    /// </summary>
    private bool _refreshingPickers;

    public SharedLanguageSetupPage(SessionIdentity identity, IServiceProvider services, UserProfileService profileService, SessionFlowStore flow, IAppLogService log)
    {
        InitializeComponent();

        _identity = identity;
        _services = services;
        _profileService = profileService;
        _flow = flow;
        _log = log;

        // Minus one means no selection; the lists are rebuilt from the real selections once
        // OnAppearing runs the refresh.
        DoctorLanguagePicker.ItemsSource = LanguageCatalog.GetPickerItems(-1);
        PatientLanguagePicker.ItemsSource = LanguageCatalog.GetPickerItems(-1);

        DoctorLanguagePicker.SelectedIndexChanged += LanguagePicker_SelectedIndexChanged;
        PatientLanguagePicker.SelectedIndexChanged += LanguagePicker_SelectedIndexChanged;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        var state = _flow.Load(_identity.SessionId, _identity.ParticipantId, SessionMode.SharedDevice);
        if (state.LanguageLocked)
        {
            DoctorLanguagePicker.SelectedIndex = LanguageCatalog.GetIndexByLangCode(state.ProviderLanguage);
            PatientLanguagePicker.SelectedIndex = LanguageCatalog.GetIndexByLangCode(state.PatientLanguage);
        }
        else
        {
            var providerDefault = LanguageCatalog.GetIndexByLangCode(_profileService.Load().PreferredLanguageCode);
            DoctorLanguagePicker.SelectedIndex = providerDefault;
            // When nothing is locked, the patient language always starts unselected and must be
            // picked by hand.
            PatientLanguagePicker.SelectedIndex = -1;
        }

        RefreshLanguagePickerItems();
    }

    private void LanguagePicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_refreshingPickers)
        {
            return;
        }

        RefreshLanguagePickerItems();
    }

    private void RefreshLanguagePickerItems()
    {
        // Both indexes are read before the item sources are replaced, because replacing
        // ItemsSource can change SelectedIndex.
        var selectedProvider = DoctorLanguagePicker.SelectedIndex;
        var selectedPatient = PatientLanguagePicker.SelectedIndex;

        _refreshingPickers = true;
        try
        {
            DoctorLanguagePicker.ItemsSource = LanguageCatalog.GetPickerItems(selectedProvider);
            PatientLanguagePicker.ItemsSource = LanguageCatalog.GetPickerItems(selectedPatient);

            // Any negative index is normalized to minus one, meaning no selection.
            DoctorLanguagePicker.SelectedIndex = selectedProvider < 0 ? -1 : selectedProvider;
            PatientLanguagePicker.SelectedIndex = selectedPatient < 0 ? -1 : selectedPatient;
        }
        finally
        {
            _refreshingPickers = false;
        }
    }

    private async void Back_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private async void StartConversation_Clicked(object? sender, EventArgs e)
    {
        if (DoctorLanguagePicker.SelectedIndex < 0 || PatientLanguagePicker.SelectedIndex < 0)
        {
            await DisplayAlert("Language Required", "Please select both provider and patient languages.", "OK");
            return;
        }

        var doctorIndex = Math.Max(0, DoctorLanguagePicker.SelectedIndex);
        var patientIndex = Math.Max(0, PatientLanguagePicker.SelectedIndex);
        // A matching pair moves the patient to index 0, or to 1 when the provider is at 0; for
        // example, both at 3 gives patient 0, and both at 0 gives patient 1. The catalog needs at
        // least two options.
        if (doctorIndex == patientIndex)
        {
            patientIndex = doctorIndex == 0 ? 1 : 0;
        }

        var doctorLang = LanguageCatalog.Options[doctorIndex].LangCode;
        var patientLang = LanguageCatalog.Options[patientIndex].LangCode;
        var profile = _profileService.Load();
        var providerNameRaw = profile.DisplayName.Trim();
        // A blank or whitespace display name falls back to "Provider", which is then used in the
        // lock, the log entry and the conversation identity.
        var providerName = string.IsNullOrWhiteSpace(providerNameRaw) ? "Provider" : providerNameRaw;

        _flow.SaveSharedLanguageLock(_identity.SessionId, _identity.ParticipantId, doctorLang, patientLang, providerName);
        await _log.LogInfoAsync("SharedLanguageSetupPage", "Shared language setup confirmed", $"SessionId={_identity.SessionId:D}; ProviderLang={doctorLang}; PatientLang={patientLang}; ProviderName={providerName}", _identity);

        // The identity is copied with the provider name by a with-expression, and
        // ActivatorUtilities fills the remaining ConversationPage constructor parameters from the
        // service provider.
        var page = ActivatorUtilities.CreateInstance<ConversationPage>(_services, _identity with { DisplayName = providerName }, true, doctorLang, patientLang);
        await Navigation.PushAsync(page);
    }
}
