/*
 * Handles the settings page's taps: opening two external pages in the browser, showing a help
 * sheet, going back or switching bottom tabs, and signing out through a slide-up confirmation
 * sheet. The open and close methods animate the same panel and overlay, and confirming closes the
 * sheet, clears the stored account, records the sign-out, logs it and moves to the Login tab.
 */
using LannoVio.App.Controls;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Microsoft.Maui.Graphics;

namespace LannoVio.App.Views;

public partial class SettingsPage : ContentPage
{
    private async void PrivacyPolicy_Tapped(object sender, TappedEventArgs e) =>
        await Launcher.Default.OpenAsync("https://vendor.example/privacy");

    private async void Baa_Tapped(object sender, TappedEventArgs e) =>
        await Launcher.Default.OpenAsync("https://vendor.example/baa");

    private async void SignOut_Tapped(object sender, TappedEventArgs e) =>
        await OpenSignOutSheetAsync();

    private async Task OpenSignOutSheetAsync()
    {
        // The panel is reset 400 units below its resting place and the overlay to full
        // transparency before it is shown, so each opening starts from the hidden state even after
        // an earlier close.
        SignOutSheetPanel.TranslationY = 400;
        SignOutSheetOverlay.Opacity = 0;
        SignOutSheetOverlay.IsVisible = true;
        // The slide (340 ms) and the fade (280 ms) run together, and the await ends when the
        // longer one finishes.
        await Task.WhenAll(
            SignOutSheetPanel.TranslateTo(0, 0, 340, Easing.CubicOut),
            SignOutSheetOverlay.FadeTo(1, 280, Easing.CubicOut)
        );
    }

    private async Task CloseSignOutSheetAsync()
    {
        await Task.WhenAll(
            SignOutSheetPanel.TranslateTo(0, 400, 220, Easing.CubicIn),
            SignOutSheetOverlay.FadeTo(0, 200, Easing.CubicIn)
        );
        // The overlay is hidden only after both animations end, so the closing motion stays
        // visible; hiding it first would cut the animation off.
        SignOutSheetOverlay.IsVisible = false;
    }

    private async void SignOutSheetBackdrop_Tapped(object sender, TappedEventArgs e)
    {
        await CloseSignOutSheetAsync();
    }

    private void SignOutSheetPanel_Tapped(object sender, TappedEventArgs e) { }

    private async void SignOutConfirm_Tapped(object sender, TappedEventArgs e)
    {
        // The sheet closes before the stored account is cleared, the sign-out logged and the Login tab opened.
        await CloseSignOutSheetAsync();
        await _portalAuth.ClearAsync();
        // This is stored as a persistent preference, so the explicit sign-out is kept beyond this
        // page.
        Preferences.Set("user_explicitly_signed_out", true);
        await _log.LogInfoAsync("SettingsPage", "User signed out");
        await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Login);
    }

    private async void Help_Tapped(object sender, TappedEventArgs e) =>
        await HelpSheet.OpenAsync(
            "Settings",
            "Customize how LannoVio works for your clinical workflow. All changes save automatically.\n\n" +
            "Language — Set your default language so you don't have to pick it every session.\n\n" +
            "Voice & Audio — Enable or disable automatic playback of translations through the speaker, and adjust volume behavior.\n\n" +
            "Accessibility — Turn on larger text, haptic turn alerts, or high-contrast mode if needed.\n\n" +
            "Session Defaults — Configure preferences like auto-start recording or session naming.\n\n" +
            "Privacy — Review what data LannoVio stores and how to export or delete it.");

    private async void Back_Tapped(object sender, TappedEventArgs e)
        => await Navigation.PopAsync();

    private async void NavTab_Tapped(object sender, TappedEventArgs e)
    {
        // Parameters that are not strings, or that name no tab, end the handler without
        // navigating; matching ignores case, so "login" selects Login.
        if (e.Parameter is not string tabStr
            || !Enum.TryParse<BottomNavTab>(tabStr, ignoreCase: true, out var tab))
            return;

        await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }

    /// <summary>
    /// An active segment gets a white background, the bold font and the first text colour; an
    /// inactive one gets a transparent background, the regular font and the second colour.
    /// </summary>
    private static void SetSegment(Border seg, Label label, bool active)
    {
        seg.BackgroundColor = active ? Colors.White : Colors.Transparent;
        label.FontFamily = active ? "DMSansBold" : "DMSansRegular";
        label.TextColor = active
            ? Color.FromArgb("#1A1D2E")
            : Color.FromArgb("#8B8FA8");
    }
}
