using Android.Content.PM;
using Android.Webkit;
using LannoVio.App;
using LannoVio.App.Services;
using LannoVio.App.Services.Api;
using LannoVio.Stubs.Device;
using LannoVio.Stubs.Phone;
using Xunit;

namespace LannoVio.Tests;

/// <summary>The app's Android services, as MauiProgram registers them, on the phone it runs on.</summary>
[Collection("Phone")]
public class AndroidServicesTests(PhoneFixture phone)
{
    // Work the services post to the UI thread (a service start, a listener install) is done once this returns.
    private void Flush() => phone.OnUi(() => { });

    private static async Task<T> WithDevice<T>(string setting, string value, Func<Task<T>> read)
    {
        DeviceHost.Settings[setting] = value;
        try { return await read(); }
        finally { DeviceHost.Settings.Remove(setting); }
    }

    // The ongoing-session notification

    [Fact]
    public void TheOngoingSessionNotificationShowsWhileACallRunsAndGoesOnStop()
    {
        var notifier = phone.Services.GetRequiredService<IOngoingSessionNotifier>();

        notifier.Start(Guid.NewGuid(), "Call with Maria", "Live", DateTimeOffset.UtcNow);
        Flush();
        Assert.True(DeviceHost.Services.IsRunning(typeof(OngoingSessionService)));
        var shown = DeviceHost.Notifications.Shown[OngoingSessionService.NotificationId];
        Assert.Equal(("Call with Maria", "Live", true), (shown.Title, shown.Text, shown.Ongoing));

        notifier.Stop();
        Flush();
        Assert.False(DeviceHost.Services.IsRunning(typeof(OngoingSessionService)));
        Assert.False(DeviceHost.Notifications.Shown.ContainsKey(OngoingSessionService.NotificationId));
    }

    [Fact]
    public void AStatusUpdateOrAnotherStartOfTheSameCallKeepsTheCallsStartTime()
    {
        var notifier = phone.Services.GetRequiredService<IOngoingSessionNotifier>();
        var session = Guid.NewGuid();
        var started = DateTimeOffset.UtcNow.AddMinutes(-5);
        try
        {
            notifier.Start(session, "Call", "Connecting", started);
            notifier.UpdateStatus("Partner joined");
            Flush();
            Assert.Equal("Partner joined", DeviceHost.Notifications.Shown[OngoingSessionService.NotificationId].Text);

            notifier.Start(session, "Call", "Live", DateTimeOffset.UtcNow);
            Flush();
            Assert.Equal(started.ToUnixTimeMilliseconds(), DeviceHost.Notifications.Shown[OngoingSessionService.NotificationId].When);
        }
        finally
        {
            notifier.Stop();
            Flush();
        }
    }

    // The orientation lock

    [Fact]
    public void LockingPortraitAndUnlockingReachTheActivity()
    {
        var orientation = phone.Services.GetRequiredService<IDeviceOrientationService>();

        phone.OnUi(orientation.LockPortrait);
        Assert.Equal(ScreenOrientation.Portrait, PhoneHost.Activity!.RequestedOrientation);

        phone.OnUi(orientation.Unlock);
        Assert.Equal(ScreenOrientation.Unspecified, PhoneHost.Activity!.RequestedOrientation);
    }

    // The microphone and volume probe

    [Fact]
    public async Task TheVolumeIsTheMusicStreamsLevelInPercentOfItsMaximum()
    {
        var audio = phone.Services.GetRequiredService<DeviceAudioStatusService>();
        Assert.Equal(47, await WithDevice("volume", "7", () => Task.FromResult(audio.GetOutputVolumePercent())));
    }

    [Fact]
    public async Task TheMicrophoneProbeFindsAMicrophoneAnotherAppHolds()
    {
        var audio = phone.Services.GetRequiredService<DeviceAudioStatusService>();

        Assert.True(await audio.IsMicrophoneAvailableAsync());
        Assert.False(await WithDevice("mic", "busy", audio.IsMicrophoneAvailableAsync));
    }

    [Fact]
    public void WhileOurAppHoldsTheMicrophoneOnlyACallTakesIt()
    {
        var audio = phone.Services.GetRequiredService<DeviceAudioStatusService>();
        // On the UI thread, where an open call page's mic monitor also sets the flag.
        var (busy, inCall) = phone.OnUi(async () =>
        {
            audio.IsOurAppUsingMicrophone = true;
            try
            {
                return (await WithDevice("mic", "busy", audio.IsMicrophoneAvailableAsync),
                    await WithDevice("mode", "incall", audio.IsMicrophoneAvailableAsync));
            }
            finally
            {
                audio.IsOurAppUsingMicrophone = false;
            }
        });
        Assert.True(busy);
        Assert.False(inCall);
    }

    // The keyboard inset

    [Fact]
    public void TheKeyboardsHeightReachesListenersInDpAndIsZeroAfterStop()
    {
        var insets = phone.Services.GetRequiredService<IKeyboardInsetService>();
        var heights = new List<double>();
        EventHandler<double> listener = (_, height) => heights.Add(height);
        insets.KeyboardHeightChanged += listener;
        DeviceHost.KeyboardHeightPx = 840;
        try
        {
            insets.Start();
            Flush();
            insets.Stop();
            Flush();
        }
        finally
        {
            insets.KeyboardHeightChanged -= listener;
            DeviceHost.KeyboardHeightPx = 0;
        }

        Assert.Equal([320d, 0d], heights);
    }

    // The in-app web view's camera and microphone

    private sealed class AnsweredRequest(params string[] resources) : PermissionRequest(resources)
    {
        public string[]? Granted;
        public bool Denied;
        public AnsweredRequest Asked()
        {
            var client = (WebChromeClient)Activator.CreateInstance(typeof(MauiProgram).Assembly.GetType("LannoVio.App.AgoraWebChromeClient")!, nonPublic: true)!;
            client.OnPermissionRequest(this);
            return this;
        }
        public override void Grant(string[]? resources) => Granted = resources;
        public override void Deny() => Denied = true;
    }

    [Fact]
    public void TheWebViewGivesOnlyTheAppsOwnPagesTheCameraAndMicrophone()
    {
        string apiHost = new Uri(phone.Services.GetRequiredService<ApiSettings>().ApiBaseUrl).GetLeftPart(UriPartial.Authority);
        string[] media = [PermissionRequest.ResourceAudioCapture, PermissionRequest.ResourceVideoCapture];

        var own = new AnsweredRequest([.. media, "android.webkit.resource.MIDI_SYSEX"]) { Origin = Android.Net.Uri.Parse(apiHost + "/") }.Asked();
        Assert.Equal(media, own.Granted);
        var other = new AnsweredRequest(media) { Origin = Android.Net.Uri.Parse("https://ads.example/") }.Asked();
        Assert.True(other.Denied);
        Assert.Null(other.Granted);
    }
}
