/*
 * Shows the stored user profile and accessibility preferences in pickers and switches each time
 * the page appears, and writes them back only when the save button is clicked. Picker indexes map
 * to enum values in both directions, so the order of the item lists set in the constructor must
 * match the switch expressions in OnAppearing and SaveProfile_Clicked. Two flags guard picker
 * changes made by code: one stops the AI voice cost prompt while the code sets that picker, and
 * the other stops the language picker's item refresh from running again through its own change
 * handler.
 */
using LannoVio.App.Services;

namespace LannoVio.App;

public partial class SettingsPage : ContentPage
{
    private readonly UserProfileService _profileService;
    private readonly AccessibilityPreferencesService _accessibilityPreferences;
    /// <summary>
    /// Set while code assigns the voice picker index, so the change handler skips the cost
    /// confirmation.
    /// </summary>
    private bool _suppressTtsPrompt;
    /// <summary>
    /// Set during RefreshPreferredLanguagePickerItems, because replacing ItemsSource and restoring
    /// SelectedIndex raise SelectedIndexChanged again.
    /// </summary>
    private bool _refreshingLanguagePicker;

    public SettingsPage(UserProfileService profileService, AccessibilityPreferencesService accessibilityPreferences)
    {
        InitializeComponent();
        _profileService = profileService;
        _accessibilityPreferences = accessibilityPreferences;
        // Builds the first item list with index -1, matching a picker that has no selection yet.
        PreferredLanguagePicker.ItemsSource = LanguageCatalog.GetPickerItems(-1);
        PreferredLanguagePicker.SelectedIndexChanged += PreferredLanguagePicker_SelectedIndexChanged;
        // Index 0 maps to Native and index 1 to Ai when loading and saving, and only index 1
        // triggers the cost prompt.
        TextToSpeechPreferencePicker.ItemsSource = new List<string>
        {
            "Phone Voice",
            "AI Voice (incurs AI token cost)"
        };
        TextToSpeechPreferencePicker.SelectedIndexChanged += TextToSpeechPreferencePicker_SelectedIndexChanged;
        // The order Subtle, Strong, Off matches the PulseStyle switches, where any unmatched value
        // falls back to Subtle at index 0.
        PulseStylePicker.ItemsSource = new List<string>
        {
            "Subtle",
            "Strong",
            "Off"
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        var profile = _profileService.Load();
        DisplayNameEntry.Text = profile.DisplayName;
        PreferredLanguagePicker.SelectedIndex = LanguageCatalog.GetIndexByLangCode(profile.PreferredLanguageCode);
        // Refreshes explicitly because assigning an unchanged index raises no change event, so the
        // handler would not refresh the items.
        RefreshPreferredLanguagePickerItems();
        // Keeps a saved Ai preference from showing the cost dialog on every visit.
        _suppressTtsPrompt = true;
        TextToSpeechPreferencePicker.SelectedIndex = profile.TextToSpeechPreference == TextToSpeechPreference.Native ? 0 : 1;
        _suppressTtsPrompt = false;
        var accessibility = _accessibilityPreferences.Load();
        LargerControlsSwitch.IsToggled = accessibility.LargerControls;
        HapticTurnAlertsSwitch.IsToggled = accessibility.HapticTurnAlerts;
        ScreenReaderAnnouncementsSwitch.IsToggled = accessibility.ScreenReaderAnnouncements;
        HighContrastPanelsSwitch.IsToggled = accessibility.HighContrastPanels;
        FlipLandscapeSidesSwitch.IsToggled = accessibility.FlipLandscapeSides;
        FlipPortraitSidesSwitch.IsToggled = accessibility.FlipPortraitSides;
        PulseStylePicker.SelectedIndex = accessibility.PulseStyle switch
        {
            PulseStyle.Strong => 1,
            PulseStyle.Off => 2,
            _ => 0
        };
    }
    
    private async void SaveProfile_Clicked(object? sender, EventArgs e)
    {
        var typedName = DisplayNameEntry.Text?.Trim() ?? string.Empty;
        var profile = _profileService.Load();
        var selectedLanguageIndex = PreferredLanguagePicker.SelectedIndex;
        // A negative index means nothing is chosen, so the stored code is kept instead of indexing
        // Options with -1.
        var langCodeToSave = selectedLanguageIndex >= 0
            ? LanguageCatalog.Options[selectedLanguageIndex].LangCode
            : profile.PreferredLanguageCode;
        // Any index other than 1, including -1, saves Native.
        var ttsPreference = TextToSpeechPreferencePicker.SelectedIndex == 1
            ? TextToSpeechPreference.Ai
            : TextToSpeechPreference.Native;
        var pulseStyle = PulseStylePicker.SelectedIndex switch
        {
            1 => PulseStyle.Strong,
            2 => PulseStyle.Off,
            _ => PulseStyle.Subtle
        };
        // The profile and the accessibility preferences are saved by two separate calls, and the
        // alert appears only after both return.
        _profileService.Save(typedName, langCodeToSave, ttsPreference);
        _accessibilityPreferences.Save(
            new AccessibilityPreferences(
                LargerControlsSwitch.IsToggled,
                HapticTurnAlertsSwitch.IsToggled,
                ScreenReaderAnnouncementsSwitch.IsToggled,
                HighContrastPanelsSwitch.IsToggled,
                pulseStyle,
                FlipLandscapeSidesSwitch.IsToggled,
                FlipPortraitSidesSwitch.IsToggled));
        await DisplayAlert("Saved", "Profile updated.", "OK");
    }

    private async void Back_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private async void BottomNavBar_TabSelected(object? sender, Controls.BottomNavTab tab)
    {
        await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }

    private async void TextToSpeechPreferencePicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_suppressTtsPrompt)
        {
            return;
        }

        if (TextToSpeechPreferencePicker.SelectedIndex != 1)
        {
            return;
        }

        var confirmed = await DisplayAlert(
            "AI Voice Cost",
            "AI voice uses cloud AI tokens and may incur cost. Continue with AI voice?",
            "Use AI Voice",
            "Keep Phone Voice");

        // Accepting keeps index 1 selected, and nothing is stored until Save is clicked.
        if (confirmed)
        {
            return;
        }

        // Declining switches back to Phone Voice, and the flag keeps the change event raised here
        // from running the handler's checks.
        _suppressTtsPrompt = true;
        TextToSpeechPreferencePicker.SelectedIndex = 0;
        _suppressTtsPrompt = false;
    }

    private void PreferredLanguagePicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_refreshingLanguagePicker)
        {
            return;
        }

        RefreshPreferredLanguagePickerItems();
    }

    private void RefreshPreferredLanguagePickerItems()
    {
        // Captured before ItemsSource is replaced, since replacing the items can clear the
        // selection.
        var selectedIndex = PreferredLanguagePicker.SelectedIndex;
        _refreshingLanguagePicker = true;
        try
        {
            PreferredLanguagePicker.ItemsSource = LanguageCatalog.GetPickerItems(selectedIndex);
            // Restores the captured index, and any negative value becomes -1.
            PreferredLanguagePicker.SelectedIndex = selectedIndex < 0 ? -1 : selectedIndex;
        }
        finally
        {
            // Cleared in finally so that, even if rebuilding the items throws, later user
            // selections still refresh the list.
            _refreshingLanguagePicker = false;
        }
    }
}
