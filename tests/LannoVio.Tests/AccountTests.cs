using System.Text.RegularExpressions;
using LannoVio.App.Controls;
using LannoVio.App.Services.Api;
using Xunit;

namespace LannoVio.Tests;

[Collection("Phone")]
public class AccountTests(PhoneFixture phone)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    private T Get<T>() where T : notnull => phone.Services.GetRequiredService<T>();

    private string WebUrl() => Regex.Match(phone.Screen(), @"web\[InnerWebView\]: (\S+)").Groups[1].Value;

    private async Task OpenAsGuestAsync()
    {
        await phone.SignOutAndUnlinkAsync();
        phone.Open(BottomNavTab.Login, "Guest mode — sign in to unlock more");
        phone.Do("tap Sign In");
        phone.WaitFor("Send sign-in link");
    }

    [Fact]
    public async Task AnInvalidAddressIsRefusedAndTheEmailedLinkSignsInShowingPlanUsageAndDevices()
    {
        await OpenAsGuestAsync();
        phone.Do("type EmailEntry not-an-address");
        phone.Do("tap Send sign-in link");
        phone.WaitFor("Please enter a valid email address");

        // A send the portal never answers is not taken for a sent link.
        var settings = Get<ApiSettings>();
        string portal = settings.PortalBaseUrl;
        settings.PortalBaseUrl = "http://127.0.0.2:9";
        try
        {
            phone.Do($"type EmailEntry {PhoneSteps.Email}");
            phone.Do("tap Send sign-in link");
            phone.WaitFor("We couldn't send the link. Please try again.");
        }
        finally
        {
            settings.PortalBaseUrl = portal;
        }

        string link = PhoneSteps.Link(PhoneSteps.Printed(() => phone.Do("tap Send sign-in link"), "auth/verify"));
        phone.WaitFor("Check your inbox");
        phone.Do($"open {link}");

        string screen = phone.WaitFor("Signed in · Free Plan");
        Assert.Contains($"[EmailLabel]: {PhoneSteps.Email}", screen);
        Assert.Contains("[PlanNameLabel]: Free", screen);
        Assert.Contains("[MinutesUsageLabel]: 0 of 30 minutes", screen);
        Assert.Contains("· This device", screen);
    }

    [Fact]
    public async Task TheDeviceStatusPollCompletesASignInWhoseLinkWasOpenedElsewhere()
    {
        await OpenAsGuestAsync();
        phone.Do($"type EmailEntry {PhoneSteps.Email}");
        string link = PhoneSteps.Link(PhoneSteps.Printed(() => phone.Do("tap Send sign-in link"), "auth/verify"));
        phone.WaitFor("Check your inbox");

        // The link opened in a browser on another device links this one too.
        await Get<PortalApiClient>().VerifyTokenAsync(link[(link.IndexOf('=') + 1)..], "a-laptop", Ct);
        phone.WaitFor("Signed in · Free Plan", 30);
    }

    [Fact]
    public async Task PortalPagesOpenSignedInThroughTheAppHandoffAndSignOutLeavesGuestMode()
    {
        await phone.SignInAsync();
        phone.Open(BottomNavTab.Login, "Signed in · Free Plan");

        phone.Do("tap Manage subscription");
        phone.WaitFor("== InAppBrowserPage");
        string url = WebUrl();
        Assert.StartsWith($"{phone.BackendUrl}/app/welcome?code=", url);
        using var http = new HttpClient();
        Assert.Contains("Next: /app/billing", await http.GetStringAsync(url));

        // The drawer's Portal item hands off to the dashboard the same way.
        phone.Do("tap MenuButton");
        phone.Do("tap DrawerPortal");
        for (var until = DateTime.UtcNow.AddSeconds(20); WebUrl() == url && DateTime.UtcNow < until;) Thread.Sleep(100);
        Assert.Contains("Next: /app/dashboard", await http.GetStringAsync(WebUrl()));

        phone.OnUi(() => Application.Current!.Windows[0].Page!.Navigation.PopAsync().ContinueWith(_ => 0));
        phone.Do("tap Sign Out");
        phone.WaitFor("Confirm Sign Out");
        phone.Do("tap Confirm Sign Out");
        phone.WaitFor("Guest mode — sign in to unlock more");
        Assert.False(Get<PortalAuthStore>().IsSignedIn);
    }

    [Fact]
    public async Task SigningInByTheEmailedLinkSavesTheSecondsAlreadyUsed()
    {
        // The account has spoken 95 seconds in a session of its own.
        await phone.SignInAsync();
        var api = Get<SessionApiClient>();
        var session = await api.CreateSessionAsync("Dr. Test", portalUserId: Get<PortalAuthStore>().Current!.UserId, ct: Ct);
        await api.AddEventAsync(session.SessionId, session.AccessToken, new SessionEventRequest("c", "n", "a", "k", "AES-256-GCM", "message", SessionRole.Host, 95), Ct);

        await phone.SignOutAndUnlinkAsync();
        string link = PhoneSteps.Link(PhoneSteps.Printed(
            () => Get<PortalApiClient>().SendMagicLinkAsync(PhoneSteps.Email, phone.DeviceIdAsync().Result, Ct).Wait(), "auth/verify"));
        phone.Do($"open {link}");
        for (var until = DateTime.UtcNow.AddSeconds(20); !Get<PortalAuthStore>().IsSignedIn && DateTime.UtcNow < until;) await Task.Delay(100);

        Assert.Equal(95, Get<PortalAuthStore>().Current!.SecondsUsed);
    }
}
