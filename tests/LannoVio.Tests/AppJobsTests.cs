using System.Diagnostics;
using System.Text;
using System.Text.Json;
using LannoVio.App.Services.Api;
using LannoVio.Stubs.Backend;
using Microsoft.Maui.Storage;
using Xunit;

namespace LannoVio.Tests;

/// <summary>App's background jobs: account and guest sync, silent sign-in of a linked device, the update check, auto-lock.</summary>
[Collection("Phone")]
public class AppJobsTests(PhoneFixture phone)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    private T Get<T>() where T : notnull => phone.Services.GetRequiredService<T>();

    private static void Until(Func<bool> done, int seconds)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < until;) Thread.Sleep(100);
    }

    /// <summary>The platform's part of Application.Quit, held so that the shared app goes on running.</summary>
    private sealed class QuitRecorder(IElementHandler platform) : IElementHandler
    {
        public bool Quit;
        public IMauiContext? MauiContext => platform.MauiContext;
        public IElement? VirtualView { get; private set; }
        public object? PlatformView => null;
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args) => Quit |= command == "Terminate";
        public void DisconnectHandler() => VirtualView = null;
    }

    [Fact]
    public void AutoLockQuitsOnAResumeAfterTheSetMinutesAndNotBefore()
    {
        var app = Application.Current!;
        var platform = phone.OnUi(() => Task.FromResult(app.Handler!));
        var recorder = new QuitRecorder(platform);
        Preferences.Set("settings_auto_lock", "1");
        try
        {
            phone.Do("background");
            Preferences.Set("app_sleep_at", DateTimeOffset.UtcNow.AddSeconds(-50).ToUnixTimeSeconds());
            phone.Do("resume");
            Assert.True(Preferences.ContainsKey("app_sleep_at"));

            phone.Do("background");
            Preferences.Set("app_sleep_at", DateTimeOffset.UtcNow.AddSeconds(-61).ToUnixTimeSeconds());
            phone.OnUi(() => app.Handler = recorder);
            phone.Do("resume");
            Until(() => recorder.Quit, 10);
            Assert.True(recorder.Quit);
            Assert.False(Preferences.ContainsKey("app_sleep_at"));
        }
        finally
        {
            phone.OnUi(() => app.Handler = platform);
            Preferences.Set("settings_auto_lock", "never");
        }
    }

    [Fact]
    public async Task OnResumeASignedInAccountIsSyncedFromThePortalAndARevokedOneSignedOut()
    {
        await phone.SignInAsync();
        var auth = Get<PortalAuthStore>();
        await Get<PortalApiClient>().UpdateProfileAsync((await auth.GetAccessTokenAsync())!, "Dr. Renamed", null, "en-US", Ct);
        phone.Do("background");
        phone.Do("resume");
        Until(() => auth.Current?.DisplayName == "Dr. Renamed", 15);
        Assert.Equal("Dr. Renamed", auth.Current?.DisplayName);

        // A sign-in revoked on the portal is forgotten at the next resume.
        await Get<PortalApiClient>().UnlinkDeviceAsync(await phone.DeviceIdAsync(), "portal", Ct);
        phone.Do("background");
        phone.Do("resume");
        Until(() => !auth.IsSignedIn, 15);
        Assert.False(auth.IsSignedIn);
    }

    [Fact]
    public async Task OnResumeAGuestsEntitlementsAreSyncedAgain()
    {
        await phone.SignOutAndUnlinkAsync();
        var guests = Get<GuestEntitlementService>();
        var refreshed = new TaskCompletionSource<GuestEntitlementsResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<GuestEntitlementsResponse> handler = (_, e) => refreshed.TrySetResult(e);
        guests.EntitlementsRefreshed += handler;
        try
        {
            phone.Do("background");
            phone.Do("resume");
            // The guest sync refreshes 30 seconds after it starts.
            var entitlements = await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(40));
            Assert.Equal(await phone.DeviceIdAsync(), entitlements.DeviceId);
        }
        finally
        {
            guests.EntitlementsRefreshed -= handler;
        }
    }

    /// <summary>The phone program started as the README's start command starts it, in a process and data folder of its own.</summary>
    private sealed class PhoneProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();

        public PhoneProcess(string backendUrl, string androidId, params string[] prefs)
        {
            string data = Path.Combine(Path.GetTempPath(), "lannovio-phone-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "device.json"), JsonSerializer.Serialize(new { device = new { android_id = androidId } }));
            // The phone program from its own build folder (the tests' folder holds other versions of its libraries).
            string program = AppContext.BaseDirectory.Replace(Path.Combine("tests", "LannoVio.Tests"), Path.Combine("stubs", "Phone"));
            var start = new ProcessStartInfo(Path.Combine(program, "LannoVio.Stubs.Phone"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            foreach (var arg in new[] { "--data", data, "--pref", $"api_base_url={backendUrl}", "--pref", $"portal_base_url={backendUrl}" }
                         .Concat(prefs.SelectMany(p => new[] { "--pref", p })))
                start.ArgumentList.Add(arg);
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        public void Do(string line) => _process.StandardInput.WriteLine(line);

        public void WaitFor(string text, int seconds = 40)
        {
            string Output() { lock (_output) return _output.ToString(); }
            Until(() => Output().Contains(text), seconds);
            if (!Output().Contains(text)) throw new Xunit.Sdk.XunitException($"\"{text}\" not shown:\n{Output()}");
        }

        public void Dispose()
        {
            _process.Kill(entireProcessTree: true);
            _process.Dispose();
        }
    }

    [Fact]
    public async Task ALinkedDeviceSignsItselfInWhenTheAppStarts()
    {
        // The device was linked to the account before (its e-mailed link was opened elsewhere).
        string androidId = Guid.NewGuid().ToString("N")[..16];
        var portal = Get<PortalApiClient>();
        string link = PhoneSteps.Link(PhoneSteps.Printed(() => portal.SendMagicLinkAsync("nurse@clinic.test", $"and-{androidId}", Ct).Wait(), "auth/verify"));
        await portal.VerifyTokenAsync(link[(link.IndexOf('=') + 1)..], "a-laptop", Ct);

        using var other = new PhoneProcess(phone.BackendUrl, androidId, "profile_preferred_language_code=en-US");
        other.WaitFor("== MainPage ==");
        other.Do("tap AccountNavLabel");
        other.WaitFor("[EmailLabel]: nurse@clinic.test");
    }

    [Fact]
    public async Task AnAppBelowTheBackendsMinimumVersionIsToldUpdateRequiredWhenItComesBack()
    {
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse("127.0.0.2"), 0);
        free.Start();
        string url = $"http://127.0.0.2:{((System.Net.IPEndPoint)free.LocalEndpoint).Port}";
        free.Stop();
        var backend = BackendHost.Create(["--urls", url, "--minimum-version", "99.0", "--download-url", "https://downloads.example/app"]);
        await backend.StartAsync();
        try
        {
            using var other = new PhoneProcess(url, Guid.NewGuid().ToString("N")[..16]);
            // The splash checks once at start; the app checks again whenever it comes back.
            other.WaitFor("This version of LannoVio is no longer supported");
            other.Do("background");
            other.Do("resume");
            other.WaitFor("A new version of LannoVio is available and required");
            other.Do("answer Download Update");
            other.WaitFor("[launcher] open https://downloads.example/app");
        }
        finally
        {
            await backend.StopAsync();
        }
    }
}
