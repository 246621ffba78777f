/*
 * Keeps a guest device's entitlements in step with the server and caches the last response as JSON
 * in Preferences, so reads still work offline. EnsureRegisteredAsync and RecordSessionStartedAsync
 * send the device id to the API and persist the response. On any exception they return the cached
 * copy instead. EnsureRegisteredAsync may also copy the server's guest sessions into the local
 * roster. StartSync runs a background loop that re-registers every 30 seconds and raises
 * EntitlementsRefreshed on the main thread until StopSync cancels it. IsCapped, GetCachedState and
 * CapRedirectUrl read only the cache.
 */
using System.Text.Json;

namespace LannoVio.App.Services.Api;

/// <summary>
/// Manages guest device registration, entitlement caching, and session usage tracking.
/// </summary>
public sealed class GuestEntitlementService
{
    /// <summary>
    /// Changing this key leaves earlier stored entitlements unread, so Cached returns Default until
    /// the next successful persist.
    /// </summary>
    private const string CacheKey = "guest_entitlements_v1";

    private readonly SessionApiClient _api;
    private readonly DeviceRegistrationService _deviceReg;
    private readonly SessionRosterStore _roster;
    private readonly IAppLogService _log;

    public event EventHandler<GuestEntitlementsResponse>? EntitlementsRefreshed;

    public GuestEntitlementService(
        SessionApiClient api,
        DeviceRegistrationService deviceReg,
        SessionRosterStore roster,
        IAppLogService log)
    {
        _api = api;
        _deviceReg = deviceReg;
        _roster = roster;
        _log = log;
    }

    /// <summary>
    /// Registers the device, caches the entitlements, and pulls server session history
    /// into the local roster when needed.
    /// </summary>
    public async Task<GuestEntitlementsResponse> EnsureRegisteredAsync(CancellationToken ct = default)
    {
        try
        {
            var deviceId = await _deviceReg.GetOrCreateDeviceIdAsync(ct);
            var platform = DeviceInfo.Current.Platform.ToString().ToLowerInvariant();
            var result = await _api.RegisterGuestAsync(deviceId, platform, ct);
            // The response is persisted straight away, so a later exception in this block still
            // leaves fresh data for the cached fallback.
            Persist(result);
            await _log.LogInfoAsync("Guest", "Guest registered",
                $"Sessions={result.SessionsUsed}/{result.SessionLimit}; Capped={result.IsCapped}", null, ct);

            // Server has sessions and the local guest roster is empty: seed it.
            // Also re-sync whenever the local roster holds active guest sessions.
            var localCount = _roster.LoadAll().Count(x => x.PortalUserId is null);
            var hasActiveLocal = _roster.LoadActiveForGuest().Count > 0;
            // With SessionsUsed 3 and no local guest entries, the roster syncs. With SessionsUsed
            // 3 and two guest entries but none active, it does not. With SessionsUsed 0, it never
            // syncs.
            if (result.SessionsUsed > 0 && (localCount == 0 || hasActiveLocal))
                await SyncRosterAsync(deviceId, ct);

            return result;
        }
        catch (Exception ex)
        {
            // Offline / no network — return the cached state
            await _log.LogInfoAsync("Guest", "Guest registration skipped (network)", ex.Message, null, ct);
            // Any exception, including cancellation of ct, ends here and returns the cached state
            // rather than throwing.
            return Cached();
        }
    }

    /// <summary>
    /// Called before a new session is started. Records the usage on the server.
    /// Returns updated entitlements (in case the cap was just hit).
    /// </summary>
    public async Task<GuestEntitlementsResponse> RecordSessionStartedAsync(CancellationToken ct = default)
    {
        try
        {
            var deviceId = await _deviceReg.GetOrCreateDeviceIdAsync(ct);
            // Each call records one more session on the server, and the returned counts already
            // include it.
            var result = await _api.RecordGuestSessionUsedAsync(deviceId, ct);
            Persist(result);
            await _log.LogInfoAsync("Guest", "Session usage recorded",
                $"Sessions={result.SessionsUsed}/{result.SessionLimit}; Capped={result.IsCapped}", null, ct);
            return result;
        }
        catch (Exception ex)
        {
            await _log.LogInfoAsync("Guest", "Session usage record failed (network)", ex.Message, null, ct);
            return Cached();
        }
    }

    /// <summary>
    /// Reads only the cache, with no network call. It reflects the last persisted response or
    /// Default.
    /// </summary>
    public bool IsCapped() => Cached().IsCapped;

    public GuestEntitlementsResponse GetCachedState() => Cached();

    /// <summary>
    /// The fixed fallback URL is used when the cached response has no redirect URL.
    /// </summary>
    public string CapRedirectUrl() => Cached().CapRedirectUrl ?? "https://lannovio.example/contact";

    /// <summary>
    /// Calling StartSync while a loop runs does nothing. Each run gets its own token source, and
    /// the returned task is discarded because the loop catches its own errors.
    /// </summary>
    public void StartSync() { if (_syncCts != null) return; var cts = new CancellationTokenSource(); _syncCts = cts; _ = GuestSyncLoopAsync(cts.Token); }
    /// <summary>
    /// Clearing the field lets a later StartSync begin a new loop.
    /// </summary>
    public void StopSync() { _syncCts?.Cancel(); _syncCts?.Dispose(); _syncCts = null; }

    private CancellationTokenSource? _syncCts;

    private async Task GuestSyncLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first refresh happens 30 seconds after StartSync,
                // not at once.
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                var r = await EnsureRegisteredAsync(ct);
                // The value is captured for the queued lambda, so the handler receives this
                // iteration's result.
                var snapshot = r;
                MainThread.BeginInvokeOnMainThread(() => EntitlementsRefreshed?.Invoke(this, snapshot));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Logging uses no token so that a cancelled loop cannot abort the error log. After
                // an error the loop continues, and the next attempt comes after another 30
                // seconds.
                await _log.LogErrorAsync("GuestEntitlementService", "Guest sync loop error", ex, null, ct: default);
            }
        }
    }

    private async Task SyncRosterAsync(string deviceId, CancellationToken ct)
    {
        try
        {
            var serverSessions = await _api.GetGuestSessionsAsync(deviceId, ct);
            foreach (var s in serverSessions)
            {
                // A mode string that is unknown or missing falls back to SharedDevice rather than
                // skipping the session.
                var mode = Enum.TryParse<SessionMode>(s.Mode, ignoreCase: true, out var m) ? m : SessionMode.SharedDevice;
                _roster.SyncFromServer(s.SessionId, s.Title, mode, s.CreatedUtc, s.EndedUtc);
            }
            await _log.LogInfoAsync("Guest", "Session roster synced from server",
                $"Count={serverSessions.Count}", null, ct);
        }
        catch (Exception ex)
        {
            // A failed roster sync is only logged, and the entitlements EnsureRegisteredAsync
            // returns are not affected.
            await _log.LogInfoAsync("Guest", "Roster sync skipped (network)", ex.Message, null, ct);
        }
    }

    private static void Persist(GuestEntitlementsResponse r)
    {
        // A failed write is swallowed, so the cache can stay one response behind.
        try { Preferences.Set(CacheKey, JsonSerializer.Serialize(r)); } catch { /* non-fatal */ }
    }

    private static GuestEntitlementsResponse Cached()
    {
        try
        {
            var json = Preferences.Get(CacheKey, string.Empty);
            // An empty or blank stored string, or JSON that deserializes to null, yields Default.
            if (!string.IsNullOrWhiteSpace(json))
                return JsonSerializer.Deserialize<GuestEntitlementsResponse>(json) ?? Default();
        }
        catch { /* fall through */ }
        return Default();
    }

    /// <summary>
    /// This state is what every cache read returns before the first successful persist, or when the
    /// stored JSON cannot be read.
    /// </summary>
    private static GuestEntitlementsResponse Default() =>
        new(0, string.Empty, string.Empty, "active", 0, 0, 0, 0, 0, 0, false, null, 0, 0, 0, 0);
}
