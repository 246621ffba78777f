// Stand-in for the phone's Essentials (Microsoft.Maui.Essentials' Android implementations): preferences and secure storage
// in the device's JSON store, its file system, device and app info, and the services that print what they were asked.
using System.Globalization;
using System.Reflection;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace LannoVio.Stubs.Device;

internal sealed class DevicePreferences : IPreferences
{
    private readonly string _section;
    public DevicePreferences(string section) => _section = section;

    private static string Key(string key, string? sharedName) => string.IsNullOrEmpty(sharedName) ? key : $"{sharedName}/{key}";

    public bool ContainsKey(string key, string? sharedName = null) => DeviceHost.Read(_section, Key(key, sharedName)) is not null;
    public void Remove(string key, string? sharedName = null) => DeviceHost.Write(_section, Key(key, sharedName), null);
    public void Clear(string? sharedName = null) => DeviceHost.Clear(_section, string.IsNullOrEmpty(sharedName) ? "" : sharedName + "/");

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        var text = value switch
        {
            null => null,
            DateTime dateTime => dateTime.ToBinary().ToString(CultureInfo.InvariantCulture),
            DateTimeOffset offset => offset.ToString("O", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
        DeviceHost.Write(_section, Key(key, sharedName), text);
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        var text = DeviceHost.Read(_section, Key(key, sharedName));
        if (text is null) return defaultValue;
        try
        {
            object value = typeof(T) == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
                : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                : Convert.ChangeType(text, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
            return (T)value;
        }
        catch (FormatException)
        {
            return defaultValue;
        }
    }
}

internal sealed class DeviceSecureStorage : ISecureStorage
{
    private readonly DevicePreferences _store = new("secure");
    public Task<string?> GetAsync(string key) => Task.FromResult(_store.Get<string?>(key, null));
    public Task SetAsync(string key, string value) { _store.Set(key, value); return Task.CompletedTask; }

    public bool Remove(string key)
    {
        var had = _store.ContainsKey(key);
        _store.Remove(key);
        return had;
    }

    public void RemoveAll() => _store.Clear();
}

internal sealed class DeviceFileSystem : IFileSystem
{
    public string CacheDirectory => Path.Combine(DeviceHost.DataDirectory, "cache");
    public string AppDataDirectory => DeviceHost.DataDirectory;

    public Task<Stream> OpenAppPackageFileAsync(string filename)
        => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename)
        => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

internal sealed class DeviceDeviceInfo : IDeviceInfo
{
    public string Model => "Pixel 8";
    public string Manufacturer => "Google";
    public string Name => "Pixel 8";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Physical;
}

internal sealed class DeviceAppInfo : IAppInfo
{
    // The app is the assembly that holds the Android application class.
    private static Assembly App => Android.App.Application.Context?.GetType().Assembly ?? Assembly.GetEntryAssembly()!;

    public string PackageName => DeviceHost.PackageName;
    public string Name => App.GetName().Name ?? "app";
    public string VersionString => Version.ToString(3);
    public Version Version => App.GetName().Version ?? new Version(1, 0, 0);
    public string BuildString => Version.Revision > 0 ? Version.Revision.ToString(CultureInfo.InvariantCulture) : "1";
    public void ShowSettingsUI() => Console.WriteLine("[android] app settings opened");
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

internal sealed class DeviceClipboard : IClipboard
{
    private string? _text;
    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        _text = text;
        Console.WriteLine($"[clipboard] {text}");
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

internal sealed class DeviceLauncher : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        Console.WriteLine($"[launcher] open {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        Console.WriteLine($"[launcher] open file {request.File?.FullPath}");
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

internal sealed class DeviceShare : IShare
{
    public Task RequestAsync(ShareTextRequest request)
    {
        Console.WriteLine($"[share] {request.Title}: {request.Text} {request.Uri}".TrimEnd());
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request)
    {
        Console.WriteLine($"[share] {request.Title}: file {request.File?.FullPath}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        Console.WriteLine($"[share] {request.Title}: files {string.Join(", ", request.Files?.Select(f => f.FullPath) ?? [])}");
        return Task.CompletedTask;
    }
}

internal sealed class DeviceTextToSpeech : ITextToSpeech
{
    private static readonly string[] Voices = ["en-US", "en-GB", "es-ES", "es-US", "fr-FR", "de-DE", "pt-BR", "zh-CN", "ar-SA", "ru-RU", "vi-VN", "ko-KR"];

    public Task<IEnumerable<Locale>> GetLocalesAsync() => Task.FromResult(Voices.Select(tag =>
    {
        var parts = tag.Split('-');
        return (Locale)Activator.CreateInstance(typeof(Locale), BindingFlags.NonPublic | BindingFlags.Instance, null,
            [parts[0], parts[1], CultureInfo.GetCultureInfo(tag).EnglishName, tag], null)!;
    }));

    /// <summary>Speaks the phrase: prints it, and takes about as long as saying it would.</summary>
    public async Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default)
    {
        Console.WriteLine($"[speaks{(options?.Locale is { } locale ? " " + locale.Id : "")}] {text}");
        await Task.Delay(Math.Min(60 * text.Length, 3000), cancelToken);
    }
}

internal sealed class DeviceConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
    public NetworkAccess NetworkAccess => DeviceHost.Setting("network") == "none" ? NetworkAccess.None : NetworkAccess.Internet;
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

internal sealed class DeviceDisplayInfo : IDeviceDisplay
{
    private bool _keepScreenOn;

    public bool KeepScreenOn
    {
        get => _keepScreenOn;
        set
        {
            if (_keepScreenOn != value) Console.WriteLine($"[android] keep screen on: {value}");
            _keepScreenOn = value;
        }
    }

    public DisplayInfo MainDisplayInfo => new(DeviceHost.WidthPixels, DeviceHost.HeightPixels, DeviceHost.Density, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

internal sealed class DeviceVibration : IVibration
{
    public bool IsSupported => true;
    public void Vibrate() => Vibrate(TimeSpan.FromMilliseconds(500));
    public void Vibrate(TimeSpan duration) => Console.WriteLine($"[vibrates] {duration.TotalMilliseconds:0} ms");
    public void Cancel() { }
}

internal sealed class DeviceScreenReader : ISemanticScreenReader
{
    public void Announce(string text) => Console.WriteLine($"[screen reader] {text}");
}
