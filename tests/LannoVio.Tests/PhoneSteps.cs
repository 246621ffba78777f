using System.Text.RegularExpressions;
using LannoVio.App;
using LannoVio.App.Controls;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using Xunit;

namespace LannoVio.Tests;

/// <summary>Steps the settings, account and session details tests share.</summary>
internal static class PhoneSteps
{
    public const string Email = "clinician@clinic.test";
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>Home, then the tab's page as the app opens it.</summary>
    public static void Open(this PhoneFixture phone, BottomNavTab tab, string shows)
    {
        phone.OnUi(() => Application.Current!.Windows[0].Page!.Navigation.PopToRootAsync().ContinueWith(_ => 0));
        phone.WaitFor("== MainPage ==", 30);
        phone.OnUi(async () =>
        {
            var home = Application.Current!.Windows[0].Page!.Navigation.NavigationStack[0];
            await AppNavigationCoordinator.HandleTabSelectionAsync(home, tab);
            return 0;
        });
        phone.WaitFor(shows);
    }

    /// <summary>What the process printed while the action ran, until it printed <paramref name="expect"/> (the stand-ins print links, launches and speech).</summary>
    public static string Printed(Action action, string expect)
    {
        var original = Console.Out;
        var copy = new StringWriter();
        var writer = TextWriter.Synchronized(copy);
        Console.SetOut(writer);
        try
        {
            action();
            for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; Thread.Sleep(100))
                lock (writer)
                    if (copy.ToString().Contains(expect)) break;
            lock (writer) return copy.ToString();
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    /// <summary>The sign-in link the backend stand-in printed.</summary>
    public static string Link(string printed) => Regex.Match(printed, @"LannoVio://auth/verify\?token=\w+").Value;

    public static async Task<string> DeviceIdAsync(this PhoneFixture phone)
        => await phone.Services.GetRequiredService<DeviceRegistrationService>().GetOrCreateDeviceIdAsync(Ct);

    /// <summary>A guest device: the account forgotten here and the device unlinked on the portal.</summary>
    public static async Task SignOutAndUnlinkAsync(this PhoneFixture phone)
    {
        await phone.Services.GetRequiredService<PortalApiClient>().UnlinkDeviceAsync(await phone.DeviceIdAsync(), "test", Ct);
        await phone.Services.GetRequiredService<PortalAuthStore>().ClearAsync();
    }

    /// <summary>The device linked to the account by its e-mailed link, and the app signed in as it signs a linked device in.</summary>
    public static async Task SignInAsync(this PhoneFixture phone)
    {
        await phone.SignOutAndUnlinkAsync();
        var portal = phone.Services.GetRequiredService<PortalApiClient>();
        var deviceId = await phone.DeviceIdAsync();
        var link = Link(Printed(() => portal.SendMagicLinkAsync(Email, deviceId, Ct).GetAwaiter().GetResult(), "auth/verify"));
        await portal.VerifyTokenAsync(link[(link.IndexOf('=') + 1)..], deviceId, Ct);
        Assert.True(await phone.Services.GetRequiredService<PortalSyncService>().CheckAndSignInIfLinkedAsync(deviceId, Ct));
    }
}
