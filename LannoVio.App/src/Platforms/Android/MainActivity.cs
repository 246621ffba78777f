using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using LannoVio.App.Services.Api;

namespace LannoVio.App;

/// <summary>
/// The launcher activity. A link the app is opened with (lannovio:// or the portal and API hosts)
/// goes to the deep link bridge, at launch or while the app runs.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
[IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "lannovio")]
[IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "https", DataHost = "portal.lannovio.example", AutoVerify = true)]
[IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "https", DataHost = "api.lannovio.example", AutoVerify = true)]
public class MainActivity : MauiAppCompatActivity
{
    /// <summary>Broadcast by AudioCaptureService when capture stops.</summary>
    public const string CaptureStoppedBroadcastAction = "LANNOVIO_CAPTURE_STOPPED";

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        HandleLink(Intent);
    }

    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        HandleLink(intent);
    }

    private static void HandleLink(Intent? intent)
    {
        if (intent?.Action == Intent.ActionView && !string.IsNullOrEmpty(intent.DataString))
            DeepLinkBridge.Handle(intent.DataString);
    }
}
