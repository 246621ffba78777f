
namespace LannoVio.App.Services.Api;

/// <summary>
/// Supplies a stable device id and registers the device with the session API.
/// </summary>
public sealed class DeviceRegistrationService
{
    private readonly SessionApiClient _api;
    private readonly IAppLogService _log;
    /// <summary>
    /// volatile lets the synchronous and async getters see a value written on another thread. Two
    /// concurrent first calls may both resolve, but each yields the same id when the Android ID or
    /// a stored value exists.
    /// </summary>
    private volatile string? _cachedId;
    public const string DeviceIdStorageKey = "device_id_v3";

    public DeviceRegistrationService(SessionApiClient api, IAppLogService log)
    {
        _api = api;
        _log = log;
    }

    public async Task<string> GetOrCreateDeviceIdAsync(CancellationToken ct = default)
    {
        // After the first resolve, every later call returns the cached id without touching
        // storage.
        if (_cachedId is not null) return _cachedId;
        var id = await ResolveAsync(ct);
        return _cachedId = id;
    }

    /// <summary>
    /// Synchronous variant — safe to call from any thread; runs the async path on a
    /// background task to avoid deadlocking the UI synchronisation context.
    /// </summary>
    public string GetOrCreateDeviceId() =>
        _cachedId ?? Task.Run(() => GetOrCreateDeviceIdAsync()).GetAwaiter().GetResult();

    /// <summary>
    /// Resolution order:
    ///   1. Android ID, when available.
    ///   2. A value previously stored in SecureStorage.
    ///   3. Generate a new app-* GUID and store it.
    /// </summary>
    private static async Task<string> ResolveAsync(CancellationToken ct = default)
    {
        // 1. Android ID (Android platform only)
        try
        {
            // On Android the Android ID wins over any stored or restored value, so
            // RestoreDeviceIdAsync only changes the id for the current process there.
            var androidId = Android.Provider.Settings.Secure.GetString(
                Android.App.Application.Context.ContentResolver, "android_id");
            if (!string.IsNullOrWhiteSpace(androidId))
                return $"and-{androidId}";
        }
        catch { /* not on Android — skip */ }

        // 2. SecureStorage
        try
        {
            // Only SecureStorage is read here. A value saved to Preferences after a SecureStorage
            // write failure is never read back, so a new GUID is generated on the next launch.
            var stored = await SecureStorage.GetAsync(DeviceIdStorageKey);
            if (!string.IsNullOrWhiteSpace(stored)) return stored;
        }
        catch { /* SecureStorage unavailable — fall through to generate */ }

        // 3. Generate and store
        var id = $"app-{Guid.NewGuid():D}";
        try   { await SecureStorage.SetAsync(DeviceIdStorageKey, id); }
        catch { Preferences.Set(DeviceIdStorageKey, id); }
        return id;
    }

    /// <summary>
    /// Seeds the in-memory cache with the given id and persists it to SecureStorage.
    /// </summary>
    public async Task RestoreDeviceIdAsync(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        // The cache is set before the persist attempt, so the restored id applies at once even if
        // storage fails.
        _cachedId = deviceId;
        try   { await SecureStorage.SetAsync(DeviceIdStorageKey, deviceId); }
        catch { Preferences.Set(DeviceIdStorageKey, deviceId); }
    }

    public Task<string?> GetPushTokenStubAsync(CancellationToken ct)
    {
        // Always resolves to null unless cancelled, so the push token sent to the server is null.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<string?>(null);
    }

    public async Task RegisterAsync(SessionIdentity identity, CancellationToken ct = default)
    {
        // Resolving the id first keeps registration on the same id that every other caller of this
        // service sees.
        var deviceId = await GetOrCreateDeviceIdAsync(ct);
        var pushToken = await GetPushTokenStubAsync(ct);
        var platform = DeviceInfo.Platform.ToString();
        var model = DeviceInfo.Model;
        var osVersion = DeviceInfo.VersionString;
        var appVersion = AppInfo.VersionString;
        var request = new DeviceRegisterRequest(deviceId, platform, pushToken, model, osVersion, appVersion);
        await _api.RegisterDeviceTokenAsync(identity.AccessToken, request, ct);
        await _log.LogInfoAsync("DeviceRegistration", "Device registered", $"DeviceId={deviceId}; Platform={platform}; Model={model}", identity, ct);
    }
}
