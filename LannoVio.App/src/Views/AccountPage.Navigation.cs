/*
 * Navigation and display helpers for the account screen, kept in a partial class that shares the
 * page's injected services. Opening the portal first obtains an access token, retrying sign-in
 * once if the account is signed in but holds no token. It then asks the portal API for a handoff
 * address and pushes it into an in-app browser. Tab taps and side-drawer commands go through the
 * shared navigation coordinator, and the drawer's portal entry uses the same handoff path. The
 * static helpers turn raw values into display text and use no page state.
 */
using Microsoft.Extensions.DependencyInjection;
using LannoVio.App.Services.Api;

namespace LannoVio.App.Views;

public partial class AccountPage : ContentPage
{
    private async Task OpenPortalPageAsync(string path)
    {
        var token = await _portalAuth.GetAccessTokenAsync();
        // A refresh is attempted only when the session reports being signed in; a guest with no
        // token goes straight to the alert below.
        if (string.IsNullOrEmpty(token) && _portalAuth.IsSignedIn)
        {
            try
            {
                var deviceId = _deviceReg.GetOrCreateDeviceId();
                // The refresh gets its own 15-second limit, and any failure is logged and
                // swallowed so the empty-token check below still runs.
                using var refreshCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await _sync.CheckAndSignInIfLinkedAsync(deviceId, refreshCts.Token);
                // The token is read again because the sign-in check may have stored a new one.
                token = await _portalAuth.GetAccessTokenAsync();
            }
            catch (Exception ex) { await _log.LogErrorAsync("AccountPage", "Silent token refresh failed", ex); }
        }

        if (string.IsNullOrEmpty(token))
        {
            await DisplayAlert("Not signed in", "Sign in to your account first, then try again.", "OK");
            return;
        }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The handoff address is fetched with the token under a 10-second limit; a timeout
            // surfaces as an exception and takes the catch path.
            var url = await _portalApi.GetAppHandoffUrlAsync(token, path, cts.Token);
            await Navigation.PushAsync(new InAppBrowserPage(url, "Portal"));
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("AccountPage", "Portal handoff failed", ex);
            // On any handoff failure the page still opens, building the portal address from the
            // same path with no token attached.
            await Navigation.PushAsync(new InAppBrowserPage($"https://portal.lannovio.ai{path}", "Portal"));
        }
    }

    private async void Help_Tapped(object sender, TappedEventArgs e)
        => await Launcher.OpenAsync("https://lannovio.ai/support");

    private async void Privacy_Tapped(object sender, TappedEventArgs e)
        => await Launcher.OpenAsync("https://lannovio.ai/privacy");

    private async void NavTab_Tapped(object? sender, TappedEventArgs e)
    {
        // The parameter must be a string naming a BottomNavTab member, matched case-insensitively;
        // anything else is ignored without feedback.
        if (e.Parameter is not string tabName) return;
        if (!Enum.TryParse<Controls.BottomNavTab>(tabName, ignoreCase: true, out var tab)) return;
        await Services.AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }

    private async void PageHelp_Tapped(object sender, TappedEventArgs e)
    {
        // The help text is a raw string literal, so the indentation up to the closing quotes is
        // stripped from every line.
        await HelpSheet.OpenAsync(
            "Your Account",
            """
            Manage your LannoVio account from this screen.

            Plan & Usage — See how many interpretation minutes your plan includes and how many you've used this month. The timer during sessions tracks your usage in real time.

            Guest Mode — If you haven't signed in, you have limited access. Create a free account to unlock full session history, cross-device sync, and subscription management.

            Billing — Update your payment method or switch plans. Tap Upgrade to add more minutes if you're running low.

            Sign Out — Ends your current portal session on this device.
            """);
    }

    private async void Back_Tapped(object sender, TappedEventArgs e)
        => await Navigation.PopAsync();

    private async void Menu_Clicked(object sender, TappedEventArgs e)
        => await SideDrawer.ToggleAsync();

    private void ConfigureSideDrawer()
    {
        SideDrawer.CurrentItem = "Account";
        SideDrawer.ShowProfileCard = true;
        SideDrawer.ShowPortalItem = true;
        SideDrawer.ShowFooterText = true;
        SideDrawer.ShowSecurityFooter = false;
        SideDrawer.ShowFooterBrand = false;
        // Each drawer command mirrors a bottom-tab tap by calling the same coordinator with this
        // page as the source.
        SideDrawer.HomeCommand = new Command(async () => await Services.AppNavigationCoordinator.HandleTabSelectionAsync(this, Controls.BottomNavTab.Home));
        SideDrawer.StartCommand = new Command(async () => await Services.AppNavigationCoordinator.HandleTabSelectionAsync(this, Controls.BottomNavTab.Start));
        SideDrawer.JoinCommand = new Command(async () => await Services.AppNavigationCoordinator.HandleTabSelectionAsync(this, Controls.BottomNavTab.Join));
        SideDrawer.SettingsCommand = new Command(async () => await Services.AppNavigationCoordinator.HandleTabSelectionAsync(this, Controls.BottomNavTab.Settings));
        SideDrawer.PortalCommand = new Command(async () => await OpenPortalPageAsync("/app/dashboard"));
        // The profile entry gets a no-op command, so tapping it does nothing here.
        SideDrawer.ProfileCommand = new Command(() => { });
    }

    /// <summary>
    /// Set a usage meter to a 0–1 threshold by resizing its two track columns.
    /// <paramref name="isCapped"/> forces the fill to 100% and recolours it red
    /// so a fully-consumed plan reads unmistakably as "finished".
    /// </summary>
    private static void SetMeter(Grid track, double pct, bool isCapped)
    {
        // A capped plan is at 100%; anything else stays 0–1 (and is clamped).
        pct = isCapped ? 1d : Math.Clamp(pct, 0.001, 0.999);

        // Column 0 = filled portion, column 1 = the remainder.
        track.ColumnDefinitions[0].Width = new GridLength(pct, GridUnitType.Star);
        // Star widths split the track in proportion. For example, pct 0.3 yields 0.3* and 0.7*, a
        // 30% fill, while capped yields 1* against 0.001*, about 99.9%.
        track.ColumnDefinitions[1].Width = new GridLength(isCapped ? 0.001 : 1 - pct, GridUnitType.Star);

        // Recolour the fill: red when capped, indigo otherwise.
        if (track.Children.Count > 0 && track.Children[0] is BoxView fill)
            fill.BackgroundColor = isCapped
                ? Color.FromArgb("#DC2626")
                : (Color)Application.Current!.Resources["Indigo"];
    }

    private static string BuildInitials(string displayName)
    {
        // Splits on spaces only: "mary ann smith" gives "MS", the single word "ada" gives "AD",
        // "x" gives "X", and an empty or blank name gives "MM".
        var parts = displayName.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "MM",
            1 => parts[0].Substring(0, Math.Min(2, parts[0].Length)).ToUpperInvariant(),
            _ => $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant()
        };
    }

    private static string FormatDeviceId(string rawId)
    {
        if (string.IsNullOrWhiteSpace(rawId))
            return "DEV-XXXX-XXXX";

        // Hyphens are removed before slicing. For example, "ab12-cd34-ef" becomes "AB12CD34EF" and
        // formats as "DEV-AB12-CD34", while a short "a1b" pads to "A1B00000" and gives
        // "DEV-A1B0-0000".
        var normalized = rawId.Replace("-", "").ToUpperInvariant();
        if (normalized.Length >= 8)
            return $"DEV-{normalized.Substring(0, 4)}-{normalized.Substring(4, 4)}";

        var padded = normalized.PadRight(8, '0');
        return $"DEV-{padded.Substring(0, 4)}-{padded.Substring(4, 4)}";
    }

    private static string FormatRelativeTime(DateTimeOffset utc)
    {
        // Thresholds are checked in order and truncate, so 90 minutes gives "1h ago" and 47 hours
        // gives "1d ago". A future timestamp makes the difference negative and also reads "Active
        // now". From 30 days on, the date is shown using the current culture.
        var diff = DateTimeOffset.UtcNow - utc;
        if (diff.TotalMinutes < 2) return "Active now";
        if (diff.TotalHours < 1) return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalDays < 1) return $"{(int)diff.TotalHours}h ago";
        if (diff.TotalDays < 30) return $"{(int)diff.TotalDays}d ago";
        return utc.ToString("MMM d, yyyy");
    }

    private static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        var atIndex = email.IndexOf('@');
        if (atIndex <= 0 || atIndex == email.Length - 1) return false;
        var dotIndex = email.LastIndexOf('.');
        return dotIndex > atIndex + 1 && dotIndex < email.Length - 1;
    }
}
