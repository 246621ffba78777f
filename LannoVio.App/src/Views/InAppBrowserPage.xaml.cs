/*
 * Hosts a web portal inside the app: the constructor shows the given URL in a WebView, adds an
 * embed=1 query flag to portal-host addresses, and sets up the side drawer. Navigation events show
 * and hide a loading overlay. The back button, menu, bottom tabs and drawer commands route through
 * AppNavigationCoordinator. The drawer's Portal item reloads the dashboard through a handoff URL
 * when the stored session is unexpired, and through the plain dashboard address otherwise.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using LannoVio.App.Controls;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;

namespace LannoVio.App.Views;

public partial class InAppBrowserPage : ContentPage
{
    public InAppBrowserPage(string url, string title = "Portal")
    {
        InitializeComponent();

        TitleLabel.Text = title;
        InnerWebView.Source = AppendEmbedFlag(url);
        ConfigureSideDrawer();
        SideDrawer.Reset();
    }

    /// <summary>
    /// Returns the URL unchanged when it is blank, is off the portal host, or already contains
    /// embed=1. For example, ".../x?a=1#top" becomes ".../x?a=1&amp;embed=1#top", and ".../x"
    /// becomes ".../x?embed=1".
    /// </summary>
    private static string AppendEmbedFlag(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return url;
        if (!url.Contains("lannovio.example", StringComparison.OrdinalIgnoreCase)) return url;
        if (url.Contains("embed=1", StringComparison.OrdinalIgnoreCase)) return url;

        // Splitting at the first '#' keeps the flag in the query rather than inside the fragment.
        var hash = url.IndexOf('#');
        var baseUrl = hash >= 0 ? url[..hash] : url;
        var suffix = hash >= 0 ? url[hash..] : string.Empty;
        var separator = baseUrl.Contains('?') ? '&' : '?';
        return $"{baseUrl}{separator}embed=1{suffix}";
    }

    private void WebView_Navigating(object? sender, WebNavigatingEventArgs e)
    {
        LoadingOverlay.IsVisible = true;
    }

    private void WebView_Navigated(object? sender, WebNavigatedEventArgs e)
    {
        LoadingOverlay.IsVisible = false;
    }

    private async void Back_Tapped(object? sender, TappedEventArgs e)
    {
        await Navigation.PopAsync();
    }

    private async void Menu_Tapped(object? sender, TappedEventArgs e)
    {
        await SideDrawer.ToggleAsync();
    }

    private async void NavTab_Tapped(object? sender, TappedEventArgs e)
    {
        // Only a string parameter naming a BottomNavTab, matched case-insensitively, triggers
        // navigation; any other tap is ignored.
        if (e.Parameter is not string name || !Enum.TryParse<BottomNavTab>(name, true, out var tab))
        {
            return;
        }

        await AppNavigationCoordinator.HandleTabSelectionAsync(this, tab);
    }

    private async Task LoadPortalDashboardAsync()
    {
        try
        {
            var services = Microsoft.Maui.IPlatformApplication.Current!.Services;
            var portalAuthStore = services.GetRequiredService<PortalAuthStore>();
            var portalApiClient = services.GetRequiredService<PortalApiClient>();
            var session = portalAuthStore.Current;

            string url;
            // A session counts only while its expiry lies after the current UTC time.
            if (session is not null && session.ExpiresAt > DateTimeOffset.UtcNow)
            {
                // The handoff request is cancelled after 10 seconds, and the resulting exception
                // lands in the catch below.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                url = await portalApiClient.GetAppHandoffUrlAsync(await portalAuthStore.GetAccessTokenAsync() ?? "", "/app/dashboard", cts.Token);
            }
            else
            {
                url = "https://portal.lannovio.example/app/dashboard";
            }

            InnerWebView.Source = AppendEmbedFlag(url);
        }
        catch
        {
            // Any failure, whether in service lookup, token fetch, the handoff call or a timeout,
            // falls back to the plain dashboard address.
            InnerWebView.Source = AppendEmbedFlag("https://portal.lannovio.example/app/dashboard");
        }
    }

    /// <summary>
    /// Marks Portal as the current drawer item. The Account command maps to the Login tab, and
    /// Portal reloads this page's WebView instead of navigating away.
    /// </summary>
    private void ConfigureSideDrawer()
    {
        SideDrawer.CurrentItem = "Portal";
        SideDrawer.ShowProfileCard = false;
        SideDrawer.ShowPortalItem = true;
        SideDrawer.ShowFooterText = false;
        SideDrawer.ShowFooterBrand = true;
        SideDrawer.ShowSecurityFooter = false;
        SideDrawer.HomeCommand = new Command(async () =>
        {
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Home);
        });
        SideDrawer.StartCommand = new Command(async () =>
        {
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Start);
        });
        SideDrawer.JoinCommand = new Command(async () =>
        {
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Join);
        });
        SideDrawer.SettingsCommand = new Command(async () =>
        {
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Settings);
        });
        SideDrawer.AccountCommand = new Command(async () =>
        {
            await AppNavigationCoordinator.HandleTabSelectionAsync(this, BottomNavTab.Login);
        });
        SideDrawer.PortalCommand = new Command(async () =>
        {
            await LoadPortalDashboardAsync();
        });
    }
}
