// Stand-in for the phone itself: its data folder, its settings, Android's system services and service/activity managers,
// and the registration of the device's Essentials implementations, as the Android platform does at app start.
using System.Reflection;
using System.Text.Json;
using Android.App;
using Android.Content;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;

namespace LannoVio.Stubs.Device;

public static class DeviceHost
{
    private static readonly object Gate = new();
    private static Dictionary<string, Dictionary<string, string>>? _store;
    private static bool _installed;

    /// <summary>The device's data folder: LANNOVIO_DEVICE_DIR, else a folder under the user's home. Two phones need two folders.</summary>
    public static string DataDirectory { get; set; } = Environment.GetEnvironmentVariable("LANNOVIO_DEVICE_DIR") is { Length: > 0 } dir
        ? dir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lannovio-phone");

    /// <summary>Device settings (volume=N of 15, mic=busy, mode=incall, deny=Microphone,Camera), given by the phone.</summary>
    public static Dictionary<string, string> Settings { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static string? Setting(string name) => Settings.GetValueOrDefault(name);

    public const string PackageName = "com.cyvetra.lannovio";
    public const float Density = 2.625f;
    public const int WidthPixels = 1080;
    public const int HeightPixels = 2400;

    /// <summary>The on-screen keyboard's height in pixels (0 while hidden).</summary>
    public static int KeyboardHeightPx { get; set; }

    public static NotificationManager Notifications { get; } = new();
    public static ServiceManager Services { get; } = new();
    private static readonly Android.Media.AudioManager Audio = new();

    public static Java.Lang.Object? GetSystemService(string name) => name switch
    {
        Context.AudioService => Audio,
        Context.NotificationService => Notifications,
        _ => null,
    };

    public static string AndroidId
    {
        get
        {
            var id = Read("device", "android_id");
            if (id is null)
            {
                id = Convert.ToHexString(Guid.NewGuid().ToByteArray()[..8]).ToLowerInvariant();
                Write("device", "android_id", id);
            }
            return id;
        }
    }

    /// <summary>Registers the device's Essentials and the UI thread's dispatcher; called when Android creates the app.</summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(Path.Combine(DataDirectory, "cache"));

        DispatcherProvider.SetCurrent(new MainLooper.DispatcherProvider());
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [(Func<bool>)(() => MainLooper.IsMainThread), (Action<Action>)MainLooper.Post]);

        SetDefault(typeof(Microsoft.Maui.Storage.Preferences), new DevicePreferences("preferences"));
        SetDefault(typeof(Microsoft.Maui.Storage.SecureStorage), new DeviceSecureStorage());
        SetDefault(typeof(Microsoft.Maui.Storage.FileSystem), new DeviceFileSystem());
        SetDefault(typeof(Microsoft.Maui.Devices.DeviceInfo), new DeviceDeviceInfo());
        SetDefault(typeof(AppInfo), new DeviceAppInfo());
        SetDefault(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), new DeviceClipboard());
        SetDefault(typeof(Launcher), new DeviceLauncher());
        SetDefault(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Share), new DeviceShare());
        SetDefault(typeof(Microsoft.Maui.Media.TextToSpeech), new DeviceTextToSpeech());
        SetDefault(typeof(Microsoft.Maui.Networking.Connectivity), new DeviceConnectivity());
        SetDefault(typeof(Microsoft.Maui.Devices.DeviceDisplay), new DeviceDisplayInfo());
        SetDefault(typeof(Microsoft.Maui.Devices.Vibration), new DeviceVibration());
        SetDefault(typeof(Microsoft.Maui.Accessibility.SemanticScreenReader), new DeviceScreenReader());

        // Permissions has no hook: the platform permission's check and request are patched to ask the device.
        var harmony = new Harmony("lannovio.device");
        var permission = typeof(Permissions.BasePlatformPermission);
        var answer = new HarmonyMethod(typeof(DeviceHost).GetMethod(nameof(AnswerPermission), BindingFlags.NonPublic | BindingFlags.Static));
        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.CheckStatusAsync)), prefix: answer);
        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.RequestAsync)), prefix: answer);
    }

    private static bool AnswerPermission(object __instance, ref Task<PermissionStatus> __result)
    {
        var denied = (Setting("deny") ?? "").Split(',', StringSplitOptions.TrimEntries);
        __result = Task.FromResult(denied.Contains(__instance.GetType().Name, StringComparer.OrdinalIgnoreCase)
            ? PermissionStatus.Denied
            : PermissionStatus.Granted);
        return false;
    }

    // Essentials' own internal hooks: SetDefault or SetCurrent on each static class.
    private static void SetDefault(Type essentials, object implementation)
    {
        var hook = essentials.GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)
            ?? essentials.GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!;
        hook.Invoke(null, [implementation]);
    }

    // The store: one JSON file in the data folder, a section each for preferences, secure storage and the device.
    private static string StorePath => Path.Combine(DataDirectory, "device.json");

    private static Dictionary<string, Dictionary<string, string>> Store
    {
        get
        {
            if (_store is null)
            {
                _store = File.Exists(StorePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(StorePath)) ?? new()
                    : new();
            }
            return _store;
        }
    }

    internal static string? Read(string section, string key)
    {
        lock (Gate) return Store.GetValueOrDefault(section)?.GetValueOrDefault(key);
    }

    internal static void Write(string section, string key, string? value)
    {
        lock (Gate)
        {
            if (!Store.TryGetValue(section, out var values)) Store[section] = values = new();
            if (value is null) values.Remove(key); else values[key] = value;
            Save();
        }
    }

    internal static void Clear(string section, string prefix)
    {
        lock (Gate)
        {
            if (!Store.TryGetValue(section, out var values)) return;
            foreach (var key in values.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList()) values.Remove(key);
            Save();
        }
    }

    private static void Save()
    {
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(Store, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Android's activity manager for the launcher activity: creates it, delivers intents, stops and restarts it.</summary>
    public static Activity Launch(Type activityType, Intent intent)
    {
        var activity = (Activity)Activator.CreateInstance(activityType)!;
        activity.PerformCreate(intent);
        return activity;
    }

    public static void NewIntent(Activity activity, Intent intent) => activity.PerformNewIntent(intent);
    public static void Background(Activity activity) => activity.PerformStop();
    public static void Foreground(Activity activity) => activity.PerformRestart();

    /// <summary>Android's service manager: starting a service by Intent creates it once and hands it each start; stopping destroys it.</summary>
    public sealed class ServiceManager
    {
        private readonly Dictionary<Type, Service> _running = new();
        private int _startId;

        public bool IsRunning(Type serviceType) => _running.ContainsKey(serviceType);

        internal ComponentName? Start(Context context, Intent intent)
        {
            var type = intent.Component!;
            MainLooper.Post(() =>
            {
                if (!_running.TryGetValue(type, out var service))
                {
                    service = (Service)Activator.CreateInstance(type)!;
                    _running[type] = service;
                    service.OnCreate();
                }
                service.OnStartCommand(intent, 0, ++_startId);
            });
            return new ComponentName(type);
        }

        internal bool Stop(Type? type)
        {
            if (type is null) return false;
            MainLooper.Post(() =>
            {
                if (_running.Remove(type, out var service)) service.OnDestroy();
            });
            return true;
        }
    }
}
