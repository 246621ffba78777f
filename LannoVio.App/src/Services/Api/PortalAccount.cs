
namespace LannoVio.App.Services.Api;

// ---------------------------------------------------------------------------
// Response models
// ---------------------------------------------------------------------------

/// <summary>
/// Shape Portal emits under <c>plan</c> on <c>/api/legacy/me</c>.
/// Null limits mean unlimited.
/// </summary>
public sealed class PortalMePlan
{
    public string PlanCode { get; set; } = "free";
    public string Name { get; set; } = "Free";
    public int? SessionLimit { get; set; }
    public int? MonthlyMinuteLimit { get; set; }
    public int? TelehealthMinuteLimit { get; set; }
}

public sealed class PortalDeviceDto
{
    public Guid Id { get; set; }
    public string DeviceId { get; set; } = "";
    public string Platform { get; set; } = "";
    public string? Model { get; set; }
    public string? OsVersion { get; set; }
    public DateTimeOffset LastActiveUtc { get; set; }
}

/// <summary>
/// Returned by GET /api/auth/device-status when a linking request is pending.
/// Linked=false means Portal has not yet completed the magic-link flow.
/// </summary>
public sealed class PortalDeviceStatusResponse
{
    public bool Linked { get; set; }
    public string AccessToken { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public int UserId { get; set; }
    public int OrgId { get; set; }
    public string OrgRole { get; set; } = "Member";
}

public sealed class AppHandoffResponse
{
    public string Token { get; set; } = "";
}

/// <summary>
/// Returned by POST /api/auth/magic-link.
/// SSO path: AutoSignedIn=true with AccessToken populated.
/// Magic-link path: Sent=true, AccessToken is null.
/// </summary>
public sealed class MagicLinkResponse
{
    public bool AutoSignedIn { get; set; }
    public bool Sent { get; set; }
    public string? AccessToken { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public int UserId { get; set; }
    public int OrgId { get; set; }
    public string OrgRole { get; set; } = "Member";
}

/// <summary>
/// Thrown when a magic-link SSO attempt is rejected because the physical
/// device is already linked to a different user's account.
/// </summary>
public sealed class DeviceLockedException : Exception
{
    public DeviceLockedException() : base(
        "This device is already linked to a different account. " +
        "To sign in with this email, revoke the device from the other account's portal first.") { }
}

/// <summary>
/// App-safe session summary returned from GET /api/sessions/mine.
/// Contains no PHI beyond what the doctor already knows (their own notes).
/// </summary>
public sealed class PortalSessionSummary
{
    public Guid SessionId { get; set; }
    public string Title { get; set; } = "";
    public string Mode { get; set; } = "SharedDevice";
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset? EndedUtc { get; set; }
}

// ---------------------------------------------------------------------------
// Portal-cached session (persisted between launches)
// ---------------------------------------------------------------------------

public sealed class PortalSession
{
    public string AccessToken { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public int UserId { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? RoleTitle { get; set; }
    public int OrgId { get; set; }
    public string? OrgName { get; set; }
    public string? OrgStatus { get; set; }    // Pending, Trial, Active, etc.
    public string OrgRole { get; set; } = "Member";
    public bool BaaSigned { get; set; }
    public string PlanCode { get; set; } = "free";
    public string PlanLabel { get; set; } = "Free";
    public int? SessionLimit { get; set; }
    public int? MinuteLimit { get; set; }
    public int? TelehealthMinuteLimit { get; set; }
    public int SessionsUsed { get; set; }
    public int MinutesUsed { get; set; }
    public int TelehealthMinutesUsed { get; set; }
    public int SecondsUsed { get; set; }
    public int TelehealthSecondsUsed { get; set; }
    public DateTimeOffset? MemberSince { get; set; }
    public List<PortalDevice> Devices { get; set; } = [];
}

public sealed class PortalDevice
{
    public Guid Id { get; set; }
    public string DeviceId { get; set; } = "";
    public string Platform { get; set; } = "";
    public string? Model { get; set; }
    public string? OsVersion { get; set; }
    public DateTimeOffset LastActiveUtc { get; set; }
}

// ---------------------------------------------------------------------------
// Portal auth store — wraps Preferences for session persistence
// ---------------------------------------------------------------------------

public sealed class PortalAuthStore
{
    private const string PrefsKey = "portal_session_v1";
    private const string TokenKey = "portal_access_token";

    /// <summary>
    /// A session only counts as signed in while its cached expiry is in the future; an expired
    /// session stays stored until ClearAsync removes it.
    /// </summary>
    public bool IsSignedIn => Cached() is { } s && s.ExpiresAt > DateTimeOffset.UtcNow;
    public PortalSession? Current => Cached();

    public async Task SaveAsync(PortalSession session)
    {
        // Clear the explicit sign-out flag whenever a new session is saved.
        // This unblocks auto-sign-in on next launch after a deliberate sign-out.
        Microsoft.Maui.Storage.Preferences.Remove("user_explicitly_signed_out");
        await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(TokenKey, session.AccessToken);
        // The token goes to SecureStorage and the JSON copy is built without AccessToken, so the
        // plain Preferences entry never holds the bearer token.
        var sessionWithoutToken = new PortalSession
        {
            ExpiresAt = session.ExpiresAt,
            UserId = session.UserId,
            Email = session.Email,
            DisplayName = session.DisplayName,
            RoleTitle = session.RoleTitle,
            OrgId = session.OrgId,
            OrgName = session.OrgName,
            OrgStatus = session.OrgStatus,
            OrgRole = session.OrgRole,
            BaaSigned = session.BaaSigned,
            PlanCode = session.PlanCode,
            PlanLabel = session.PlanLabel,
            SessionLimit = session.SessionLimit,
            MinuteLimit = session.MinuteLimit,
            TelehealthMinuteLimit = session.TelehealthMinuteLimit,
            SessionsUsed = session.SessionsUsed,
            MinutesUsed = session.MinutesUsed,
            TelehealthMinutesUsed = session.TelehealthMinutesUsed,
            SecondsUsed = session.SecondsUsed,
            TelehealthSecondsUsed = session.TelehealthSecondsUsed,
            MemberSince = session.MemberSince,
            Devices = session.Devices,
        };
        var json = System.Text.Json.JsonSerializer.Serialize(sessionWithoutToken);
        // Preferences is written after SecureStorage; if the secure write throws, the previous
        // session JSON stays in place.
        Microsoft.Maui.Storage.Preferences.Set(PrefsKey, json);
    }

    public async Task ClearAsync()
    {
        Microsoft.Maui.Storage.SecureStorage.Default.Remove(TokenKey);
        Microsoft.Maui.Storage.Preferences.Remove(PrefsKey);
        await Task.CompletedTask;
    }

    public async Task<string?> GetAccessTokenAsync()
    {
        // Any SecureStorage failure is reported as null, so callers treat an unreadable keystore
        // the same as being signed out.
        try { return await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(TokenKey); }
        catch { return null; }
    }

    /// <summary>
    /// A missing key, an empty string or JSON that no longer deserializes all give null, which
    /// reads as signed out rather than crashing at launch.
    /// </summary>
    private static PortalSession? Cached()
    {
        try
        {
            var raw = Microsoft.Maui.Storage.Preferences.Get(PrefsKey, "");
            return string.IsNullOrEmpty(raw) ? null
                : System.Text.Json.JsonSerializer.Deserialize<PortalSession>(raw);
        }
        catch { return null; }
    }
}

// ---------------------------------------------------------------------------
// PortalSyncService — polling loop for pending device auth
// ---------------------------------------------------------------------------

public sealed class PortalSyncService
{
    private readonly PortalApiClient _api;
    private readonly PortalAuthStore _auth;
    private readonly IAppLogService _log;

    private CancellationTokenSource? _pendingCts;
    private CancellationTokenSource? _syncCts;

    /// <summary>Fired on the main thread after successful device link or silent re-auth.</summary>
    public event EventHandler<PortalSession>? AuthDetected;
    /// <summary>Fired on the main thread when a periodic sync detects that the account changed.</summary>
    public event EventHandler<PortalSession>? AccountUpdated;
    /// <summary>Fired on the main thread when the session token was rejected (401) by the background sync.</summary>
    public event EventHandler? SessionInvalidated;

    public PortalSyncService(PortalApiClient api, PortalAuthStore auth, IAppLogService log)
    {
        _api = api;
        _auth = auth;
        _log = log;
    }

    // ---------------------------------------------------------------------------
    // Phase 1 — waiting for Portal magic-link after /auth/request
    // Poll /auth/device-status every 10s until linked.
    // ---------------------------------------------------------------------------

    public void StartPendingAuthPoll(string deviceId)
    {
        // Cancels any earlier poll first so only one loop is running per device id at a time.
        StopPendingAuthPoll();
        _pendingCts = new CancellationTokenSource();
        _ = PollPendingAuthAsync(deviceId, _pendingCts.Token);
    }

    public void StopPendingAuthPoll()
    {
        _pendingCts?.Cancel();
        _pendingCts?.Dispose();
        _pendingCts = null;
    }

    /// <summary>
    /// Each pass waits 10s, then allows 8s for the whole status, identity and device fetch, so one
    /// pass takes at most about 18s.
    /// </summary>
    private async Task PollPendingAuthAsync(string deviceId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), ct);

                using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                pollCts.CancelAfter(TimeSpan.FromSeconds(8)); // 8s per-request timeout

                var verify = await _api.CheckDeviceAuthAsync(deviceId, pollCts.Token);
                // Null means the device is not linked yet; the loop keeps going and waits another
                // 10s before the next check.
                if (verify == null) continue;

                // Found a session — fetch user identity and devices
                var me = await _api.GetMeAsync(verify.AccessToken, pollCts.Token);

                var devices = await _api.GetDevicesAsync(verify.AccessToken, pollCts.Token);

                // The session is saved before the event fires, so subscribers that read
                // PortalAuthStore.Current already see the new account.
                var session = BuildSession(verify, me, devices);
                await _auth.SaveAsync(session);

                // Cancels this loop's own token; the break below exits even if the log call is
                // still pending.
                StopPendingAuthPoll();
                // Marshal the event onto the main thread so subscribers can safely touch UI.
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                    AuthDetected?.Invoke(this, session));

                await _log.LogInfoAsync("PortalSyncService", "Auth detected via device-status poll",
                    $"UserId={session.UserId}");
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (OperationCanceledException) { /* request timeout — retried on the next poll */ }
            catch (Exception ex)
            {
                await _log.LogErrorAsync("PortalSyncService", "PendingAuth poll error", ex);
                // The outer while-loop adds its own 10s gap.
            }
        }
    }

    /// <summary>
    /// One-shot check called on app launch: is this device already linked to a Portal account?
    /// If so, fetch identity + devices and populate SecureStorage silently.
    /// Returns true if auth was found (caller can skip showing SignInPage).
    /// </summary>
    public async Task<bool> CheckAndSignInIfLinkedAsync(string deviceId, CancellationToken ct = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(12)); // 12s for startup check

            var verify = await _api.CheckDeviceAuthAsync(deviceId, timeoutCts.Token);
            if (verify == null) return false;

            var me = await _api.GetMeAsync(verify.AccessToken, timeoutCts.Token);
            var devices = await _api.GetDevicesAsync(verify.AccessToken, timeoutCts.Token);

            var session = BuildSession(verify, me, devices);
            await _auth.SaveAsync(session);
            // Stops any pending magic-link poll so it cannot later overwrite the session saved
            // here.
            StopPendingAuthPoll();
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                AuthDetected?.Invoke(this, session));
            await _log.LogInfoAsync("PortalSyncService", "Device already linked — auto sign-in",
                $"UserId={session.UserId}");
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("PortalSyncService", "CheckAndSignInIfLinked error", ex);
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    // Phase 2 — post-auth account sync every 30 seconds.
    // Calls /api/me and the device list to detect remote revocation,
    // org change, or name/email updates.
    // ---------------------------------------------------------------------------

    public void StartAccountSync()
    {
        // Guarded by the token source instead of a flag, so StopAccountSync must run before the
        // loop can be restarted.
        if (_syncCts != null) return; // already running
        _syncCts = new CancellationTokenSource();
        _ = AccountSyncLoopAsync(_syncCts.Token);
    }

    public void StopAccountSync()
    {
        _syncCts?.Cancel();
        _syncCts?.Dispose();
        _syncCts = null;
    }

    private async Task AccountSyncLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Wait 30 seconds between syncs.
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                await SyncOnceAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                await _log.LogErrorAsync("PortalSyncService", "AccountSync loop error", ex);
                // Outer while-loop waits again — no hot loop.
            }
        }
    }

    public async Task SyncOnceAsync(CancellationToken ct = default)
    {
        // Returns quietly with no session, an expired one or no stored token; only a null /me
        // reply counts as rejection.
        var current = _auth.Current;
        if (current == null) return;
        if (current.ExpiresAt <= DateTimeOffset.UtcNow) return;

        var accessToken = await _auth.GetAccessTokenAsync();
        if (string.IsNullOrEmpty(accessToken)) return;

        try
        {
            using var syncCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            syncCts.CancelAfter(TimeSpan.FromSeconds(12));

            var me = await _api.GetMeAsync(accessToken, syncCts.Token);
            // Null from GetMeAsync is taken as a rejected token; the session is cleared and the
            // sync loop stops itself, so StartAccountSync is needed again after re-sign-in.
            if (me == null)
            {
                // Token rejected — session is gone. Notify the app so it can clear
                // stale session state instead of leaving the doctor on an empty screen.
                await _log.LogWarningAsync("PortalSyncService", "AccountSync detected invalid session", current.Email);
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                    SessionInvalidated?.Invoke(this, EventArgs.Empty));
                // ClearAsync is not awaited; it completes synchronously, so the stored session is
                // already gone when this returns.
                _ = _auth.ClearAsync();
                StopAccountSync();
                return;
            }

            var devices = await _api.GetDevicesAsync(accessToken, syncCts.Token);

            // Token, expiry and user id carry over from the cached session because /me does not
            // reissue them; org id and role prefer the fresh /me values.
            var updated = BuildSession(new PortalVerifyResponse
            {
                AccessToken = accessToken,
                ExpiresAt = current.ExpiresAt,
                UserId = current.UserId,
                OrgId = current.OrgId,
                OrgRole = current.OrgRole
            }, me, devices);

            // DisplayName, BaaSigned, OrgStatus, SessionLimit and the device list are left out, so
            // changes to them are saved but raise no AccountUpdated event.
            bool accountChanged =
                updated.OrgId != current.OrgId ||
                updated.Email != current.Email ||
                updated.PlanCode != current.PlanCode ||
                updated.RoleTitle != current.RoleTitle ||
                updated.MinuteLimit != current.MinuteLimit ||
                updated.TelehealthMinuteLimit != current.TelehealthMinuteLimit ||
                updated.MinutesUsed != current.MinutesUsed ||
                updated.TelehealthMinutesUsed != current.TelehealthMinutesUsed ||
                updated.SessionsUsed != current.SessionsUsed;

            // Saved on every cycle even without a change, which also clears the explicit sign-out
            // flag each time.
            await _auth.SaveAsync(updated);

            if (accountChanged)
            {
                await _log.LogInfoAsync("PortalSyncService", "AccountSync updated session",
                    $"UserId={updated.UserId} OrgId={updated.OrgId} Plan={updated.PlanCode}");
                var snapshot = updated;
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                    AccountUpdated?.Invoke(this, snapshot));
            }
        }
        catch (OperationCanceledException) { /* request timeout — retried on the next cycle */ }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("PortalSyncService", "AccountSync error", ex);
        }
    }

    private static PortalSession BuildSession(
        PortalVerifyResponse verify,
        PortalMeResponse me,
        List<PortalDeviceDto> devices)
    {
        // Null plan limits stay null, meaning unlimited; a missing plan falls back to "free" and
        // "Free".
        return new PortalSession
        {
            AccessToken = verify.AccessToken,
            ExpiresAt = verify.ExpiresAt,
            UserId = verify.UserId,
            Email = me.Email,
            DisplayName = me.DisplayName,
            RoleTitle = me.RoleTitle,
            OrgId = me.Organization?.Id ?? verify.OrgId,
            OrgName = me.Organization?.Name,
            OrgStatus = me.Organization?.Status,
            OrgRole = me.MembershipRole ?? verify.OrgRole,
            BaaSigned = me.Organization?.BaaSigned ?? false,
            PlanCode = me.Plan?.PlanCode ?? "free",
            PlanLabel = me.Plan?.Name ?? "Free",
            SessionLimit = me.Plan?.SessionLimit,
            MinuteLimit = me.Plan?.MonthlyMinuteLimit,
            TelehealthMinuteLimit = me.Plan?.TelehealthMinuteLimit,
            SessionsUsed = me.SessionsUsed,
            MinutesUsed = me.MinutesUsed,
            TelehealthMinutesUsed = me.TelehealthMinutesUsed,
            SecondsUsed = me.SecondsUsed,
            TelehealthSecondsUsed = me.TelehealthSecondsUsed,
            MemberSince = me.MemberSince,
            Devices = devices.Select(d => new PortalDevice
            {
                Id = d.Id,
                DeviceId = d.DeviceId,
                Platform = d.Platform,
                Model = d.Model,
                OsVersion = d.OsVersion,
                LastActiveUtc = d.LastActiveUtc
            }).ToList()
        };
    }
}
