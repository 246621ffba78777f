/*
 * Runs app startup behind an animated splash screen. Once the page has a real size, it starts
 * guest registration without awaiting it, plays the intro, initializes the app and checks for a
 * required update within six seconds. A required update traps the user in a download prompt.
 * Otherwise the mic pulses and the brand lockup slides to the header spot, then MainPage replaces
 * the splash on the stack. Any failure is logged and shown as an alert.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LannoVio.App.Services.Api;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;

namespace LannoVio.App;

public partial class SplashPage : ContentPage
{
    /// <summary>
    /// Used both as the pause before the morph and as the final mic fade duration.
    /// </summary>
    private const uint HoldBeforeMorphMs = 350;
    /// <summary>
    /// Target header position in page units; the morph converts it into a translation relative to
    /// the lockup's laid-out spot.
    /// </summary>
    private const double HeaderLogoLeft = 22;
    private const double HeaderLogoTop = 14;
    private const double HeaderLogoScale = 1;
    private readonly IServiceProvider _services;
    private readonly IAppLogService _log;
    private readonly AppUpdateService _updateService;
    /// <summary>
    /// Set before the first await so a second OnAppearing, such as when the page reappears, returns
    /// at once instead of rerunning startup.
    /// </summary>
    private bool _navigated;

    public SplashPage(
        IServiceProvider services,
        IAppLogService log,
        AppUpdateService updateService)
    {
        InitializeComponent();
        _services = services;
        _log = log;
        _updateService = updateService;
        // Starting pose that PlayIntroAsync animates back: offsets to 0 and scale from 1.9 down to
        // 1.58.
        BrandLockup.Scale = 1.9;
        SplashMicIcon.TranslationY = 10;
        TaglineLabel.TranslationY = 8;
        LoadingPill.TranslationY = 8;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_navigated)
            return;

        _navigated = true;
        await WaitForLayoutAsync();

        // If another page was pushed on top during the layout wait, the splash removes itself
        // instead of running startup.
        if (Navigation.NavigationStack.LastOrDefault() != this)
        {
            if (Navigation.NavigationStack.Contains(this))
                Navigation.RemovePage(this);
            return;
        }

        try
        {
            // Not awaited, so registration overlaps the intro, and failures after its first await
            // never reach the catch below.
            _services.GetRequiredService<GuestEntitlementService>()
                .EnsureRegisteredAsync(System.Threading.CancellationToken.None);

            await PlayIntroAsync();
            await _services.GetRequiredService<LannoVio.App.Services.AppInitializer>()
                .EnsureInitializedAsync(System.Threading.CancellationToken.None);

            using var versionCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
            var versionResult = await _updateService.CheckAsync(versionCts.Token);
            if (versionResult.UpdateRequired)
            {
                // EnforceUpgradeAsync loops forever, so this return is reached only if it throws.
                await EnforceUpgradeAsync(versionResult.DownloadUrl);
                return;
            }

            // Resolved before the animations, so a failure to build MainPage shows the error alert
            // before any morph.
            var next = _services.GetRequiredService<MainPage>();
            await Task.Delay(TimeSpan.FromMilliseconds(HoldBeforeMorphMs));
            await PlayHeartbeatAsync();
            await PlayMorphToHeaderAsync();
            await PlayHeartbeatAsync();
            await SplashMicIcon.FadeTo(0, HoldBeforeMorphMs, Easing.CubicIn);
            // Pushed without animation, then the splash is removed so back navigation cannot
            // return to it.
            await Navigation.PushAsync(next, false);
            Navigation.RemovePage(this);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("Startup", "Failed to create MainPage from SplashPage", ex);
            await DisplayAlert("Startup Error", "The app could not load the home screen.", "OK");
        }
    }

    private async Task WaitForLayoutAsync()
    {
        // Polls up to 40 times at 16 ms, about 640 ms, until page and lockup have a size; after
        // that it proceeds regardless.
        for (var i = 0; i < 40 && (Width <= 1 || Height <= 1 || BrandLockup.Width <= 1 || BrandLockup.Height <= 1); i++)
            await Task.Delay(16);
    }

    private async Task PlayIntroAsync()
    {
        await Task.WhenAll(
            SplashMicIcon.FadeTo(1, 320, Easing.CubicOut),
            SplashMicIcon.TranslateTo(0, 0, 320, Easing.CubicOut),
            BrandLockup.FadeTo(1, 260, Easing.CubicOut),
            BrandLockup.ScaleTo(1.58, 420, Easing.CubicOut),
            TaglineLabel.FadeTo(1, 260, Easing.CubicOut),
            TaglineLabel.TranslateTo(0, 0, 260, Easing.CubicOut),
            LoadingPill.FadeTo(1, 280, Easing.CubicOut),
            LoadingPill.TranslateTo(0, 0, 280, Easing.CubicOut));

        // Small overshoot pulse, 1.58 to 1.64 and back.
        await BrandLockup.ScaleTo(1.64, 180, Easing.CubicInOut);
        await BrandLockup.ScaleTo(1.58, 170, Easing.CubicInOut);
        await Task.Delay(120);
    }

    private async Task PlayMorphToHeaderAsync()
    {
        // Position is the parent's offset plus the lockup's, e.g. parent X 40 and lockup X 10 give
        // 50, so deltaX = 22 - 50 = -28; without a parent the lockup is assumed centered.
        var parentView = BrandLockup.Parent as VisualElement;
        var lockupCurrentX = parentView is not null
            ? parentView.X + BrandLockup.X
            : (Width - BrandLockup.Width) / 2;
        var lockupCurrentY = parentView is not null
            ? parentView.Y + BrandLockup.Y
            : (Height - BrandLockup.Height) / 2;

        var deltaX = HeaderLogoLeft - lockupCurrentX;
        var deltaY = HeaderLogoTop - lockupCurrentY;

        await Task.WhenAll(
            TaglineLabel.FadeTo(0, 120, Easing.CubicIn),
            LoadingPill.FadeTo(0, 120, Easing.CubicIn));

        await Task.WhenAll(
            BrandLockup.TranslateTo(deltaX, deltaY, 500, Easing.CubicOut),
            BrandLockup.ScaleTo(HeaderLogoScale, 500, Easing.CubicOut));

        await Task.Delay(60);
    }

    private async Task EnforceUpgradeAsync(string? downloadUrl)
    {
        // Each dismissal reopens the download link when one exists and shows the alert again, so
        // startup never continues.
        while (true)
        {
            await DisplayAlert(
                "Update Required",
                $"This version of LannoVio is no longer supported. Please download the " +
                $"latest version to continue.\n\nCurrent: {AppInfo.VersionString}",
                "Download Update");

            if (!string.IsNullOrWhiteSpace(downloadUrl))
                await Launcher.Default.OpenAsync(downloadUrl);
        }
    }

    /// <summary>
    /// Two beats, a stronger one then a weaker one, each ending at scale 1 and full opacity.
    /// </summary>
    private async Task PlayHeartbeatAsync()
    {
        await Task.WhenAll(
            SplashMicIcon.ScaleTo(1.22, 150, Easing.CubicOut),
            SplashMicIcon.FadeTo(0.55, 150, Easing.CubicOut));
        await Task.WhenAll(
            SplashMicIcon.ScaleTo(1, 150, Easing.CubicIn),
            SplashMicIcon.FadeTo(1, 150, Easing.CubicIn));

        await Task.Delay(120);

        await Task.WhenAll(
            SplashMicIcon.ScaleTo(1.12, 120, Easing.CubicOut),
            SplashMicIcon.FadeTo(0.72, 120, Easing.CubicOut));
        await Task.WhenAll(
            SplashMicIcon.ScaleTo(1, 120, Easing.CubicIn),
            SplashMicIcon.FadeTo(1, 120, Easing.CubicIn));
    }
}
