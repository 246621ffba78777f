using LannoVio.App;
using LannoVio.App.Services.Api;
using Xunit;

namespace LannoVio.Tests;

[Collection("Phone")]
public class StartTests(PhoneFixture phone)
{
    [Fact]
    public void TheAppStartsOnTheSplashInANavigationPageAndOpensHome()
    {
        var (window, splash) = phone.OnUi(() =>
        {
            var page = Application.Current!.Windows[0].Page as NavigationPage;
            return Task.FromResult((page, page?.Navigation.NavigationStack.FirstOrDefault()));
        });
        Assert.NotNull(window);
        Assert.True(splash is SplashPage or MainPage);
        phone.WaitFor("== MainPage ==", 30);
    }

    [Fact]
    public void ALinkGivenToMainActivityReachesDeepLinkService()
    {
        var links = phone.Services.GetRequiredService<DeepLinkService>();
        var verified = new SemaphoreSlim(0);
        EventHandler handler = (_, _) => verified.Release();
        links.AuthVerifiedReceived += handler;
        try
        {
            // The app's scheme, and a web link to the portal's sign-in path.
            foreach (var link in new[] { "lannovio://auth/verified", "https://portal.lannovio.example/auth/verified" })
            {
                phone.Do($"open {link}");
                Assert.True(verified.Wait(TimeSpan.FromSeconds(10)), link);
            }
        }
        finally
        {
            links.AuthVerifiedReceived -= handler;
        }
    }
}
