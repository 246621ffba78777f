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
        var verified = new TaskCompletionSource();
        EventHandler handler = (_, _) => verified.TrySetResult();
        links.AuthVerifiedReceived += handler;
        try
        {
            phone.Do("open lannovio://auth/verified");
            Assert.True(verified.Task.Wait(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            links.AuthVerifiedReceived -= handler;
        }
    }
}
