using System.Net;
using System.Net.Sockets;
using LannoVio.Stubs.Backend;
using LannoVio.Stubs.Device;
using LannoVio.Stubs.Phone;
using Microsoft.AspNetCore.Builder;
using Microsoft.Maui.Storage;
using Xunit;

namespace LannoVio.Tests;

/// <summary>
/// The device, its UI thread and Application.Current are process wide: every test that needs them runs in
/// this collection, against one app started as the README's start command starts it.
/// </summary>
[CollectionDefinition("Phone")]
public sealed class PhoneCollection : ICollectionFixture<PhoneFixture>;

/// <summary>The backend stand-in in-process, and the app started once on the phone stand-in, pointed at it.</summary>
public sealed class PhoneFixture : IDisposable
{
    private readonly WebApplication _backend;

    public PhoneFixture()
    {
        TestDevice.Install();
        BackendUrl = $"http://127.0.0.2:{FreePort()}";
        _backend = BackendHost.Create(["--urls", BackendUrl, "--guest-session-limit", "1000"]);
        _backend.StartAsync().GetAwaiter().GetResult();
        Preferences.Default.Set("api_base_url", BackendUrl);
        Preferences.Default.Set("portal_base_url", BackendUrl);

        using var started = new ManualResetEventSlim();
        new Thread(() => MainLooper.Run(() => { PhoneHost.Start(); started.Set(); })) { IsBackground = true }.Start();
        started.Wait();
    }

    public string BackendUrl { get; }

    public IServiceProvider Services => IPlatformApplication.Current!.Services;

    /// <summary>Runs on the app's UI thread and returns when the work and what it awaits are done.</summary>
    public T OnUi<T>(Func<Task<T>> work)
    {
        var result = new TaskCompletionSource<T>();
        MainLooper.Post(async () =>
        {
            try { result.SetResult(await work()); }
            catch (Exception ex) { result.SetException(ex); }
        });
        return result.Task.WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
    }

    public void OnUi(Action work) => OnUi(() => { work(); return Task.FromResult(0); });

    /// <summary>A user's command, as typed on the phone (see the README's Start).</summary>
    public void Do(string line)
    {
        var (verb, rest) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..]) : (line, "");
        OnUi(() => Commands.Perform(verb, rest, PhoneHost.Activity!));
    }

    public string Screen() => OnUi(() => Task.FromResult(ScreenText.Render()));

    /// <summary>Waits until the screen shows the text, and returns the screen.</summary>
    public string WaitFor(string text, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        string screen;
        while (!(screen = Screen()).Contains(text, StringComparison.Ordinal))
        {
            if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException($"\"{text}\" not on screen:\n{screen}");
            Thread.Sleep(100);
        }
        return screen;
    }

    public void Dispose() => _backend.StopAsync().GetAwaiter().GetResult();

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>The device stand-in, installed once per test run in a folder of its own.</summary>
public static class TestDevice
{
    private static readonly Lazy<bool> Installed = new(() =>
    {
        DeviceHost.DataDirectory = Path.Combine(Path.GetTempPath(), "lannovio-tests-" + Guid.NewGuid().ToString("N"));
        DeviceHost.Install();
        return true;
    });

    public static void Install() => _ = Installed.Value;

    /// <summary>The microphone hears these lines, one recognition each (the speech stand-in reads LANNOVIO_SPEECH_INPUT).</summary>
    public static void Hear(params string[] lines)
    {
        string path = Path.Combine(Path.GetTempPath(), $"lannovio-speech-{Guid.NewGuid():N}.txt");
        File.WriteAllLines(path, lines);
        Environment.SetEnvironmentVariable("LANNOVIO_SPEECH_INPUT", path);
    }
}
