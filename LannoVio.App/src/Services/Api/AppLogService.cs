/*
 * Sends app log entries to the backend "logs" endpoint, and keeps any that fail in a JSON list
 * stored in Preferences for a later try. The three public level methods all lead into WriteAsync.
 * It filters informational noise, adds the session identity and a per-install device id, replays
 * buffered entries, then posts the new one. Every failed send or thrown exception ends in Buffer,
 * which caps the stored list. FlushBufferedAsync drains that list in stored order on the next
 * write. Logging errors are swallowed, so callers are never interrupted.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace LannoVio.App.Services.Api;

public sealed class AppLogService : IAppLogService
{
    /// <summary>
    /// Boolean preference read by ShouldWriteInfo; when true, every Info entry is sent.
    /// </summary>
    private const string VerboseLoggingPreferenceKey = "logging_verbose";
    private const string BufferKey = "app_log_buffer_v1";
    /// <summary>
    /// Buffer cap; once it is exceeded, the oldest entries are dropped.
    /// </summary>
    private const int MaxBufferedItems = 200;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ApiSettings _settings;
    private readonly SessionAuthStore _authStore;

    public AppLogService(IHttpClientFactory httpClientFactory, ApiSettings settings, SessionAuthStore authStore)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings;
        _authStore = authStore;
    }

    public Task LogInfoAsync(string category, string message, string? details = null, SessionIdentity? identity = null, CancellationToken ct = default)
        => WriteAsync("Info", category, message, null, details, identity, ct);

    public Task LogWarningAsync(string category, string message, string? details = null, SessionIdentity? identity = null, CancellationToken ct = default)
        => WriteAsync("Warning", category, message, null, details, identity, ct);

    public Task LogErrorAsync(string category, string message, Exception? exception = null, string? details = null, SessionIdentity? identity = null, CancellationToken ct = default)
        => WriteAsync("Error", category, message, exception, details, identity, ct);

    private async Task WriteAsync(
        string level,
        string category,
        string message,
        Exception? exception,
        string? details,
        SessionIdentity? identity,
        CancellationToken ct)
    {
        // Only Info entries are filtered; warnings and errors always go on.
        if (string.Equals(level, "Info", StringComparison.OrdinalIgnoreCase) && !ShouldWriteInfo(category, message))
        {
            return;
        }

        try
        {
            // A caller-supplied identity wins; otherwise the stored session is loaded, and if that
            // throws, identity stays null for the buffered copy below.
            identity ??= await _authStore.LoadAsync();
            // The device id is created once and reused, so all entries from one install share it.
            var installDeviceId = Preferences.Get("install_device_id", string.Empty);
            if (string.IsNullOrWhiteSpace(installDeviceId))
            {
                installDeviceId = Guid.NewGuid().ToString("D");
                Preferences.Set("install_device_id", installDeviceId);
            }

            var request = new CreateLogRequest(
                Level: level,
                Category: category,
                Message: message,
                Details: details,
                Exception: exception?.ToString(),
                StackTrace: exception?.StackTrace,
                SessionId: identity?.SessionId,
                ParticipantId: identity?.ParticipantId,
                DeviceId: installDeviceId,
                AppVersion: AppInfo.Current.VersionString,
                Platform: DeviceInfo.Platform.ToString(),
                OccurredUtc: DateTimeOffset.UtcNow);

            var http = _httpClientFactory.CreateClient("AppLogService");
            http.Timeout = TimeSpan.FromSeconds(8);
            // Flushing before posting keeps older buffered entries ahead of the new one.
            await FlushBufferedAsync(http, ct);
            var response = await http.PostAsJsonAsync(_settings.BuildApiUri("logs"), request, ct);
            if (!response.IsSuccessStatusCode)
            {
                // A non-success reply stores this entry for the next write instead of dropping it.
                Buffer(request);
            }
        }
        catch
        {
            try
            {
                // The entry is rebuilt here because the request from the try block may not exist
                // yet; DeviceId is empty if the failure came before the id was first stored.
                Buffer(new CreateLogRequest(
                    Level: level,
                    Category: category,
                    Message: message,
                    Details: details,
                    Exception: exception?.ToString(),
                    StackTrace: exception?.StackTrace,
                    SessionId: identity?.SessionId,
                    ParticipantId: identity?.ParticipantId,
                    DeviceId: Preferences.Get("install_device_id", string.Empty),
                    AppVersion: AppInfo.Current.VersionString,
                    Platform: DeviceInfo.Platform.ToString(),
                    OccurredUtc: DateTimeOffset.UtcNow));
            }
            catch
            {
                // never breaking app flow for logging
            }
        }
    }

    /// <summary>
    /// An Info entry is sent in verbose mode, and otherwise only if its message lacks "[poll-tick]"
    /// in any casing.
    /// </summary>
    private static bool ShouldWriteInfo(string category, string message)
    {
        var verboseEnabled = Preferences.Get(VerboseLoggingPreferenceKey, false);
        if (verboseEnabled)
        {
            return true;
        }

        // Suppress high-volume informational ticks in normal mode.
        if (message.Contains("[poll-tick]", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// With 200 stored plus one new entry there are 201, and TakeLast keeps the newest 200, losing
    /// the oldest. Any failure here silently drops the entry.
    /// </summary>
    private static void Buffer(CreateLogRequest request)
    {
        try
        {
            var existing = LoadBuffer().ToList();
            existing.Add(request);

            if (existing.Count > MaxBufferedItems)
            {
                existing = existing.TakeLast(MaxBufferedItems).ToList();
            }

            Preferences.Set(BufferKey, JsonSerializer.Serialize(existing));
        }
        catch
        {
            // never block app flow
        }
    }

    /// <summary>
    /// When nothing is stored or the stored JSON cannot be read, this returns an empty list. A
    /// corrupt buffer is then overwritten by the next save.
    /// </summary>
    private static IReadOnlyList<CreateLogRequest> LoadBuffer()
    {
        try
        {
            var raw = Preferences.Get(BufferKey, string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Array.Empty<CreateLogRequest>();
            }

            return JsonSerializer.Deserialize<List<CreateLogRequest>>(raw) ?? new List<CreateLogRequest>();
        }
        catch
        {
            return Array.Empty<CreateLogRequest>();
        }
    }

    private static void SaveBuffer(IReadOnlyList<CreateLogRequest> items)
    {
        try
        {
            Preferences.Set(BufferKey, JsonSerializer.Serialize(items));
        }
        catch
        {
            // never block app flow
        }
    }

    /// <summary>
    /// Buffered entries are sent in stored order, and sending stops at the first failure or
    /// cancellation. That entry and all after it are saved back: for [A, B, C] with B failing, [B,
    /// C] remain. A fully sent buffer is saved as an empty list.
    /// </summary>
    private async Task FlushBufferedAsync(HttpClient http, CancellationToken ct)
    {
        var buffered = LoadBuffer();
        if (buffered.Count == 0)
        {
            return;
        }

        var remaining = new List<CreateLogRequest>();
        for (var i = 0; i < buffered.Count; i++)
        {
            var item = buffered[i];
            try
            {
                var response = await http.PostAsJsonAsync(_settings.BuildApiUri("logs"), item, ct);
                if (!response.IsSuccessStatusCode)
                {
                    remaining.Add(item);
                    remaining.AddRange(buffered.Skip(i + 1));
                    break;
                }
            }
            catch
            {
                remaining.Add(item);
                remaining.AddRange(buffered.Skip(i + 1));
                break;
            }
        }

        SaveBuffer(remaining);
    }
}
